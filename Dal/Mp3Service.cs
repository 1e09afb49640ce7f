using System;
using System.Collections.Generic;

namespace Dal
{
    /// <summary>
    /// Requests signed audio playback addresses for a video part identified by its cid.
    /// </summary>
    public static class Mp3Service
    {
        /// <summary>
        /// 获取音频地址
        /// </summary>
        /// <param name="Cid"></param>
        /// <returns></returns>
        public static Mode.ReturnData GetMp3Url(int Cid)
        {
            try
            {
                long TimeStap = Common.NewC.ConvertDateTimeInt(DateTime.Now);
                // The signed string lists the parameters sorted by name with the secret appended;
                // the request below sends them in another order, which is fine because only the
                // signed text must be sorted.
                string sign = Common.NewC.Get_MD5(string.Format("appkey={0}&cid={1}&otype=json&platform=android&qn=116&quality=1&ts={2}&type=1{3}", Common.PubliConfig.AppID, Cid, TimeStap, Common.PubliConfig.SK), false);
                string Url = string.Format("https://api.bilibili.com/x/player/playurl?appkey={0}&cid={1}&type=1&otype=json&platform=android&qn=116&quality=1&ts={2}&sign={3}", Common.PubliConfig.AppID, Cid, TimeStap, sign);
                string json = Common.NewC.GET_HTTP(Url, "", false);
                Dictionary<string, object> jsonData = Common.JsonToDictionary.JSONToObject<Dictionary<string, object>>(json);
                return new Mode.ReturnData { Code = Convert.ToInt32(jsonData["code"]), Msg = jsonData["message"].ToString(), Data = jsonData["data"].ToString() };
            }
            catch (Exception ex)
            {
                // Any failure, including a missing "code", "message" or "data" key, yields Code -1
                // (0 is the service's success) with the error as Msg and empty Data.
                return new Mode.ReturnData { Code = -1, Msg = ex.Message, Data = "" };
            }
        }
    }
}
