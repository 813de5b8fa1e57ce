using System.Windows;

namespace Welralix.Cayra
{
	/// <summary>
	/// The start: loads the settings and shows the main window.
	/// </summary>
	public partial class App : Application
	{
		private void Application_Startup(object sender, StartupEventArgs e)
		{
			CayraSettings settings = new CayraSettings();
			settings.Reload();
			WindowMain window = new WindowMain(settings);
			window.Show();
		}
	}
}
