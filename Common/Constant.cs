namespace Common
{
    /// <summary>
    /// 番剧分集字典的键
    /// </summary>
    public static class Constant
    {
        //视频 av 号
        public const string Aid = "av_id";
        //分P
        public const string Page = "page";
        //第几集
        public const string PNumber = "index";
        //分集标题
        public const string Pname = "index_title";
    }
}
