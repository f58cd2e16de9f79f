using System.Configuration.Install;
using System.ServiceProcess;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ComponentModel;

namespace SMServices
{
    //Provides installer features using .NET InstallerUtil.exe to command install/uninstall of the Windows service.
    [RunInstaller(true)]
    public class WindowsServiceInstaller : Installer
    {
        public WindowsServiceInstaller()
        {
            ServiceProcessInstaller processInstaller = new ServiceProcessInstaller();
            ServiceInstaller serviceInstaller = new ServiceInstaller();

            //service will be run using the Local System account.
            processInstaller.Account = ServiceAccount.LocalSystem;
            processInstaller.Username = null;
            processInstaller.Password = null;

            serviceInstaller.DisplayName = "Lanratia Subject Management Service";
            serviceInstaller.StartType = ServiceStartMode.Automatic;

            //must match the service name in ServiceBase class.
            serviceInstaller.ServiceName = "EQSubjectManagementService";
            serviceInstaller.Description = "Provides the core services for Lanratia subject resource management.";

            Installers.Add(processInstaller);
            Installers.Add(serviceInstaller);
        }
    }
}
