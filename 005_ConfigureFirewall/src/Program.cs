/*
 * Adds or removes an inbound Windows Firewall allowance for a program by running netsh, choosing
 * the command syntax by OS version. Main reads four arguments and builds an advfirewall rule
 * command for major version 6 or later, or a legacy allowedprogram command for 5.1 and up, then
 * hands it to RunNetSh. Other inputs or systems do nothing, and the process exits with code 0 in
 * every case.
 */
using System;
using Microsoft.Win32;
using System.Diagnostics;

namespace ConfigureFirewall
{
  internal static class Program
  {
    [STAThread]
    private static void Main()
    {
      // GetCommandLineArgs puts the executable path at index 0, so a length of 5 means exactly
      // four user arguments: program path, rule name, operation and scope.
      string[] cl = System.Environment.GetCommandLineArgs();

      if (cl.Length == 5)
      {
        string productexepath = cl[1];
        // Quotes are stripped because the name is wrapped in quotes again inside the netsh
        // command.
        string productname = cl[2].Replace("\"", string.Empty);
        string configureoperation = cl[3];
        string exceptionscopeallow = cl[4];

        if (System.IO.File.Exists(productexepath))
        {
          // Any operation other than exactly ADD, lowercase included, deletes; any scope other
          // than LOCAL allows every remote address.
          bool configureadd = configureoperation == "ADD";
          bool allowsubnetonnly = exceptionscopeallow == "LOCAL";

          if (System.Environment.OSVersion.Platform == PlatformID.Win32NT)
          {
            if (System.Environment.OSVersion.Version.Major >= 6)
            {
              // Windows Vista or later.
              string configureargs = configureadd ?
                string.Format("advfirewall firewall add rule program=\"{0}\" name=\"{1}\" dir=in action=allow enable=yes remoteip={2} profile=domain,public,private,any protocol=tcp,udp",
                  productexepath, productname, allowsubnetonnly ? "localsubnet" : "any") :
                string.Format("advfirewall firewall delete rule program=\"{0}\" name=\"{1}\"", productexepath, productname);

              RunNetSh(configureargs);
            }
            else if (System.Environment.OSVersion.Version.Major == 5 &&
                     System.Environment.OSVersion.Version.Minor >= 1)
            {
              // Windows Xp.
              string configureargs = configureadd ?
                string.Format("firewall add allowedprogram program=\"{0}\" name=\"{1}\" mode=ENABLE scope={2} profile=ALL",
                               productexepath, productname, allowsubnetonnly ? "SUBNET" : "ALL") :
                string.Format("firewall delete allowedprogram program=\"{0}\" profile=ALL", productexepath);

              RunNetSh(configureargs);
            }
          }
        }
      }

      // Exit.
      Environment.Exit(0);
    }

    private static void RunNetSh(string configureArgs)
    {
      Process p = null;
      try
      {
        p = new Process();
        ProcessStartInfo psi = new ProcessStartInfo("netsh", configureArgs);
        psi.WindowStyle = ProcessWindowStyle.Hidden;
        p.StartInfo = psi;
        p.Start();
        // Waits at most 15 seconds; if netsh is still running, execution continues and the Process
        // object is disposed.
        p.WaitForExit(15000);
      }
      catch (Exception ex)
      {
        Console.WriteLine(ex.Message);
      }
      finally
      {
        if (p != null) p.Dispose();
      }
    }
  }
}
