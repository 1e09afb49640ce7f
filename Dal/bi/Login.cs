/*
 * Runs a cookie-based web login. getVerCodeImage resets the shared cookie jar through Init and
 * fetches a captcha image. LoginBilibili then fetches a public key and hash with those same
 * cookies, encrypts the hash and password together, and posts the login form. Every request uses
 * the static Cookies container, so the captcha must be fetched before logging in for the typed
 * code to belong to the same session. When the reply is not a two-entry object, the cookie header
 * is stored in PubliConfig and written encrypted to disk.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Net;
using System.Web;
using System.Drawing;

namespace Dal.bi
{
    public static class Login
    {
        /// <summary>
        /// Shared by every request in this class; Init replaces it, so calling getVerCodeImage
        /// again starts a new session.
        /// </summary>
        static CookieContainer Cookies = new CookieContainer();

        /// <summary>
        /// 初始化,获取cookie
        /// </summary>
        static void Init()
        {
            //第一个页面
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://passport.bilibili.com/login?act=getkey&r=" + new Random().NextDouble().ToString());
            // A fresh container drops any cookies left from an earlier attempt.
            Cookies = new CookieContainer();
            request.CookieContainer = Cookies;
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                System.IO.StreamReader sr = new System.IO.StreamReader(response.GetResponseStream(), Encoding.Default);
                sr.ReadToEnd();
                Cookies = request.CookieContainer;//记录cooki
            }
        }

        /// <summary>
        /// 获取公钥和hash
        /// </summary>
        /// <returns></returns>
        static string getCaptchaKEY(out string hash)
        {
            ///第二个页面
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://passport.bilibili.com/login?act=getkey&r=" + new Random().NextDouble().ToString());
            request.CookieContainer = Cookies;
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                System.IO.StreamReader sr = new System.IO.StreamReader(response.GetResponseStream(), Encoding.Default);
                string text = sr.ReadToEnd();
                // Both values are cut from the raw response text, between the quoted field name
                // and the next quote, rather than parsed as JSON.
                string captchaKEY = Common.NewC.GetString(text, "\"key\":\"", "\"", false, 0);
                hash = Common.NewC.GetString(text, "\"hash\":\"", "\"", false, 0);
                Cookies = request.CookieContainer;//记录cooki
                return captchaKEY;
            }
        }

        /// <summary>
        /// 获取验证码
        /// </summary>
        /// <returns></returns>
        public static Bitmap getVerCodeImage()
        {
            // Must run before the captcha request so the captcha is issued under the new session
            // cookies.
            Init();//登录第一步获取Cookie
            //Captcha
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://passport.bilibili.com/captcha?r=" + new Random().NextDouble().ToString());
            request.CookieContainer = Cookies;
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                Stream s = response.GetResponseStream();
                using Image i = Image.FromStream(s);
                Cookies = request.CookieContainer;//记录cooki
                // The image and the response stream are disposed on leaving this method, so a new
                // Bitmap copy is returned while they are still open.
                return new Bitmap(i);
            }
        }

        /// <summary>
        /// 登录
        /// </summary>
        /// <param name="UserName">用户名</param>
        /// <param name="Password">密码</param>
        /// <param name="Code">验证码</param>
        /// <returns></returns>
        public static string LoginBilibili(string UserName, string Password, string Code)
        {
            string hash;
            string captchaKEY = getCaptchaKEY(out hash);
            // Only the begin marker is removed before the text is handed to encryptData as the
            // key.
            captchaKEY = captchaKEY.Replace("-----BEGIN PUBLIC KEY-----", "");

            // The hash is prefixed to the plain password, so the key and hash must come from the
            // same getCaptchaKEY call.
            Password = Common.RSAFromPkcs8.encryptData(hash + Password, captchaKEY, "utf-8");
            // The user name goes into {0}, the encrypted password into {1} and the captcha into
            // {2}; the captcha is inserted without URL encoding.
            string postData = string.Format("cType=2&vcType=1&captcha={2}&user={0}&key={1}&act=login",
                HttpUtility.UrlEncode(UserName, Encoding.UTF8), HttpUtility.UrlEncode(Password, Encoding.UTF8), Code);

            HttpWebRequest myRequest = (HttpWebRequest)WebRequest.Create("https://passport.bilibili.com/login/dologin");
            myRequest.Method = "POST";
            myRequest.Referer = "https://passport.bilibili.com/login?act=exit";
            myRequest.ContentType = "application/x-www-form-urlencoded";
            myRequest.UserAgent = "Mozilla/5.0 (Windows NT 6.1; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/31.0.1650.57 Safari/537.36";
            myRequest.CookieContainer = Cookies;
            byte[] data = Encoding.UTF8.GetBytes(postData);
            myRequest.ContentLength = data.Length;
            using (Stream stream = myRequest.GetRequestStream())
            {
                stream.Write(data, 0, data.Length);
            }
            HttpWebResponse response = (HttpWebResponse)myRequest.GetResponse();
            using (StreamReader sr = new StreamReader(response.GetResponseStream(), Encoding.Default))
            {
                string text = sr.ReadToEnd();
                Dictionary<string, object> jsonData = Common.JsonToDictionary.JSONToObject<Dictionary<string, object>>(text);
                // A two-entry reply is handled by returning the nested data code as text, and the
                // cast throws if data is not an object; any other shape is treated as a login and
                // saved.
                if (jsonData.Count == 2)
                {
                    return ((Dictionary<string, object>)jsonData["data"])["code"].ToString();
                }
                else
                {
                    // Keeps only the cookies that apply to the main site's URI, which User later
                    // sends with its API calls.
                    Common.PubliConfig.BilibiliCookie = Cookies.GetCookieHeader(new Uri("https://www.bilibili.com"));
                    SaveCookies();
                    return text;
                }
            }
        }

        /// <summary>
        /// 保存Cookies
        /// </summary>
        static void SaveCookies()
        {
            // Errors while encrypting or writing are swallowed, so a failed save leaves the login
            // usable only until the cookie is lost from PubliConfig.
            try
            {
                string EncryptteCookies = Common.Aes.Encrypt_AES(Common.PubliConfig.BilibiliCookie);
                File.WriteAllText(Common.PubliConfig.BilibiliCookieFilePath, EncryptteCookies);
            }
            catch { }
        }
    }
}
