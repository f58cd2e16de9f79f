using System;
using System.ServiceProcess;

namespace SMServices
{
    /// <summary>
    /// The Windows service of the Subject Management Service; in a console it runs in-process and
    /// reads commands until one ends it.
    /// </summary>
    internal sealed class SMWindowsServiceHost : ServiceBase
    {
        public SMWindowsServiceHost()
        {
            // Must match the service name WindowsServiceInstaller installs.
            this.ServiceName = "EQSubjectManagementService";
            this.CanHandlePowerEvent = true;
        }

        public static void Main(string[] args)
        {
            EdmSchemaResources.Register();
            SMWindowsServiceHost service = new SMWindowsServiceHost();
            if (Environment.UserInteractive)
            {
                service.OnStart(args);
                while (ServiceCore.Instance.ParseInputQuery(Console.ReadLine()))
                {
                }

                service.OnStop();
                return;
            }

            ServiceBase.Run(service);
        }

        protected override void OnStart(string[] args)
        {
            ServiceCore.Instance.StartServices();
        }

        protected override void OnStop()
        {
            ServiceCore.Instance.StopServices();
        }

        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            if (powerStatus == PowerBroadcastStatus.Suspend)
            {
                ServiceCore.Instance.PowerSuspend();
            }

            return base.OnPowerEvent(powerStatus);
        }
    }
}
