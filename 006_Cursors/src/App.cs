using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using System.Windows;
using System.Windows.Threading;

using EDNLibrary;

using EdnConfigurationUI;

using SemParserLibrary;

using WrapServerUtilities;

namespace Cursors
{
	public sealed partial class App : Application
	{
		private EDNConfigurationUI.ProgressScreen progressScreen;

		private static EDNServiceTasks serviceTasks;

		private static NetworkSettingsViewModel settingsViewModel;

		private static BluetoothDevicePickerServices pickerServices;

		private static BluetoothDevicePickerViewModel pickerViewModel;

		private static string configurationFile;

		private bool contentLoaded;

		public App(bool handleExceptions)
		{
			if (handleExceptions)
			{
				AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
				Dispatcher.UnhandledException += OnDispatcherUnhandledException;
				DispatcherUnhandledException += OnDispatcherUnhandledException;
			}

			Exit += OnApplicationExit;
		}

		private static readonly SingleInstanceHost singleInstance = new SingleInstanceHost(StringResolver.bk(-476042073));

		protected override void OnStartup(StartupEventArgs e)
		{
			base.OnStartup(e);

			progressScreen = new EDNConfigurationUI.ProgressScreen();
			progressScreen.Show();

			bool closeProgress = true;
			try
			{
				if (TryLoadConfigurationFile(e.Args))
				{
					closeProgress = false;
					Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
					return;
				}

				if (TryStartSensorDiscovery(e.Args))
				{
					closeProgress = false;
					Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
					return;
				}

				if (singleInstance.IsFirstInstance() == true)
				{
					singleInstance.SetDispatcher(Dispatcher);
					singleInstance.AddArgumentsReceivedHandler(OnSecondInstanceStarted);
					singleInstance.StartListening();
				}
				else
				{
					try
					{
						singleInstance.SendArguments(e.Args);
						Current.Shutdown();
						return;
					}
					catch (Exception)
					{
					}
				}

				NetworkSettingsDialog dialog = new NetworkSettingsDialog(ContainsDialogSwitch(e.Args));
				dialog.Show();

				MainWindow = dialog;
			}
			finally
			{
				if (closeProgress)
				{
					progressScreen.Close();
				}
			}
		}

		private static bool ContainsDialogSwitch(string[] args)
		{
			bool found = false;

			foreach (string arg in args)
			{
				if (arg.Contains(StringResolver.bk(-476042103)))
				{
					found = true;
					break;
				}
			}

			return found;
		}

		private bool TryStartSensorDiscovery(string[] args)
		{
			bool found = false;

			foreach (string arg in args)
			{
				if (arg.Contains(StringResolver.bk(-476042096)))
				{
					found = true;
					break;
				}
			}

			if (found)
			{
				progressScreen.UpdateMessage(StringResolver.bk(-476042081));

				pickerServices = new BluetoothDevicePickerServices();
				pickerServices.DiscoveryComplete += OnSensorListingComplete;
				pickerServices.SensorDiscovered += OnSensorDiscovered;

				pickerViewModel = new BluetoothDevicePickerViewModel(pickerServices);
			}

			return found;
		}

		private static void OnSensorDiscovered(object sender, LanratiaBluetoothInfoEventArgs e)
		{
			Console.WriteLine(StringResolver.bk(-476041987) + e.Info.Name + StringResolver.bk(-476042030) + e.Info.AddressNoBrackets);
		}

		private static void OnSensorListingComplete(object sender, EventArgs e)
		{
			Console.WriteLine(StringResolver.bk(-476042022));

			if (Application.Current.Dispatcher != null)
			{
				Dispatcher dispatcher = Application.Current.Dispatcher;

				dispatcher.BeginInvoke(new Action(
					delegate
					{
						Application.Current.Shutdown();
						return;
					}));
			}
			else
			{
				Application.Current.Shutdown();
			}
		}

		private bool TryLoadConfigurationFile(string[] args)
		{
			string fileName = null;

			bool found = false;
			try
			{
				foreach (string arg in args)
				{
					if (found == true)
					{
						fileName = arg;
						break;
					}

					if (arg.Contains(StringResolver.bk(-476042196)))
					{
						found = true;
					}
				}

				if (found)
				{
					if (File.Exists(fileName))
					{
						progressScreen.UpdateMessage(StringResolver.bk(-476042181));

						configurationFile = fileName;

						serviceTasks = new EDNServiceTasks();
						settingsViewModel = new NetworkSettingsViewModel(serviceTasks, string.Empty, 15000);

						pickerServices = new BluetoothDevicePickerServices();
						pickerServices.DiscoveryComplete += OnConfigurationDiscoveryComplete;

						pickerViewModel = new BluetoothDevicePickerViewModel(pickerServices);
					}
					else
					{
						MessageBox.Show(StringResolver.bk(-476042219) + fileName, StringResolver.bk(-476042116), MessageBoxButton.OK, MessageBoxImage.Asterisk);
						found = false;
					}
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message);
				found = false;
			}


			return found;
		}

		private static void OnConfigurationDiscoveryComplete(object sender, EventArgs e)
		{
			try
			{
				List<string> serialPorts = new List<string>();
				Dictionary<string, Dictionary<string, string>> accessServers = new Dictionary<string, Dictionary<string, string>>();
				Dictionary<string, LanratiaBluetoothSensorInfo> osSensors = new Dictionary<string, LanratiaBluetoothSensorInfo>();
				Dictionary<string, LanratiaBluetoothSensorInfo> iWrapSensors = new Dictionary<string, LanratiaBluetoothSensorInfo>();

				using (StreamReader reader = File.OpenText(configurationFile))
				{
					settingsViewModel.BluetoothSettings.Refresh();

					for (string line = reader.ReadLine(); line != null; line = reader.ReadLine())
					{
						string sensorName = line.ToUpper().Trim().Split(',')[0].TrimStart('0');
						string[] fields = line.ToUpper().Trim().Split(',');
						int fieldCount = fields.Length;
						if (fieldCount > 1)
						{
							if (fields[1].StartsWith(StringResolver.bk(-476042150)))
							{
								string serverSerial = fields[1].Substring(14);

								string sensorAddress = null;
								if (fieldCount > 2)
								{
									sensorAddress = fields[2];
								}
								else
								{
									LanratiaBluetoothSensorInfo sensor = settingsViewModel.BluetoothSettings.BluetoothSensors.FirstOrDefault(candidate => candidate.Name.Contains(sensorName));

									if (sensor == null)
									{
										sensor = pickerViewModel.DiscoveredDevices.FirstOrDefault(candidate => candidate.Name.Contains(sensorName));
									}

									if (sensor != null)
									{
										sensorAddress = sensor.Address;
									}
									else
									{
										MessageBox.Show(StringResolver.bk(-476041811) + sensorName + StringResolver.bk(-476041753) + serverSerial, StringResolver.bk(-476041744), MessageBoxButton.OK);
									}
								}

								if (sensorAddress != null)
								{
									if (!accessServers.ContainsKey(serverSerial))
									{
										accessServers.Add(serverSerial, new Dictionary<string, string>());
									}

									accessServers[serverSerial][sensorName] = sensorAddress;
								}
							}

							else if (fields[1].StartsWith(StringResolver.bk(-476041784)))
							{
								serialPorts.Add(fields[1]);
							}

							else if (fields[1].StartsWith(StringResolver.bk(-476041770)))
							{
								LanratiaBluetoothSensorInfo sensor = settingsViewModel.BluetoothSettings.BluetoothSensors.FirstOrDefault(candidate => candidate.Name.Contains(sensorName));

								if (sensor == null)
								{
									sensor = pickerViewModel.DiscoveredDevices.FirstOrDefault(candidate => candidate.Name.Contains(sensorName));
								}

								if (sensor != null)
								{
									osSensors[sensorName] = sensor;
								}
								else
								{
									MessageBox.Show(StringResolver.bk(-476041952) + sensorName, StringResolver.bk(-476041744), MessageBoxButton.OK);
								}
							}

							else if (fields[1].StartsWith(StringResolver.bk(-476041980)))
							{
								LanratiaBluetoothSensorInfo sensor = settingsViewModel.BluetoothSettings.BluetoothSensors.FirstOrDefault(candidate => candidate.Name.Contains(sensorName));

								if (sensor == null)
								{
									sensor = pickerViewModel.DiscoveredDevices.FirstOrDefault(candidate => candidate.Name.Contains(sensorName));
								}

								if (sensor != null)
								{
									iWrapSensors[sensorName] = sensor;
								}
								else
								{
									MessageBox.Show(StringResolver.bk(-476041952) + sensorName, StringResolver.bk(-476041744), MessageBoxButton.OK);
								}
							}
						}
					}
				}

				foreach (BluetoothSerialPortInfo port in settingsViewModel.BluetoothSettings.SerialPorts)
				{
					port.Enabled = false;
				}

				if (serialPorts.Count > 0)
				{
					settingsViewModel.BluetoothSettings.SerialPortsEnabled = true;
					SerialListenerInfo serialInfo = serviceTasks.GetEDNSerialInfo(string.Empty);
					serialInfo.AllowBluetoothConnections = true;

					foreach (string portId in serialPorts)
					{
						if (!serialInfo.AcceptedPorts.Contains(portId))
						{
							serialInfo.AcceptedPorts.Add(portId);
						}

						BluetoothSerialPortInfo portInfo = settingsViewModel.BluetoothSettings.SerialPorts.FirstOrDefault(candidate => candidate.PortId == portId);
						if (portInfo != null)
						{
							portInfo.Enabled = true;
						}
					}
				}

				if (accessServers.Count > 0)
				{
					settingsViewModel.AccessServerSettings.Enabled = true;
					foreach (KeyValuePair<string, Dictionary<string, string>> server in accessServers)
					{
						AccessServerSettingsInfo.AccessServerInstanceInfo serverInstance = settingsViewModel.AccessServerSettings.DetectedAccessServers.FirstOrDefault(candidate => candidate.ServerInfo.SerialNumber == server.Key);

						if (serverInstance != null)
						{
							serverInstance.ServerInfo.ClearConnections();

							int bestMatch = -1;
							System.Net.IPAddress bindAddress = null;
							if (settingsViewModel.AccessServerSettings.TcpBinding != StringResolver.bk(-476041967))
							{
								if (settingsViewModel.AccessServerSettings.TcpBinding == StringResolver.bk(-476041888))
								{
									string serverAddress = StringResolver.bk(-476041867);
									try
									{
										serverAddress = serverInstance.ServerInfo.IPAddress.ToString();
									}
									catch
									{ }

									foreach (string option in settingsViewModel.AccessServerSettings.TcpBindingOptions)
									{
										if (System.Net.IPAddress.TryParse(option, out System.Net.IPAddress parsedOption))
										{
											// The option and the server address agree up to the first differing
											// character, or up to the end of the shorter of the two.
											for (int index = 0; index <= option.Length; index++)
											{
												if (index == option.Length || serverAddress.Length <= index || serverAddress[index] != option[index])
												{
													if (index <= bestMatch)
													{
														break;
													}

													bestMatch = index;
													System.Net.IPAddress.TryParse(option, out bindAddress);
													break;
												}
											}
										}
									}
								}

								if (bindAddress == null)
								{
									System.Net.IPAddress.TryParse(settingsViewModel.AccessServerSettings.TcpBinding, out bindAddress);
								}

								if (bindAddress != null)
								{
									WrapConnectionInfo connection = new WrapConnectionInfo();
									connection.TargetPort = settingsViewModel.AccessServerSettings.TcpPort;
									connection.ServiceProfile = 1;
									connection.TargetIPAddress = bindAddress;

									connection.BTDeviceAddress = server.Value.Select(entry => entry.Value).ToList();  // no guarantee order of Addresses are same as Serials

									serverInstance.ServerInfo.AddConnection(connection);
								}
							}
						}
						else
						{
							MessageBox.Show(StringResolver.bk(-476041913) + server.Key, StringResolver.bk(-476041553), MessageBoxButton.OK, MessageBoxImage.Asterisk);
						}
					}
				}

				foreach (LanratiaBluetoothSensorInfo sensor in settingsViewModel.BluetoothSettings.BluetoothSensors)
				{
					sensor.Enabled = false;
				}

				if (osSensors.Count > 0)
				{
					settingsViewModel.BluetoothSettings.Enabled = true;
					settingsViewModel.BluetoothSettings.OsBT = true;
					serviceTasks.GetEDNBluetoothInfo(string.Empty).Enabled = true;

					foreach (KeyValuePair<string, LanratiaBluetoothSensorInfo> entry in osSensors)
					{
						if (!settingsViewModel.BluetoothSettings.BluetoothSensors.Contains(entry.Value))
						{
							settingsViewModel.BluetoothSettings.BluetoothSensors.Add(entry.Value);
						}

						entry.Value.Enabled = true;
					}
				}

				if (iWrapSensors.Count > 0)
				{
					settingsViewModel.BluetoothSettings.Enabled = true;
					settingsViewModel.BluetoothSettings.OsBT = false;
					settingsViewModel.BluetoothSettings.IWrapBT = true;
					serviceTasks.GetEDNBluetoothInfo(string.Empty).Enabled = true;

					foreach (KeyValuePair<string, LanratiaBluetoothSensorInfo> entry in iWrapSensors)
					{
						if (!settingsViewModel.BluetoothSettings.BluetoothSensors.Contains(entry.Value))
						{
							settingsViewModel.BluetoothSettings.BluetoothSensors.Add(entry.Value);
						}

						entry.Value.Enabled = true;
					}
				}

				settingsViewModel.Apply();
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message);
			}

			if (Application.Current.Dispatcher != null)
			{
				Application.Current.Dispatcher.BeginInvoke(new Action(
					delegate
					{
						Application.Current.Shutdown();
						return;
					}));
			}
			else
			{
				Application.Current.Shutdown();
			}
		}

		private void OnApplicationExit(object sender, ExitEventArgs e)
		{
			SemBluetoothConnection.CloseBluetoothStack();

			System.Diagnostics.Trace.Flush();
		}

		private void OnDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			HandleFatalException(e.ExceptionObject as Exception);
		}

		private void HandleFatalException(Exception exception)
		{
			Window placeholderWindow = null;
			if (MainWindow == null)
			{
				placeholderWindow = new Window();
				placeholderWindow.Width = 1;
				placeholderWindow.Height = 1;
				placeholderWindow.ShowInTaskbar = false;
				placeholderWindow.Title = string.Empty;
				placeholderWindow.WindowStyle = WindowStyle.None;
				placeholderWindow.Show();

				MainWindow = placeholderWindow;
			}

			EQResources.ResourceVersionInfo versionInfo = new EQResources.ResourceVersionInfo();

			MessageBox.Show(StringResolver.bk(-476041539) + exception.Message + StringResolver.bk(-476041519), StringResolver.bk(-476041665), MessageBoxButton.OK, MessageBoxImage.Asterisk);
			Console.WriteLine(StringResolver.bk(-476041702) + exception.Message + StringResolver.bk(-476041611) + exception.StackTrace + StringResolver.bk(-476041611) + versionInfo.GetVersion());

			if (placeholderWindow != null)
			{
				placeholderWindow.Close();
			}

			System.Threading.Thread.Sleep(5000);

			Environment.Exit(1);
		}

		private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
		{
			HandleFatalException(e.Exception);
		}

		private void OnSecondInstanceStarted(object sender, PayloadEventArgs<string[]> e)
		{
			if (MainWindow == null)
			{
				return;
			}

			try
			{
				if (MainWindow.WindowState == WindowState.Minimized)
				{
					MainWindow.WindowState = WindowState.Normal;
				}

				MainWindow.Activate();

				if (MainWindow.DataContext is NetworkSettingsViewModel viewModel)
				{
					bool hasSwitch = ContainsDialogSwitch(e.GetPayload());
					viewModel.AdvancedDialog |= !hasSwitch;
				}
			}
			catch (Exception)
			{}
		}

#region Application Entry Point

		[System.Diagnostics.DebuggerNonUserCode()]
		[System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
		public void InitializeComponent()
		{
			if (contentLoaded)
			{
				return;
			}

			contentLoaded = true;
			System.Uri resourceLocator = new System.Uri(StringResolver.bk(-476041604), System.UriKind.Relative);
			System.Windows.Application.LoadComponent(this, resourceLocator);
		}

		[System.STAThreadAttribute()]
		[System.Diagnostics.DebuggerNonUserCode()]
		[System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
		public static void Main()
		{
			App app = new App(true);
			app.InitializeComponent();
			app.Run();
		}

#endregion
	}
}
