/*
 * Windows service that hosts the two alert queue workers. Both are built in the constructor with a
 * shared resource manager and the same sleep interval, started in OnStart, and stopped in OnStop
 * and Dispose.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.ServiceProcess;
using Telrino.Common.Utilities;
using Telrino.OnTime.DataLayer;

namespace Telrino.OnTime.Services
{
    public class OnTimeAlertService : ServiceBase
    {
        private const int SleepInterval = 30;
        #region Variables
        private readonly AlertQueueWorker _alertQueueWorker;
        readonly FieldChangeAlertQueueWorker _fieldChangeAlertQueueWorker;
        private IContainer components;
        #endregion

		public OnTimeAlertService()
		{
			InitializeComponent();

			// Set once here, before either worker is created.
			GlobalSettings.CacheTimeout = 300000;

			var rm = Utils.GetResourceManager();

			_fieldChangeAlertQueueWorker = new FieldChangeAlertQueueWorker(SleepInterval, rm);
			_alertQueueWorker = new AlertQueueWorker(SleepInterval, rm);
		}

        #region Protected Methods
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                    components.Dispose();

                if (_alertQueueWorker != null)
                {
                    // Each worker is stopped before being disposed.
                    _alertQueueWorker.Stop();
                    _alertQueueWorker.Dispose();
                }

                if (_fieldChangeAlertQueueWorker != null)
                {
                    _fieldChangeAlertQueueWorker.Stop();
                    _fieldChangeAlertQueueWorker.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        protected override void OnStart(string[] args)
        {
            base.OnStart(args);

            // The field-change worker starts first and is also stopped first in OnStop.
            _fieldChangeAlertQueueWorker.Start();
            _alertQueueWorker.Start();
            Console.WriteLine(ServiceName + " started");
        }

        protected override void OnStop()
        {
            _fieldChangeAlertQueueWorker.Stop();
            _alertQueueWorker.Stop();
            Console.WriteLine(ServiceName + " stopped");
            base.OnStop();
        }
        #endregion

        private void InitializeComponent()
        {
            this.components = new Container();
            this.ServiceName = "OnTimeAlertService" + Utils.GetAssemblyVersionMajMin(Assembly.GetExecutingAssembly());
            CanPauseAndContinue = false;
        }
    }
}
