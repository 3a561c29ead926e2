/*
 * Hosts the main window and its view model, which mirrors state from the WELTERIXCmd singleton.
 * The constructor copies its buffered console messages, then subscribes to its events to update
 * the status text, sync time, progress bar and the bounded message list. Commands cover copying a
 * message, opening help and settings, and logging in or out. Login opens the site in the browser
 * and waits on a localhost HTTP listener for the redirect that carries the token, which is then
 * passed to WELTERIXCmd.Instance.Login.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Web;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using ESOTradeDesktop.Resources;
using ESOTradeDesktop.WPF.MVVM;

namespace ESOTradeDesktop
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }

    class MainWindowViewModel : ViewModelBase
    {
        public ObservableCollection<ConsoleMessage> ConsoleMessages { get; private set; }
        public ConsoleMessage SelectedConsoleMessage { get; set; }

        private HttpListener _currentListener;
        private object _consoleMessagesLock;
        private string _statusText;
        private string _lastSyncTimeString;
        private bool _progressBarIsIndeterminate;

        public RelayCommand CopyConsoleMessageCommand { get; private set; }
        public RelayCommand ViewHelpCommand { get; private set; }
        public RelayCommand LoginCommand { get; private set; }
        public RelayCommand LogoutCommand { get; private set; }
        public RelayCommand OpenSettingCommand { get; private set; }

        public MainWindowViewModel()
        {
            // Init console message list
            ConsoleMessages = new ObservableCollection<ConsoleMessage>();
            _consoleMessagesLock = new object();
            // Registers the lock with WPF so bindings read the collection under it. Every add or
            // remove here takes the same lock, which lets them happen off the UI thread.
            BindingOperations.EnableCollectionSynchronization(ConsoleMessages, _consoleMessagesLock);

            CopyConsoleMessageCommand = new RelayCommand(
                param => { CopySelectedConsoleMessage(); },
                param => SelectedConsoleMessage != null);

            ViewHelpCommand = new RelayCommand(
                param => { ShowWebPage(new Uri("http://market-site.example/help/")); });

            OpenSettingCommand = new RelayCommand(param => OpenSetting());

            LoginCommand = new RelayCommand(
                param => { LaunchAndHookLoginLink(); },
                param => !WELTERIXCmd.Instance.IsLoggedIn);

            LogoutCommand = new RelayCommand(
                param => { Logout(); },
                param => WELTERIXCmd.Instance.IsLoggedIn);

            // Messages buffered before this view model existed are copied first; the event
            // subscriptions below deliver the later ones.
            var tempConsoleMessages = WELTERIXCmd.Instance.ReadBuffer();
            if (tempConsoleMessages != null) {
                lock (_consoleMessagesLock) {
                    foreach (var item in tempConsoleMessages) {
                        ConsoleMessages.Add(item);
                    }
                }
            }

            WELTERIXCmd.Instance.DataSynced += OnDataSynced;
            WELTERIXCmd.Instance.IsBusyChanged += OnIsBusyChanged;
            WELTERIXCmd.Instance.StatusChanged += OnStatusChanged;
            WELTERIXCmd.Instance.MessageReceived += OnMessageReceived;
            WELTERIXCmd.Instance.LoginStatusChanged += OnLoginStatusChanged;
        }

        public string StatusText {
            get => _statusText;
            set {
                _statusText = value;
                OnPropertyChanged("StatusText");
            }
        }

        public string LastSyncTimeString {
            get => _lastSyncTimeString;
            set {
                _lastSyncTimeString = value;
                OnPropertyChanged("LastSyncTimeString");
            }
        }

        public bool ProgressBarIsIndeterminate {
            get => _progressBarIsIndeterminate;
            set {
                _progressBarIsIndeterminate = value;
                OnPropertyChanged("ProgressBarIsIndeterminate");
            }
        }

        private void OnStatusChanged(object sender, string e)
        {
            StatusText = e;
        }

        private void OnIsBusyChanged(object sender, bool e)
        {
            ProgressBarIsIndeterminate = e;
        }

        private void OnDataSynced(object sender, DateTime e)
        {
            // Uses the local time of handling, not the DateTime the event carries.
            LastSyncTimeString = DateTime.Now.ToShortTimeString();
        }

        private void OnMessageReceived(object sender, ConsoleMessage e)
        {
            AppendConsoleMessage(e);
        }

        private void AppendConsoleMessage(ConsoleMessage msg)
        {
            lock (_consoleMessagesLock) {
                ConsoleMessages.Add(msg);
                // Caps the list at MessageListMaxCount: adding the 101st message drops the oldest
                // one at index 0, leaving 100.
                if (ConsoleMessages.Count > Constants.MessageListMaxCount)
                    ConsoleMessages.RemoveAt(0);
            }
        }

        private async void LaunchAndHookLoginLink()
        {
            try {
                // Stopping a listener from an earlier attempt ends its pending wait, so only the
                // newest attempt receives the token.
                _currentListener?.Stop();
            }
            catch {
                // ignored
            }

            try {
                // Find an available port for hooking
                var tempListener = new TcpListener(IPAddress.Loopback, 0);
                tempListener.Start();
                var port = ((IPEndPoint)tempListener.LocalEndpoint).Port;
                tempListener.Stop();

                var uriBuilder = new UriBuilder(Constants.SiteUri);
                uriBuilder.Path = "Account/GetAccessToken";
                uriBuilder.Query = $"port={port}&platform=PC";

                using (var listener = new HttpListener()) {
                    _currentListener = listener;
                    listener.Prefixes.Add($"http://localhost:{port}/");
                    listener.Start();

                    ShowWebPage(uriBuilder.Uri);

                    // Completes on the first request to the prefix; only that one request is
                    // handled.
                    var context = await listener.GetContextAsync();
                    var request = context.Request;
                    var response = context.Response;

                    // Recieved login response
                    var qsCollection = HttpUtility.ParseQueryString(request.Url.Query);
                    var token = qsCollection["token"];
                    // A missing token makes this line throw. Any exception from here on lands in
                    // the general catch, which logs it and posts the login error message.
                    token = token.Trim();

                    if (!WELTERIXCmd.Instance.Login(token))
                        throw new Exception("failed to login");

                    // Just return the user back to site.
                    uriBuilder = new UriBuilder(Constants.SiteUri);
                    uriBuilder.Path = "/Account/ClientLoginSuccess";
                    response.Redirect(uriBuilder.ToString());
                    response.Close();
                    // The browser is redirected to the site's success page. The listener stays
                    // open for one second after the response closes before it is stopped.
                    await System.Threading.Tasks.Task.Delay(1000);
                    listener.Stop();
                    _currentListener = null;
                }
            }
            catch (HttpListenerException ex) when (ex.ErrorCode == 995) {
                // Login canceled
            }
            catch (Exception ex) {
                Util.LogError(ex);
                var msg = new ConsoleMessage(StringResource.ErrorLoginHookFail, MessageType.Error);
                AppendConsoleMessage(msg);
            }
        }

        private void Logout()
        {
            WELTERIXCmd.Instance.Logout();
        }

        private void OnLoginStatusChanged(object sender, bool e)
        {
            CommandManager.InvalidateRequerySuggested();
        }

        private void ShowWebPage(Uri uri)
        {
            // Passing a URL string opens it with the system's default handler.
            Process.Start(uri.ToString());
        }

        private void OpenSetting()
        {
            var view = new AppSettingView();
            view.ShowDialog();
        }

        private void CopySelectedConsoleMessage()
        {
            // Only runs when the command's can-execute check found a selected message.
            Clipboard.SetText(SelectedConsoleMessage.Text);
        }
    }
}
