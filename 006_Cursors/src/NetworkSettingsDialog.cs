/*
 * Builds the settings window in code. Its checkboxes and sensor list are bound by path to a
 * NetworkSettingsViewModel that is set as the DataContext. Only the Apply button calls the view
 * model's Apply and then closes the window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace EdnConfigurationUI
{
	/// <summary>
	/// The settings dialog: the node's listeners and the configured sensors, applied with Apply.
	/// </summary>
	public sealed class NetworkSettingsDialog : Window
	{
		public NetworkSettingsDialog(bool advancedDialog)
		{
			// Access servers are searched for every 15000 ms, and the first search starts as soon
			// as the view model is built.
			NetworkSettingsViewModel viewModel = new NetworkSettingsViewModel(new EDNServiceTasks(), string.Empty, 15000) { AdvancedDialog = advancedDialog };
			DataContext = viewModel;
			Title = "EDN Network Settings";
			SizeToContent = SizeToContent.WidthAndHeight;

			StackPanel panel = new StackPanel { Margin = new Thickness(12) };
			panel.Children.Add(CreateCheckBox("Bluetooth sensors", "BluetoothSettings.Enabled"));
			panel.Children.Add(CreateCheckBox("Serial ports", "BluetoothSettings.SerialPortsEnabled"));
			panel.Children.Add(CreateCheckBox("Access servers", "AccessServerSettings.Enabled"));

			ListBox sensors = new ListBox { DisplayMemberPath = "Name", Margin = new Thickness(0, 8, 0, 8) };
			sensors.SetBinding(ItemsControl.ItemsSourceProperty, "BluetoothSettings.BluetoothSensors");
			panel.Children.Add(sensors);

			Button apply = new Button { Content = "Apply", IsDefault = true };
			apply.Click += (sender, e) =>
			{
				// If Apply throws, Close is not reached and the window stays open.
				viewModel.Apply();
				Close();
			};
			panel.Children.Add(apply);
			Content = panel;
		}

		private static CheckBox CreateCheckBox(string label, string path)
		{
			CheckBox checkBox = new CheckBox { Content = label, Margin = new Thickness(0, 2, 0, 2) };
			// IsChecked binds two-way by default, so ticking a box sets the view model's property
			// before Apply reads it.
			checkBox.SetBinding(ToggleButton.IsCheckedProperty, new Binding(path));
			return checkBox;
		}
	}
}
