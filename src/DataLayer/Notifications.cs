/*
 * Loads notification lists and mail templates and fills mail subjects and bodies from an item's
 * row. A template is chosen by template, user, item and detail type.
 * NotificationServices.ReplaceFields is the one substitution routine, mapping each field label to
 * the row's column value, and AlertServices builds single, consolidated and field-change bodies on
 * top of it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Resources;
using System.Text;
using Telrino.Plugins.Mail;

namespace Telrino.OnTime.DataLayer
{
    public class NotificationListDetail
    {
        public UserTypes UserType { get; set; }

        /// <summary>
        /// A user or customer contact id; a negative id names a token (see Tokens).
        /// </summary>
        public int UserId { get; set; }

        public string EmailAddress { get; set; }
    }

    public class NotificationList
    {
        public List<NotificationListDetail> NotificationListDetails { get; } = new List<NotificationListDetail>();
    }

    public class NotificationLists
    {
        public NotificationList GetNotificationList(int notificationListId)
        {
            // Null when the list does not exist; a list without details comes back empty.
            if (Db.FirstRow("SELECT NotificationListId FROM NotificationLists WHERE NotificationListId = @p0", notificationListId) == null)
                return null;
            var list = new NotificationList();
            var details = Db.Fill("SELECT UserType, UserId, EmailAddress FROM NotificationListDetails WHERE NotificationListId = @p0 ORDER BY NotificationListDetailId", notificationListId);
            foreach (DataRow row in details.Tables[0].Rows)
            {
                list.NotificationListDetails.Add(new NotificationListDetail
                {
                    UserType = (UserTypes)(int)row["UserType"],
                    UserId = (int)row["UserId"],
                    EmailAddress = row["EmailAddress"] as string
                });
            }
            return list;
        }
    }

    public enum EmailTemplateType
    {
        Item,
        Notification
    }

    public enum EmailTemplateDetailType
    {
        Alert,
        NotificationFieldChangeAlert
    }

    public class EmailTemplate
    {
        public string EmailFrom { get; set; }
        public string EmailSubject { get; set; }
        public string EmailBody { get; set; }
        public MessageType MessageType { get; set; }
        public NotificationItemType ItemType { get; set; }
    }

    public class EmailTemplates
    {
        public EmailTemplate Get(EmailTemplateType templateType, UserTypes userType, NotificationItemType itemType, EmailTemplateDetailType detailType)
        {
            // Needs an exact match on all four keys. With no match it returns null; with several,
            // it returns the first row.
            var row = Db.FirstRow("SELECT EmailFrom, EmailSubject, EmailBody, MessageType FROM EmailTemplates WHERE TemplateType = @p0 AND UserType = @p1 AND ItemType = @p2 AND DetailType = @p3",
                                  (int)templateType, (int)userType, (int)itemType, (int)detailType);
            if (row == null)
                return null;
            return new EmailTemplate
            {
                EmailFrom = row["EmailFrom"] as string,
                EmailSubject = row["EmailSubject"].ToString(),
                EmailBody = row["EmailBody"].ToString(),
                MessageType = (MessageType)(int)row["MessageType"],
                ItemType = itemType
            };
        }
    }

    /// <summary>
    /// Mail text: [AlertName] (subject only) is the alert's name, and [Label] for each row of
    /// dsFields is the item's value in that field's ColumnName.
    /// </summary>
    public static class NotificationServices
    {
        public enum DetailType
        {
            None,
            NotificationType
        }

        public enum DetailChangeType
        {
            None,
            Unknown
        }

        public static string GetEmailSubject(EmailTemplate template, DetailType detailType, DetailChangeType detailChangeType, OnTimeItem item,
                                             DataSet dsFields, GlobalSettings gs, ResourceManager rm, string alertName)
        {
            // [AlertName] is replaced first, and a null alertName removes the placeholder. With no
            // item, the field placeholders stay in the text.
            var subject = template.EmailSubject.Replace("[AlertName]", alertName);
            return item == null ? subject : ReplaceFields(subject, dsFields, item.Row);
        }

        internal static string ReplaceFields(string text, DataSet dsFields, DataRow row)
        {
            // Example: a field with Label Title and ColumnName Name, on a row whose Name is Crash,
            // turns every "[Title]" into "Crash". A column the row lacks, or a NULL value, gives
            // an empty string.
            foreach (DataRow field in dsFields.Tables[0].Rows)
            {
                var column = field["ColumnName"].ToString();
                text = text.Replace("[" + field["Label"] + "]", row.Table.Columns.Contains(column) ? row[column].ToString() : string.Empty);
            }
            return text;
        }
    }

    public static class AlertServices
    {
        public static string GetSingleFilterNotificationBody(EmailTemplate template, ResourceManager rm, DataRowView row, UserTypes userType,
                                                             NotificationSettings ns, string body, DataSet dsFields, bool isAlert)
        {
            // The body is filled from the view row's underlying DataRow.
            return NotificationServices.ReplaceFields(body, dsFields, row.Row);
        }

        /// <summary>
        /// The body for each row of the table's DefaultView, separated by a blank line.
        /// </summary>
        public static string GetConsolidatedFilterNotificationBody(ResourceManager rm, EmailTemplate template, string body, DataSet ds,
                                                                   UserTypes userType, NotificationSettings ns, DataSet dsFields)
        {
            var bodies = new List<string>();
            // The DefaultView honours any Sort or RowFilter already set on it, so the bodies
            // follow its order and subset; an empty view gives an empty string.
            foreach (DataRowView row in ds.Tables[0].DefaultView)
                bodies.Add(NotificationServices.ReplaceFields(body, dsFields, row.Row));
            return string.Join(Environment.NewLine + Environment.NewLine, bodies);
        }

        /// <summary>
        /// The body for the item, then one line per changed field.
        /// </summary>
        public static string GetFieldChangeNotificationBody(string body, UserTypes userType, NotificationSettings ns, OnTimeItem item, EmailTemplate template,
                                                            DataSet dsFields, GlobalSettings gs, ResourceManager rm, List<FieldChangeAlertDetails> alertDetails)
        {
            var sb = new StringBuilder(NotificationServices.ReplaceFields(body, dsFields, item.Row));
            foreach (var detail in alertDetails)
                sb.AppendLine().AppendFormat(rm.GetString("FieldChangeLine"), detail.FieldName, detail.OldValue, detail.NewValue);
            return sb.ToString();
        }
    }
}
