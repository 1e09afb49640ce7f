using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Common
{
    public static class NewC
    {
        static readonly object LogLock = new object();

        /// <summary>
        /// 写任务日志：TempDir 下以 Av_P_Type 开头的文件（删除任务时一并删除）
        /// </summary>
        public static void SetLog(int Av, double P, int Type, string Msg)
        {
            lock (LogLock)
            {
                try
                {
                    Directory.CreateDirectory(PubliConfig.TempDir);
                    File.AppendAllText(Path.Combine(PubliConfig.TempDir, string.Format("{0}_{1}_{2}.log", Av, P, Type)), string.Format("[{0:yyyy-MM-dd HH:mm:ss}] {1}\r\n", DateTime.Now, Msg), Encoding.UTF8);
                }
                catch { }
            }
        }

        /// <summary>
        /// 下载文件位置："Name - PName-Av-P.ext"
        /// </summary>
        public static string GetFilePath(double P, string Name, string PName, int Av, string Extension)
        {
            return Path.Combine(PubliConfig.DownloadDir, string.Format("{0} - {1}-{2}-{3}{4}", FormatFileName(Name), FormatFileName(PName), Av, P, Extension));
        }

        /// <summary>
        /// 去掉文件名中不能用的字符
        /// </summary>
        public static string FormatFileName(string Name)
        {
            return Regex.Replace(Name ?? "", @"[\\/:*?""<>|\t\r\n]", "_");
        }

        public static string FormatSize(double Size)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            int i = 0;
            while (Size >= 1024 && i < units.Length - 1)
            {
                Size /= 1024;
                i++;
            }
            return Size.ToString("0.00") + units[i];
        }

        /// <summary>
        /// GET 请求，失败返回 ""
        /// </summary>
        public static string GET_HTTP(string Url, string Cookie = "", bool Gzip = false)
        {
            try
            {
                return Read(Request(Url, "GET", Cookie, Gzip));
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// POST 表单，失败返回 ""
        /// </summary>
        public static string POST_HTTP(string Url, string Data, string Cookie = "", bool Gzip = false)
        {
            try
            {
                HttpWebRequest request = Request(Url, "POST", Cookie, Gzip);
                request.ContentType = "application/x-www-form-urlencoded";
                byte[] bytes = Encoding.UTF8.GetBytes(Data);
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(bytes, 0, bytes.Length);
                }
                return Read(request);
            }
            catch
            {
                return "";
            }
        }

        static HttpWebRequest Request(string Url, string Method, string Cookie, bool Gzip)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Url);
            request.Method = Method;
            request.Timeout = 30000;
            if (!string.IsNullOrEmpty(Cookie))
            {
                request.Headers.Set(HttpRequestHeader.Cookie, Cookie);
            }
            if (Gzip)
            {
                request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            }
            return request;
        }

        static string Read(HttpWebRequest request)
        {
            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// 跳转后的地址，失败或没有跳转返回 ""
        /// </summary>
        public static string Get302Url(string Url)
        {
            try
            {
                HttpWebRequest request = Request(Url, "GET", "", false);
                request.AllowAutoRedirect = false;
                using (WebResponse response = request.GetResponse())
                {
                    return response.Headers[HttpResponseHeader.Location] ?? "";
                }
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// 远程文件大小，失败返回 0
        /// </summary>
        public static long GetFileLength(string Url)
        {
            try
            {
                using (WebResponse response = Request(Url, "HEAD", PubliConfig.BilibiliCookie, false).GetResponse())
                {
                    return Math.Max(response.ContentLength, 0);
                }
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// 取 Start 与 End 之间的文字；Start 为 "" 从头开始，End 为 "" 直到末尾；找不到返回 ""
        /// </summary>
        public static string GetString(string Str, string Start, string End, bool IgnoreCase, int StartIndex)
        {
            StringComparison comparison = IgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            int begin = Str.IndexOf(Start, StartIndex, comparison);
            if (begin < 0) return "";
            begin += Start.Length;
            if (End == "") return Str.Substring(begin);
            int end = Str.IndexOf(End, begin, comparison);
            return end < 0 ? "" : Str.Substring(begin, end - begin);
        }

        /// <summary>
        /// Unix 时间戳（秒）
        /// </summary>
        public static long ConvertDateTimeInt(DateTime Time)
        {
            return (long)(Time.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        public static string Get_MD5(string Str, bool Upper)
        {
            return Hex(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(Str)), Upper);
        }

        /// <summary>
        /// 文件的 MD5，文件不存在返回 ""
        /// </summary>
        public static string GetMD5HashFromFile(string FilePath)
        {
            if (!File.Exists(FilePath)) return "";
            using (FileStream stream = File.OpenRead(FilePath))
            {
                return Hex(MD5.Create().ComputeHash(stream), false);
            }
        }

        static string Hex(byte[] Bytes, bool Upper)
        {
            string hex = BitConverter.ToString(Bytes).Replace("-", "");
            return Upper ? hex : hex.ToLower();
        }

        /// <summary>
        /// \uXXXX 转为文字
        /// </summary>
        public static string UnescapeUnicode(string Str)
        {
            return Regex.Replace(Str, @"\\u([0-9a-fA-F]{4})", m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());
        }

        /// <summary>
        /// 只用于解开隐藏的密钥，本版本不含其内容
        /// </summary>
        public static string Decrypt(string Str, string Key)
        {
            throw new NotSupportedException("The hidden secret cannot be decrypted in this build.");
        }
    }
}
