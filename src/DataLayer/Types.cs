/*
 * Item-type enums with number-for-number conversions between them, the recipient kinds of a
 * notification list, and the tokens by which a list entry names a person through an item's column
 * instead of a fixed id.
 */
using System.Data;

namespace Telrino.OnTime.DataLayer
{
    public static class Items
    {
        /// <summary>
        /// Stored as ints 0 to 4 and also used by OnTimeItems as table names, so Defect reads table
        /// Defects.
        /// </summary>
        public enum ItemTypes
        {
            Defect,
            Feature,
            Task,
            Incident,
            Contact
        }
    }

    /// <summary>
    /// Same order as Items.ItemTypes, so the conversions below are casts.
    /// </summary>
    public enum NotificationItemType
    {
        Defect,
        Feature,
        Task,
        Incident,
        Contact
    }

    public enum FieldRecordTypes
    {
        Defect,
        Feature,
        Task,
        Incident,
        Contact
    }

    public static class ItemTypeExtensions
    {
        public static NotificationItemType ToNotificationItemType(this Items.ItemTypes itemType)
        {
            // A plain numeric cast, so reordering either enum silently maps to the wrong member.
            return (NotificationItemType)itemType;
        }

        public static FieldRecordTypes ToFieldRecordType(this Items.ItemTypes itemType)
        {
            return (FieldRecordTypes)itemType;
        }

        public static Items.ItemTypes ToItemType(this NotificationItemType itemType)
        {
            return (Items.ItemTypes)itemType;
        }
    }

    /// <summary>
    /// One notification list serves both workers: Engineer is Manager, SpecificEmail is External.
    /// </summary>
    public enum UserTypes
    {
        /// <summary>
        /// Because values repeat, ToString of 0 may return either Manager or Engineer, and ToString
        /// of 2 either External or SpecificEmail.
        /// </summary>
        Manager = 0,
        Engineer = 0,
        Customer = 1,
        External = 2,
        SpecificEmail = 2
    }

    public class WikiPage
    {
    }

    public static class Tokens
    {
        public enum TokenType
        {
            /// <summary>
            /// Starts at 1 so that userId -1 maps to AssignedTo.
            /// </summary>
            AssignedTo = 1,
            CreatedBy,
            LastUpdatedBy,
            ReportedBy,
            ReportedByCustomerContact,
            SpecificUsers
        }

        public const TokenType AssignedTo = TokenType.AssignedTo;
        public const TokenType CreatedBy = TokenType.CreatedBy;
        public const TokenType LastUpdatedBy = TokenType.LastUpdatedBy;
        public const TokenType ReportedBy = TokenType.ReportedBy;
        public const TokenType ReportedByCustomerContact = TokenType.ReportedByCustomerContact;
        public const TokenType SpecificUsers = TokenType.SpecificUsers;

        /// <summary>
        /// A negative id in a notification list names a token: -1 AssignedTo ... -5 ReportedByCustomerContact.
        /// </summary>
        public static bool TryParseTokenType(int userId, out TokenType token)
        {
            // Example: -3 gives LastUpdatedBy and true, and -6 gives SpecificUsers and false. 0 or
            // any positive id gives false, and token then holds a meaningless value.
            token = (TokenType)(-userId);
            return userId < 0 && token < SpecificUsers;
        }

        /// <summary>
        /// For a token, the item's value in the column named token + "Id"; else the id itself.
        /// </summary>
        public static string GetSpecialTokenValue(DataRow row, FieldRecordTypes recordType, string id)
        {
            int userId;
            TokenType token;
            if (!int.TryParse(id, out userId) || !TryParseTokenType(userId, out token))
                return id;
            // Token -1 reads column AssignedToId; a missing column gives an empty string, and a
            // non-token id is returned unchanged.
            var column = token + "Id";
            return row.Table.Columns.Contains(column) ? row[column].ToString() : string.Empty;
        }

        public static string GetSpecialTokenValue(OnTimeItem item, WikiPage page, int id)
        {
            // A non-token id comes back as its decimal text.
            return GetSpecialTokenValue(item.Row, item.ItemType.ToFieldRecordType(), id.ToString());
        }
    }
}
