/*
 * Drives the field-change alert worker against the test database and also calls its helpers
 * directly. Insert seeds two users, one contact, one defect, field labels, a four-entry
 * notification list, optional mail templates, an alert that runs a shell command, and two queue
 * rows. The first two tests run a fresh worker until a database or standard-error condition holds,
 * then read back the stored mails. The last two build an in-memory defect row and call the token
 * and mail-text helpers without any worker.
 */
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Telrino.Common.Utilities;
using Telrino.OnTime.DataLayer;
using Xunit;

namespace Telrino.OnTime.Services.Tests
{
    public class FieldChangeTests
    {
        /// <summary>
        /// Path the alert's shell command writes the queued item id into; Insert deletes it first
        /// so a file left by an earlier run cannot satisfy the wait.
        /// </summary>
        const string ProcessOutput = "/tmp/ontime-test-process";

        /// <summary>
        /// Serialized list of two field changes, Status New to Open and Owner Ann to Bob, stored on
        /// the live queue row; every mail is expected to carry both as change lines.
        /// </summary>
        const string Details = "<ArrayOfFieldChangeAlertDetails>"
                               + "<FieldChangeAlertDetails><FieldName>Status</FieldName><OldValue>New</OldValue><NewValue>Open</NewValue></FieldChangeAlertDetails>"
                               + "<FieldChangeAlertDetails><FieldName>Owner</FieldName><OldValue>Ann</OldValue><NewValue>Bob</NewValue></FieldChangeAlertDetails>"
                               + "</ArrayOfFieldChangeAlertDetails>";

        /// <summary>
        /// Because Reset restarts identities, Ann and Bob get user ids 1 and 2, Cat gets contact id
        /// 1, and the two queue rows get ids 1 and 2. The list entries are user 1 (Ann), user -1
        /// (the item's AssignedToId, here 2, Bob), contact 1 (Cat) and an external address. With
        /// templates false no EmailTemplates rows exist.
        /// </summary>
        static void Insert(bool templates)
        {
            TestData.Reset();
            File.Delete(ProcessOutput);
            TestData.Sql("INSERT INTO Users (FirstName, Email) VALUES ('Ann', 'ann@test'), ('Bob', 'bob@test')");
            TestData.Sql("INSERT INTO CustomerContacts (FirstName, Email) VALUES ('Cat', 'cat@test')");
            TestData.Sql("INSERT INTO Defects (DefectId, Name, Status, AssignedToId) VALUES (7, 'Crash on save', 'Open', 2)");
            TestData.Sql("INSERT INTO Fields (ItemType, Label, ColumnName) VALUES (0, 'Title', 'Name'), (0, 'State', 'Status')");
            TestData.Sql("INSERT INTO NotificationLists (Name) VALUES ('team')");
            TestData.Sql("INSERT INTO NotificationListDetails (NotificationListId, UserType, UserId, EmailAddress) VALUES (1, 0, 1, NULL), (1, 0, -1, NULL), (1, 1, 1, NULL), (1, 2, 0, 'ext@test')");
            if (templates)
                TestData.Sql("INSERT INTO EmailTemplates (TemplateType, UserType, ItemType, DetailType, EmailFrom, EmailSubject, EmailBody) VALUES "
                             + "(1, 0, 0, 1, 'ontime@test', '[AlertName]: [Title]', 'Engineers: [Title] is [State]'), (1, 1, 0, 1, 'ontime@test', '[AlertName]', 'Customers: [Title]')");
            // [ItemId] in the arguments is replaced before /bin/sh runs, so the output file should
            // end up holding 7.
            TestData.Sql("INSERT INTO Alerts (Name, TriggerType, NotificationListId, RunProcess, ProcessPath, ProcessArguments) VALUES ('Changed', 2, 1, true, '/bin/sh', @p0)",
                         "-c \"echo [ItemId] > " + ProcessOutput + "\"");
            TestData.Sql("INSERT INTO FieldChangeAlertQueue (AlertId, ItemId) VALUES (99, 7)"); // its alert was deleted
            TestData.Sql("INSERT INTO FieldChangeAlertQueue (AlertId, ItemId, ItemType, AlertDetailsXML) VALUES (1, 7, 0, @p0)", Details);
        }

        static FieldChangeAlertQueueWorker Worker() => new FieldChangeAlertQueueWorker(1, Utils.GetResourceManager());

        [Fact]
        public void QueuedChangeRunsProgramMailsEachUserTypeAndIsDeleted()
        {
            Insert(true);
            // The worker is stopped only once both queue rows, including the one whose alert no
            // longer exists, are gone.
            TestData.Run(Worker(), () => TestData.Count("SELECT count(*) FROM FieldChangeAlertQueue") == 0);

            // Polled rather than read once, so the check does not depend on the program having
            // finished at the moment the queue emptied.
            TestData.WaitFor(() => File.Exists(ProcessOutput) && File.ReadAllText(ProcessOutput).Trim() == "7");
            var mails = TestData.Mails().ToDictionary(m => m.Key, m => m.Value);
            // Ann and Bob share one mail with two envelope recipients, while the contact and the
            // external address each get their own; the external address gets the engineer template
            // text.
            Assert.Equal(new[] { "ann@test, bob@test", "cat@test", "ext@test" }, mails.Keys.OrderBy(k => k));
            Assert.Contains("Subject: Changed: Crash on save", mails["ann@test, bob@test"]);
            Assert.Contains("Engineers: Crash on save is Open", mails["ext@test"]);
            Assert.Contains("Customers: Crash on save", mails["cat@test"]);
            foreach (var mail in mails.Values)
            {
                Assert.Contains("Status: New -> Open", mail);
                Assert.Contains("Owner: Ann -> Bob", mail);
            }
        }

        [Fact]
        public void MissingTemplatePublishesErrorAndKeepsRow()
        {
            Insert(false);
            var error = new StringWriter();
            var standardError = System.Console.Error;
            // Errors are published to standard error, so it is redirected into a buffer and
            // restored in finally so later tests write to the real stream.
            System.Console.SetError(error);
            try
            {
                // Row 2 is the queue row whose alert exists; the run ends once an error naming it
                // appears.
                TestData.Run(Worker(), () => error.ToString().Contains("FieldChangeAlertQueueId: 2"));
            }
            finally
            {
                System.Console.SetError(standardError);
            }
            // One of the two rows remains and no mail was stored, so the failed row sent nothing.
            Assert.Equal(1, TestData.Count("SELECT count(*) FROM FieldChangeAlertQueue"));
            Assert.Empty(TestData.Mails());
        }

        /// <summary>
        /// A one-row table with just the columns the helper tests read: AssignedToId 2 and Name
        /// Crash.
        /// </summary>
        static DataRow Defect()
        {
            var table = new DataTable();
            table.Columns.Add("AssignedToId", typeof(int));
            table.Columns.Add("Name");
            return table.Rows.Add(2, "Crash");
        }

        [Fact]
        public void TokenTakesItemValueAndPlainIdStays()
        {
            var row = Defect();
            // -1 takes the row's AssignedToId, giving 2; -2 yields an empty string for this row; a
            // non-negative id such as 5 comes back unchanged.
            Assert.Equal("2", Tokens.GetSpecialTokenValue(row, FieldRecordTypes.Defect, "-1"));
            Assert.Equal(string.Empty, Tokens.GetSpecialTokenValue(row, FieldRecordTypes.Defect, "-2"));
            Assert.Equal("5", Tokens.GetSpecialTokenValue(row, FieldRecordTypes.Defect, "5"));
        }

        [Fact]
        public void MailTextReplacesLabelsAndAppendsChangeLines()
        {
            var item = new OnTimeItem { ItemType = Items.ItemTypes.Defect, Row = Defect() };
            var fields = new DataSet();
            // Maps label Title to column Name, so [Title] becomes the row's Name, Crash.
            fields.Tables.Add().Columns.AddRange(new[] { new DataColumn("Label"), new DataColumn("ColumnName") });
            fields.Tables[0].Rows.Add("Title", "Name");
            var template = new EmailTemplate { EmailSubject = "[AlertName] [Title]" };
            var details = new List<FieldChangeAlertDetails> { new FieldChangeAlertDetails { FieldName = "Status", OldValue = "New", NewValue = "Open" } };

            // In the subject [AlertName] takes the passed alert name, Watch, and [Title] takes
            // Crash.
            Assert.Equal("Watch Crash", NotificationServices.GetEmailSubject(template, NotificationServices.DetailType.NotificationType,
                                                                              NotificationServices.DetailChangeType.Unknown, item, fields, null, null, "Watch"));
            // The body replaces [Title] but leaves [AlertName] as literal text, then appends one
            // line per change after a newline, here Status: New -> Open.
            Assert.Equal("Crash [AlertName]" + System.Environment.NewLine + "Status: New -> Open",
                         AlertServices.GetFieldChangeNotificationBody("[Title] [AlertName]", UserTypes.Engineer, null, item, template, fields, null,
                                                                      Utils.GetResourceManager(), details));
        }
    }
}
