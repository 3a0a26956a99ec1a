/*
 * Starts the image viewer as a single instance. A named mutex decides whether this process is the
 * first one. A later process passes its file path to the first one over a named pipe and then
 * shuts down. On a first run the process must be elevated, and relaunches itself with the runas
 * verb if it is not, before registering associations, icons and menus for each image extension. On
 * exit it deletes the temp folder and releases the mutex, and two handlers log unhandled
 * exceptions from the UI thread and from other threads.
 */
using System;

using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Security.Principal;

using System.Threading;
using System.Windows;

namespace ViewImageKing360
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Set once in the constructor from the current Windows identity; OnStartup reads it to
        /// choose between running first-run registration and relaunching elevated.
        /// </summary>
        private bool IsAdministrator = false;

        private const string mutexName = "B074C85E-DBF3-4946-9943-935608C21898";
        /// <summary>
        /// Holds the first instance's second command-line argument when that argument is not blank;
        /// otherwise it stays empty.
        /// </summary>
        public static string FileToOpen = string.Empty;
        /// <summary>
        /// Held by the first instance for its whole lifetime, and set to null once released so that
        /// a later release does nothing.
        /// </summary>
        public static Mutex mutex;

        // 是否新的实例
        public static bool isNewInstance = false;
        public App()
        {
            // Failures here are only logged, so construction always continues.
            try
            {
                // 获取当前Windows用户的身份
                // 判断当前用户是否具有管理员权限
                WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
                if (principal.IsInRole(WindowsBuiltInRole.Administrator))
                {
                    IsAdministrator = true;
                }
                else
                {
                    IsAdministrator = false;
                }

                // 捕获主线程异常
                this.DispatcherUnhandledException += App_DispatcherUnhandledException;
                // 捕获其他线程异常
                AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
            }
            catch (ArgumentNullException ex)
            {
                LogHelpBase.LogException(ex, "error_log");
            }
            catch (SystemException ex)
            {
                LogHelpBase.LogException(ex, "error_log");
            }
            catch (Exception ex)
            {
                LogHelpBase.LogException(ex, "error_log");
            }
        }
        /// <summary>
        /// UnhandledExceptionEventArgs has no Handled flag, so this handler logs what it can and
        /// then ends the process with exit code 1.
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject is typed as object, so the cast can yield null, and logging is
            // skipped in that case.
            Exception ex = e.ExceptionObject as Exception;
            if (ex != null)
            {
                LogHelpBase.LogException(ex, "CurrentDomainlog");
            }
            Environment.Exit(1);
        }
        /// <summary>
        /// 主线程异常
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            LogHelpBase.LogException(e.Exception, "App_Dispatcherlog");
            // 处理异常并防止崩溃
            System.Windows.MessageBox.Show("程序发生了一个错误，我们会尽快修复。", "错误", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            // Marking the exception handled keeps the dispatcher running, so the app continues
            // after the message box instead of terminating.
            e.Handled = true;
        }


        protected override void OnStartup(StartupEventArgs e)
        {
            try
            {
                // initiallyOwned is true, and isNewInstance comes back true only when this call
                // created the named mutex, which makes this process both the first instance and
                // the mutex owner.
                mutex = new Mutex(true, mutexName, out isNewInstance);

                // The second argument is used because the registered command line puts -J first
                // and the file path second. For example, app.exe -J C:\a.png gives C:\a.png, while
                // fewer than two arguments give an empty string.
                string arg2 = e.Args.Length > 1 ? e.Args[1] : string.Empty;

                // 如果已经有一个实例在运行，发送打开文件的请求
                if (!isNewInstance)
                {
                    // 如果有文件要打开，发送打开文件的请求
                    if (!string.IsNullOrWhiteSpace(arg2))
                    {
                        // A blank path is not forwarded, but this process exits either way without
                        // showing a window.
                        SendMessageToExistingInstance(arg2);
                    }

                    // 直接关闭当前实例
                    Application.Current.Shutdown();
                    // Returning here skips base.OnStartup, so this process never starts up
                    // normally.
                    return;
                }
                if (isNewInstance)
                {
                    // 检查文件夹是否存在
                    if (!Directory.Exists(AssemblyInfoHelpBase.MyDocuments))
                    {
                        // 如果文件夹不存在，则创建文件夹
                        Directory.CreateDirectory(AssemblyInfoHelpBase.MyDocuments);
                    }
                    // 检查文件夹是否存在
                    if (!Directory.Exists(AssemblyInfoHelpBase.TempPath))
                    {
                        // 如果文件夹不存在，则创建文件夹
                        Directory.CreateDirectory(AssemblyInfoHelpBase.TempPath);
                    }

                    // Registration runs only while the first-run marker is unset. The marker is
                    // written only after the loop, so an exception partway through leaves it unset
                    // and registration repeats on the next launch.
                    if (ViewImageMenuHelpBase.IsFirstRun())
                    {
                        if (!IsAdministrator)
                        {
                            // Registration is attempted only when elevated. Otherwise the process
                            // relaunches itself elevated with no arguments and returns without
                            // calling base.OnStartup.
                            RunasStart();
                            return;
                        }


                        // Asterisks are trimmed from each filter entry, so a filter such as
                        // *.jpg;*.png yields .jpg and .png. These give the ProgIDs
                        // ViewImageKing360.jpg and ViewImageKing360.png and the MIME-style names
                        // image/jpg and image/png.
                        string[] extensions = AssemblyInfoHelpBase.ImageFileFilter.Split(';');
                        var iconPath = Path.Combine(AssemblyInfoHelpBase.BaseDirectory, "app.ico");
                        foreach (var extension in extensions)
                        {
                            var ext = extension.Trim('*');
                            string fileTypeName = ViewImageMenuHelpBase.GetFileTypeName(ext);
                            ViewImageMenuHelpBase.SetDefaultIcon(fileTypeName, iconPath);
                            ViewImageMenuHelpBase.AddContextMenu(ext, AssemblyInfoHelpBase.BaseDirectory, "全方位看图王打开", "app.ico", "-J", "ViewImageKing360_0", AssemblyInfoHelpBase.AppExeName);
                            ViewImageMenuHelpBase.CreateFileAssociation(ext, $"ViewImageKing360{ext}");
                            ViewImageMenuHelpBase.CreateCompress360Type($"ViewImageKing360{ext}", Path.Combine(AssemblyInfoHelpBase.BaseDirectory, "app.ico"), $"image/{ext.Trim('.')}");
                            ViewImageMenuHelpBase.CreateCompress360Type($"ViewImageKing360{ext}", Path.Combine(AssemblyInfoHelpBase.BaseDirectory, "app.ico"), $"image");
                            ViewImageMenuHelpBase.CreateCompress360Type($"ViewImageKing360{ext}", Path.Combine(AssemblyInfoHelpBase.BaseDirectory, "app.ico"), $"ViewImageKing360{ext.Trim()}");

                            // 创建打开菜单项
                            string commandLine = $"\"{Assembly.GetExecutingAssembly().Location}\" -J \"%1\"";
                            ViewImageMenuHelpBase.CreateOpenContextMenu($"ViewImageKing360{ext}", commandLine);
                            ViewImageMenuHelpBase.SetFileTypeIcon(ext, iconPath);
                            ViewImageMenuHelpBase.SetFileTypeIcon(fileTypeName, iconPath);
                            ViewImageMenuHelpBase.SetCURRENT_USERFileExtsUserChoice(ext, iconPath, $"ViewImageKing360{ext}", AssemblyInfoHelpBase.AppExeName);
                            ViewImageMenuHelpBase.SetCLASSES_ROOTDefaultIcon(ext, iconPath);
                            ViewImageMenuHelpBase.SetImageDefault(ext, "ViewImageKing360", AssemblyInfoHelpBase.BaseDirectory);
                        }

                        // 刷新图标缓存
                        ViewImageMenuHelpBase.RefreshIcons();

                        //文件程序为已运行
                        ViewImageMenuHelpBase.SetFirstRunComplete();

                        ViewImageMenuHelpBase.SetFreeTimesComplete(0);
                    }
                }


                // 如果有文件要打开
                if (!string.IsNullOrWhiteSpace(arg2))
                {
                    // Only the first instance reaches this point, so only it records the path.
                    FileToOpen = arg2;
                }
            }
            catch (Exception ex)
            {
                // Any error is logged and startup still continues into base.OnStartup below.
                LogHelpBase.LogException(ex, "error_log");

            }

            base.OnStartup(e);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // base.OnExit runs before the cleanup, and any failure in the cleanup is swallowed so
            // that exit finishes regardless.
            base.OnExit(e);
            try
            {
                if (FileHelperBase.DirectoryExists(AssemblyInfoHelpBase.TempPath))
                {
                    // 等待 500 毫秒
                    Thread.Sleep(500);
                    // The temp folder and everything in it are deleted recursively, after a fixed
                    // 500 ms pause on the exiting thread.
                    Directory.Delete(AssemblyInfoHelpBase.TempPath, true);
                }

                // A second instance never created the mutex, so only the first instance releases
                // it.
                if (isNewInstance)
                {
                    ReleaseMutex();
                }
            }
            catch
            {


            }


        }
        // 释放互斥体
        private static void ReleaseMutex()
        {
            try
            {
                if (mutex != null)
                {
                    // ReleaseMutex throws if the calling thread does not own the mutex, and the
                    // empty catch below absorbs that.
                    mutex.ReleaseMutex();
                    // 释放互斥体资源
                    mutex.Dispose();
                    // If RunasStart has already released the mutex, the later call from OnExit
                    // finds null and does nothing.
                    mutex = null;  // 防止重复释放
                }
            }
            catch (Exception)
            {


            }

        }

        /// <summary>
        /// 以管理员身份启动软件
        /// </summary>
        public static void RunasStart(string eArgsString = null)
        {
            try
            {
                // An already elevated process only shows the warning and shuts down; only a
                // non-elevated process relaunches itself.
                if (IsRunningAsAdministrator())
                {
                    MessageBox.Show("无法以管理员身份运行，请右键“以管理员身份运行”!", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    //退出当前进程                
                    Application.Current.Shutdown();
                }
                else
                {
                    //以管理员权限启动桌面
                    ProcessStartInfo info = new ProcessStartInfo();
                    info.UseShellExecute = true;
                    info.WorkingDirectory = Environment.CurrentDirectory;
                    info.FileName = Assembly.GetExecutingAssembly().Location;
                    info.Arguments = eArgsString ?? string.Empty;
                    // With UseShellExecute, the runas verb asks Windows to start the same
                    // executable elevated, with the given arguments or none.
                    info.Verb = "runas";
                    LogHelpBase.LogExceptionLog("不是管理员，尝试使用管理员身份启动", "logmsg_log");
                    // The mutex is released first, so the elevated copy takes it as the first
                    // instance instead of quitting as a second one.
                    ReleaseMutex();
                    Process.Start(info);
                    Application.Current?.Shutdown(); //退出当前桌面进程
                }
            }
            catch (Exception)
            {
                // Reached when the relaunch throws, for example when the elevation prompt is
                // declined.
                MessageBox.Show("无法以管理员身份运行，请右键“以管理员身份运行”!", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Performs the same role check as the constructor, but returns false on any failure
        /// instead of logging it.
        /// </summary>
        private static bool IsRunningAsAdministrator()
        {
            try
            {
                WindowsIdentity identity = WindowsIdentity.GetCurrent();
                WindowsPrincipal principal = new WindowsPrincipal(identity);
                return principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// 用于发送消息到已经存在的实例
        /// </summary>
        /// <param name="message"></param>
        private static void SendMessageToExistingInstance(string message)
        {
            // An outbound-only client on the local machine; connecting succeeds only if a server
            // pipe with exactly this name is listening.
            NamedPipeClientStream pipeClient = new NamedPipeClientStream(".", "ViewImageKing360360", PipeDirection.Out);
            try
            {
                // Waits at most one second for a server; a timeout throws into the catch, and the
                // path is dropped silently.
                pipeClient.Connect(1000); // 设置超时时间
                // Disposing the writer flushes the line and also closes the underlying pipe.
                using (var writer = new StreamWriter(pipeClient))
                {
                    writer.WriteLine(message);
                }
            }
            catch (Exception)
            {
                // Disposed here only on failure, since the using block already disposes the pipe
                // on success.
                pipeClient.Dispose();

            }
        }
    }
}
