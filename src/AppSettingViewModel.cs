/*
 * Backs the settings dialog: the constructor copies each stored value from Settings.Default into
 * bindable properties, the browse command lets the user pick the game path with a file dialog, and
 * SaveSetting writes the values back. Saving also keeps a Startup-folder shortcut in step with the
 * chosen start method, so nothing reaches disk or the Startup folder until SaveSetting is called.
 */
using System;
using System.Windows;
using ESOTradeDesktop.Properties;
using ESOTradeDesktop.WPF.MVVM;
using Microsoft.Win32;

namespace ESOTradeDesktop
{
    public class AppSettingViewModel : ViewModelBase
    {
        private string _esoPath;
        private AutoStartMethod _autoStartMethod;
        public bool EnableItemPriceUpdate { get; set; }

        public RelayCommand BrowseESOPathCommand { get; private set; }

        public bool HideAfterAutoStart { get; set; }

        public AppSettingViewModel()
        {
            EnableItemPriceUpdate = Settings.Default.EnableItemPriceUpdate;
            ESOPath = Settings.Default.ESOPath;
            // The setting is stored as an int, and the cast turns it into the matching enum
            // member; SaveSetting casts it back the same way.
            AutoStartMethod = (AutoStartMethod)Settings.Default.AutoStartMethod;
            HideAfterAutoStart = Settings.Default.HideAfterAutoStart;

            BrowseESOPathCommand = new RelayCommand(param => { BrowseESOPath(); });
        }

        public string ESOPath {
            get => _esoPath;
            set {
                _esoPath = value;
                OnPropertyChanged("ESOPath");
            }
        }

        public AutoStartMethod AutoStartMethod {
            get => _autoStartMethod;
            set {
                _autoStartMethod = value;
                OnPropertyChanged("AutoStartMethod");
            }
        }

        private void BrowseESOPath()
        {
            var dlg = new OpenFileDialog();
            // With link dereferencing off, picking a shortcut returns the shortcut file's own path
            // rather than its target's.
            dlg.DereferenceLinks = false;
            dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            dlg.Filter = "(*.*)|*.*";

            // Cancelling or closing the dialog leaves ESOPath unchanged.
            if (dlg.ShowDialog() != true)
                return;

            ESOPath = dlg.FileName;
        }

        public void SaveSetting()
        {
            Settings.Default.EnableItemPriceUpdate = EnableItemPriceUpdate;
            Settings.Default.HideAfterAutoStart = HideAfterAutoStart;

            // StartWithWindows creates a Startup shortcut, passing Silent when the app should
            // hide. Any other method removes the shortcut, so switching away clears one made
            // earlier.
            if (AutoStartMethod == ESOTradeDesktop.AutoStartMethod.StartWithWindows) {
                if (HideAfterAutoStart)
                    Util.CreateShortCut(Environment.SpecialFolder.Startup, "Silent");
                else
                    Util.CreateShortCut(Environment.SpecialFolder.Startup);
            }
            else {
                Util.RemoveShortCut(Environment.SpecialFolder.Startup);
            }

            Settings.Default.AutoStartMethod = (int)AutoStartMethod;
            Settings.Default.ESOPath = ESOPath;

            // None of the assignments above persist until this Save.
            Settings.Default.Save();
        }
    }
}
