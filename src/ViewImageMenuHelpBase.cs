/*
 * Static helpers that write Windows registry entries under HKEY_CLASSES_ROOT and HKEY_CURRENT_USER
 * for file associations, shell context-menu verbs and icons, and that keep a first-run flag and a
 * trial counter under HKEY_CURRENT_USER. Most methods catch every exception and log it through
 * LogHelpBase to "error_log". A failed write therefore leaves the earlier writes of the same call
 * in place and reports nothing to the caller. The first-run and trial checks instead show a
 * message and request shutdown when the registry cannot be read. RefreshIcons calls shell32's
 * SHChangeNotify so Explorer can pick up written changes.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;

namespace ViewImageKing360
{
    public class ViewImageMenuHelpBase
    {
        // 注册表路径和值名称
        private const string FirstRunRegistryPath = @"Software\ViewImageKing360\FirstRun";
        private const string FirstRunValueName = "Initialized";
        private const string FreeTimesRegistryPath = @"Software\ViewImageKing360\FreeTimes";
        /// <summary>
        /// Holds an integer trial count; GetFreeTimes writes 0 here when the key or value is
        /// missing.
        /// </summary>
        private const string FreeTimesValueName = "FreeTimes";

        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        public static extern void SHChangeNotify(int wEventId, int uFlags, IntPtr dwItem1, IntPtr dwItem2);

        /// <summary>
        /// Returns the default value of HKCR\extension, creating the key if it is absent. When that
        /// value is empty, the extension itself is stored and returned, so repeated calls agree. For
        /// example, "abc" with no default gets default "abc". Returns null on any failure.
        /// </summary>
        public static string GetFileTypeName(string extension)
        {
            try
            {
                using (RegistryKey key = Registry.ClassesRoot)
                {
                    // CreateSubKey opens the key for writing when it exists and creates it
                    // otherwise, so an unknown extension gets a new empty key rather than a null.
                    using (RegistryKey subKey = key.CreateSubKey(extension))
                    {
                        if (subKey == null)
                        {
                            return null;
                        }
                        string name = (string)subKey.GetValue("");
                        if (string.IsNullOrEmpty(name))
                        {
                            name = extension;
                            subKey.SetValue("", name);
                        }
                        return name;
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelpBase.LogException(ex, "error_log");
                return null;
            }
        }

        /// <summary>
        /// Adds an Explorer verb for every file of fileType under
        /// HKCR\SystemFileAssociations\&lt;fileType&gt;\shell\&lt;extractWithName&gt;: the key's
        /// default is the menu text, its Icon value is the icon path, and its command subkey holds
        /// the launch line. Example: appPath C:\App and commandArgs -J give
        /// "C:\App\ViewImageKing360.exe" -J "%1", where the shell puts the clicked file's path in
        /// place of %1.
        /// </summary>
        public static void AddContextMenu(string fileType, string appPath, string menuText, string iconName, string commandArgs, string extractWithName = "ViewImageKing360", string appExeName = "ViewImageKing360.exe")
        {
            string iconPath = appPath + "\\" + iconName;
            string value = "\"" + appPath + "\\" + appExeName + "\" " + commandArgs + " \"%1\"";
            try
            {
                using (RegistryKey registryKey = Registry.ClassesRoot.CreateSubKey("SystemFileAssociations\\" + fileType + "\\shell\\" + extractWithName))
                {
                    if (registryKey != null)
                    {
                        registryKey.SetValue("", menuText);
                        registryKey.SetValue("Icon", iconPath);
                    }
                    using (RegistryKey commandKey = registryKey.CreateSubKey("command"))
                    {
                        if (commandKey != null)
                        {
                            commandKey.SetValue("", value);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelpBase.LogException(ex, "error_log");
            }
        }

        /// <summary>
        /// Sets the default value of HKCR\subKey, creating the key if needed; values replaces any
        /// earlier default.
        /// </summary>
        public static void CreateFileAssociation(string subKey, string values)
        {
            try
            {
                using (RegistryKey registryKey = Registry.ClassesRoot.CreateSubKey(subKey))
                {
                    if (registryKey != null)
                    {
                        registryKey.SetValue("", values);
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelpBase.LogException(ex, "error_log");
            }
        }

        /// <summary>
        /// Writes fileType as subKey's default and iconPath under subKey\DefaultIcon and
        /// fileType\DefaultIcon.
        /// </summary>
        public static void CreateCompress360Type(string subKey, string iconPath, string fileType)
        {
            try
            {
                using (RegistryKey registryKey = Registry.ClassesRoot.CreateSubKey(subKey))
                {
                    if (registryKey != null)
                    {
                        // A null name writes the key's default value, the same slot as "" in the
                        // other methods.
                        registryKey.SetValue(null, fileType);
                    }
                    using (RegistryKey iconKey = registryKey.CreateSubKey("DefaultIcon"))
                    {
                        if (iconKey != null)
                        {
                            iconKey.SetValue(null, iconPath);
                        }
                    }
                }
                // The icon is also written under the key named by fileType, so both subKey and the
                // type it names carry the same DefaultIcon.
                using (RegistryKey fileTypeIconKey = Registry.ClassesRoot.CreateSubKey(fileType + "\\DefaultIcon"))
                {
                    if (fileTypeIconKey != null)
                    {
                        fileTypeIconKey.SetValue(null, iconPath);
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelpBase.LogException(ex, "error_log");
            }
        }

        /// <summary>
        /// Follows the extension's default value to its ProgId and sets that ProgId's DefaultIcon,
        /// giving the extension the ProgId ViewImageKing360 when it has none. Example: .png with
        /// default pngfile writes iconPath to HKCR\pngfile\DefaultIcon; .xyz with no default first
        /// gets default ViewImageKing360, then HKCR\ViewImageKing360\DefaultIcon is written.
        /// </summary>
        public static void SetDefaultIcon(string fileExtension, string iconPath)
        {
            try
            {
                // Opening writable first keeps an existing key; CreateSubKey is the fallback when
                // the extension key is absent.
                RegistryKey registryKey = Registry.ClassesRoot.OpenSubKey(fileExtension, writable: true) ?? Registry.ClassesRoot.CreateSubKey(fileExtension);
                if (registryKey != null)
                {
                    string progId = registryKey.GetValue(null)?.ToString();
                    if (string.IsNullOrEmpty(progId))
                    {
                        progId = "ViewImageKing360";
                        registryKey.SetValue(null, progId);
                    }
                    // The extension key is not needed once the ProgId is known, so it is closed
                    // before the ProgId key is opened.
                    registryKey.Close();
                    RegistryKey progIdKey = Registry.ClassesRoot.OpenSubKey(progId, writable: true) ?? Registry.ClassesRoot.CreateSubKey(progId);
                    if (progIdKey != null)
                    {
                        RegistryKey iconKey = progIdKey.OpenSubKey("DefaultIcon", writable: true) ?? progIdKey.CreateSubKey("DefaultIcon");
                        if (iconKey != null)
                        {
                            iconKey.SetValue(null, iconPath);
                            iconKey.Close();
                        }
                        progIdKey.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelpBase.LogException(ex, "error_log");
            }
        }

        /// <summary>
        /// Adds a verb named ViewImageKing360 under HKCR\subKey\shell with fixed menu text; the
        /// command subkey gets command exactly as passed, so the caller supplies the full quoted
        /// launch line including any %1.
        /// </summary>
        public static void CreateOpenContextMenu(string subKey, string command)
        {
            try
            {
                using (RegistryKey registryKey = Registry.ClassesRoot.CreateSubKey(subKey + "\\shell\\ViewImageKing360"))
                {
                    if (registryKey != null)
                    {
                        registryKey.SetValue(null, "打开123");
                    }
                    using (RegistryKey commandKey = registryKey.CreateSubKey("command"))
                    {
                        if (commandKey != null)
                        {
                            commandKey.SetValue(null, command);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelpBase.LogException(ex, "error_log");
            }
        }

        public static void SetFileTypeIcon(string fileExtension, string iconPath)
        {
            try
            {
                // Registry.SetValue with a full root path creates missing keys on the way. The
                // icon goes directly under the extension key, whereas SetDefaultIcon writes it
                // under the extension's ProgId.
                Registry.SetValue("HKEY_CLASSES_ROOT\\" + fileExtension + "\\DefaultIcon", "", iconPath);
                Console.WriteLine("成功设置 " + fileExtension + " 文件的图标为 " + iconPath);
            }
            catch (Exception ex)
            {
                LogHelpBase.LogException(ex, "error_log");
            }
        }

        /// <summary>
        /// Writes per-user Explorer choices under HKCU\...\Explorer\FileExts\&lt;FileExts&gt;: a
        /// UserChoice string value on that key, an OpenWithList entry "a" naming appExeName, and a
        /// ProgId value in the UserChoice subkey. The fileExtension parameter is stored as the
        /// ProgId in both UserChoice places, so it is meant to name a ProgId such as the default
        /// ViewImageKing360.jpg.
        /// </summary>
        public static void SetCURRENT_USERFileExtsUserChoice(string FileExts, string iconPath, string fileExtension = "ViewImageKing360.jpg", string appExeName = "ViewImageKing360.exe")
        {
            try
            {
                using (RegistryKey registryKey = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\FileExts\\" + FileExts))
                {
                    if (registryKey != null)
                    {
                        registryKey.SetValue("UserChoice", fileExtension);
                        Console.WriteLine("注册表项写入成功！");
                    }
                }
                using (RegistryKey openWithListKey = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\FileExts\\" + FileExts + "\\OpenWithList"))
                {
                    if (openWithListKey != null)
                    {
                        openWithListKey.SetValue("a", appExeName);
                    }
                }
                using (RegistryKey userChoiceKey = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\FileExts\\" + FileExts + "\\UserChoice"))
                {
                    if (userChoiceKey != null)
                    {
                        userChoiceKey.SetValue("ProgId", fileExtension);
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelpBase.LogException(ex, "error_log");
            }
        }

        /// <summary>
        /// Sets DefaultIcon on every HKCR subkey whose lower-cased name contains FileExts. Matching
        /// is by substring, so "jpg" matches .jpg and any other class name containing jpg; FileExts
        /// itself is not lower-cased, so an argument with capital letters matches nothing.
        /// </summary>
        public static void SetCLASSES_ROOTDefaultIcon(string FileExts, string iconPath)
        {
            try
            {
                using (RegistryKey registryKey = Registry.ClassesRoot)
                {
                    // All subkey names are read once; each match is then opened for writing
                    // through CreateSubKey, which needs write access to HKCR.
                    string[] subKeyNames = registryKey.GetSubKeyNames();
                    foreach (string subKeyName in subKeyNames)
                    {
                        if (!subKeyName.ToLower().Contains(FileExts))
                        {
                            continue;
                        }
                        using (RegistryKey subKey = registryKey.CreateSubKey(subKeyName))
                        {
                            if (subKey == null)
                            {
                                continue;
                            }
                            using (RegistryKey iconKey = subKey.CreateSubKey("DefaultIcon"))
                            {
                                if (iconKey != null)
                                {
                                    iconKey.SetValue("", iconPath);
                                    Console.WriteLine("成功修改 " + subKeyName + " 的图标！");
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelpBase.LogException(ex, "error_log");
            }
        }

        // 检查是否为第一次运行
        public static bool IsFirstRun()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(FirstRunRegistryPath))
                {
                    // First run means the key or the value is absent; SetFirstRunComplete creates
                    // both.
                    return key == null || key.GetValue(FirstRunValueName) == null;
                }
            }
            catch (UnauthorizedAccessException)
            {
                // Access denied ends the application: a message asks to run as administrator,
                // shutdown is requested, and false is returned while shutdown proceeds.
                MessageBox.Show("无法以管理员身份运行，请右键以管理员身份运行!", "提示", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                Application.Current.Shutdown();
                return false;
            }
            catch (Exception ex)
            {
                LogHelpBase.LogException(ex, "error_log");
                return false;
            }
        }

        // 设置为已完成首次运行
        public static void SetFirstRunComplete()
        {
            // No try block here, so a registry failure propagates to the caller.
            using (var key = Registry.CurrentUser.CreateSubKey(FirstRunRegistryPath))
            {
                key?.SetValue(FirstRunValueName, "1");
            }
        }

        /// <summary>
        /// 获取剩余试用次数
        /// </summary>
        /// <returns>-1: 需要管理员权限禁止运行; 其他: 剩余次数</returns>
        public static int GetFreeTimes()
        {
            try
            {
                // When the key or value is missing, 0 is stored and returned; a stored value that
                // does not parse as an int returns 10 without being rewritten. Example: stored 5
                // gives 5, stored text abc gives 10, and no key gives 0 and creates the key.
                using (var key = Registry.CurrentUser.OpenSubKey(FreeTimesRegistryPath))
                {
                    if (key == null)
                    {
                        SetFreeTimesComplete(0); // 不允许运行
                        return 0;
                    }
                    object valueObj = key.GetValue(FreeTimesValueName);
                    if (valueObj == null)
                    {
                        SetFreeTimesComplete(0);
                        return 0; // 如果值不存在，返回不允许运行
                    }
                    return int.TryParse(valueObj.ToString(), out int result) ? result : 10; // 转换失败默认10次
                }
            }
            catch (Exception)
            {
                // Every exception, including one from SetFreeTimesComplete, shows the
                // administrator message, requests shutdown and returns -1; nothing is logged.
                MessageBox.Show("无法以管理员身份运行，请右键以管理员身份运行!", "提示", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                Application.Current.Shutdown();
                return -1;
            }
        }

        // 设置剩余试用次数
        public static void SetFreeTimesComplete(int freeTimesValue)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(FreeTimesRegistryPath))
            {
                // An int is stored as a DWORD value. CreateSubKey creates the key if it is
                // missing, which is how GetFreeTimes sets the counter to 0.
                key.SetValue(FreeTimesValueName, freeTimesValue);
            }
        }


        /// <summary>
        /// 强制设置文件默认打开方式
        /// </summary>
        public static void SetImageDefault(string fileExtension, string appName, string appPath)
        {
            // Step 1 writes the extension's default under HKCR and step 2 writes the ProgId under
            // HKCU\Software\Classes. Every exception is swallowed, so a failure in step 2 leaves
            // step 1 in place with no log.
            try
            {
                // 1. 绑定扩展名到ProgId
                Registry.SetValue($@"HKEY_CLASSES_ROOT\{fileExtension}", "", appName);

                // 2. 注册应用程序信息
                using (var classKey = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{appName}"))
                {
                    classKey.SetValue("", "全方位看图王");

                    // 设置图标
                    using (var iconKey = classKey.CreateSubKey("DefaultIcon"))
                    {
                        iconKey.SetValue("", Path.Combine(appPath, "app.ico"));
                    }

                    // 设置打开命令
                    using (var commandKey = classKey.CreateSubKey(@"shell\open\command"))
                    {
                        // The command runs the executing assembly's own location rather than a
                        // file under appPath, with -J before the quoted %1 file path.
                        commandKey.SetValue("", $"\"{Assembly.GetExecutingAssembly().Location}\" -J \"%1\"");
                    }
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// 刷新图标
        /// </summary>
        public static void RefreshIcons()
        {
            SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
        }
    }
}
