using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using ESOTradeDesktop.Resources;

namespace ESOTradeDesktop
{
    public partial class App : Application
    {
        private System.Windows.Forms.NotifyIcon _notifyIcon;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            MainWindow = new MainWindow();
            MainWindow.DataContext = new MainWindowViewModel();

            // The "Silent" argument comes from the Startup shortcut: no window, only an icon in the
            // notification area that opens it.
            if (e.Args.Contains("Silent")) {
                _notifyIcon = new System.Windows.Forms.NotifyIcon();
                _notifyIcon.Icon = SystemIcons.Application;
                _notifyIcon.Text = StringResource.ApplicationName;
                _notifyIcon.Click += (sender, args) => {
                    MainWindow.Show();
                    MainWindow.Activate();
                };
                _notifyIcon.Visible = true;
            }
            else {
                MainWindow.Show();
            }

            // Initialize blocks on the network and may end the process, so it runs off the UI thread.
            Task.Run(() => WELTERIXCmd.Instance.Initialize());
        }

        protected override void OnExit(ExitEventArgs e)
        {
            WELTERIXCmd.Instance.RequestStop();
            _notifyIcon?.Dispose();
            base.OnExit(e);
        }
    }
}
