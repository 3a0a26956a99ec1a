using System;
using System.Diagnostics;
using System.IO;

namespace ViewImageKing360
{
    /// <summary>
    /// File and folder helpers.
    /// </summary>
    public static class FileHelperBase
    {
        /// <summary>
        /// 文件夹是否存在.
        /// </summary>
        /// <param name="path">path.</param>
        /// <returns>Is Exists.</returns>
        public static bool DirectoryExists(string path)
        {
            return Directory.Exists(path);
        }

        /// <summary>
        /// 打开文件夹并选中文件. Explorer gets /select,"path", so paths with spaces stay whole.
        /// </summary>
        /// <param name="filePath">filePath.</param>
        public static void OpenFolderAndSelectFile(string filePath)
        {
            try
            {
                Process.Start("explorer.exe", $"/select,\"{filePath}\"");
            }
            catch (Exception ex)
            {
                LogHelpBase.LogException(ex, "error_log");
            }
        }
    }
}
