using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace ViewImageKing360
{
    /// <summary>
    /// Talks to the membership server. Requests go through the default proxy, so the
    /// defaultProxy setting of the config file decides where they are sent.
    /// </summary>
    public static class HttpHelper
    {
        /// <summary>
        /// 拼接表单. For example, {a: "1 2", b: null} gives "a=1%202&amp;b=".
        /// </summary>
        /// <param name="dic">keys and values.</param>
        /// <returns>k=v&amp;k=v, URL-encoded as UTF-8.</returns>
        public static string ToFormUrlEncodedString(Dictionary<string, string> dic)
        {
            return string.Join("&", dic.Select(item => Uri.EscapeDataString(item.Key) + "=" + Uri.EscapeDataString(item.Value ?? string.Empty)));
        }

        /// <summary>
        /// POSTs the body as application/x-www-form-urlencoded. Throws on any failure.
        /// </summary>
        /// <param name="url">url.</param>
        /// <param name="body">body.</param>
        /// <returns>The response text.</returns>
        public static string PostFormUrlEncoded(string url, string body)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            request.Proxy = WebRequest.DefaultWebProxy;
            byte[] data = Encoding.UTF8.GetBytes(body);
            request.ContentLength = data.Length;
            using (var requestStream = request.GetRequestStream())
            {
                requestStream.Write(data, 0, data.Length);
            }

            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// 获取会员到期时间. Throws on a network failure.
        /// </summary>
        /// <param name="openid">openid.</param>
        /// <param name="ptype">product type.</param>
        /// <returns>The end date of a membership that has ended, else "lanronor_null".</returns>
        public static string GetExpireDate(string openid, string ptype)
        {
            var postStr = ToFormUrlEncodedString(
                new Dictionary<string, string>
                {
                    { "openid", openid },
                    { "key", "YOUR_API_KEY" },
                    { "ptype", ptype },
                });
            return PostFormUrlEncoded("http://www.imageking.example/newproject/expire.ashx", postStr);
        }

        /// <summary>
        /// 竞价投放回传: reports the OC value of the settings file once. Every error is logged,
        /// never thrown, so the main window still builds its view.
        /// </summary>
        public static void Post360SEMOcpc()
        {
            try
            {
                var postStr = ToFormUrlEncodedString(
                    new Dictionary<string, string>
                    {
                        { "oc", AssemblyInfoHelpBase.ConfigurationIni.Read_ini("OC", "Node") },
                        { "code", AssemblyInfoHelpBase.Devicecode },
                        { "ptype", AssemblyInfoHelpBase.Ptype },
                    });
                PostFormUrlEncoded("http://www.imageking.example/newproject/ocpc.ashx", postStr);
            }
            catch (Exception ex)
            {
                LogHelpBase.LogException(ex, "error_log");
            }
        }
    }
}
