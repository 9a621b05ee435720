using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Telrino.OnTime.DataLayer;
using Telrino.OnTime.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Telrino.OnTime.Services.Tests
{
    /// <summary>
    /// Rows in and out of the run.sh database, and the mails that the SMTP server stored.
    /// </summary>
    static class TestData
    {
        const string MailDir = "/tmp/ontime-mail/new";

        public static void Reset()
        {
            Db.Execute(@"TRUNCATE Users, CustomerContacts, Defects, Fields, Filters, FilterCriteria, NotificationLists, NotificationListDetails,
                         EmailTemplates, Alerts, AlertItems, FieldChangeAlertQueue RESTART IDENTITY");
            Mails();
        }

        public static void Sql(string sql, params object[] values)
        {
            Db.Execute(sql, values);
        }

        public static long Count(string sql, params object[] values)
        {
            return (long)Db.FirstRow(sql, values)[0];
        }

        /// <summary>
        /// Takes each stored mail, as its envelope recipients (X-RcptTo) and its whole text.
        /// </summary>
        public static List<KeyValuePair<string, string>> Mails()
        {
            var mails = new List<KeyValuePair<string, string>>();
            foreach (var file in Directory.GetFiles(MailDir))
            {
                var text = File.ReadAllText(file);
                var start = text.IndexOf("X-RcptTo: ", StringComparison.Ordinal) + 10;
                mails.Add(new KeyValuePair<string, string>(text.Substring(start, text.IndexOf('\n', start) - start).Trim(), text));
                File.Delete(file);
            }
            return mails;
        }

        public static void WaitFor(Func<bool> done)
        {
            var watch = Stopwatch.StartNew();
            while (!done() && watch.Elapsed < TimeSpan.FromSeconds(30))
                Thread.Sleep(100);
            Assert.True(done());
        }

        /// <summary>
        /// Starts the worker, waits until done holds, then stops it.
        /// </summary>
        public static void Run<T>(QueueProcessor<T> worker, Func<bool> done) where T : class
        {
            worker.Start();
            try
            {
                WaitFor(done);
            }
            finally
            {
                worker.Stop();
            }
        }
    }
}
