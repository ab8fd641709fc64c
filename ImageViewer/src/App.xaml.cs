/*
 * Keeps the app to a single instance with a named mutex, shutting down when another instance
 * already holds it. It then applies the current culture to all WPF elements and, when command-line
 * arguments are present, passes them to a view model shown in a centered main window.
 */
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Markup;

namespace ImageViewer
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private static Mutex _mutex = null;

        private void App_OnStartup(object sender, StartupEventArgs e)
        {
            bool result;
            // The out flag is false when the named mutex already existed, meaning another instance
            // created it.
            _mutex = new Mutex(true, "WaveImageViewer", out result);

            if (!result)
            {
                Application.Current.Shutdown();
                return;
            }

            // WPF defaults element language to en-US, so this makes culture-aware formatting
            // follow the user's settings.
            FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag)));
            if (e.Args.Length > 0)
            {
                var viewModel = new ImageViewModel();
                viewModel.ProcessFileList(e.Args);
                var window = new MainWindow(viewModel) { WindowStartupLocation = WindowStartupLocation.CenterScreen };
                window.Show();
            }
        }
    }
}
