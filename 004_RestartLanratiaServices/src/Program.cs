/*
 * Controls one Windows service by name from the command line. A first argument of start or stop
 * picks that action, and any other argument, or none, restarts the service. Start and stop both go
 * through one helper that sends the command and waits up to the timeout for the target status. The
 * helper then prints OK or FAILED and returns whether it succeeded. Restart stops the service
 * first only when it currently reads as Running.
 */
using System;
using System.ServiceProcess;

namespace Restart_Lanratia_Services
{
    class Program
    {
        private const string _serviceName = "EDN Node Service";        
        private const int _serviceStateTimeOut = 15000; //15 seconds time out for service state change

        static void Main(string[] args)
        {
            if (args != null && args.Length > 0)
            {
                // ToLower makes the flags case-insensitive, so "-START" also starts the service,
                // while a typo such as "-stp" falls through to a restart.
                if (args[0].ToLower() == "-start")
                {
                    StartEDNHostService();
                }
                else if (args[0].ToLower() == "-stop")
                {
                    StopEDNHostService();
                }
                else
                {
                    RestartEDNHostService();//restart default
                }
            }
            else
                RestartEDNHostService();//restart default
        }

        /// <summary>
        /// Any exception from opening the controller, running the action or waiting is caught and
        /// turned into a false result with FAILED printed.
        /// </summary>
        private static bool WaitForEDNServiceStateChange(ServiceControllerStatus theStatus, Action<ServiceController> serviceAction)
        {
            try
            {
                using (ServiceController theService = new ServiceController(_serviceName))
                {
                    TimeSpan timeout = TimeSpan.FromMilliseconds(_serviceStateTimeOut);

                    serviceAction(theService);

                    // WaitForStatus throws once the 15000 ms timeout passes without reaching
                    // theStatus, which sends control into the catch.
                    theService.WaitForStatus(theStatus, timeout);
                }
            }
            catch
            {
                Console.WriteLine("[FAILED]\r\n");
                return false;//something happened
            }

            Console.WriteLine("[OK]\r\n");

            return true;//service reached the requested state
        }

        //restart service
        public static bool RestartEDNHostService()
        {
            if (IsEDNHostServiceRunning())
            {
                // The && short-circuits, so if the stop fails the start is never attempted.
                return (StopEDNHostService() && StartEDNHostService());
            }
            return StartEDNHostService();            
        }

        //start service
        public static bool StartEDNHostService()
        {
            Console.WriteLine("Starting Lanratia Services..");
            return WaitForEDNServiceStateChange(ServiceControllerStatus.Running, (s) => s.Start());
        }

        //stop service
        public static bool StopEDNHostService()
        {            
            Console.WriteLine("Stopping Lanratia Services..");
            return WaitForEDNServiceStateChange(ServiceControllerStatus.Stopped, (s) => s.Stop());
        }

        //checks if EDN Host service is running
        public static bool IsEDNHostServiceRunning()
        {
            try
            {
                using (ServiceController theService = new ServiceController(_serviceName))
                    return (theService.Status==ServiceControllerStatus.Running);

            }
            catch
            {
                // A failed status query counts as not running, so a restart then only tries a
                // start.
                return false;
            }
        }
    }
}
