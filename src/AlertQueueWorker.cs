/*
 * Drains a queue of alerts and, for alerts triggered by a saved filter, emails the matching items
 * to the alert's notification list. The QueueProcessor base drives the cycle: GetWorkItem fetches
 * an alert, ProcessItem handles it and stamps its last refresh time, and
 * UnlockItemWithoutProcessing saves the alert. ProcessFilterAlert loads the filtered rows and
 * narrows them by the last refresh time and by what was sent before. It then calls
 * SendFilterNotification once per recipient kind, which sends either one digest per recipient or
 * one message per item. Addresses reached per item are collected and stored so later runs can skip
 * them.
 */
#region Using Statements

using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Data;
using System.Globalization;
using System.Resources;
using System.Text;
using System.Diagnostics;
using Telrino.Common.ExceptionManagement;
using Telrino.OnTime.DataLayer;
using Telrino.Plugins.Mail;

#endregion Using Statements

namespace Telrino.OnTime.Services
{
    sealed class AlertQueueWorker : QueueProcessor<Alert>
    {
        /// <summary>
        /// Set once in the constructor and handed on to the subject and body builders.
        /// </summary>
        readonly ResourceManager _rm;
        /// <summary>
        /// These backing fields, and those of _gs and _alertUtils, are filled on first access and
        /// cleared by ResetVolatileData, so the next access reloads settings and, for AlertUtils,
        /// its cached user table.
        /// </summary>
        private NotificationSettings __ns;

        private NotificationSettings _ns {
            get {
                if (__ns == null) {
                    __ns = new NotificationSettingsHandler().GetNotificationSettings();
                }
                return __ns;
            }
        }

        private GlobalSettings __gs;

        private GlobalSettings _gs {
            get {
                if (__gs == null) {
                    __gs = GlobalSettings.Get();
                }
                return __gs;
            }
        }

        private AlertUtils __alertUtils;
        private AlertUtils _alertUtils {
            get {
                if (__alertUtils == null) {
                    __alertUtils = new AlertUtils();
                }
                return __alertUtils;
            }
        }

        readonly Alerts _alerts = new Alerts();
        readonly EmailTemplates _templates = new EmailTemplates();

        public AlertQueueWorker(int sleepInterval, ResourceManager rm) : base(sleepInterval)
        {
            _rm = rm;
        }

        /// <summary>
        /// Dropping the three cached objects forces fresh notification settings, global settings
        /// and user list on their next use; _alerts and _templates are kept.
        /// </summary>
        protected override void ResetVolatileData()
        {
            __ns = null;
            __gs = null;
            __alertUtils = null;
        }

        protected override Alert GetWorkItem()
        {
            return _alerts.GetAlertForService();
        }

        /// <summary>
        /// A null item returns at once and gets no refresh update. Only Filter triggers lead to
        /// processing here. The finally block stores the refresh time whether processing succeeded,
        /// threw or did nothing, and ProcessFilterAlert uses that time as its cutoff on a later
        /// run. Errors are published rather than rethrown, so one failing alert does not stop the
        /// queue.
        /// </summary>
        protected override void ProcessItem(Alert item)
        {
            if (item == null) return;

            try
            {
                switch (item.TriggerType)
                {
                    case Alerts.TriggerTypes.Filter:
                        ProcessFilterAlert(item);
                        break;
                    case Alerts.TriggerTypes.Time:
                        break;
                }
            }
            catch (Exception ex)
            {
                // The alert id is attached so the published error can be traced to its alert.
                var contextInfo = new Dictionary<string, string>(1);
                contextInfo.Add("AlertId", item.AlertId.ToString());
                ExceptionManager.Publish(ex, contextInfo);
            }
            finally
            {
                // Nested so that a failure to store the refresh time is published on its own and
                // never escapes ProcessItem.
                try
                {
                    _alerts.UpdateLastRefreshDateTime(item);
                }
                catch (Exception ex)
                {
                    ExceptionManager.Publish(ex);
                }
            }
        }

        protected override void UnlockItemWithoutProcessing(Alert item)
        {
            _alerts.Save(item);
        }

        /// <summary>
        /// Returns without sending when the filter, the data, matching rows, the notification list,
        /// its details or the mail instance is missing; each exit after the data is loaded disposes
        /// it.
        /// </summary>
        private void ProcessFilterAlert(Alert alert)
        {
            var trigger = AlertFilterTrigger.Deserialize(alert.TriggerDetailsXML);

            var filter = new Filters().GetByFilterId(trigger.FilterId);
            if (filter == null)
            {
                return;
            }

            DataSet ds;
            string filterString;
            // For a filter-based alert, the SQL filter, prefixed with the item type followed by
            // "s.", runs inside the query, so no in-memory filter text is kept. Otherwise the
            // single item is fetched by AlertItemId and the unprefixed filter is applied as a
            // DataView RowFilter.
            if (alert.AlertItemType == Alerts.AlertItemTypes.Filter)
            {
                ds = OnTimeItems.GetOnTimeItems(alert.ItemType)
                            .GetPageByFilter(alert.UserId, alert.AlertItemId, filter.GetSqlFilterString(alert.ItemType + "s."));
                filterString = string.Empty;
            }
            else
            {
                filterString = filter.GetSqlFilterString();
                ds = OnTimeItems.GetOnTimeItems(alert.ItemType).GetByItemIdWithNames(alert.AlertItemId);
                if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                    ds.Tables[0].DefaultView.RowFilter = filterString;
            }

            if (ds == null) return;

            if (ds.Tables.Count == 0)
            {
                ds.Dispose();
                ds = null;
                return;
            }

            Dictionary<int, List<string>> previousItems = null;
            Dictionary<string, List<int>> previousUsers = null;

            // Without repeats, the history of earlier sends (item id to addresses already
            // notified) is loaded and trimmed to the items still in the view. The dropped ids are
            // also deleted from storage, so an item that leaves the filter and later returns is
            // notified again.
            if (!trigger.SendRepeatFilterItems)
            {
                previousItems = _alerts.GetPreviousItems(alert.AlertId);

                var newItemIds = new List<int>(ds.Tables[0].DefaultView.Count);
                var idString = alert.ItemType + "Id";
                foreach (DataRowView dataRowView in ds.Tables[0].DefaultView)
                {
                    newItemIds.Add((int)dataRowView[idString]);
                }

                var removeIds = new List<int>();
                foreach (var id in previousItems.Keys)
                {
                    if (!newItemIds.Contains(id))
                    {
                        removeIds.Add(id);
                    }
                }
                foreach (var id in removeIds)
                {
                    previousItems.Remove(id);
                }

                _alerts.DeletePreviousListItems(alert.AlertId, removeIds);

                // For digests the history is inverted to address to item ids, e.g. {12: [a, b],
                // 15: [a]} becomes {a: [12, 15], b: [12]}, which SendFilterNotification turns into
                // a NOT IN clause.
                if (trigger.SendConsolidatedNotification)
                {
                    previousUsers = new Dictionary<string, List<int>>();
                    foreach (var id in previousItems.Keys)
                    {
                        foreach (var address in previousItems[id])
                        {
                            if (!previousUsers.ContainsKey(address))
                            {
                                previousUsers.Add(address, new List<int>());
                            }
                            previousUsers[address].Add(id);
                        }
                    }
                }
            }

            // Unless ignored, only rows changed since the last refresh are kept. The time is
            // written in the en-US general format between # delimiters, the DataView date literal
            // form, so the expression parses the same under any service culture. It is ANDed onto
            // any filter text from the single-item branch.
            if (!trigger.IgnoreLastUpdated) 
            {
                if (!string.IsNullOrEmpty(filterString))
                    filterString += " AND ";
                filterString += " LastUpdatedDateTime >= #" + alert.LastRefreshDateTime.ToString("G", new CultureInfo("en-US", false)) + "#";
            }
            // Assigning replaces the row filter set earlier, so filterString must carry every
            // condition.
            ds.Tables[0].DefaultView.RowFilter = filterString;

            if (ds.Tables[0].DefaultView.Count == 0)
            {
                ds.Dispose();
                ds = null;
                return;
            }

            if (alert.NotificationListId <= 0)
            {
                ds.Dispose();
                ds = null;
                return;
            }

            var notificationList = new NotificationLists().GetNotificationList(alert.NotificationListId);
            if (notificationList == null || notificationList.NotificationListDetails.Count <= 0)
            {
                ds.Dispose();
                ds = null;
                return;
            }

            var mail = Mail.CreateInstance();
            if (mail == null)
            {
                ds.Dispose();
                ds = null;
                return;
            }

            // newItems is shared by the three calls so each (item, address) pair is recorded once
            // across managers, customers and external addresses, handled in this fixed order.
            var newItems = new Dictionary<int, List<string>>();
            using (var dsFields = new Fields().GetByItemType(alert.ItemType))
            {
                SendFilterNotification(UserTypes.Manager, notificationList, alert, trigger.SendConsolidatedNotification, trigger.SendRepeatFilterItems, ds, mail, dsFields, previousItems, previousUsers, newItems);
                SendFilterNotification(UserTypes.Customer, notificationList, alert, trigger.SendConsolidatedNotification, trigger.SendRepeatFilterItems, ds, mail, dsFields, previousItems, previousUsers, newItems);
                SendFilterNotification(UserTypes.External, notificationList, alert, trigger.SendConsolidatedNotification, trigger.SendRepeatFilterItems, ds, mail, dsFields, previousItems, previousUsers, newItems);
            }

            // History is stored only when repeats are suppressed, the only case in which it is
            // read back.
            if (!trigger.SendRepeatFilterItems && newItems.Keys.Count > 0)
            {
                _alerts.InsertAlertItems(alert.AlertId, newItems);
            }

            ds.Dispose();
            ds = null;
        }

        /// <summary>
        /// Sends to the recipients of one user type and returns early if the list has no details of
        /// that type or no template or message can be made; external recipients use the manager
        /// template. In digest mode each recipient gets one message listing their rows. If no
        /// recipient resolves there, control falls through to per-item mode, which sends one
        /// message per row. When sendRepeat is false, each item id and address that gets mail is
        /// added to newItems.
        /// </summary>
        private void SendFilterNotification(UserTypes userType, NotificationList notificationList, Alert alert, bool sendConsolidated, bool sendRepeat, DataSet ds, Mail mail, DataSet dsFields, Dictionary<int, List<string>> previousItems, Dictionary<string, List<int>> previousUsers, Dictionary<int, List<string>> newItems)
        {
            if (!notificationList.NotificationListDetails.Exists(d => d.UserType == userType))
            {
                return;
            }

            EmailTemplate notificationTemplate = _templates.Get(EmailTemplateType.Item, userType != UserTypes.External ? userType : UserTypes.Manager, alert.ItemType.ToNotificationItemType(), EmailTemplateDetailType.Alert);
            if (notificationTemplate == null) return;

            var emailMessage = Mail.CreateMessageInstance();
            if (emailMessage == null) return;

            var idField = alert.ItemType + "Id";

            emailMessage.EmailSubject = NotificationServices.GetEmailSubject(notificationTemplate, NotificationServices.DetailType.None, NotificationServices.DetailChangeType.None, null, null, _gs, _rm, alert.Name);

            emailMessage.EmailFrom = notificationTemplate.EmailFrom;
            emailMessage.MessageType = notificationTemplate.MessageType;

            var emailsByToken = _alertUtils.GetEmailsByToken(notificationList, ds, alert.ItemType.ToFieldRecordType(), userType);

            if (sendConsolidated)
            {
                var tokensByUser = _alertUtils.GetTokensByUser(emailsByToken);
                if (tokensByUser != null && tokensByUser.Count > 0)
                {
                    // The per-recipient filters below overwrite the view's filter; it is put back
                    // after the loop so the next user type starts from the same rows.
                    var origRowFilter = ds.Tables[0].DefaultView.RowFilter;
                    var rowFilterBuilder = new StringBuilder();
                    foreach (var email in tokensByUser.Keys)
                    {
                        // The builder is reused, so it is emptied for each recipient. Its text is
                        // an OR over the recipient's id columns, and a recipient chosen as a
                        // specific user yields empty text.
                        rowFilterBuilder.Remove(0, rowFilterBuilder.Length);
                        rowFilterBuilder.Append(_alertUtils.GetRowFilterFromTokens(email.Key, tokensByUser[email], alert.ItemType));
                        
                        // Items the recipient already had are excluded. Example: tokens AssignedTo
                        // and CreatedBy for user 7 with earlier items 12 and 15 give (AssignedToId
                        // = 7 OR CreatedById = 7) AND idField NOT IN (12,15); the parentheses keep
                        // the OR from absorbing the AND.
                        if (!sendRepeat && previousUsers != null && previousUsers.ContainsKey(email.Value) && previousUsers[email.Value].Count > 0)
                        {
                            if (rowFilterBuilder.Length > 0)
                            {
                                rowFilterBuilder.Insert(0, "(");
                                rowFilterBuilder.Append(") AND ");
                            }
                            rowFilterBuilder.AppendFormat("{0} NOT IN (", idField);
                            var notFirstId = false;
                            foreach (var id in previousUsers[email.Value])
                            {
                                if (notFirstId)
                                {
                                    rowFilterBuilder.Append(",");
                                }
                                rowFilterBuilder.Append(id);
                                notFirstId = true;
                            }
                            rowFilterBuilder.Append(")");
                        }

                        ds.Tables[0].DefaultView.RowFilter = rowFilterBuilder.ToString();

                        // A recipient with no remaining rows gets no message.
                        if (ds.Tables[0].DefaultView.Count == 0) continue;

                        emailMessage.EmailMessage = AlertServices.GetConsolidatedFilterNotificationBody(_rm, notificationTemplate, notificationTemplate.EmailBody, ds, userType, _ns, dsFields);
                        // The message object is reused across recipients, so the To list is reset
                        // to the single address.
                        emailMessage.EmailTo.Clear();
                        emailMessage.EmailTo.Add(email.Value);
                        mail.SendEmail(emailMessage, true);

                        // Each item shown in the digest is recorded against the address so later
                        // runs exclude it.
                        if (!sendRepeat)
                        {
                            foreach (DataRowView row in ds.Tables[0].DefaultView)
                            {
                                var id = (int)row[idField];
                                if (!newItems.ContainsKey(id))
                                {
                                    newItems.Add(id, new List<string>());
                                }
                                if (!newItems[id].Contains(email.Value))
                                {
                                    newItems[id].Add(email.Value);
                                }
                            }
                        }
                    }
                    ds.Tables[0].DefaultView.RowFilter = origRowFilter;
                    // Returning here means digest mode never also sends per-item mail.
                    return;
                }
            }

            // Maps each row-based token to the column holding the id it refers to; a token is used
            // only when its column exists in the table.
            var tokens = new Dictionary<Tokens.TokenType, string>(5);
            tokens.Add(Tokens.AssignedTo, "AssignedToId");
            tokens.Add(Tokens.CreatedBy, "CreatedById");
            tokens.Add(Tokens.LastUpdatedBy, "LastUpdatedById");
            tokens.Add(Tokens.ReportedBy, "ReportedById");
            tokens.Add(Tokens.ReportedByCustomerContact, "ReportedByCustomerContactId");
            foreach (DataRowView row in ds.Tables[0].DefaultView)
            {
                // Recipients are rebuilt per row: first all specific-user addresses, then the
                // address behind each token's id in this row. Ids of zero or less, ids with no
                // known address and ids that are also specific users are skipped, and an address
                // already present is not added twice.
                emailMessage.EmailTo.Clear();
                if (emailsByToken.ContainsKey(Tokens.SpecificUsers)) {
                    emailMessage.EmailTo.AddRange(emailsByToken[Tokens.SpecificUsers].Values);
                }
                foreach (var token in tokens.Keys)
                {
                    if (emailsByToken.ContainsKey(token) && ds.Tables[0].Columns.Contains(tokens[token]))
                    {
                        var id = (int)row[tokens[token]];
                        if (id > 0 && emailsByToken[token].ContainsKey(id) && !(emailsByToken.ContainsKey(Tokens.SpecificUsers) && emailsByToken[Tokens.SpecificUsers].ContainsKey(id)))
                        {
                            if (!emailMessage.EmailTo.Contains(emailsByToken[token][id]))
                            {
                                emailMessage.EmailTo.Add(emailsByToken[token][id]);
                            }
                        }
                    }
                }

                var itemId = (int)row[idField];
                // Addresses that already received this item in earlier runs are removed;
                // previousItems is null when repeats are allowed, so nothing is removed then.
                if (previousItems != null && previousItems.ContainsKey(itemId))
                {
                    var exceptEmails = previousItems[itemId];
                    foreach (var emailAddress in exceptEmails)
                    {
                        if (emailMessage.EmailTo.Contains(emailAddress))
                        {
                            emailMessage.EmailTo.Remove(emailAddress);
                        }
                    }
                }
                // A row left with no recipients sends nothing and is not recorded.
                if (emailMessage.EmailTo.Count > 0)
                {
                    if (!sendRepeat)
                    {
                        if (!newItems.ContainsKey(itemId))
                        {
                            newItems.Add(itemId, new List<string>());
                        }
                        foreach (var address in emailMessage.EmailTo)
                        {
                            if (!newItems[itemId].Contains(address))
                            {
                                newItems[itemId].Add(address);
                            }
                        }
                    }
                    emailMessage.EmailMessage = AlertServices.GetSingleFilterNotificationBody(notificationTemplate, _rm, row, userType, _ns, notificationTemplate.EmailBody, dsFields, true);
                    mail.SendEmail(emailMessage, true);
                }
            }
        }

        [Conditional("never")]
        private void FireAlert(Alert alert)
        {
        }

        [Conditional("never")]
        private void ProcessTimeAlert(Alert alert)
        {
        }
    }
}
