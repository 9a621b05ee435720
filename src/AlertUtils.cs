/*
 * Resolves notification recipients to email addresses for the alert worker. The constructor loads
 * the full user table once and user lookups search that copy, while customer contacts are fetched
 * through CustomerContacts on each lookup. GetEmailsByToken groups a notification list's addresses
 * by token for one user type, GetTokensByUser inverts that grouping per recipient, and
 * GetRowFilterFromTokens turns one recipient's tokens into a DataView row filter; the worker calls
 * them in that order for digests. The other public methods map single rows or items to addresses.
 */
#region Using Directives

using System;
using System.Data;
using System.Collections.Generic;
using System.Text;
using Telrino.OnTime.DataLayer;

#endregion Using Directives

namespace Telrino.OnTime.Services
{
    sealed class AlertUtils
    {
        /// <summary>
        /// Loaded once per instance; the worker drops its instance in ResetVolatileData, so a fresh
        /// copy is loaded after a reset.
        /// </summary>
        readonly DataSet _dsUsers;
        readonly CustomerContacts _customerContacts = new CustomerContacts();

        public AlertUtils()
        {
            _dsUsers = new Users().GetAllDataSet();
        }

        /// <summary>
        /// Collects one address per visible row of the first table's view, without duplicates; an
        /// empty string can appear when a row yields no address.
        /// </summary>
        public List<string> GetCustomerContactEmailAddresses(DataSet ds, Items.ItemTypes itemType, int customerContactId, string emailAddress)
        {

            var values = new List<string>();

            foreach (DataRowView dataRowView in ds.Tables[0].DefaultView)
            {
                var email = GetCustomerContactEmailAddress(dataRowView.Row, itemType, customerContactId, emailAddress);
                if (!values.Contains(email)) values.Add(email);
            }
            return values;
        }

        public string GetCustomerContactEmailAddress(DataRow dr, Items.ItemTypes itemType, int customerContactId, string emailAddress)
        {
            // Contact items never yield an address. The id is passed as token text: if the
            // returned value equals the id, the supplied address is returned; otherwise the value
            // is parsed as a customer contact id, and int.Parse throws if it is not numeric. An
            // unknown contact gives an empty string.
            if (itemType == Items.ItemTypes.Contact) return string.Empty;
            
            var value = Tokens.GetSpecialTokenValue(dr, itemType.ToFieldRecordType(), customerContactId.ToString());
            if (value == customerContactId.ToString())
            {
                return emailAddress;
            }

            var cc = _customerContacts.GetByCustomerContactId(int.Parse(value), true);
            return cc == null ? string.Empty : cc.Email;
        }

        /// <summary>
        /// An empty, non-numeric or non-positive value yields an empty string; otherwise the
        /// contact's address is looked up.
        /// </summary>
        public string GetCustomerContactEmailAddress(OnTimeItem item, int customerContactId)
        {
            string value = Tokens.GetSpecialTokenValue(item, null, customerContactId);

            if (value.Length > 0)
            {
                int contactId = 0;
                if (!int.TryParse(value, out contactId)) return string.Empty;
                if (contactId > 0)
                    return GetEmailByCustomerContactId(contactId);
                return string.Empty;
            }

            return string.Empty;
        }

        /// <summary>
        /// Same as GetCustomerContactEmailAddresses, but resolving each row through
        /// GetUserEmailAddress.
        /// </summary>
        public List<string> GetUserEmailAddresses(DataSet ds, Items.ItemTypes itemType, int userId, string emailAddress)
        {

            var values = new List<string>();

            foreach (DataRowView dataRowView in ds.Tables[0].DefaultView)
            {
                var email = GetUserEmailAddress(dataRowView.Row, itemType, userId, emailAddress);
                if (!values.Contains(email)) values.Add(email);
            }
            return values;
        }

        /// <summary>
        /// Same pattern as the contact version, looked up in the cached user table; a non-numeric
        /// value makes int.Parse throw.
        /// </summary>
        public string GetUserEmailAddress(DataRow dr, Items.ItemTypes itemType, int userId, String emailAddress)
        {
            var value = Tokens.GetSpecialTokenValue(dr, itemType.ToFieldRecordType(), userId.ToString());
            if (value == userId.ToString())
            {
                return emailAddress;
            }

            return GetEmailByUserId(int.Parse(value));
        }

        /// <summary>
        /// A parse failure is swallowed and leaves id at 0, so non-numeric, zero and negative
        /// values all give an empty string, as does an empty value.
        /// </summary>
        public string GetUserEmailAddress(OnTimeItem item, int userId)
        {
            var email = string.Empty;
            string value = Tokens.GetSpecialTokenValue(item, null, userId);
            if (value.Length > 0)
            {
                int id = 0;
                try
                {
                    id = int.Parse(value);
                }
                catch
                {
                }
                if (id > 0)
                {
                    string userEmail = GetEmailByUserId(id);
                    if (userEmail == null || userEmail.Length == 0)
                    {
                        email = "";
                    }
                    else
                    {
                        email = userEmail;
                    }
                }
                else
                {
                    email = "";
                }
            }
            return email;
        }

        /// <summary>
        /// Returns token to (id to address) for the details of one user type. Managers resolve
        /// through the cached users, customers through contacts. External leaves getEmail null,
        /// which is never called then because external details always take the specific-user branch
        /// and use their stored address. Details whose UserId is not a token are specific users;
        /// external ones are keyed by a running number from 1. Token details resolve once per id
        /// across the visible rows of ds, and ids with no address are left out.
        /// </summary>
        public Dictionary<Tokens.TokenType, Dictionary<int, string>> GetEmailsByToken(NotificationList notificationList, DataSet ds, FieldRecordTypes fieldRecordType, UserTypes userType)
        {
            //key0 - contains the token Type for reference
            //key1 - specific userID/ contactId/emailAddress
            var tokenList = new Dictionary<Tokens.TokenType, Dictionary<int, string>>();

            GetEmailDelegate getEmail = null;
            if (userType == UserTypes.Manager)
            {
                getEmail = new GetEmailDelegate(GetEmailByUserId);
            }
            else if (userType == UserTypes.Customer)
            {
                getEmail = new GetEmailDelegate(GetEmailByCustomerContactId);
            }

            var specificUserEmailId = 1;
            var email = string.Empty;
            foreach (var detail in notificationList.NotificationListDetails.FindAll(detail => detail.UserType == userType))
            {
                Tokens.TokenType token;
                if (userType == UserTypes.External || !Tokens.TryParseTokenType(detail.UserId, out token))
                {
                    if (!tokenList.ContainsKey(Tokens.SpecificUsers))
                    {
                        tokenList.Add(Tokens.SpecificUsers, new Dictionary<int, string>());
                    }
                    if (userType == UserTypes.External)
                    {
                        tokenList[Tokens.SpecificUsers].Add(specificUserEmailId++, detail.EmailAddress);
                    }
                    else if (!string.IsNullOrEmpty(email = getEmail(detail.UserId)))
                    {
                        tokenList[Tokens.SpecificUsers].Add(detail.UserId, email);
                    }
                }
                else
                {
                    if (!tokenList.ContainsKey(token))
                    {
                        tokenList.Add(token, new Dictionary<int, string>());
                    }
                    foreach (DataRowView row in ds.Tables[0].DefaultView)
                    {
                        int userId;
                        // The token id is passed as text and the row's returned value parsed; rows
                        // whose value is not numeric are skipped, and the ContainsKey check keeps
                        // each id to one entry.
                        if (int.TryParse(Tokens.GetSpecialTokenValue(row.Row, fieldRecordType,
                                                                     detail.UserId.ToString()), out userId)
                            && !tokenList[token].ContainsKey(userId))
                        {
                            if (!string.IsNullOrEmpty(email = getEmail(userId)))
                            {
                                tokenList[token].Add(userId, email);
                            }
                        }
                    }
                }
            }
            return tokenList;
        }


        /// <summary>
        /// Inverts the map to (id, address) to tokens. An id that is also a specific user keeps
        /// only the SpecificUsers token, so GetRowFilterFromTokens gives no column filter for it.
        /// Example: SpecificUsers {5: a} and AssignedTo {5: a, 8: b} give {(5, a): [SpecificUsers],
        /// (8, b): [AssignedTo]}. A null map gives an empty result.
        /// </summary>
        public Dictionary<KeyValuePair<int, string>, List<Tokens.TokenType>> GetTokensByUser(Dictionary<Tokens.TokenType, Dictionary<int, string>> list)
        {
            var tokensByUser = new Dictionary<KeyValuePair<int, string>, List<Tokens.TokenType>>();

            if (list == null) return tokensByUser;

            foreach (var token in list.Keys)
            {
                foreach (var id in list[token].Keys)
                {
                    if (!(token != Tokens.SpecificUsers &&
                          list.ContainsKey(Tokens.SpecificUsers) && list[Tokens.SpecificUsers].ContainsKey(id)))
                    {
                        var key = new KeyValuePair<int, string>(id, list[token][id]);
                        if (!tokensByUser.ContainsKey(key))
                        {
                            tokensByUser.Add(key, new List<Tokens.TokenType>());
                        }
                        if (!tokensByUser[key].Contains(token))
                        {
                            tokensByUser[key].Add(token);
                        }
                    }
                }
            }

            return tokensByUser;
        }

        /// <summary>
        /// ORs one equality per token on the id column it names, e.g. AssignedTo and CreatedBy for
        /// id 7 give "AssignedToId = 7 OR CreatedById = 7". SpecificUsers anywhere returns an empty
        /// string at once, and an empty list also gives an empty string.
        /// </summary>
        public string GetRowFilterFromTokens(int userId, List<Tokens.TokenType> tokens, Items.ItemTypes itemType)
        {
            var sb = new StringBuilder();
            var or = string.Empty;
            foreach (var token in tokens)
            {
                sb.Append(or);
                switch (token)
                {
                    case Tokens.LastUpdatedBy:
                        sb.Append(string.Format("LastUpdatedById = {0}", userId));
                        break;
                    case Tokens.AssignedTo:
                        sb.Append(string.Format("AssignedToId = {0}", userId));
                        break;
                    case Tokens.CreatedBy:
                        sb.Append(string.Format("CreatedById = {0}", userId));
                        break;
                    case Tokens.ReportedBy:
                        sb.Append(string.Format("ReportedById = {0}", userId));
                        break;
                    case Tokens.ReportedByCustomerContact:
                        sb.Append(string.Format("ReportedByCustomerContactId = {0}", userId));
                        break;
                    case Tokens.SpecificUsers:
                        return string.Empty;
                    default:
                        // Other tokens are skipped and the separator appended before them is taken
                        // back, so no dangling OR remains; before the first match the separator is
                        // empty and nothing is removed.
                        sb.Length -= or.Length;
                        continue;
                }
                or = " OR ";
            }
            return sb.ToString();
        }


        #region Helper Functions

        /// <summary>
        /// Searches only a single-table user set and returns a row only when exactly one row has
        /// the id.
        /// </summary>
        private DataRow GetUserRowById(int userId)
        {
            DataRow[] userRows = null;
            if ((_dsUsers != null) && (_dsUsers.Tables.Count == 1))
            {
                userRows = _dsUsers.Tables[0].Select("UserId=" + userId);
            }

            return userRows.Length == 1 ? userRows[0] : null;
        }

        /// <summary>
        /// A blank or whitespace-only address counts as none and a non-blank one is returned
        /// untrimmed; an unknown user also gives an empty string.
        /// </summary>
        private string GetEmailByUserId(int userId)
        {
            DataRow dr = GetUserRowById(userId);
            if (dr != null)
            {
                string email = dr["Email"].ToString();
                if (email.Trim().Length > 0)
                {
                    return email;
                } 
                return string.Empty;
            }
            return string.Empty;
        }

        /// <summary>
        /// Fetches the contact on each call; a missing contact or address gives an empty string.
        /// </summary>
        private string GetEmailByCustomerContactId(int contactid)
        {
            var cc = _customerContacts.GetByCustomerContactId(contactid, true);
            if (cc == null || string.IsNullOrEmpty(cc.Email))
            {
                return string.Empty;
            } 
            return cc.Email;
        }

        #endregion

        /// <summary>
        /// Shared signature of GetEmailByUserId and GetEmailByCustomerContactId, letting
        /// GetEmailsByToken pick the lookup once per call.
        /// </summary>
        private delegate string GetEmailDelegate(int userId);

    }
}
