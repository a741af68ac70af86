using System.Windows;
using Calrira.Utilities;

namespace BrilaNo.Desktop.Windows
{
	public partial class App : Application
	{
		private UIModelFactory factory;

		/// <summary>
		/// The factory is kept in a field so the context model it builds stays alive for the
		/// application's lifetime. The main window is created and shown here.
		/// </summary>
		protected override void OnStartup(StartupEventArgs e)
		{
			factory = new UIModelFactory();

			var window = new MainWindow(factory.ContextModel);
			window.Show();
		}

		/// <summary>
		/// Releases the sensor stack (stream factories, scanners, sensor manager) when the
		/// application ends.
		/// </summary>
		protected override void OnExit(ExitEventArgs e)
		{
			factory?.Dispose();
			base.OnExit(e);
		}
	}
}
