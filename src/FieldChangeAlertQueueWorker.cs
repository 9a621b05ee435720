/*
 * Drains the field-change alert queue. Each queue row names an alert and an OnTime item;
 * processing may run the alert's external process, then emails the alert's notification list, and
 * finally deletes the row. GetWorkItem, ProcessItem and UnlockItemWithoutProcessing override the
 * QueueProcessor base and hand the queue storage work to FieldChangeAlertQueueHandler.
 * Notification settings, global settings and AlertUtils are loaded lazily and cached across items
 * until ResetVolatileData clears them. Each message is built for one recipient type from an email
 * template, the item's field definitions and the change details stored as XML on the queue row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Resources;
using Telrino.Common.ExceptionManagement;
using Telrino.Common.Utilities;
using Telrino.OnTime.DataLayer;
using Telrino.Plugins.Mail;

namespace Telrino.OnTime.Services
{
    internal sealed class FieldChangeAlertQueueWorker : QueueProcessor<FieldChangeAlertQueue>
    {
        #region Variables
        readonly Alerts _alerts = new Alerts();
        readonly EmailTemplates _templates = new EmailTemplates();
        readonly NotificationLists _notificationLists = new NotificationLists();
        readonly Fields _fields = new Fields();
        readonly FieldChangeAlertQueueHandler _queueHandler = new FieldChangeAlertQueueHandler();

        readonly ResourceManager _rm;

        NotificationSettings __ns;
        /// <summary>
        /// Loaded on first use and kept until ResetVolatileData sets the backing field back to
        /// null; _gs and _alertUtils follow the same pattern.
        /// </summary>
        NotificationSettings _ns
        {
            get
            {
                if (__ns == null)
                    __ns = new NotificationSettingsHandler().GetNotificationSettings();
                return __ns;
            }
        }

        GlobalSettings __gs;
        GlobalSettings _gs
        {
            get
            {
                if (__gs == null)
                    __gs = GlobalSettings.Get();
                return __gs;
            }
        }

        AlertUtils __alertUtils;
        AlertUtils _alertUtils
        {
            get
            {
                if (__alertUtils == null)
                    __alertUtils = new AlertUtils();
                return __alertUtils;
            }
        }
        #endregion

        #region Constructor
        public FieldChangeAlertQueueWorker(int sleepInterval, ResourceManager rm)
            : base(sleepInterval)
        {
            _rm = rm;
        }
        #endregion

        /// <summary>
        /// Clearing the three backing fields makes the next access load fresh values, while the
        /// data-layer helpers created in the field initializers are kept.
        /// </summary>
        protected override void ResetVolatileData()
        {
            __ns = null;
            __gs = null;
            __alertUtils = null;
        }

        #region Protected Methods
        protected override FieldChangeAlertQueue GetWorkItem()
        {
            return _queueHandler.GetFieldChangeAlertQueue();
        }

        protected override void ProcessItem(FieldChangeAlertQueue queueItem)
        {
            if (queueItem == null)
                return;

            try
            {
                Alert alert = _alerts.GetAlert(queueItem.AlertId);

                // An alert that no longer exists leaves nothing to run or send, so the queue row
                // is removed and processing ends.
                if (alert == null)
                {
                    _queueHandler.Delete(queueItem.FieldChangeAlertQueueId);
                    return;
                }

                // The process runs before any notification, so if it throws, the emails are
                // skipped and the row is not deleted.
                if (alert.RunProcess)
                {
                    ProcessServices processServices = new ProcessServices(queueItem.ItemId, queueItem.ItemType);
                    processServices.RunProcess(alert.ProcessPath, alert.ProcessArguments);
                }

                if (alert.NotificationListId > 0)
                {
                    NotificationList notificationList = _notificationLists.GetNotificationList(alert.NotificationListId);

                    if (notificationList != null)
                    {
                        // The change details are deserialized once and shared by all three
                        // recipient types.
                        List<FieldChangeAlertDetails> alertDetails = Utils.DeserializeGenericList<FieldChangeAlertDetails>(queueItem.AlertDetailsXML);

                        Mail mail = Mail.CreateInstance();

                        if (mail != null)
                        {
                            OnTimeItem item = OnTimeItems.GetOnTimeItems(queueItem.ItemType).GetByItemId(queueItem.ItemId);

                            // If the mail plugin or the item cannot be obtained, no message goes
                            // out, yet the queue row is still deleted below.
                            if (item != null)
                            {
                                // Each call returns early when the list has no entries of that
                                // user type.
                                SendNotificationMessage(UserTypes.Engineer, notificationList, mail, alertDetails, alert.Name, item);
                                SendNotificationMessage(UserTypes.Customer, notificationList, mail, alertDetails, alert.Name, item);
                                SendNotificationMessage(UserTypes.SpecificEmail, notificationList, mail, alertDetails, alert.Name, item);
                            }
                        }
                    }
                }

                // Reached only when every step above succeeded; any exception skips the delete.
                _queueHandler.Delete(queueItem.FieldChangeAlertQueueId);
            }
            catch (Exception ex)
            {
                Dictionary<string, string> additionalDetails = new Dictionary<string, string>(1)
                {
                    { nameof(FieldChangeAlertQueue.FieldChangeAlertQueueId), queueItem.FieldChangeAlertQueueId.ToString() }
                };

                // The exception is published with the queue id and not rethrown, so the row stays
                // in the queue.
                ExceptionManager.Publish(ex, additionalDetails);
            }
        }

        /// <summary>
        /// Sends at most one message for one recipient type, addressed to every list entry of that
        /// type that resolves to a non-empty address.
        /// </summary>
        private void SendNotificationMessage(UserTypes userType, NotificationList notificationList, Mail mail,
                                             List<FieldChangeAlertDetails> alertDetails, string alertName, OnTimeItem item)
        {
            //For compatibility, we'll still see if an item has unused details
            if (!notificationList.NotificationListDetails.Exists(d => d.UserType == userType))
                return;

            IMailMessage message = Mail.CreateMessageInstance();

            if (message == null)
                return;

            // SpecificEmail borrows the Engineer notification template for the item's type.
            EmailTemplate template = _templates.Get(EmailTemplateType.Notification, userType == UserTypes.SpecificEmail ? UserTypes.Engineer : userType,
                                                    item.ItemType.ToNotificationItemType(), EmailTemplateDetailType.NotificationFieldChangeAlert);

            string emailSubject = template.EmailSubject;
            string emailMessage = template.EmailBody;
            // The field definitions feed both subject and body and are disposed once both strings
            // are built.
            using (DataSet dsFields = _fields.GetByItemType(template.ItemType.ToItemType()))
            {
                emailSubject = NotificationServices.GetEmailSubject(template, NotificationServices.DetailType.NotificationType, NotificationServices.DetailChangeType.Unknown, item, dsFields, _gs, _rm, alertName);

                emailMessage = AlertServices.GetFieldChangeNotificationBody(emailMessage, userType, _ns, item, template, dsFields, _gs, _rm, alertDetails);
            }

            message.EmailMessage = emailMessage;
            message.EmailSubject = emailSubject;
            message.EmailFrom = template.EmailFrom;
            message.MessageType = template.MessageType;

            foreach (NotificationListDetail d in notificationList.NotificationListDetails)
            {
                if (d.UserType != userType)
                    continue;

                // SpecificEmail entries carry the address directly, Customer entries resolve a
                // customer contact from the item and user id, and any other type resolves the
                // user's own address.
                if (userType == UserTypes.SpecificEmail)
                {
                    if (!string.IsNullOrEmpty(d.EmailAddress))
                        message.EmailTo.Add(d.EmailAddress);
                }
                else if (userType == UserTypes.Customer)
                {
                    string customerEmailAddress = _alertUtils.GetCustomerContactEmailAddress(item, d.UserId);
                    if (!string.IsNullOrEmpty(customerEmailAddress))
                        message.EmailTo.Add(customerEmailAddress);
                }
                else
                {
                    var userEmailAddress = _alertUtils.GetUserEmailAddress(item, d.UserId);
                    if (!string.IsNullOrEmpty(userEmailAddress))
                        message.EmailTo.Add(userEmailAddress);
                }
            }

            // If no entry resolved to an address, the message is dropped without being sent.
            if (message.EmailTo.Count > 0)
                mail.SendMail(message);
        }

        /// <summary>
        /// Releases the item through the queue handler without processing or deleting it.
        /// </summary>
        protected override void UnlockItemWithoutProcessing(FieldChangeAlertQueue item)
        {
            _queueHandler.Unlock(item);
        }
        #endregion
    }
}
