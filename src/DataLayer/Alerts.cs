/*
 * Data access for alerts, their sent-item history and the field-change queue, plus starting an
 * external program for an item. Work is claimed through a Locked column: GetAlertForService and
 * GetFieldChangeAlertQueue each set Locked on one row and return it. The caller must release that
 * row again, through UpdateLastRefreshDateTime or Save for an alert and through Delete or Unlock
 * for a queue row. AlertItems records which addresses each item was mailed to; GetPreviousItems
 * reads it, and DeletePreviousListItems and InsertAlertItems rewrite it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Xml.Serialization;

namespace Telrino.OnTime.DataLayer
{
    public class Alert
    {
        public int AlertId { get; set; }
        public string Name { get; set; }
        public int UserId { get; set; }
        public Items.ItemTypes ItemType { get; set; }
        public Alerts.TriggerTypes TriggerType { get; set; }
        public string TriggerDetailsXML { get; set; }
        public Alerts.AlertItemTypes AlertItemType { get; set; }

        /// <summary>
        /// The item, or the saved filter, that the alert watches (see AlertItemType).
        /// </summary>
        public int AlertItemId { get; set; }

        public int NotificationListId { get; set; }
        public DateTime LastRefreshDateTime { get; set; }
        public bool RunProcess { get; set; }
        public string ProcessPath { get; set; }
        public string ProcessArguments { get; set; }

        /// <summary>
        /// A null row gives null. Int, bool and DateTime columns are unboxed directly, so a NULL
        /// there throws InvalidCastException. The nullable text columns use as, so NULL becomes
        /// null, while Name uses ToString, so NULL becomes an empty string.
        /// </summary>
        internal static Alert FromRow(DataRow row)
        {
            return row == null ? null : new Alert
            {
                AlertId = (int)row["AlertId"],
                Name = row["Name"].ToString(),
                UserId = (int)row["UserId"],
                ItemType = (Items.ItemTypes)(int)row["ItemType"],
                TriggerType = (Alerts.TriggerTypes)(int)row["TriggerType"],
                TriggerDetailsXML = row["TriggerDetailsXML"] as string,
                AlertItemType = (Alerts.AlertItemTypes)(int)row["AlertItemType"],
                AlertItemId = (int)row["AlertItemId"],
                NotificationListId = (int)row["NotificationListId"],
                LastRefreshDateTime = (DateTime)row["LastRefreshDateTime"],
                RunProcess = (bool)row["RunProcess"],
                ProcessPath = row["ProcessPath"] as string,
                ProcessArguments = row["ProcessArguments"] as string
            };
        }
    }

    public class Alerts
    {
        /// <summary>
        /// Stored in the database as its int value, so the members must keep their order.
        /// </summary>
        public enum TriggerTypes
        {
            Filter,
            Time,
            FieldChange
        }

        public enum AlertItemTypes
        {
            Item,
            Filter
        }

        /// <summary>
        /// Locks and returns one unlocked Filter or Time alert whose last refresh is older than its
        /// refresh interval (minutes), or null.
        /// </summary>
        public Alert GetAlertForService()
        {
            // The inner SELECT takes the lowest eligible AlertId with FOR UPDATE SKIP LOCKED, so a
            // concurrent worker skips a row that another transaction is claiming, and the outer
            // UPDATE marks that row Locked and returns it in one statement. Example:
            // RefreshInterval 15 and a last refresh at 10:00 make the alert eligible after 10:15.
            // FieldChange alerts are never picked here.
            return Alert.FromRow(Db.FirstRow(
                @"UPDATE Alerts SET Locked = true WHERE AlertId = (SELECT AlertId FROM Alerts WHERE NOT Locked AND TriggerType IN (@p0, @p1)
                  AND LastRefreshDateTime < localtimestamp - RefreshInterval * interval '1 minute' ORDER BY AlertId LIMIT 1 FOR UPDATE SKIP LOCKED)
                  RETURNING *", (int)TriggerTypes.Filter, (int)TriggerTypes.Time));
        }

        public Alert GetAlert(int alertId)
        {
            // Null when the id is unknown; Locked is neither read nor changed.
            return Alert.FromRow(Db.FirstRow("SELECT * FROM Alerts WHERE AlertId = @p0", alertId));
        }

        public void UpdateLastRefreshDateTime(Alert alert)
        {
            // Clearing Locked releases the claim made by GetAlertForService; without it the alert
            // is never selected again.
            Db.Execute("UPDATE Alerts SET LastRefreshDateTime = localtimestamp, Locked = false WHERE AlertId = @p0", alert.AlertId);
        }

        public void Save(Alert alert)
        {
            // Values are bound in order, AlertId as @p0 and the rest as @p1 to @p12. Locked is
            // cleared as well, so a save also releases a claimed alert.
            Db.Execute(@"UPDATE Alerts SET Name = @p1, UserId = @p2, ItemType = @p3, TriggerType = @p4, TriggerDetailsXML = @p5, AlertItemType = @p6,
                         AlertItemId = @p7, NotificationListId = @p8, LastRefreshDateTime = @p9, RunProcess = @p10, ProcessPath = @p11,
                         ProcessArguments = @p12, Locked = false WHERE AlertId = @p0",
                       alert.AlertId, alert.Name, alert.UserId, (int)alert.ItemType, (int)alert.TriggerType, alert.TriggerDetailsXML, (int)alert.AlertItemType,
                       alert.AlertItemId, alert.NotificationListId, alert.LastRefreshDateTime, alert.RunProcess, alert.ProcessPath, alert.ProcessArguments);
        }

        /// <summary>
        /// Item id to the addresses that it was already sent to.
        /// </summary>
        public Dictionary<int, List<string>> GetPreviousItems(int alertId)
        {
            // Rows (5, a), (5, b), (7, a) give {5: [a, b], 7: [a]}; an alert with no rows gives an
            // empty dictionary.
            var items = new Dictionary<int, List<string>>();
            foreach (DataRow row in Db.Fill("SELECT ItemId, EmailAddress FROM AlertItems WHERE AlertId = @p0", alertId).Tables[0].Rows)
            {
                var itemId = (int)row["ItemId"];
                if (!items.ContainsKey(itemId))
                    items.Add(itemId, new List<string>());
                items[itemId].Add(row["EmailAddress"].ToString());
            }
            return items;
        }

        public void DeletePreviousListItems(int alertId, List<int> itemIds)
        {
            // The whole array is one parameter, which ANY matches element by element; an empty
            // list deletes nothing.
            Db.Execute("DELETE FROM AlertItems WHERE AlertId = @p0 AND ItemId = ANY(@p1)", alertId, itemIds.ToArray());
        }

        public void InsertAlertItems(int alertId, Dictionary<int, List<string>> items)
        {
            foreach (var item in items)
            {
                foreach (var address in item.Value)
                    Db.Execute("INSERT INTO AlertItems (AlertId, ItemId, EmailAddress) VALUES (@p0, @p1, @p2)", alertId, item.Key, address);
            }
        }
    }

    public class AlertFilterTrigger
    {
        public int FilterId { get; set; }
        public bool SendRepeatFilterItems { get; set; }
        public bool SendConsolidatedNotification { get; set; }
        public bool IgnoreLastUpdated { get; set; }

        /// <summary>
        /// XmlSerializer expects a root element named AlertFilterTrigger; null xml makes
        /// StringReader throw ArgumentNullException.
        /// </summary>
        public static AlertFilterTrigger Deserialize(string xml)
        {
            using (var reader = new StringReader(xml))
                return (AlertFilterTrigger)new XmlSerializer(typeof(AlertFilterTrigger)).Deserialize(reader);
        }
    }

    public class FieldChangeAlertQueue
    {
        public int FieldChangeAlertQueueId { get; set; }
        public int AlertId { get; set; }
        public int ItemId { get; set; }
        public Items.ItemTypes ItemType { get; set; }

        /// <summary>
        /// A serialized List of FieldChangeAlertDetails.
        /// </summary>
        public string AlertDetailsXML { get; set; }
    }

    public class FieldChangeAlertDetails
    {
        public string FieldName { get; set; }
        public string OldValue { get; set; }
        public string NewValue { get; set; }
    }

    public class FieldChangeAlertQueueHandler
    {
        /// <summary>
        /// Locks and returns the oldest unlocked row, or null.
        /// </summary>
        public FieldChangeAlertQueue GetFieldChangeAlertQueue()
        {
            // Uses the same claim pattern as Alerts.GetAlertForService and takes the lowest
            // unlocked id; the row stays Locked until Delete or Unlock.
            var row = Db.FirstRow(
                @"UPDATE FieldChangeAlertQueue SET Locked = true WHERE FieldChangeAlertQueueId = (SELECT FieldChangeAlertQueueId FROM FieldChangeAlertQueue
                  WHERE NOT Locked ORDER BY FieldChangeAlertQueueId LIMIT 1 FOR UPDATE SKIP LOCKED) RETURNING *");
            return row == null ? null : new FieldChangeAlertQueue
            {
                FieldChangeAlertQueueId = (int)row["FieldChangeAlertQueueId"],
                AlertId = (int)row["AlertId"],
                ItemId = (int)row["ItemId"],
                ItemType = (Items.ItemTypes)(int)row["ItemType"],
                AlertDetailsXML = row["AlertDetailsXML"] as string
            };
        }

        public void Delete(int fieldChangeAlertQueueId)
        {
            Db.Execute("DELETE FROM FieldChangeAlertQueue WHERE FieldChangeAlertQueueId = @p0", fieldChangeAlertQueueId);
        }

        public void Unlock(FieldChangeAlertQueue item)
        {
            Db.Execute("UPDATE FieldChangeAlertQueue SET Locked = false WHERE FieldChangeAlertQueueId = @p0", item.FieldChangeAlertQueueId);
        }
    }

    public class ProcessServices
    {
        readonly int _itemId;
        readonly Items.ItemTypes _itemType;

        public ProcessServices(int itemId, Items.ItemTypes itemType)
        {
            _itemId = itemId;
            _itemType = itemType;
        }

        /// <summary>
        /// Starts the program; [ItemId] and [ItemType] in the arguments become the item's.
        /// </summary>
        public void RunProcess(string path, string arguments)
        {
            // Example: "-i [ItemId] -t [ItemType]" for item 42 of type Defect becomes "-i 42 -t
            // Defect"; null arguments become an empty string.
            var args = (arguments ?? string.Empty).Replace("[ItemId]", _itemId.ToString()).Replace("[ItemType]", _itemType.ToString());
            // With UseShellExecute false the file is started directly as an executable. Disposing
            // the Process only frees its handle and does not wait for the program to exit.
            using (Process.Start(new ProcessStartInfo(path, args) { UseShellExecute = false }))
            {
            }
        }
    }
}
