using System.Drawing;
using System.IO;

namespace Control.Properties
{
    /// <summary>
    /// 嵌入的图片与声音（Resources 文件夹，现为空白占位）
    /// </summary>
    internal static class Resources
    {
        /// <summary>
        /// Resource names are the root namespace prefix plus the file name, so "pic.png" is looked
        /// up as "Control.Resources.pic.png". A name not embedded gives a null stream.
        /// </summary>
        static Stream Open(string FileName)
        {
            return typeof(Resources).Assembly.GetManifestResourceStream("Control.Resources." + FileName);
        }

        static Bitmap Image(string Name)
        {
            return new Bitmap(Open(Name + ".png"));
        }

        /// <summary>
        /// Each property read opens a new stream and builds a new Bitmap, so every access returns a
        /// separate object for the caller to dispose.
        /// </summary>
        internal static Bitmap pic => Image("pic");
        internal static Bitmap down => Image("down");
        internal static Bitmap Del => Image("Del");
        internal static Bitmap dm73 => Image("dm73");
        internal static Bitmap yinyue_yinyue_music_wangyiyun86 => Image("yinyue_yinyue_music_wangyiyun86");
        internal static Bitmap shipin_shipin_121 => Image("shipin_shipin_121");
        internal static Bitmap shuaxin => Image("shuaxin");
        internal static Bitmap audio => Image("audio");
        internal static Bitmap downloading => Image("downloading");
        internal static Bitmap video => Image("video");
        /// <summary>
        /// Each read opens a new stream, which the caller owns and must close.
        /// </summary>
        internal static Stream downed => Open("downed.wav");
    }
}
