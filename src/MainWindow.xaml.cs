/*
 * Code-behind for the main window. It hosts the image viewer control and shows login and
 * membership dialogs on startup. It accepts image paths from three sources: window drag and drop,
 * the command line, and a named pipe fed by later launches. Each of these paths must pass
 * AssemblyInfoHelpBase.ImageFileFilter before reaching ImageShowUC. User state lives in the shared
 * AssemblyInfoHelpBase.UserConfig and SettingsDefaultHelpBase.IsLogin. The loaded, login and
 * logout handlers update that state, then call SetLoginUIViewItem or OutLogin to refresh the
 * header. While a modal dialog is open, MaskinVis covers the window as an overlay and is normally
 * hidden again when the dialog returns.
 */
namespace ViewImageKing360
{
    using Newtonsoft.Json;
    using ViewImageKing360.MvvM.Model;
    using ViewImageKing360.MvvM.View;
    using ViewImageKing360.MvvM.View.Logins;
    using ViewImageKing360.StaticForm;
    using System;
    using System.IO;
    using System.IO.Pipes;
    using System.Linq;
    using System.Threading;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Interop;
    using System.Windows.Media.Imaging;

    /// <summary>
    /// Interaction logic for MainWindow.xaml.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// WpfDragHelper.
        /// </summary>
        public WpfDragHelper wpfDragHelper { get; set; }

        /// <summary>
        /// Background thread running PipeServer. It is started in the constructor and may be
        /// aborted in MainWindow_Closed.
        /// </summary>
        private Thread pipeServerThread;

        private bool IsVIPExpired = false;

        /// <summary>
        /// Current.
        /// </summary>
        public static MainWindow Current;

        /// <summary>
        /// imageShowUC.
        /// </summary>
        public ImageShowUC imageShowUC;

        /// <summary>
        /// Initializes a new instance of the <see cref="MainWindow"/> class.
        /// </summary>
        public MainWindow()
        {
            this.InitializeComponent();
            Current = this;
            // IsBackground stops this thread, which spends most of its time blocked in
            // WaitForConnection, from keeping the process alive after the UI shuts down.
            this.pipeServerThread = new Thread(this.PipeServer)
            {
                IsBackground = true,
            };
            this.pipeServerThread.Start();

            this.Loaded += this.MainWindow_Loaded;
            this.Closed += this.MainWindow_Closed;

            this.wpfDragHelper = new WpfDragHelper();

            // The window handle only exists once SourceInitialized fires, so the drag helper's
            // message hook is attached here and not earlier in the constructor.
            this.SourceInitialized += (sender, e) =>
            {
                var windowInteropHelper = new WindowInteropHelper(this);
                var hwnd = windowInteropHelper.Handle;
                this.wpfDragHelper.HwndSource = HwndSource.FromHwnd(hwnd);
                this.wpfDragHelper.AddHook();
            };

            this.wpfDragHelper.DragDrop += (sender, e) =>
            {
                try
                {
                    var AddDropFileArray = this.wpfDragHelper.DropFilePaths;
                    LogHelpBase.LogExceptionLog("管理员拖放文件" + string.Join("", AddDropFileArray), "logmsg_log");
                    //// 拖放文件后切换到本地文件区域UI
                    if (AddDropFileArray == null || AddDropFileArray.Length <= 0)
                    {
                        return;
                    }

                    var allowedExtensions = AssemblyInfoHelpBase.ImageFileFilter.Split(';');
                    // A drop is all-or-nothing: if any file fails the image filter, nothing
                    // happens. Otherwise only the first file is loaded, and the viewer's list is
                    // reset to hold just that file before AddlistImageArray is called with it. The
                    // ?. calls skip this work when a drop arrives before MainWindow_Loaded has
                    // created imageShowUC.
                    if (AddDropFileArray.All(file => allowedExtensions.Contains($"*{Path.GetExtension(file).ToLower()}")))
                    {
                        this.imageShowUC?.LoadImage(AddDropFileArray[0]);
                        this.imageShowUC?.listImageArray.Clear();
                        this.imageShowUC?.listImageArray.Add(AddDropFileArray[0]);
                        this.imageShowUC?.AddlistImageArray(AddDropFileArray[0]);
                    }
                }
                catch (Exception ex)
                {
                    LogHelpBase.LogException(ex, "error_log");
                }
            };
        }

        /// <summary>
        /// Receives paths from later launches. Each loop creates a fresh single-connection server,
        /// reads one line, then disposes it, so the next instance can connect only after this pass
        /// ends. When another process already holds the pipe, the failure is logged and the thread
        /// ends.
        /// </summary>
        private void PipeServer()
        {
            while (true)
            {
                NamedPipeServerStream server;
                try
                {
                    server = new NamedPipeServerStream("ViewImageKing360360", PipeDirection.In);
                }
                catch (Exception ex)
                {
                    LogHelpBase.LogException(ex, "error_log");
                    return;
                }

                using (var pipeServer = server)
                {
                    // Blocks this background thread until a client connects; the UI thread keeps
                    // running meanwhile.
                    pipeServer.WaitForConnection();

                    using (StreamReader reader = new StreamReader(pipeServer))
                    {
                        try
                        {
                            // A client sends one path as a single line; anything after that line
                            // is ignored.
                            string tempFileToOpen = reader.ReadLine();

                            // The path must name an existing file and pass the image filter before
                            // it is handed to the viewer.
                            if (!string.IsNullOrEmpty(tempFileToOpen) && File.Exists(tempFileToOpen))
                            {
                                var AddDropFileArray = new string[] { tempFileToOpen };
                                var allowedExtensions = AssemblyInfoHelpBase.ImageFileFilter.Split(';');
                                if (AddDropFileArray.All(file => allowedExtensions.Contains($"*{Path.GetExtension(file).ToLower()}")))
                                {
                                    // Loading touches UI objects, so it is queued to the control's
                                    // dispatcher instead of running on this thread. If imageShowUC
                                    // is still null, this line throws; the catch below logs the
                                    // error and the loop waits for the next client.
                                    this.imageShowUC.Dispatcher.BeginInvoke(
                                       new Action(() =>
                                       {
                                           this.imageShowUC?.LoadImage(AddDropFileArray[0]);
                                       }));
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            LogHelpBase.LogException(ex, "error_log");
                        }
                    }
                }
            }
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // When App.isNewInstance is false, everything below is skipped, so no viewer
                // control is created and no dialogs appear.
                if (!App.isNewInstance)
                {
                    return;
                }

                //// 竞价投放计数1次
                if (AssemblyInfoHelpBase.ConfigurationIni.Read_ini("OCPost", "Node") != "1" && !string.IsNullOrWhiteSpace(AssemblyInfoHelpBase.ConfigurationIni.Read_ini("OC", "Node")))
                {
                    // Runs at most once per configuration file. It needs a non-blank OC value and
                    // an OCPost value other than 1, and afterwards OCPost is written as 1 so later
                    // starts skip it.
                    HttpHelper.Post360SEMOcpc();
                    AssemblyInfoHelpBase.ConfigurationIni.Write_ini("OCPost", "1", "Node");
                }

                // The viewer is created only after the early return, so in a non-new instance
                // imageShowUC stays null. Code elsewhere guards against this with ?. or by
                // catching the error.
                this.imageShowUC = new ImageShowUC();
                this.CC.Content = this.imageShowUC;

                if (AssemblyInfoHelpBase.UserConfig != null)
                {
                    //// 获取用户信息
                    var userStateInfo = AssemblyInfoHelpBase.GetUserInfo(AssemblyInfoHelpBase.UserConfig.openid, AssemblyInfoHelpBase.UserConfig.username, AssemblyInfoHelpBase.UserConfig.logintype);
                    // A stored user is re-checked against the server. A non-null answer marks the
                    // session as logged in and copies its isreg and expiretime into the shared
                    // UserConfig; a null answer only sets IsLogin to false. An exception from
                    // GetUserInfo jumps to the catch at the end and skips the rest of startup.
                    if (userStateInfo != null)
                    {
                        SettingsDefaultHelpBase.IsLogin = true;
                        AssemblyInfoHelpBase.UserConfig.isreg = userStateInfo.isreg;
                        AssemblyInfoHelpBase.UserConfig.expiretime = userStateInfo.expiretime;
                    }
                    else
                    {
                        SettingsDefaultHelpBase.IsLogin = false;
                    }

                    this.SetLoginUIViewItem();
                }

                // A non-blank OpenVipGuid opens the login dialog straight away, through the first
                // branch of BtnLogin_Click.
                if (!string.IsNullOrWhiteSpace(SettingsDefaultHelpBase.OpenVipGuid))
                {
                    this.BtnLogin_Click(null, null);
                }

                // Startup dialogs appear only when no file was passed on the command line. Without
                // a stored user whose isreg is 1, OpenVIPWindow is shown modally first. Then, if
                // IsVip returns false, NoVIPWindow is shown. The overlay is removed only when
                // NoVIPWindow returns false, so a true or null result leaves it covering the
                // window.
                if (string.IsNullOrWhiteSpace(App.FileToOpen))
                {
                    if (AssemblyInfoHelpBase.UserConfig == null || AssemblyInfoHelpBase.UserConfig.isreg != 1)
                    {
                        this.MaskinVis.Visibility = Visibility.Visible;
                        var newOpenVIPWindow = new OpenVIPWindow(0);
                        try
                        {
                            newOpenVIPWindow.Owner = Application.Current.MainWindow;
                        }
                        catch
                        {
                        }

                        newOpenVIPWindow.ShowDialog();
                        this.MaskinVis.Visibility = Visibility.Hidden;
                    }

                    if (!this.IsVip())
                    {
                        //// 打开免费次数用完
                        this.MaskinVis.Visibility = Visibility.Visible;
                        var noVIPWindow = new NoVIPWindow();
                        try
                        {
                            noVIPWindow.Owner = Application.Current.MainWindow;
                        }
                        catch
                        {
                        }

                        var OpenResult = noVIPWindow.ShowDialog();

                        if (OpenResult == false)
                        {
                            this.MaskinVis.Visibility = Visibility.Hidden;
                        }
                    }
                }

                //// 命令行打开文件
                if (!string.IsNullOrWhiteSpace(App.FileToOpen) && File.Exists(App.FileToOpen))
                {
                    // A command-line file is opened only if it exists and passes the image filter;
                    // any other file is ignored without a message.
                    var AddDropFileArray = new string[] { App.FileToOpen };
                    var allowedExtensions = AssemblyInfoHelpBase.ImageFileFilter.Split(';');
                    if (AddDropFileArray.All(file => allowedExtensions.Contains($"*{Path.GetExtension(file).ToLower()}")))
                    {
                        this.imageShowUC?.LoadImage(AddDropFileArray[0]);
                    }
                }
            }
            catch (Exception ex)
            {
                // Hiding the overlay here keeps the window usable when an exception interrupts a
                // flow that had already shown it.
                this.MaskinVis.Visibility = Visibility.Hidden;
                LogHelpBase.LogException(ex, "error_log");
            }
        }

        /// <summary>
        /// IsVip.
        /// </summary>
        /// <returns>Return.</returns>
        public bool IsVip()
        {
            try
            {
                // Returns true for a stored user whose isreg is 1. Otherwise the result depends on
                // GetFreeTimes: true when it returns less than 1 (for example 0), false otherwise.
                // Any exception is logged and gives false.
                if (AssemblyInfoHelpBase.UserConfig != null && AssemblyInfoHelpBase.UserConfig.isreg == 1)
                {
                    return true;
                }

                var FreeTimes = ViewImageMenuHelpBase.GetFreeTimes();
                if (FreeTimes < 1)
                {
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                LogHelpBase.LogException(ex, "error_log");
                return false;
            }
        }

        private void MainWindow_Closed(object sender, EventArgs e)
        {
            // The thread is aborted only in a new instance; in any other instance it ends with the
            // process, since it is a background thread.
            if (App.isNewInstance)
            {
                this.pipeServerThread?.Abort();
            }
        }

        /// <summary>
        /// 关闭.
        /// </summary>
        /// <param name="sender">sender.</param>
        /// <param name="e">RoutedEventArgs.</param>
        private void BtnShutdown_Click(object sender, RoutedEventArgs e)
        {
            Application.Current?.Shutdown();
        }

        private void Border_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // DragMove throws when the left mouse button is not pressed, for example on a
                // right click, so that exception is swallowed.
                this.DragMove();
            }
            catch
            {
            }
        }

        /// <summary>
        /// 最小化.
        /// </summary>
        /// <param name="sender">sender.</param>
        /// <param name="e">RoutedEventArgs.</param>
        private void BtnMinimize_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.WindowState = WindowState.Minimized;
            }
            catch
            {
            }
        }

        /// <summary>
        /// 全屏.
        /// </summary>
        /// <param name="sender">sender.</param>
        /// <param name="e">RoutedEventArgs.</param>
        private void BtnMaximize_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Toggles between Normal and Maximized; a Minimized window is left as it is.
                switch (this.WindowState)
                {
                    case WindowState.Normal:
                        this.WindowState = WindowState.Maximized;
                        break;
                    case WindowState.Maximized:
                        this.WindowState = WindowState.Normal;
                        break;
                }
            }
            catch
            {
            }
        }

        private void BtnLogin_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Three cases are checked in order. A non-blank OpenVipGuid always opens the login
                // dialog. A missing user or a blank openid also opens it. Otherwise the member
                // popup is filled in and toggled. After either dialog closes, SetLoginUIViewItem
                // refreshes the header from whatever the dialog stored.
                if (!string.IsNullOrWhiteSpace(SettingsDefaultHelpBase.OpenVipGuid))
                {
                    this.MaskinVis.Visibility = Visibility.Visible;
                    var loginWindow = new LoginWindow
                    {
                        Owner = Application.Current?.MainWindow,
                    };

                    loginWindow.ShowDialog();
                    this.SetLoginUIViewItem();
                    this.MaskinVis.Visibility = Visibility.Hidden;
                }
                else if (AssemblyInfoHelpBase.UserConfig == null || string.IsNullOrWhiteSpace(AssemblyInfoHelpBase.UserConfig.openid))
                {
                    this.MaskinVis.Visibility = Visibility.Visible;
                    var loginWindow = new LoginWindow();
                    try
                    {
                        loginWindow.Owner = Application.Current?.MainWindow;
                    }
                    catch
                    {
                    }

                    loginWindow.ShowDialog();

                    this.SetLoginUIViewItem();
                    this.MaskinVis.Visibility = Visibility.Hidden;
                }
                else
                {
                    // isreg 0 shows the join texts and isreg 1 shows the member texts. Any other
                    // value keeps the previous texts before the popup is toggled.
                    if (AssemblyInfoHelpBase.UserConfig == null || AssemblyInfoHelpBase.UserConfig.isreg == 0)
                    {
                        this.tbxPopupTitme.Text = "开通会员尊享特权";
                        this.btnPopupOpenVIP.Content = "开通会员";
                    }
                    else if (AssemblyInfoHelpBase.UserConfig?.isreg == 1)
                    {
                        this.tbxPopupTitme.Text = "会员尊享特权";
                        this.btnPopupOpenVIP.Content = "已开通";
                    }

                    this.popupVipInfo.IsOpen = !this.popupVipInfo.IsOpen;
                }
            }
            catch (Exception ex)
            {
                LogHelpBase.LogException(ex, "error_log");
            }
        }

        private void btnCopyText_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Throws when no user is stored; the empty catch also covers clipboard failures.
                Clipboard.SetText(AssemblyInfoHelpBase.UserConfig.openid);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Button_OpenVipVisClick
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_OpenVipVisClick(object sender, RoutedEventArgs e)
        {
            try
            {
                this.MaskinVis.Visibility = Visibility.Visible;
                var newOpenVIPWindow = new OpenVIPWindow(0);
                try
                {
                    newOpenVIPWindow.Owner = Application.Current.MainWindow;
                }
                catch
                {
                }

                newOpenVIPWindow.ShowDialog();
                this.MaskinVis.Visibility = Visibility.Hidden;
            }
            catch (Exception ex)
            {
                LogHelpBase.LogException(ex, "error_log");
                this.MaskinVis.Visibility = Visibility.Hidden;
            }
        }

        private void btnOutLogin_Click(object sender, RoutedEventArgs e)
        {
            // Writes a blank non-member record over the stored one, keeping only logintype. On the
            // next start this loads a user with an empty openid, so BtnLogin_Click offers the
            // login dialog. logintype has to be read here, before OutLogin sets UserConfig to
            // null.
            var eval = new UserConfingModel()
            {
                username = string.Empty,
                logintype = AssemblyInfoHelpBase.UserConfig?.logintype,
                openid = string.Empty,
                code = string.Empty,
                isreg = 0,
                expiretime = null,
            };
            var lomJson = JsonConvert.SerializeObject(eval);
            UserConfigHelperBase.SetUserData(EncryptionHelperBase.Encrypt(lomJson));
            this.OutLogin();
            this.popupVipInfo.IsOpen = false;
        }

        private void OutLogin()
        {
            // Clears only the in-memory state and the header; the stored record is overwritten by
            // the caller beforehand.
            AssemblyInfoHelpBase.UserConfig = null;
            SettingsDefaultHelpBase.IsLogin = false;
            this.BtnLogin.Content = "登录";
            this.BtnLogin.Tag = "pack://application:,,,/Images/NotLogin.png";
            this.BtnOpenVipVis.Visibility = Visibility.Visible;
        }

        private void BtnAuthority_Click(object sender, RoutedEventArgs e)
        {
            LinkHelperBase.OpenLink(AssemblyInfoHelpBase.OfficialWebsite);
        }

        private void btnAI_MouseEnter(object sender, MouseEventArgs e)
        {
            this.PopupAI.IsOpen = true;
        }

        private void btnAI_MouseLeave(object sender, MouseEventArgs e)
        {
            this.PopupAI.IsOpen = false;
        }

        private void TextBlock_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// SetLoginUIViewItem.
        /// </summary>
        public void SetLoginUIViewItem()
        {
            // Does nothing unless a user is stored and IsLogin is true, so a failed server check
            // in MainWindow_Loaded leaves the header unchanged.
            if (AssemblyInfoHelpBase.UserConfig != null && SettingsDefaultHelpBase.IsLogin)
            {
                var userConfig = AssemblyInfoHelpBase.UserConfig;
                this.TbkUserName.Text = AssemblyInfoHelpBase.UserConfig.username;
                if (!string.IsNullOrWhiteSpace(SettingsDefaultHelpBase.OpenVipGuid))
                {
                    // With OpenVipGuid set, the button shows at most five characters: "abcdefgh"
                    // becomes "abcde". A name of five characters or fewer, or a blank one, is
                    // shown unchanged.
                    if (!string.IsNullOrWhiteSpace(AssemblyInfoHelpBase.UserConfig.username) && AssemblyInfoHelpBase.UserConfig.username.Length > 5)
                    {
                        this.BtnLogin.Content = AssemblyInfoHelpBase.UserConfig.username.Substring(0, 5);
                    }
                    else
                    {
                        this.BtnLogin.Content = AssemblyInfoHelpBase.UserConfig.username;
                    }
                }
                else
                {
                    this.BtnLogin.Content = AssemblyInfoHelpBase.UserConfig.username;
                }

                // Brushes are looked up in application resources. FindResource throws when a key
                // is missing, and this method has no catch, so such an error reaches the caller.
                if (userConfig.isreg == 1)
                {
                    this.RunVipService.Text = "已开通";
                    this.RunVipMaturityTime.Text = userConfig.expiretime == null ? "未购买" : userConfig.expiretime.ToString();
                    this.BtnOpenVipVis.Visibility = Visibility.Hidden;
                    this.RunVipMaturityTime.Foreground = Application.Current.FindResource("VipBrush6") as System.Windows.Media.Brush;
                }
                else
                {
                    this.RunVipService.Text = "未开通";
                    this.RunVipMaturityTime.Text = "无";
                    this.BtnOpenVipVis.Visibility = Visibility.Visible;
                    this.RunVipMaturityTime.Foreground = Application.Current.FindResource("Primary_TextBrush") as System.Windows.Media.Brush;
                }

                if (userConfig.logintype == "2")
                {
                    try
                    {
                        this.LoginImagePath.Source = new BitmapImage(new Uri("pack://application:,,,/Images/UserHead.png"));
                    }
                    catch
                    {
                        this.LoginImagePath.Source = new BitmapImage(new Uri("pack://application:,,,/Images/UserHead.png"));
                    }
                }
                else
                {
                    this.LoginImagePath.Source = new BitmapImage(new Uri("pack://application:,,,/Images/UserHead.png"));
                }

                this.TbkUserOpenId.Text = userConfig.openid;
                // The login button's Tag receives the same image source as the header picture.
                this.BtnLogin.Tag = this.LoginImagePath.Source;

                //// 获取VIP是否到期
                if (userConfig.expiretime != null && DateTime.TryParse(userConfig.expiretime?.ToString(), out _))
                {
                    // The server is asked only when expiretime parses as a date. Any reply other
                    // than the marker compared below (ignoring case) counts as expired and is
                    // passed to VIPExpiredWindow. If that dialog returns true, OpenVIPWindow
                    // opens, and its Closed handler removes the overlay; any other result removes
                    // the overlay at once.
                    var ExpireDate = HttpHelper.GetExpireDate(userConfig.openid, AssemblyInfoHelpBase.Ptype);
                    if (ExpireDate.ToLower() != "lanronor_null")
                    {
                        this.IsVIPExpired = true;
                        this.MaskinVis.Visibility = Visibility.Visible;
                        var vipExpiredWindow = new VIPExpiredWindow(ExpireDate);
                        if (vipExpiredWindow.ShowDialog() == true)
                        {
                            var openVIPWindow = new OpenVIPWindow(0);
                            openVIPWindow.Closed += (s, e) =>
                            {
                                this.MaskinVis.Visibility = Visibility.Hidden;
                            };
                            openVIPWindow.ShowDialog();
                        }
                        else
                        {
                            this.MaskinVis.Visibility = Visibility.Hidden;
                        }
                    }
                }
            }
        }
    }
}
