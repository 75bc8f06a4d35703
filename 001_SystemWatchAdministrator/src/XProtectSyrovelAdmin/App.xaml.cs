/*
 * Starts the WPF application by showing a splash image, setting the startup window, and running
 * the message loop.
 */
namespace XProtectSyrovelAdmin 
{
    public class App : System.Windows.Application { 
        [System.Diagnostics.DebuggerNonUserCode()]
        public void InitializeComponent() {
            this.StartupUri = new System.Uri("MainWindow.xaml", System.UriKind.Relative);
        }
        
        [System.Diagnostics.DebuggerNonUserCode()]
        [System.STAThreadAttribute()]
        public static void Main() {
            System.Windows.SplashScreen splashscreen = new System.Windows.SplashScreen("systemwatch.png");
            // Passing true lets the splash close by itself once the application has loaded.
            splashscreen.Show(true);
            XProtectSyrovelAdmin.App app = new XProtectSyrovelAdmin.App();
            // Must run before Run so that StartupUri is set when the first window opens.
            app.InitializeComponent();
            app.Run();
        }
    }
}
