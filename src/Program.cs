/*
 * Entry point that runs OnTimeAlertService only when ServiceHelper.InitService succeeds for the
 * Alert service type; otherwise Main returns without starting anything.
 */
using System.ServiceProcess;
using Telrino.OnTime.DataLayer;

namespace Telrino.OnTime.Services
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            if (!ServiceHelper.InitService(ServiceTypes.Alert))
                return;
            
			ServiceBase[] ServicesToRun = new ServiceBase[] 
			{ 
				new OnTimeAlertService() 
			};
			
			ServiceBase.Run(ServicesToRun);
		}
    }
}
