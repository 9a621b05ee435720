/*
 * Tests time-triggered filter alerts end to end through the alert queue worker, plus the filter
 * string used both as SQL and as a DataView row filter. Insert seeds three defects, two filters, a
 * list of assignee plus external address, and one template. RunDue makes the alert due, runs a
 * worker until the alert is stamped and unlocked, and reduces each stored mail to its recipient
 * and item names. Tests call RunDue repeatedly to see which items are sent again.
 */
using System.Linq;
using Telrino.Common.Utilities;
using Telrino.OnTime.DataLayer;
using Xunit;

namespace Telrino.OnTime.Services.Tests
{
    public class FilterAlertTests
    {
        /// <summary>
        /// Item names looked for in mail bodies; their order sets the order of names in each RunDue
        /// line, for example Alpha,Delta.
        /// </summary>
        static readonly string[] Names = { "Alpha", "Bravo", "Charlie", "Delta" };

        /// <summary>
        /// bool.ToString gives True or False, so it is lowered to the XML boolean form; the trigger
        /// always points at filter 1.
        /// </summary>
        static string Trigger(bool repeat, bool consolidated)
        {
            return "<AlertFilterTrigger><FilterId>1</FilterId><SendRepeatFilterItems>" + repeat.ToString().ToLower() + "</SendRepeatFilterItems>"
                   + "<SendConsolidatedNotification>" + consolidated.ToString().ToLower() + "</SendConsolidatedNotification></AlertFilterTrigger>";
        }

        /// <summary>
        /// Alpha and Bravo match the trigger filter (Status = Open), Charlie does not; the alert watches
        /// saved filter 2 and mails the assignee (AssignedTo token) and one external address.
        /// </summary>
        static void Insert(bool consolidated)
        {
            TestData.Reset();
            TestData.Sql("INSERT INTO Users (FirstName, Email) VALUES ('Ann', 'ann@test'), ('Bob', 'bob@test')");
            TestData.Sql("INSERT INTO Defects (Name, Status, AssignedToId) VALUES ('Alpha', 'Open', 1), ('Bravo', 'Open', 2), ('Charlie', 'Closed', 1)");
            TestData.Sql("INSERT INTO Fields (ItemType, Label, ColumnName) VALUES (0, 'Title', 'Name')");
            TestData.Sql("INSERT INTO Filters (Name) VALUES ('trigger'), ('saved')");
            TestData.Sql("INSERT INTO FilterCriteria (FilterId, ColumnName, Operator, Value) VALUES (1, 'Status', '=', 'Open'), (2, 'AssignedToId', '>', '0')");
            TestData.Sql("INSERT INTO NotificationLists (Name) VALUES ('team')");
            // UserId -1 resolves to the item's AssignedToId, so each item goes to its own assignee
            // as well as the external address.
            TestData.Sql("INSERT INTO NotificationListDetails (NotificationListId, UserType, UserId, EmailAddress) VALUES (1, 0, -1, NULL), (1, 2, 0, 'ext@test')");
            TestData.Sql("INSERT INTO EmailTemplates (TemplateType, UserType, ItemType, DetailType, EmailFrom, EmailSubject, EmailBody) VALUES (0, 0, 0, 0, 'ontime@test', '[AlertName]', 'Item [Title]')");
            TestData.Sql("INSERT INTO Alerts (Name, TriggerType, TriggerDetailsXML, AlertItemType, AlertItemId, NotificationListId) VALUES ('Open defects', 0, @p0, 1, 2, 1)",
                         Trigger(false, consolidated));
        }

        /// <summary>
        /// Makes the alert due since 2000, runs the worker until it is stamped and unlocked, and
        /// returns each mail as "recipient: items".
        /// </summary>
        static string[] RunDue()
        {
            // Setting the refresh time back to 2000 makes the alert due again on each call; the
            // wait then needs a stamp after 2001, which a fresh run sets.
            TestData.Sql("UPDATE Alerts SET LastRefreshDateTime = '2000-01-01'");
            TestData.Run(new AlertQueueWorker(1, Utils.GetResourceManager()),
                         () => TestData.Count("SELECT count(*) FROM Alerts WHERE NOT Locked AND LastRefreshDateTime > '2001-01-01'") == 1);
            // Sorting makes the result comparable regardless of the order in which the mail files
            // are listed.
            return TestData.Mails().Select(m => m.Key + ": " + string.Join(",", Names.Where(n => m.Value.Contains("Item " + n)))).OrderBy(m => m).ToArray();
        }

        [Fact]
        public void DueFilterAlertMailsEachMatchingItemAndRecordsIt()
        {
            Insert(false);
            // Alpha (Ann) and Bravo (Bob) each go to their assignee and the external address, four
            // mails in all, matching four AlertItems rows.
            Assert.Equal(new[] { "ann@test: Alpha", "bob@test: Bravo", "ext@test: Alpha", "ext@test: Bravo" }, RunDue());
            Assert.Equal(4, TestData.Count("SELECT count(*) FROM AlertItems"));
        }

        [Fact]
        public void ItemsAlreadySentAreNotSentAgainUnlessRepeated()
        {
            Insert(false);
            RunDue();
            // With SendRepeatFilterItems false, items already recorded in AlertItems are skipped,
            // so the second run sends nothing.
            Assert.Empty(RunDue());

            // Reopening Charlie makes it match filter 1; it goes to Ann, its assignee, and to the
            // external address.
            TestData.Sql("UPDATE Defects SET Status = 'Open', LastUpdatedDateTime = localtimestamp WHERE Name = 'Charlie'");
            Assert.Equal(new[] { "ann@test: Charlie", "ext@test: Charlie" }, RunDue());

            TestData.Sql("UPDATE Alerts SET TriggerDetailsXML = @p0", Trigger(true, false));
            // With repeats on, all three open items go to their two recipients again: 3 x 2 = 6
            // mails.
            Assert.Equal(6, RunDue().Length);
        }

        [Fact]
        public void ConsolidatedAlertSendsOneMailPerRecipient()
        {
            Insert(true);
            TestData.Sql("INSERT INTO Defects (Name, Status, AssignedToId) VALUES ('Delta', 'Open', 1)");
            // Each recipient gets one mail listing all its items: Ann has Alpha and Delta, the
            // external address has all three.
            Assert.Equal(new[] { "ann@test: Alpha,Delta", "bob@test: Bravo", "ext@test: Alpha,Bravo,Delta" }, RunDue());
        }

        [Fact]
        public void FilterStringServesAsSqlAndRowFilter()
        {
            TestData.Reset();
            // Names with a quote check escaping; only the first row matches both criteria.
            TestData.Sql("INSERT INTO Defects (Name, AssignedToId) VALUES ('O''Brien', 1), ('Other', 1), ('O''Brien', 2)");
            TestData.Sql("INSERT INTO Filters (Name) VALUES ('quote')");
            TestData.Sql("INSERT INTO FilterCriteria (FilterId, ColumnName, Operator, Value) VALUES (1, 'Name', '=', 'O''Brien'), (1, 'AssignedToId', '=', '1')");
            var filter = new Filters().GetByFilterId(1);
            // The prefix qualifies each column, the quote stays doubled and the numeric value
            // stays unquoted.
            Assert.Equal("Defects.Name = 'O''Brien' AND Defects.AssignedToId = 1", filter.GetSqlFilterString("Defects."));

            var items = OnTimeItems.GetOnTimeItems(Items.ItemTypes.Defect);
            Assert.Single(items.GetPageByFilter(0, 1, filter.GetSqlFilterString("Defects.")).Tables[0].Rows);
            var view = items.GetByItemIdWithNames(1).Tables[0].DefaultView;
            // The same filter without a prefix is valid DataView RowFilter syntax and keeps item
            // 1's row.
            view.RowFilter = filter.GetSqlFilterString();
            Assert.Equal(1, view.Count);
        }
    }
}
