namespace SealTrainingViewer
{
    public partial class App : System.Windows.Application
    {
        // Override the default startup so we can pass a zip path from the
        // command line (e.g. when the file is opened with "Open with" or
        // dragged onto the .exe) to the main window as soon as it loads.
        protected override void OnStartup(System.Windows.StartupEventArgs e)
        {
            // Only the first argument is used; Window_Loaded skips it if the file does not exist.
            base.OnStartup(e);
            var window = new MainWindow();
            if (e.Args.Length > 0)
                window.PendingZipPath = e.Args[0];
            MainWindow = window;
            window.Show();
        }
    }
}
