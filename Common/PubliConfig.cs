using System;
using System.Configuration;
using System.Drawing;
using System.IO;

namespace Common
{
    /// <summary>
    /// 程序设置（读自 App.config 的 appSettings，未设置时用代码中的默认值）及共享状态
    /// </summary>
    public static class PubliConfig
    {
        static readonly string BaseDir = AppDomain.CurrentDomain.BaseDirectory;

        //工具
        public static string CurlPath = Setting("CurlPath", Path.Combine(BaseDir, "curl.exe"));
        public static string CurlMd5 = Setting("CurlMd5", "");
        public static string FFMPEGFilePath = Setting("FFMPEGFilePath", Path.Combine(BaseDir, "ffmpeg.exe"));
        public static string FFMPEGFileMD5 = Setting("FFMPEGFileMD5", "");
        public static string Danmu2AssFilePath = Setting("Danmu2AssFilePath", Path.Combine(BaseDir, "Danmu2Ass.exe"));

        //文件夹
        public static string DownloadDir = Setting("DownloadDir", Path.Combine(BaseDir, "Download"));
        public static string TempDir = Setting("TempDir", Path.Combine(BaseDir, "Temp"));
        public static string DownInfoPath = Setting("DownInfoPath", Path.Combine(BaseDir, "DownInfo.json"));
        public static string BilibiliCookieFilePath = Setting("BilibiliCookieFilePath", Path.Combine(BaseDir, "Cookie.dat"));

        //下载
        public static int MaxTask = int.Parse(Setting("MaxTask", "3"));
        public static int DLength = int.Parse(Setting("DLength", "10"));
        public static string AudioFormat = Setting("AudioFormat", "mp3");
        public static bool GetBarrage = bool.Parse(Setting("GetBarrage", "true"));
        public static bool PlayDownedSound = bool.Parse(Setting("PlayDownedSound", "true"));
        public static bool ShowDownTips = bool.Parse(Setting("ShowDownTips", "true"));
        public static bool LowProfile = bool.Parse(Setting("LowProfile", "false"));
        public static Color DownloadBackColor = ColorTranslator.FromHtml(Setting("DownloadBackColor", "#3C94D4"));
        public static Color DownloadBackColor_Error = ColorTranslator.FromHtml(Setting("DownloadBackColor_Error", "#D44C3C"));

        //接口
        public static string AppID = Setting("AppID", "YOUR_APP_KEY");
        public static string SK = Setting("SK", "YOUR_APP_SECRET");
        public static string NullOrBanVideoMsg = Setting("NullOrBanVideoMsg", "解析的视频无弹幕信息：视频不存在或已被屏蔽");
        public static string[] NeedLoginKeys = Setting("NeedLoginKeys", "请先登录|需要登录").Split('|');

        //状态
        public static int NowTask = 0;
        public static string BilibiliCookie = "";
        public static bool BilibiliIsLogin = false;
        public static string OpenUrl = "";
        public static bool ForcedEnabled = false;
        public static bool Debug = false;

        static PubliConfig()
        {
            Directory.CreateDirectory(DownloadDir);
            Directory.CreateDirectory(TempDir);
        }

        static string Setting(string Key, string Default)
        {
            string value = ConfigurationManager.AppSettings[Key];
            return string.IsNullOrEmpty(value) ? Default : value;
        }
    }
}
