/*
 * Restores a saved login by decrypting the cookie file into PubliConfig. getUserInfo then queries
 * the navigation endpoint with that cookie and fills a user profile from the reply. IsLogin only
 * shows that the file exists, while PubliConfig.BilibiliIsLogin is set by whether the profile
 * could be read.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Dal.bi
{
    public class User
    {
        /// <summary>
        /// 初始化是否登入
        /// </summary>
        public bool IsLogin = false;

        public User()
        {
            // Errors from reading or decrypting the file are not caught here and propagate out of
            // the constructor.
            if (File.Exists(Common.PubliConfig.BilibiliCookieFilePath))
            {
                Common.PubliConfig.BilibiliCookie = Common.Aes.Decrypt_AES(File.ReadAllText(Common.PubliConfig.BilibiliCookieFilePath));
                IsLogin = true;
            }
        }

        public Mode.BilibiliUserInfo getUserInfo()
        {
            try
            {
                string Json = Common.NewC.GET_HTTP("https://api.bilibili.com/x/web-interface/nav", Common.PubliConfig.BilibiliCookie, false);
                Dictionary<string, object> jsonData = Common.JsonToDictionary.JSONToObject<Dictionary<string, object>>(Json);
                jsonData = jsonData["data"] as Dictionary<string, object>;
                // official_verify may arrive as an object, in which case its type field is used,
                // or as a plain value that is converted directly.
                Mode.BilibiliUserInfo u = new Mode.BilibiliUserInfo
                {
                    bcoins = Convert.ToInt32(jsonData["money"]),
                    coins = Convert.ToInt32(jsonData["coin"]),
                    face = jsonData["face"].ToString(),
                    nameplateCurrent = jsonData["level_info"].ToString(),
                    uName = jsonData["uname"].ToString(),
                    userStatus = jsonData["pendant"].ToString(),
                    vipType = Convert.ToInt32(jsonData["vipType"]),
                    vipStatus = Convert.ToInt32(jsonData["vipStatus"]),
                    officialVerify =Convert.ToInt32(jsonData["official_verify"] is Dictionary<string, object> verify ? verify["type"] : jsonData["official_verify"]),
                };
                Common.PubliConfig.BilibiliIsLogin = true;
                return u;
            }
            catch
            {
                // Any failure, such as a failed request, a missing key or a data field that is not
                // an object, ends here and is reported as logged out with a placeholder name and
                // default values.
                Common.PubliConfig.BilibiliIsLogin = false;
                Mode.BilibiliUserInfo u = new Mode.BilibiliUserInfo { uName = "未登录" };
                return u;
            }
        }
    }
}
