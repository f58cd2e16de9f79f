using System.Windows;
using System.Windows.Controls;

namespace EDNConfigurationUI
{
	/// <summary>
	/// A small window that shows what the program is doing while it starts.
	/// </summary>
	public sealed class ProgressScreen : Window
	{
		private readonly TextBlock message = new TextBlock { Margin = new Thickness(20) };

		public ProgressScreen()
		{
			Width = 360;
			Height = 120;
			WindowStyle = WindowStyle.ToolWindow;
			WindowStartupLocation = WindowStartupLocation.CenterScreen;
			Content = message;
		}

		public void UpdateMessage(string text)
		{
			Dispatcher.Invoke(() => message.Text = text);
		}
	}
}
