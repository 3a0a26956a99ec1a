using System;
using System.IO;

namespace ViewImageKing360
{
    /// <summary>
    /// Stores the user record, as the caller passes it, in one file under the user's local
    /// application data.
    /// </summary>
    public static class UserConfigHelperBase
    {
        private static string UserDataPath => Path.Combine(AssemblyInfoHelpBase.LocalApplicationData, AssemblyInfoHelpBase.LocalData, "UserConfig.dat");

        /// <summary>
        /// 获取用户数据.
        /// </summary>
        /// <returns>The stored text, or null when nothing is stored.</returns>
        public static string GetUserData()
        {
            try
            {
                return File.Exists(UserDataPath) ? File.ReadAllText(UserDataPath) : null;
            }
            catch (Exception ex)
            {
                LogHelpBase.LogException(ex, "error_log");
                return null;
            }
        }

        /// <summary>
        /// 保存用户数据, replacing what was stored.
        /// </summary>
        /// <param name="data">data.</param>
        public static void SetUserData(string data)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(UserDataPath));
                File.WriteAllText(UserDataPath, data);
            }
            catch (Exception ex)
            {
                LogHelpBase.LogException(ex, "error_log");
            }
        }
    }
}
