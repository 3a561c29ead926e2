using System;
using System.Windows;

namespace ESOTradeDesktop
{
    public partial class AppSettingView : Window
    {
        public AppSettingView()
        {
            InitializeComponent();
            DataContext = new AppSettingViewModel();
        }

        /// <summary>
        /// The view has no buttons: the settings are stored when the dialog closes.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            ((AppSettingViewModel)DataContext).SaveSetting();
            base.OnClosed(e);
        }
    }
}
