/*
 * Opens a URL with the shell's default handler, usually the browser; if it fails to start, the
 * error is logged and not thrown.
 */
using System;
using System.Diagnostics;

namespace ViewImageKing360
{
    /// <summary>
    /// Link helpers.
    /// </summary>
    public static class LinkHelperBase
    {
        /// <summary>
        /// 用默认浏览器打开链接.
        /// </summary>
        /// <param name="url">url.</param>
        public static void OpenLink(string url)
        {
            try
            {
                // A URL opens only through the shell, so UseShellExecute must be true.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                LogHelpBase.LogException(ex, "error_log");
            }
        }
    }
}
