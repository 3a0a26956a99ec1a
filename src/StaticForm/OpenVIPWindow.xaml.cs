namespace ViewImageKing360.StaticForm
{
    using Newtonsoft.Json;
    using ViewImageKing360.MvvM.View.Logins;
    using System;
    using System.Windows;

    /// <summary>
    /// 开通会员. Unlocks nothing itself: it asks the server whether the signed-in user's membership
    /// runs, and closes with DialogResult true only when it does.
    /// </summary>
    public partial class OpenVIPWindow : Window
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="OpenVIPWindow"/> class.
        /// </summary>
        /// <param name="openType">Kept as the caller passes it.</param>
        public OpenVIPWindow(int openType)
        {
            this.InitializeComponent();
            Win32_WindowHandle.CenterWindowToTarget(this);
            this.OpenType = openType;
        }

        /// <summary>
        /// Gets the value the caller passed.
        /// </summary>
        public int OpenType { get; }

        private void BtnOpenVip_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (AssemblyInfoHelpBase.UserConfig == null || string.IsNullOrWhiteSpace(AssemblyInfoHelpBase.UserConfig.openid))
                {
                    var loginWindow = new LoginWindow
                    {
                        Owner = this,
                    };
                    if (loginWindow.ShowDialog() != true)
                    {
                        return;
                    }

                    MainWindow.Current.SetLoginUIViewItem();
                }

                var userConfig = AssemblyInfoHelpBase.UserConfig;
                var userStateInfo = AssemblyInfoHelpBase.GetUserInfo(userConfig.openid, userConfig.username, userConfig.logintype);
                if (userStateInfo != null && userStateInfo.isreg == 1)
                {
                    userConfig.isreg = userStateInfo.isreg;
                    userConfig.expiretime = userStateInfo.expiretime;
                    UserConfigHelperBase.SetUserData(EncryptionHelperBase.Encrypt(JsonConvert.SerializeObject(userConfig)));
                    MainWindow.Current.SetLoginUIViewItem();
                    this.DialogResult = true;
                }
                else
                {
                    MessageBox.Show("支付尚未完成，完成支付后请再点“立即开通”", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                LogHelpBase.LogException(ex, "error_log");
                MessageBox.Show("网络异常，请稍后重试", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
