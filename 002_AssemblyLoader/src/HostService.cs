/*
 * Hosts the EdnGateway as a Windows service or, when started interactively, as a console program.
 * In console mode it stops an already running EDN host service, calls OnStart directly, and passes
 * each typed line to the gateway's HandleCommand until that returns false. It then calls OnStop
 * and restarts the host service it stopped. Otherwise ServiceBase.Run hands control to the service
 * control manager, which calls OnStart, OnStop, OnShutdown and OnPowerEvent. The gateway field is
 * set only in OnStart, so the stop and power handlers rely on OnStart having run first.
 */
using EDNLibrary;
using System;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;

namespace AssemblyLoader
{
	internal sealed partial class HostService : ServiceBase
	{
		private EdnGateway gateway;
		[DllImport("kernel32.dll", EntryPoint = "SetConsoleMode")]
		private static extern bool SetConsoleMode(IntPtr handle, HostService.ConsoleMode mode);
		[DllImport("kernel32.dll", EntryPoint = "GetConsoleMode")]
		private static extern bool GetConsoleMode(IntPtr handle, out HostService.ConsoleMode mode);
		[DllImport("kernel32.dll", EntryPoint = "GetStdHandle")]
		private static extern IntPtr GetStdHandle(int handleId);
		public HostService()
		{
			this.ServiceName = StringTable.GetString(-121642657);
			this.EventLog.Log = StringTable.GetString(-121642634);
			this.CanHandlePowerEvent = true;
			this.CanHandleSessionChangeEvent = true;
			// With pausing disabled, the service control manager never calls the OnPause and
			// OnContinue overrides below.
			this.CanPauseAndContinue = false;
			this.CanShutdown = true;
			this.CanStop = true;
		}
		/// <summary>
		/// -10 is the Win32 standard input handle. The mode is read, modified and written back, so
		/// only the echo flag changes and the other console mode bits are kept.
		/// </summary>
		public static void SetEchoInput(bool enable)
		{
			IntPtr handle = HostService.GetStdHandle(-10);
			HostService.ConsoleMode mode;
			HostService.GetConsoleMode(handle, out mode);
			if (enable)
			{
				mode |= HostService.ConsoleMode.EchoInput;
			}
			else
			{
				mode &= ~HostService.ConsoleMode.EchoInput;
			}
			HostService.SetConsoleMode(handle, mode);
		}
		public static void Main(string[] args)
		{
			HostService service = new HostService();
			bool restartHostService = false;
			// Registered before any other startup work, so exceptions thrown during startup also
			// reach the log.
			AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(HostService.OnUnhandledException);
			AssemblyResolver.RegisterAssemblyResolver();
			SemParserLibrary.SemDevice.License.DeveloperName = StringTable.GetString(-121642652);
			SemParserLibrary.SemDevice.License.LicenseCode = StringTable.GetString(-121642739);
			EdnGateway.WriteLog(StringTable.GetString(-121642004) + DateTime.Now + StringTable.GetString(-121642104));
			if (Environment.UserInteractive)
			{
				HostService.SetEchoInput(false);
				// Makes the console at least 100 columns wide with 16384 rows of scrollback.
				Console.SetBufferSize(Math.Max(Console.BufferWidth, 100), 16384);
				if (EDNController.IsEDNHostServiceRunning())
				{
					// Remembers that the installed service was running, so it is started again
					// once the console session ends.
					restartHostService = true;
					Console.Write(StringTable.GetString(-121642068));
					if (EDNController.StopEDNHostService())
					{
						Console.WriteLine(StringTable.GetString(-121642138));
					}
					else
					{
						Console.WriteLine(StringTable.GetString(-121642133));
					}
				}
				Console.WriteLine(StringTable.GetString(-121642214) + DateTime.Now.ToString(StringTable.GetString(-121642540)) + StringTable.GetString(-121642199));
				service.OnStart(args);
				Console.WriteLine(StringTable.GetString(-121641762));
				bool done = false;
				while (!done)
				{
					string text = Console.ReadLine();
					// A false result from HandleCommand ends the loop and leads to shutdown.
					done = !EdnGateway.GetInstance().HandleCommand(text);
				}
				Console.ForegroundColor = ConsoleColor.White;
				Console.WriteLine(StringTable.GetString(-121641746));
				service.OnStop();
				Console.WriteLine(StringTable.GetString(-121641853));
				if (restartHostService)
				{
					Console.Write(StringTable.GetString(-121641809));
					if (EDNController.StartEDNHostService())
					{
						Console.WriteLine(StringTable.GetString(-121642138));
					}
					else
					{
						Console.WriteLine(StringTable.GetString(-121642133));
					}
					Thread.Sleep(1000);
				}
				return;
			}
			ServiceBase.Run(service);
		}
		private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			// The as cast yields null when the thrown object is not an Exception, and WriteLog
			// then receives that null.
			Exception exception = e.ExceptionObject as Exception;
			EdnGateway.WriteLog(exception);
		}
		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
		}
		protected override void OnStart(string[] args)
		{
			base.OnStart(args);
			// The instance returned by ResetInstance is stored, so later stop and power handlers
			// act on the same gateway that was started.
			this.gateway = EdnGateway.ResetInstance();
			this.gateway.Start();
		}
		protected override void OnStop()
		{
			base.OnStop();
			this.gateway.Stop();
		}
		protected override void OnPause()
		{
			base.OnPause();
		}
		protected override void OnContinue()
		{
			base.OnContinue();
		}
		protected override void OnShutdown()
		{
			base.OnShutdown();
			// At system shutdown the service control manager calls OnShutdown instead of OnStop,
			// so the gateway is stopped here as well.
			this.gateway.Stop();
		}
		protected override void OnCustomCommand(int command)
		{
			base.OnCustomCommand(command);
		}
		protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
		{
			// Only Suspend triggers any action. Every status still goes to the base method, whose
			// return value answers the power request.
			if (powerStatus == PowerBroadcastStatus.Suspend)
			{
				this.gateway.SuspendIWrapConnections();
			}
			return base.OnPowerEvent(powerStatus);
		}
		protected override void OnSessionChange(SessionChangeDescription changeDescription)
		{
			base.OnSessionChange(changeDescription);
		}
	}
}
