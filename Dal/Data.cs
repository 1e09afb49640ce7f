/*
 * Turns a Bilibili video response into a Mode.BilibiliVideo with title, description, uploader,
 * times, category and a list of parts. The response can be either a JSON API reply or an HTML play
 * page, and ParseData picks the branch by its ApiData flag. Both branches fill the video fields
 * and then pass the same text to AnalysisPart, which builds one BilibiliPInfo per part by trying
 * several option-list patterns. When a part id is needed, AnalysisPart calls FunGetCid, which may
 * fetch a part page or query the Bilibili web API. In the HTML branch, GetUpImage writes the
 * uploader avatar back through its ref argument.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;

namespace Dal
{
    /// <summary>
    /// Holds no fields, so every method works only on its arguments plus Common's config and
    /// helpers.
    /// </summary>
    public static class Data
    {
        /// <summary>
        /// 解析内容
        /// </summary>
        /// <param name="HtmlCode"></param>
        /// <param name="Av"></param>
        /// <returns>返回的Title已解码</returns>
        public static Mode.BilibiliVideo ParseData(string HtmlCode,int Av, bool ApiData = false)
        {
            string temp;
            Mode.BilibiliVideo vInfo = new Mode.BilibiliVideo();
            // Av is set before any early return, so banned, missing and error results still carry
            // the requested number.
            vInfo.Av = Av;

            if (ApiData)
            {
                // The empty list is set first so that the early returns below hand callers an
                // empty part list rather than null.
                vInfo.DownLoadData = new List<Mode.BilibiliPInfo>();
                // The reply is parsed before the substring checks below, so text that is not JSON
                // throws here rather than returning the ban message.
                var r = Common.JsonToDictionary.JSONToObject<Dictionary<string, object>>(HtmlCode);

                // This is a plain substring test on the whole reply, so the marker matches
                // wherever it appears, including inside title or description text.
                if (HtmlCode.Contains("user_banned"))
                {
                    vInfo.Title = Common.PubliConfig.NullOrBanVideoMsg;
                    return vInfo;
                }

                // Not-found and empty-result markers give the same message as a ban, so callers
                // cannot tell these three cases apart by Title.
                if (HtmlCode.Contains("the requested video is not found") ||
                    HtmlCode.Contains("啥都木有"))
                {
                    vInfo.Title = Common.PubliConfig.NullOrBanVideoMsg;
                    return vInfo;
                }
                // A reply with exactly two keys, one of them "code", is taken as an error
                // envelope; the code value goes into Title and no other field is filled.
                if (r.Count == 2 && r.Keys.Contains("code"))
                {
                    vInfo.Title = r["code"].ToString();
                    return vInfo;
                }
                // HtmlDecode runs before control characters are stripped, so "A&amp;B\n" becomes
                // "A&B".
                vInfo.Title = HttpUtility.HtmlDecode(r["title"].ToString());
                vInfo.Title = Regex.Replace(vInfo.Title, @"[\t\r\n]", "");//去下转义字符
                vInfo.Description = HttpUtility.HtmlDecode(r["description"].ToString());
                vInfo.Description = Regex.Replace(vInfo.Description, @"[\t\r\n]", "");
                // This runs after HtmlDecode, so line breaks that arrived encoded as &lt;br /&gt;
                // are removed too.
                vInfo.Description = vInfo.Description.Replace("<br /><br />", "").Replace("<br />", "");
                // The uploader name is HTML-decoded but, unlike Title and Description, keeps any
                // tabs or line breaks.
                vInfo.Up = HttpUtility.HtmlDecode(r["author"].ToString());
                // The timestamp text is parsed by Convert.ToDateTime under the current culture; a
                // missing key, null or unparsable value leaves BilibiliTime at 0.
                try { vInfo.BilibiliTime = Common.NewC.ConvertDateTimeInt(Convert.ToDateTime(r["created_at"].ToString())); }
                catch { vInfo.BilibiliTime = 0; }
                vInfo.UpImage = r["face"].ToString();
                // A mid that is not numeric or does not fit an Int32 gives 0, which also means no
                // avatar lookup is tied to it.
                try { vInfo.UPID = Convert.ToInt32(r["mid"].ToString()); }
                catch { vInfo.UPID = 0; }
                // Addtime and LastUpdateTime both take the current time, so a freshly parsed video
                // always shows the two as equal.
                vInfo.Addtime = Common.NewC.ConvertDateTimeInt(DateTime.Now);
                vInfo.LastUpdateTime = Common.NewC.ConvertDateTimeInt(DateTime.Now);
                // Sort is derived from typename by exact, case-sensitive string match, where
                // full-width punctuation and spacing must match too; for example "单机游戏" gives "5",
                // "国产电影" gives "167", and any unlisted name falls to "9999".
                vInfo.SubSort = r["typename"].ToString();
                switch (vInfo.SubSort)
                {
                    case "连载动画": vInfo.Sort = "1"; break;
                    case "完结动画": vInfo.Sort = "1"; break;
                    case "资讯": vInfo.Sort = "1"; break;
                    case "官方延伸": vInfo.Sort = "1"; break;
                    case "新番连载短片": vInfo.Sort = "1"; break;
                    case "全部": vInfo.Sort = "1"; break;
                    case "短片": vInfo.Sort = "1"; break;
                    case "剧场版": vInfo.Sort = "1"; break;
                    case "旧番补档": vInfo.Sort = "1"; break;
                    case "国产动画": vInfo.Sort = "1"; break;
                    case "动画": vInfo.Sort = "1"; break;
                    case "连载动画-周一": vInfo.Sort = "1"; break;
                    case "连载动画-周二": vInfo.Sort = "1"; break;
                    case "连载动画-周三": vInfo.Sort = "1"; break;
                    case "连载动画-周四": vInfo.Sort = "1"; break;
                    case "连载动画-周五": vInfo.Sort = "1"; break;
                    case "连载动画-周六": vInfo.Sort = "1"; break;
                    case "连载动画-周日": vInfo.Sort = "1"; break;
                    case "MAD·AMV": vInfo.Sort = "1"; break;
                    case "MMD·3D": vInfo.Sort = "1"; break;
                    case "动态漫·广播剧": vInfo.Sort = "1"; break;
                    case "音MAD": vInfo.Sort = "1"; break;
                    case "其他": vInfo.Sort = "1"; break;
                    case "野生技术协会": vInfo.Sort = "1"; break;
                    case "演奏": vInfo.Sort = "1"; break;
                    case "TV版(13)": vInfo.Sort = "5"; break;
                    case "综合": vInfo.Sort = "5"; break;
                    case "日常": vInfo.Sort = "5"; break;
                    case "OP/ED/OST": vInfo.Sort = "5"; break;
                    case "鬼畜调教": vInfo.Sort = "5"; break;
                    case "演讲•公开课": vInfo.Sort = "5"; break;
                    case "纯音乐": vInfo.Sort = "5"; break;
                    case "原创音乐": vInfo.Sort = "5"; break;
                    case "单机游戏": vInfo.Sort = "5"; break;
                    case "日语配音": vInfo.Sort = "5"; break;
                    case "翻唱": vInfo.Sort = "5"; break;
                    case "魔手": vInfo.Sort = "5"; break;
                    case "直播相关": vInfo.Sort = "5"; break;
                    case "唱见舞见": vInfo.Sort = "5"; break;
                    case "网络游戏": vInfo.Sort = "5"; break;
                    case "动画短片": vInfo.Sort = "5"; break;
                    case "美妆": vInfo.Sort = "5"; break;
                    case "完整版": vInfo.Sort = "5"; break;
                    case "预告 · CM · 宣传片": vInfo.Sort = "5"; break;
                    case "续集": vInfo.Sort = "5"; break;
                    case "9": vInfo.Sort = "5"; break;
                    case "彼女观察": vInfo.Sort = "155"; break;
                    case "论文应读": vInfo.Sort = "155"; break;
                    case "经济": vInfo.Sort = "155"; break;
                    case "自制": vInfo.Sort = "155"; break;
                    case "放暑假": vInfo.Sort = "155"; break;
                    case "萌点": vInfo.Sort = "155"; break;
                    case "突击训练10min": vInfo.Sort = "155"; break;
                    case "梦幻星引力": vInfo.Sort = "5"; break;
                    case "手机游戏": vInfo.Sort = "5"; break;
                    case "欧美电影": vInfo.Sort = "5"; break;
                    case "日本电影": vInfo.Sort = "5"; break;
                    case "国产电影": vInfo.Sort = "167"; break;
                    case "手办·模玩": vInfo.Sort = "167"; break;
                    case "VOCALOID·UTAU新闻": vInfo.Sort = "167"; break;
                    case "联动": vInfo.Sort = "167"; break;
                    case "MIKU": vInfo.Sort = "167"; break;
                    case "短片II": vInfo.Sort = "167"; break;
                    case "重音Teto": vInfo.Sort = "5"; break;
                    case "卡波尼亚": vInfo.Sort = "5"; break;
                    case "IA":
                        vInfo.Sort = "5"; break;
                    case "动物综合": vInfo.Sort = "5"; break;
                    case "GUMI":
                        vInfo.Sort = "5"; break;
                    case "VOCALOID教程": vInfo.Sort = "5"; break;
                    case "VOCALOID原创曲": vInfo.Sort = "5"; break;
                    case "华语电影": vInfo.Sort = "5"; break;
                    case "韩国娱乐": vInfo.Sort = "5"; break;
                    case "武术": vInfo.Sort = "5"; break;
                    case "VOICEROID·VY系列": vInfo.Sort = "5"; break;
                    case "健身": vInfo.Sort = "5"; break;
                    case "杂项": vInfo.Sort = "5"; break;
                    case "VY1": vInfo.Sort = "5"; break;
                    case "ACE COMBAT系列": vInfo.Sort = "5"; break;
                    default:
                        vInfo.Sort = "9999";
                        break;
                }

                // AnalysisPart receives the raw JSON text here; when none of its option patterns
                // match, it hands that text to FunGetCid as a single part.
                vInfo.DownLoadData = AnalysisPart(HtmlCode, vInfo);
                return vInfo;
            }

            try
            {
                bool needLogin = false;
                // The scan stops at the first configured key found anywhere in the page.
                foreach (var item in Common.PubliConfig.NeedLoginKeys)
                    if (HtmlCode.Contains(item))
                    {
                        needLogin = true;
                        break;
                    }

                if (needLogin)
                {
                    vInfo.Title = Common.PubliConfig.NullOrBanVideoMsg;
                    vInfo.DownLoadData = new List<Mode.BilibiliPInfo>();
                    return vInfo;
                }

                // A page that is only a script redirect is raised as an exception whose message is
                // the page text, so the caller can read the redirect target.
                if (HtmlCode.StartsWith("<script>window.location.href="))
                    throw new Exception(HtmlCode);

                // The cut runs from the h1 title attribute to </h1>; for `<h1
                // title="Foo">Foo</h1>` it yields `Foo">Foo`, and the second cut keeps "Foo".
                // Without `">` the text before </a> is kept instead.
                vInfo.Title = Common.NewC.GetString(HtmlCode, "<h1 title=\"", "</h1>", false, 0); //已解码
                if (vInfo.Title.Contains("\">"))
                    vInfo.Title = Common.NewC.GetString(vInfo.Title, "", "\">", false, 0);
                else
                    vInfo.Title = Common.NewC.GetString(vInfo.Title, "", "</a>", false, 0);
                // Only these three entities are turned back into characters. Others, such as
                // &amp;amp;, stay as they are.
                vInfo.Title = vInfo.Title.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&quot;", "\"").Trim();
                vInfo.Title = Regex.Replace(vInfo.Title, @"[\t\r\n]", "");//去下转义字符

                // Two closing forms of the meta tag are tried, `" />` first and then `">`, so
                // either markup style yields the description.
                vInfo.Description = Common.NewC.GetString(HtmlCode, "<meta name=\"description\" content=\"视频播放页面-", "\" />", false, 0);
                if (vInfo.Description == "")
                    vInfo.Description = Common.NewC.GetString(HtmlCode, "<meta name=\"description\" content=\"视频播放页面-", "\">", false, 0);
                vInfo.Description = Regex.Replace(vInfo.Description, @"[\t\r\n]", "");
                // UpSign comes from the page here, but it is cleared again below if the avatar
                // request throws.
                vInfo.UpSign = Common.NewC.GetString(HtmlCode, "<span class=\"desc-info-text\" title=\"", "\" >", false, 0);
                // Only a description still empty after both meta attempts falls back to the info
                // div, cut at the first &quot;.
                if (vInfo.Description == string.Empty)
                    vInfo.Description = Common.NewC.GetString(HtmlCode, "<div class=\"info\">", "&quot;", false, 0);
                // Replace removes the phrase wherever it appears, not only at the start.
                vInfo.Description = vInfo.Description.Replace("视频av，由", "");
                vInfo.Key = Common.NewC.GetString(HtmlCode, "<meta name=\"keywords\" content=\"", "\" />", false, 0);

                // A value longer than 100 characters is treated like an empty one, and the
                // activity-text span is tried instead.
                temp = Common.NewC.GetString(HtmlCode, "<div id=\"arc_toptype\"><span class=\"titp\">", "\"", false, 0);
                if (temp == string.Empty || temp.Length > 100)
                    temp = Common.NewC.GetString(HtmlCode, "<span class=\"activity-text\">", "\" />", false, 0);
                // Up is the text between the "来自" space-link prefix and the next `">`.
                vInfo.Up = Common.NewC.GetString(HtmlCode, "<h3>观看更多精彩视频</h3><span>来自&nbsp;<a href=\"//space.bilibili.com/", "\">", false, 0);
                try
                {
                    // A value that is not numeric leaves UPID at its default, and the catch keeps
                    // parsing going.
                    vInfo.UPID = Convert.ToInt32(Common.NewC.GetString(HtmlCode, "<span><a href=\"//space.bilibili.com/", "\">", false, 0));
                }
                catch { }

                // If the slice still contains its own prefix, the cut is discarded; an empty Up
                // then gets a fixed host name, so Up is never empty on return.
                if (vInfo.Up.Contains("<h3>观看更多精彩视频</h3><span>来自&nbsp;"))
                    vInfo.Up = "";
                if (vInfo.Up == string.Empty)
                    vInfo.Up = "mobile-api.bilibili.com";
                // Only the first pubdate span is read; if there is no match or the date cannot be
                // parsed, the current time is used, unlike the API branch, which uses 0.
                try { vInfo.BilibiliTime = Common.NewC.ConvertDateTimeInt(Convert.ToDateTime(Regex.Matches(HtmlCode, @"<span id=""pubdate"" datetime=""(?<t>[^<>]+?)""")[0].Groups["t"].Value)); }
                catch { vInfo.BilibiliTime = Common.NewC.ConvertDateTimeInt(DateTime.Now); }
                vInfo.LastUpdateTime = Common.NewC.ConvertDateTimeInt(DateTime.Now);

                // Each match is a breadcrumb link that follows "typename". Match 0 is skipped,
                // match 1 gives Sort and match 2 gives SubSort; with only two matches, Sort is set
                // and SubSort keeps its default.
                var mc = Regex.Matches(HtmlCode, @"(?:typename[^<>]+?)<a href=""[^""]+?"" class=""t-link[^""]+?"">(?<t>[^<>]+?)<");
                try
                {
                    vInfo.Sort = mc[1].Groups[1].ToString();
                    vInfo.SubSort = mc[2].Groups[1].ToString();
                }
                catch { }

                // The avatar is requested only for a positive UPID; if GetUpImage throws, both
                // UpImage and the UpSign read earlier are cleared.
                try { if (vInfo.UPID > 0) GetUpImage(ref vInfo); }
                catch { vInfo.UpImage = vInfo.UpSign = ""; }

                vInfo.DownLoadData = AnalysisPart(HtmlCode, vInfo);
                return vInfo;
            }
            catch (Exception e)
            {
                throw e;
            }
        }


        /// <summary>
        /// 解析分P
        /// </summary>
        /// <param name="HtmlCode"></param>
        /// <param name="video"></param>
        /// <returns></returns>
        private static List<Mode.BilibiliPInfo> AnalysisPart(string HtmlCode, Mode.BilibiliVideo video)
        {
            // Three option patterns are tried in order, and the first that finds any match decides
            // how parts are built.
            List<Mode.BilibiliPInfo> ResultData = new List<Mode.BilibiliPInfo>();
            var mc = Regex.Matches(HtmlCode, @"<option value=""/video/av\d+/index_\d+\.html"">(.+?)</option>");
            if (mc.Count > 0)
            {
                // Parts are numbered from 1 in the order their options appear in the page.
                var initIndex = 1;
                foreach (Match m in mc)
                {
                    ResultData.Add(new Mode.BilibiliPInfo()
                    {
                        Av = video.Av,
                        Cid = Convert.ToInt32(m.Groups[2].Value),
                        PName = m.Groups[1].Value,
                        Name = video.Title,
                        P = initIndex++
                    });
                }
                return ResultData;
            }

            // This pattern matches only a selected option whose text begins with a number and a
            // dot and runs up to "[主页".
            mc = Regex.Matches(HtmlCode, @"<option value = ""[^""]+?"" selected>(?<title>[0-9]+?\.[^[<]+?)\[主页");
            if (mc.Count > 0)
            {
                var initIndex = 1;
                foreach (Match m in mc)
                {
                    ResultData.Add(new Mode.BilibiliPInfo()
                    {
                        Av = video.Av,
                        Cid = Convert.ToInt32(m.Groups[3].Value),
                        PName = string.Format("P{0}：{1}", initIndex, Common.NewC.UnescapeUnicode(m.Groups[2].Value)),
                        Name = video.Title,
                        P = initIndex++
                    });
                }
                return ResultData;
            }


            // With no option list, the page is treated as a single part, P1, whose id and name
            // come from FunGetCid on the page text itself. An option's text is group 2.
            mc = Regex.Matches(HtmlCode, @"<option data-cid=""([^""]+?)"" value=""[^""]+?""[^>]*>([^<]*)<");
            // This pattern matches options that carry a data-cid attribute.
            if (mc.Count == 0)
            {
                string _title = "";
                // Title comes back as "" when the page gives no part name.
                int _cid = FunGetCid(HtmlCode, video.Av, out _title);
                ResultData.Add(new Mode.BilibiliPInfo()
                {
                    Av = video.Av,
                    Cid = _cid,
                    PName = _title,
                    Name = video.Title,
                    P = 1
                });
            }
            else
            {
                // Each option is treated as page initIndex of the same av, matching each option to
                // its part by position.
                int initIndex = 1;
                foreach (Match m in mc)
                {
                    string _title = "";
                    // Each part passes its own page's URL (this av number, page initIndex), so
                    // FunGetCid makes one HTTP request per part. If no title comes back, the option
                    // text is used after UnescapeUnicode.
                    int _cid = FunGetCid(string.Format("https://www.bilibili.com/video/av{0}/?p={1}", video.Av, initIndex), video.Av, out _title);
                    ResultData.Add(new Mode.BilibiliPInfo()
                    {
                        Av = video.Av,
                        Cid = _cid,
                        PName = _title == "" ? Common.NewC.UnescapeUnicode(m.Groups[2].Value) : _title,
                        Name = video.Title,
                        P = initIndex++
                    });
                }
            }

            return ResultData;
        }


        /// <summary>
        /// 获取CID及页面名称(不存在则为“”)
        /// </summary>
        /// <param name="s">页面内容或地址</param>
        /// <param name="av"></param>
        /// <param name="Title"></param>
        /// <returns>cid</returns>
        private static int FunGetCid(string s, int av, out string Title)
        {
            // Both outputs start empty, so any failure below returns cid 0 with Title "" or
            // whatever was set before the exception.
            Title = "";
            int cid = 0;
            try
            {
                // A part URL is replaced by the fetched page, using the configured cookie; any
                // other input is treated as page text already.
                if (s.StartsWith("https://www.bilibili.com/video/av"))
                {
                    s = Common.NewC.GET_HTTP(s, Common.PubliConfig.BilibiliCookie, false);
                }
                // Three markers are tried on lower-cased text, each only while cid is still 0; for
                // example `cid=12345" scrolling="` yields 12345. A failed TryParse sets cid to 0,
                // so the next marker runs.
                int.TryParse(Common.NewC.GetString(s.ToLower(), @"cid=", @""" scrolling=""", false, 0), out cid);
                if (cid == 0) int.TryParse(Common.NewC.GetString(s.ToLower(), @"bilibili-player?cid=", @"&aid=", false, 0), out cid);
                if (cid == 0) int.TryParse(Common.NewC.GetString(s.ToLower(), @"""cid"":", "\">", false, 0), out cid);
                // If no marker gave an id, the view API is asked by aid; the text after "BV" in
                // the redirect target is then used as the key for the title and id requests.
                if (cid == 0)
                {
                    var s302 = Common.NewC.Get302Url(string.Format(@"https://api.bilibili.com/x/web-interface/view?aid={0}", av));
                    if (s302 != "")
                    {
                        var s_bv = Common.NewC.GetString(s302, @"BV", "", false, 0);
                        var strAidResult = Common.NewC.GET_HTTP(string.Format(@"https://api.bilibili.com/x/web-interface/view?bvid={0}", s_bv), "", false);
                        var AidResultDict = Common.JsonToDictionary.JSONToObject<Dictionary<string, object>>(strAidResult);
                        // The part name is read from data.pages.part in the view reply and becomes
                        // the out Title.
                        Title = ((Dictionary<string, object>)((Dictionary<string, object>)AidResultDict["data"])["pages"])["part"].ToString();
                           
                        strAidResult = Common.NewC.POST_HTTP("https://interface.bilibili.com/v2/playurl",
                            string.Format(@"access_key=&actionKey=appkey&cid={0}&platform=android&appkey=YOUR_APP_KEY&quality=1", s_bv), "", false);
                        var CidResultDict = Common.JsonToDictionary.JSONToObject<Dictionary<string, object>>(strAidResult);
                        // The id is read from data.cid in the playurl reply; any missing key or
                        // bad cast throws, which lands in the catch and returns the current cid.
                        cid = Convert.ToInt32(((Dictionary<string, object>)CidResultDict["data"])["cid"]);
                    }
                }
            }
            catch { }
            // The result is 0 when every source failed, and callers store it as the part's Cid as
            // is.
            return cid;
        }

        /// <summary>
        /// 根据UID获取UP头像
        /// </summary>
        /// <param name="VideoInfo">视频信息，头像写入UpImage</param>
        public static void GetUpImage(ref Mode.BilibiliVideo VideoInfo)
        {
            // The whole request sits in the try, so any failure leaves UpImage as it was.
            try
            {
                using System.Net.WebClient wc = new System.Net.WebClient();
                wc.Encoding = System.Text.Encoding.UTF8;
                // Referer, Origin and a form content type go with the POST, whose body is "mid="
                // plus the uploader id.
                wc.Headers.Set("Referer", "https://space.bilibili.com/");
                wc.Headers.Set("Origin", "https://space.bilibili.com");
                wc.Headers.Set("content-type", "application/x-www-form-urlencoded; charset=UTF-8");
                string rev = wc.UploadString("http://api.bilibili.com/x/space/acc/info", "POST", string.Format("mid={0}", VideoInfo.UPID));
                var rd = Common.JsonToDictionary.JSONToObject<Dictionary<string, object>>(rev);
                // Only data.face is taken from the reply and written into the caller's object
                // through the ref argument.
                VideoInfo.UpImage = ((Dictionary<string, object>)rd["data"])["face"].ToString();
            }
            catch { }

        }
    }
}
