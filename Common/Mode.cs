using System.Collections;
using System.Collections.Generic;

namespace Mode
{
    /// <summary>
    /// 一个下载任务的保存状态（DownListInfo 按 Pinfo 区分任务）
    /// </summary>
    public class JJ_DownInfo
    {
        public string Name { get; set; }
        public string FolderPath { get; set; }
        public int Type { get; set; }
        public BilibiliPInfo Pinfo { get; set; }
        public bool isComplete { get; set; }
        public bool isError { get; set; }
        public bool getAudio { get; set; }
        public string SubText { get; set; }
        public double Progress { get; set; }
    }

    /// <summary>
    /// 视频的一个分P；Type 0 为 flv 视频，1 为 mp4 视频，2 为音频
    /// </summary>
    public class BilibiliPInfo
    {
        public int Av { get; set; }
        public int Cid { get; set; }
        public double P { get; set; }
        public string Name { get; set; }
        public string PName { get; set; }
        public bool IsMp4 { get; set; }
        public int Type { get; set; }
        public string Mp3Url { get; set; } = "";
    }

    public class BilibiliVideo
    {
        public int Av { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string Key { get; set; }
        public string Up { get; set; }
        public int UPID { get; set; }
        public string UpImage { get; set; }
        public string UpSign { get; set; }
        public long BilibiliTime { get; set; }
        public long Addtime { get; set; }
        public long LastUpdateTime { get; set; }
        public string Sort { get; set; }
        public string SubSort { get; set; }
        public List<BilibiliPInfo> DownLoadData { get; set; }
    }

    public class bilibiliDownInfo
    {
        public int CID { get; set; }
        public List<DownInfoDurl> Durls { get; set; }
    }

    public class DownInfoDurl
    {
        public int Order { get; set; }
        public int Length { get; set; }
        public int Size { get; set; }
        public string[] Urls { get; set; }
    }

    public class BilibiliSP
    {
        public int SpID { get; set; }
        public string Title { get; set; }
        public string Cover { get; set; }
        public string Description { get; set; }
        public int IsFinish { get; set; }
        public int IsStared { get; set; }
        public int Weekday { get; set; }
        public ArrayList Season { get; set; }
        public ArrayList Episodes { get; set; }
    }

    public class ReturnData
    {
        public int Code { get; set; }
        public string Msg { get; set; }
        public string Data { get; set; }
    }

    public class BilibiliUserInfo
    {
        public string uName { get; set; }
        public string face { get; set; }
        public int bcoins { get; set; }
        public int coins { get; set; }
        public string nameplateCurrent { get; set; }
        public string userStatus { get; set; }
        public int vipType { get; set; }
        public int vipStatus { get; set; }
        public int officialVerify { get; set; }
    }
}
