/*
 * Holds the application-wide static settings: folder paths, the image file filter, the INI
 * configuration and the stored user record. It also has helpers that log in against the server and
 * check dropped files. The static fields are initialized in textual order when the class is first
 * used, and later fields depend on earlier ones: MyDocuments feeds TempPath and
 * ConfigurationIniPath, which in turn feeds ConfigurationIni. Reordering these declarations would
 * give later initializers a null path. The expression-bodied properties are computed on each
 * access and do not depend on that order. Errors while setting up folders and files are logged and
 * turned into empty strings instead of being thrown, so the class can still load.
 */
namespace ViewImageKing360
{
    using ViewImageKing360.MvvM.Model;
    using System;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Windows;

    /// <summary>
    /// AssemblyInfoHelpBase.
    /// </summary>
    public static class AssemblyInfoHelpBase
    {
        /// <summary>
        /// Version.
        /// </summary>
        public static string Version => Assembly.GetExecutingAssembly().GetName().Version.ToString();

        /// <summary>
        /// Title.
        /// </summary>
        public static string Title => "全方位看图王";

        /// <summary>
        /// BaseDirectory.
        /// </summary>
        public static string BaseDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        /// <summary>
        /// AppExeName.
        /// </summary>
        public static string AppExeName = Path.GetFileName(Assembly.GetExecutingAssembly().Location);

        /// <summary>
        /// LocalApplicationData.
        /// </summary>
        public static string LocalApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        /// <summary>
        /// LocalData.
        /// </summary>
        public static string LocalData => "ViewImageKing360-Files";

        /// <summary>
        /// Product type.
        /// </summary>
        public static string Ptype = "15";

        /// <summary>
        /// Device code.
        /// </summary>
        public static string Devicecode = DeviceInfoHelperBase.GetMNum();

        /// <summary>
        /// Official website.
        /// </summary>
        public static string OfficialWebsite => "http://www.imageking.example";

        /// <summary>
        /// ImageFileFilter.
        /// </summary>
        public static string ImageFileFilter => "*.jpg;*.jpeg;*.png;*.bmp;*.tiff;*.cr2";

        /// <summary>
        /// MyDocuments.
        /// </summary>
        public static string MyDocuments = _setMyDocuments();

        /// <summary>
        /// OutDefaultPath.
        /// </summary>
        public static string OutDefaultPath = _setOutDefaultPath();

        /// <summary>
        /// 读写配置.
        /// </summary>
        public static string ConfigurationIniPath = SetConfigurationIniPath();

        /// <summary>
        /// 临时文件夹 Temp.
        /// </summary>
        public static string TempPath = Path.Combine(MyDocuments, "Temp");

        /// <summary>
        /// ConfigurationIni.
        /// </summary>
        public static Ini_ConfigHelperBase ConfigurationIni = GetConfigHelperIni();

        /// <summary>
        /// UserConfig.
        /// </summary>
        public static UserConfingModel UserConfig = GetUserConfig();

        private static string _setMyDocuments()
        {
            try
            {
                // Builds a folder named after Title under the user's Personal (Documents) folder,
                // for example Documents\<Title>. Title is a property, not a field, so it is
                // already usable here whatever the field order.
                string outpath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), Title);

                if (!Directory.Exists(outpath))
                {
                    Directory.CreateDirectory(outpath);
                }

                return outpath;
            }
            catch (Exception ex)
            {
                // On failure the result is an empty string. TempPath then becomes the relative
                // "Temp" and ConfigurationIniPath the relative "Configuration.ini", both resolved
                // against the current directory.
                LogHelpBase.LogException(ex, "error_log");
                return string.Empty;
            }
        }

        private static string _setOutDefaultPath()
        {
            try
            {
                // Uses the same pattern as _setMyDocuments but under the desktop, giving the
                // default output folder. An existing folder is reused, not recreated.
                string outpath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Title);

                if (!Directory.Exists(outpath))
                {
                    Directory.CreateDirectory(outpath);
                }

                return outpath;
            }
            catch (Exception ex)
            {
                LogHelpBase.LogException(ex, "error_log");
                return string.Empty;
            }
        }

        private static string SetConfigurationIniPath()
        {
            try
            {
                string outpath = Path.Combine(MyDocuments, "Configuration.ini");

                // Copies the Configuration.ini shipped next to the executable only when no
                // per-user copy exists yet, so settings the user has already changed are never
                // overwritten.
                if (!File.Exists(outpath) && File.Exists(Path.Combine(BaseDirectory, "Configuration.ini")))
                {
                    File.Copy(Path.Combine(BaseDirectory, "Configuration.ini"), outpath);
                }

                return outpath;
            }
            catch (Exception ex)
            {
                // Path or copy errors are logged and fall through to the empty-string result
                // below.
                LogHelpBase.LogException(ex, "error_log");
            }

            return string.Empty;
        }

        private static Ini_ConfigHelperBase GetConfigHelperIni()
        {
            try
            {
                // Repeats the seeding check because the copy in SetConfigurationIniPath can fail
                // or be skipped. When neither the per-user file nor the bundled file exists, the
                // throw sends control to the fallback in the catch.
                if (!File.Exists(ConfigurationIniPath))
                {
                    if (File.Exists(Path.Combine(BaseDirectory, "Configuration.ini")))
                    {
                        File.Copy(Path.Combine(BaseDirectory, "Configuration.ini"), ConfigurationIniPath);
                        return new Ini_ConfigHelperBase(ConfigurationIniPath);
                    }
                    else
                    {
                        throw new ArgumentNullException();
                    }
                }
                else
                {
                    return new Ini_ConfigHelperBase(ConfigurationIniPath);
                }
            }
            catch (Exception)
            {
                // Fallback for any failure: an INI helper is opened on the relative name
                // Configuration.ini and given the Node keys that the rest of the program reads.
                // OCPost is set to 0, so the post guarded by that key in MainWindow_Loaded can
                // still run.
                Ini_ConfigHelperBase ini_ConfigHelperBase = new Ini_ConfigHelperBase("Configuration.ini");
                ini_ConfigHelperBase.Write_ini("by", "5", "Node");
                ini_ConfigHelperBase.Write_ini("OC", "YOUR_OCPC_ID", "Node");
                ini_ConfigHelperBase.Write_ini("OCPost", "0", "Node");
                return ini_ConfigHelperBase;
            }
        }

        /// <summary>
        /// 获取用户信息.
        /// </summary>
        /// <returns>Return UserConfingModel.</returns>
        public static UserConfingModel GetUserConfig()
        {
            try
            {
                // The stored record is decrypted and then parsed as JSON. A missing record, a
                // blank decrypted text or any exception in these steps yields null, which callers
                // treat as no saved user.
                var dic = UserConfigHelperBase.GetUserData();
                if (dic != null)
                {
                    var dicValue = EncryptionHelperBase.Decrypt(dic.ToString());
                    if (!string.IsNullOrWhiteSpace(dicValue))
                    {
                        return Newtonsoft.Json.JsonConvert.DeserializeObject<UserConfingModel>(dicValue);
                    }
                }

                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 获取用户信息.
        /// </summary>
        /// <param name="openid">openid.</param>
        /// <param name="username">username.</param>
        /// <param name="logintype">logintype.</param>
        /// <returns>Return LoginStateModel.</returns>
        public static LoginStateModel GetUserInfo(string openid, string username, string logintype)
        {
            // The "by" value from the Node section is sent with the request. The device code is
            // read fresh on each call into a local that hides the static Devicecode field. Unlike
            // the other helpers here, this method has no try block, so network and JSON errors
            // reach the caller.
            var onlineConfiguration = ConfigurationIni.Read_ini("by", "Node");
            //// 设备ID
            var Devicecode = DeviceInfoHelperBase.GetMNum();

            var postStr = HttpHelper.ToFormUrlEncodedString(
                new System.Collections.Generic.Dictionary<string, string>
                {
                    { "openid", openid },
                    { "code", Devicecode },
                    { "username", username },
                    { "logintype", logintype },
                    { "key", "YOUR_API_KEY" },
                    { "by", onlineConfiguration },
                    { "ptype", Ptype },
                });
            string userInfoResult = HttpHelper.PostFormUrlEncoded("http://www.imageking.example/newproject/users.ashx", postStr);

            // 返回登录信息
            return Newtonsoft.Json.JsonConvert.DeserializeObject<LoginStateModel>(userInfoResult);
        }

        /// <summary>
        /// 验证文件扩展名.
        /// </summary>
        /// <param name="e">DragEventArgs.</param>
        /// <param name="FileFormat">Config File Format.</param>
        /// <returns>Is Valid.</returns>
        public static bool IsValidFileFilter(DragEventArgs e, string FileFormat = null)
        {
            var flag = true;
            try
            {
                // A null or blank format falls back to ImageFileFilter, so by default only jpg,
                // jpeg, png, bmp, tiff and cr2 files are accepted.
                if (FileFormat == null || string.IsNullOrWhiteSpace(FileFormat))
                {
                    FileFormat = ImageFileFilter;
                }

                string[] allowedExtensions = FileFormat.Split(';');
                if (allowedExtensions == null || allowedExtensions.Length == 0)
                {
                    flag = false;
                }
                else if (e.Data.GetDataPresent(DataFormats.FileDrop))
                {
                    // Every dropped file must match. Each extension is lower-cased, prefixed with
                    // an asterisk and compared exactly with the entries. For example,
                    // C:\a\Photo.JPG gives *.jpg and passes, while a file with no extension gives
                    // * and fails. Filter entries must therefore be lower-case, with no spaces
                    // around the semicolons.
                    flag = ((string[])e.Data.GetData(DataFormats.FileDrop)).All(file => allowedExtensions.Contains($"*{Path.GetExtension(file).ToLower()}"));
                }
                else
                {
                    flag = false;
                }
            }
            catch (Exception ex)
            {
                LogHelpBase.LogException(ex, "error_log");
            }

            return flag;
        }
    }
}
