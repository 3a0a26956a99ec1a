/*
 * Signs a user in by name. The name, device code and product type are posted to login.ashx, and
 * the user record comes back as JSON. The record's membership state is then filled in from
 * AssemblyInfoHelpBase.GetUserInfo. Finally the record is stored DPAPI-encrypted and becomes the
 * session's user. Any exception along the way is logged and shown as one warning, and the window
 * stays open for a retry.
 */
namespace ViewImageKing360.MvvM.View.Logins
{
    using Newtonsoft.Json;
    using ViewImageKing360.MvvM.Model;
    using System;
    using System.Collections.Generic;
    using System.Windows;

    /// <summary>
    /// 登录. Closes with DialogResult true once the user is signed in and stored; the caller then
    /// runs MainWindow.SetLoginUIViewItem.
    /// </summary>
    public partial class LoginWindow : Window
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="LoginWindow"/> class.
        /// </summary>
        public LoginWindow()
        {
            this.InitializeComponent();
            Win32_WindowHandle.CenterWindowToTarget(this);
        }

        private void BtnLogin_Click(object sender, RoutedEventArgs e)
        {
            var username = this.TbxUserName.Text.Trim();
            // The name is trimmed first, so a name of spaces alone stops here before any request.
            if (string.IsNullOrWhiteSpace(username))
            {
                MessageBox.Show("请输入用户名", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                var postStr = HttpHelper.ToFormUrlEncodedString(
                    new Dictionary<string, string>
                    {
                        { "username", username },
                        { "code", AssemblyInfoHelpBase.Devicecode },
                        { "key", "YOUR_API_KEY" },
                        { "ptype", AssemblyInfoHelpBase.Ptype },
                    });
                string loginResult = HttpHelper.PostFormUrlEncoded("http://www.imageking.example/newproject/login.ashx", postStr);
                // A reply of "null" or an empty body leaves userConfig null, which throws on the
                // next use and ends in the warning below.
                var userConfig = JsonConvert.DeserializeObject<UserConfingModel>(loginResult);

                //// 获取会员状态
                var userStateInfo = AssemblyInfoHelpBase.GetUserInfo(userConfig.openid, userConfig.username, userConfig.logintype);
                // If GetUserInfo returns null, this line throws and the login fails.
                userConfig.isreg = userStateInfo.isreg;
                userConfig.expiretime = userStateInfo.expiretime;
                // The device code comes from this machine, not from the reply.
                userConfig.code = AssemblyInfoHelpBase.Devicecode;

                // SetUserData logs its own errors rather than throwing, so a failed save still
                // signs the user in for this session.
                UserConfigHelperBase.SetUserData(EncryptionHelperBase.Encrypt(JsonConvert.SerializeObject(userConfig)));
                AssemblyInfoHelpBase.UserConfig = userConfig;
                SettingsDefaultHelpBase.IsLogin = true;
                // Setting DialogResult closes the modal window and makes ShowDialog return true.
                this.DialogResult = true;
            }
            catch (Exception ex)
            {
                LogHelpBase.LogException(ex, "error_log");
                MessageBox.Show("登录失败，请检查网络后重试", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
