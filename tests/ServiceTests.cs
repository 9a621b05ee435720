/*
 * Checks the alert service and the QueueProcessor base it builds on. One test starts the real
 * service and waits until both the field-change queue row and the time alert are handled. The
 * others drive a small Probe subclass whose GetWorkItem is a delegate, to test stopping while an
 * item is being fetched and recovery from a fetch that throws.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using Telrino.OnTime.DataLayer;
using Xunit;

namespace Telrino.OnTime.Services.Tests
{
    public class ServiceTests
    {
        /// <summary>
        /// OnStart and OnStop are protected, so they are found on ServiceBase by reflection; Invoke
        /// still dispatches to the service's override.
        /// </summary>
        static void Call(ServiceBase service, string method, params object[] args)
        {
            typeof(ServiceBase).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, args);
        }

        [Fact]
        public void StartedServicePollsBothQueuesUntilStopped()
        {
            TestData.Reset();
            TestData.Sql("INSERT INTO Alerts (Name, TriggerType) VALUES ('field change', 2), ('time', 1)");
            TestData.Sql("INSERT INTO FieldChangeAlertQueue (AlertId, ItemId) VALUES (1, 1)");

            // Service setup has to report success before the service is built and started.
            Assert.True(ServiceHelper.InitService(ServiceTypes.Alert));
            using (var service = new OnTimeAlertService())
            {
                Call(service, "OnStart", new object[] { new string[0] });
                TestData.WaitFor(() => TestData.Count("SELECT count(*) FROM FieldChangeAlertQueue") == 0
                                       && TestData.Count("SELECT count(*) FROM Alerts WHERE LastRefreshDateTime > '2001-01-01' AND NOT Locked") == 1);
                Call(service, "OnStop");
            }
        }

        /// <summary>
        /// Records which items were processed and which were unlocked without processing, with the
        /// fetch supplied by each test.
        /// </summary>
        sealed class Probe : QueueProcessor<string>
        {
            public Func<string> Next;
            public readonly List<string> Processed = new List<string>();
            public readonly List<string> Unlocked = new List<string>();

            public Probe() : base(0)
            {
            }

            protected override string GetWorkItem() => Next();
            protected override void ProcessItem(string item) => Processed.Add(item);
            protected override void UnlockItemWithoutProcessing(string item) => Unlocked.Add(item);
        }

        [Fact]
        public void ItemTakenAfterStopIsUnlockedAndStopTwiceIsSafe()
        {
            var taken = new ManualResetEventSlim();
            var release = new ManualResetEventSlim();
            var probe = new Probe { Next = () => { taken.Set(); release.Wait(); return "item"; } };
            probe.Start();
            taken.Wait();
            // Stop runs on another thread while the fetch is blocked; the pause lets it begin
            // before the item is released, so the item arrives after stopping started.
            var stopping = new Thread(probe.Stop);
            stopping.Start();
            Thread.Sleep(300);
            release.Set();
            stopping.Join();

            // An item fetched after Stop began is unlocked, not processed.
            Assert.Equal(new[] { "item" }, probe.Unlocked);
            Assert.Empty(probe.Processed);
            // A second Stop and then Dispose must not throw.
            probe.Stop();
            probe.Dispose();
        }

        [Fact]
        public void ErrorFromGetWorkItemDoesNotEndTheLoop()
        {
            var calls = 0;
            // The first fetch throws, the second returns an item and later ones return null for no
            // work.
            var probe = new Probe { Next = () => ++calls == 1 ? throw new InvalidOperationException("no queue") : calls == 2 ? "item" : null };
            TestData.Run(probe, () => probe.Processed.Count == 1);
            Assert.Equal("item", probe.Processed[0]);
        }
    }
}
