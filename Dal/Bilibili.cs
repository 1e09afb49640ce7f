/*
 * Fetches Bilibili video, download-segment and bangumi data over HTTP and turns the replies into
 * model objects. GetVideoInfo first sends a signed app request. It falls back to the
 * cookie-authenticated web interface when the reply shows an error marker or fails to parse, and
 * it refetches once with an av number read from a "不存在" reply. GetDownInfo gets its signed request
 * from BuildPlayUrl, which sorts the parameters and hashes them with GetMd5Hex, then reads the
 * segments from the XML reply. GetAnimeDownString reads its fields from the dictionary that
 * GetBangumiData unwraps from a JSONP reply.
 */
using Common;
using Mode;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Dal.bi;
using System.Runtime;
using System.Security.Cryptography;
using System.Collections;
namespace Dal
{
    public static class Bilibili
    {
        /// <summary>
        /// 获取视频信息
        /// </summary>
public static BilibiliVideo GetVideoInfo(int Av, int Page = 1)
        {
            // Records which interface produced VienInfoStr; it is passed to Data.ParseData
            // together with the reply.
            bool App = true;//标记是否使用App接口
            BilibiliVideo Video = new BilibiliVideo();
            // The format indexes are out of order: {0} is aid, {1} is ts (the current time from
            // ConvertDateTimeInt) and {2} is p (Page). The same Parame string is hashed into sign
            // below, so any change here changes the signature.
            string Parame = string.Format("actionKey=appkey&appkey=YOUR_APP_KEY&build=3510&device=android&mobi_app=android&platform=android&szlm|q~_|##tlsc^lij]j^nlrc^co&plat=0&type=json&=&aid={0}&mid=0&otype=json&p={2}&platform=android&quality=1&ts={1}", Av, NewC.ConvertDateTimeInt(DateTime.Now), Page);
            // '#' would start the address's fragment and cut aid, p, ts and sign off the query, so
            // it is escaped in the address only; the server reads the query unescaped.
            string Url = string.Format("https://api.bilibili.com/playurl?{0}&sign={1}", Parame.Replace("#", "%23"), NewC.Get_MD5(Parame + "YOUR_APP_SECRET", false).ToLower());

            string VienInfoStr = NewC.GET_HTTP(Url);
            // The reply is matched by substring, so a reply containing any of these markers
            // anywhere, or an empty reply, switches to the web interface.
            if (VienInfoStr.Contains("error\":") || VienInfoStr.Contains("code\":") || VienInfoStr == "" || VienInfoStr.Contains("Not Login") || VienInfoStr.Contains("\"code\":") || VienInfoStr.Contains("message\":"))//如果IOS登录失败则尝试网页登录
            {
                App = false;
                // The web interface is called with the configured cookie, and the Av value is sent
                // as its cid parameter.
                VienInfoStr = NewC.GET_HTTP("http://interface.bilibili.com/playurl?platform=android&player=1&quality=4&cid=" + Av, Common.PubliConfig.BilibiliCookie);
            }

            if (VienInfoStr.Contains("不存在"))//如果视频不存在那么就使用av号重试一次。
            {
                // GetString receives the lowercased reply with "av" and "不存在" as its markers, and
                // its result must parse as an int.
                string Id_Av_Str = NewC.GetString(VienInfoStr.ToLower(), "av", "不存在", false, 0);
                int new_Av = 0;
                if (!int.TryParse(Id_Av_Str, out new_Av)) throw new Exception("视频番号获取失败。");
                // Av is replaced here, so both the refetch and ParseData below use the recovered
                // number.
                Av = new_Av;
                VienInfoStr = NewC.GET_HTTP("http://interface.bilibili.com/playurl?platform=android&player=1&quality=4&cid=" + Av, Common.PubliConfig.BilibiliCookie);
            }
            try
            {
                // A parse failure while App is still true gets one retry through the web
                // interface. If App is already false, the failure reaches the caller.
                Video = Data.ParseData(VienInfoStr, Av, App);
            }catch
            {
                if (!App) throw;
                if (App)//如果为IOS登录尝试方式，转用Web登录方式
                {
                    App = false;
                    // This is the same web request as above, made here because this path began
                    // with the app reply.
                    VienInfoStr = NewC.GET_HTTP("http://interface.bilibili.com/playurl?platform=android&player=1&quality=4&cid=" + Av, Common.PubliConfig.BilibiliCookie);
                    // The recovery from a "不存在" reply is repeated, because the fresh web reply may
                    // name a different number.
                    if (VienInfoStr.Contains("不存在"))//如果视频不存在那么就使用av号重试一次。
                    {
                        string Id_Av_Str = NewC.GetString(VienInfoStr.ToLower(), "av", "不存在", false, 0);
                        int new_Av = 0;
                        if (!int.TryParse(Id_Av_Str, out new_Av)) throw new Exception("视频番号获取失败。");
                        Av = new_Av;
                        VienInfoStr = NewC.GET_HTTP("http://interface.bilibili.com/playurl?platform=android&player=1&quality=4&cid=" + Av, Common.PubliConfig.BilibiliCookie);
                    }
                    // If this second parse fails, the exception is not caught and reaches the
                    // caller.
                    Video = Data.ParseData(VienInfoStr, Av, App);
                }
            }
 
            return Video;
        }

        /// <summary>
        /// 根据CID和清晰度（1080p,720p，1080p+为TRUE）来获取视频详细信息
        /// </summary>
public static bilibiliDownInfo GetDownInfo(int CID, bool IsMp4 = true)
        {
            bilibiliDownInfo Info = new bilibiliDownInfo();
            Info.CID = CID;
            // Durls starts empty, so a reply with no matching durl block yields an Info with zero
            // segments rather than an error.
            Info.Durls = new List<DownInfoDurl>();
            string Html = NewC.GET_HTTP(BuildPlayUrl(CID, IsMp4), "", true);
            // Each durl block becomes one segment, with its order, length and size. Its url entries
            // are trimmed and kept in the order they appear.
            MatchCollection DurlMatch = Regex.Matches(Html, @"<durl>\s*<order>(\d+)</order>\s*<length>(\d+)</length>\s*<size>(\d+)</size>(.*?)</durl>", RegexOptions.Singleline);
            foreach (Match item in DurlMatch)
            {
                // The url tags are searched only inside the current durl match, so urls from other
                // segments are never mixed in.
                MatchCollection UrlMach = Regex.Matches(item.ToString(), @"<url>(.*?)</url>");
                string[] Urls = new string[UrlMach.Count];
                for (int i = 0; i < UrlMach.Count; i++)
                {
                    Urls[i] = UrlMach[i].Groups[1].Value.Trim();
                }
                // Convert.ToInt32 throws when a size or length is above int.MaxValue, which ends
                // the whole call.
                Info.Durls.Add(new DownInfoDurl
                {
                    Order = Convert.ToInt32(item.Groups[1].Value),
                    Length = Convert.ToInt32(item.Groups[2].Value),
                    Size = Convert.ToInt32(item.Groups[3].Value),
                    Urls = Urls
                });
            }
            return Info;
        }

        /// <summary>
        /// 获取番剧详细信息
        /// </summary>
        private static Dictionary<string, object> GetBangumiData(int SpID)
        {
            string url;
            string anime;
            // The request address comes from string table entry 952, filled with SpID and the
            // current timestamp.
            url = String.Format(StringResources.StringTable.Get(952), SpID, NewC.ConvertDateTimeInt(DateTime.Now));
            anime = NewC.GET_HTTP(url);
            // When the reply lacks the text "result", null is returned instead of a dictionary.
            if (!anime.Contains("result") || anime.Trim() == string.Empty)
            {
                return null;
            }
            // This strips the JSONP wrapper so the body can be read as plain JSON. For example,
            // "callbackWrapper({...});" becomes "{...}": the closing paren, semicolon and line
            // breaks after the object are trimmed.
            anime = anime.Replace("callbackWrapper(", "").TrimEnd(')', ';', ' ', '\r', '\n');
            // The cast throws if "result" is missing or is not a JSON object.
            return (Dictionary<string, object>) Common.JsonToDictionary.ToDictionaryForJavaScriptSerializer(anime)["result"];
        }

        /// <summary>
        /// 获取动漫下载地址
        /// </summary>
public static BilibiliSP GetAnimeDownString(int AnimeID)
        {
            try
            {
                // Any missing key below throws, and the catch passes that exception on to the
                // caller.
                Dictionary<string, object> data = GetBangumiData(AnimeID);
                BilibiliSP SP = new BilibiliSP();
                SP.SpID = AnimeID;
                SP.Title = data["title"].ToString();
                SP.Cover= data[StringResources.StringTable.Get(1282)].ToString();
                // Only these three exact br spellings are removed. Other tags in evaluate stay in
                // the text.
                SP.Description = data["evaluate"].ToString().Replace("<br />", "").Replace("<br/>", "").Replace("<br>", "");
                SP.IsFinish = Convert.ToInt32(data["is_finish"]);
                SP.IsStared = Convert.ToInt32(data[StringResources.StringTable.Get(1358)]);
                SP.Weekday = Convert.ToInt32(data["weekday"]);
                // seasons is kept only when the deserializer produced an ArrayList; any other
                // shape gives null. episodes follows the same rule.
                SP.Season = data["seasons"] != null && data["seasons"].GetType() == typeof(ArrayList) ? (ArrayList)data["seasons"] : null;
                SP.Episodes = data["episodes"] != null && data["episodes"].GetType() == typeof(ArrayList) ? (ArrayList)data["episodes"] : null;
                return SP;
            }
            catch (Exception x)
            {
                throw x;
            }
        }

        /// <summary>
        /// 获取番剧ID根据主页网址的ID号
        /// </summary>
public static int GetAvForMovieID(int MovieID)
        {
            string MovieHtml;
            int MovieAv;
            try
            {
                MovieHtml = NewC.GET_HTTP(string.Format(StringResources.StringTable.Get(1438), MovieID));
                // The number is the text that GetString finds between the two string-table markers
                // in the page.
                MovieAv = Convert.ToInt32(NewC.GetString(MovieHtml, StringResources.StringTable.Get(1518), StringResources.StringTable.Get(1532), false, 0));
            }
            catch
            {
                // Network errors, missing markers and non-numeric text all end here, so callers
                // get 0 to mean that no number was found.
                return 0;
            }
            return MovieAv;
        }

        /// <summary>
        /// 生成带签名的视频地址请求网址
        /// </summary>
        private static string BuildPlayUrl(int CID, bool IsMp4 = true)
         {
             // The stored key is decrypted only when the signature is computed below.
             string IOSAppKey = StringResources.StringTable.Get(1540);
            IDictionary<string, string> postDataDict = new Dictionary<string, string>();
            postDataDict.Add("appkey", "YOUR_PLAY_APP_KEY");
            postDataDict.Add("cid", CID.ToString());
            // qn is "3" when IsMp4 is true and "2" otherwise.
            postDataDict.Add("qn", IsMp4 ? "3" : "2");
            postDataDict.Add("otype", "xml");
            // Sorting by key gives the order appkey, cid, otype, qn, so the query reads
            // "appkey=…&cid=123&otype=xml&qn=3" for CID 123.
            IOrderedEnumerable<KeyValuePair<string, string>> postDatadicsort = from objDic in postDataDict orderby objDic.Key ascending select objDic;
            StringBuilder postBuffer = new StringBuilder();
            foreach (var item in postDatadicsort)
            {
                postBuffer.Append(item.Key + "=" + item.Value + "&");
            }
            // The trailing "&" is dropped, the decrypted secret is appended, and the MD5 of that
            // UTF-8 text, in lowercase, becomes sign.
            string sign = GetMd5Hex(Encoding.UTF8.GetBytes(postBuffer.ToString().Substring(0, postBuffer.Length - 1) + NewC.Decrypt(IOSAppKey, "YOUR_DECRYPT_KEY"))).ToLower();
            // The address repeats exactly the sorted query that was hashed, so the parameter text
            // and its order here must match the hashed string.
            string DataAfterSort = StringResources.StringTable.Get(1784) + postBuffer.ToString().Substring(0, postBuffer.Length - 1) + StringResources.StringTable.Get(1866) + sign;
            return DataAfterSort;
        }

        /// <summary>
        /// 抄写的MD5方法例子
        /// </summary>
        private static string GetMd5Hex(byte[] info)
        {
            string result = "";
            using MD5 _md5 = MD5.Create();

            // MD5 always gives 16 bytes, and each byte is appended in order using the format read
            // from the string table.
            byte[] data = _md5.ComputeHash(info);
            for (int i = 0; i < data.Length; i++)
            {
                result += data[i].ToString(StringResources.StringTable.Get(1882));
            }
            return result;
        }

        /// <summary>
        /// 登录账号
        /// </summary>
        /// <param name="Username">用户名</param>
        /// <param name="Password">密码</param>
        /// <param name="Code">验证码</param>
        public static string Login(string Username, string Password, string Code)
        {
            // The return value is always an empty string whatever the login result. Only an
            // exception from LoginBilibili tells the caller about a failure.
            Dal.bi.Login.LoginBilibili(Username, Password, Code);
            return "";
        }
    }
}
