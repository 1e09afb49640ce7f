/*
 * A panel of clickable labels that fetch danmaku for one video part, either by downloading its XML
 * with curl or by adding a Download item to a queue elsewhere in the form. Each click handler
 * checks the label text, marks it busy and starts a worker thread. When Tag still holds the
 * incoming dictionary, the worker resolves the part's Cid from the video info, replaces Tag with a
 * BilibiliPInfo, and returns to the UI thread through Invoke. XmlClick runs on the UI thread,
 * skips parts already queued or finished, and otherwise creates and starts a Download control.
 * Label text doubles as state: busy, done, or text containing the cancel word, which blocks
 * clicks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using DSkin.Controls;

namespace Control
{
    /// <summary>
    /// Tag holds either a Dictionary&lt;string, object&gt; keyed by Common.Constant entries or,
    /// after a successful lookup, a Mode.BilibiliPInfo, and every worker branches on that type.
    /// </summary>
    public class PInfo : _Panel
    {
        /// <summary>
        /// Path of the XML written by DoClick; BtnMp3_Click uses it once the label reports the
        /// download done.
        /// </summary>
        private string FilePath = "";
        /// <summary>
        /// Cache for the Title property; an empty value means it has not been looked up yet.
        /// </summary>
        private string title = "";
        public PInfo()
        {
            FilePath = "";
            title = "";
            InitializeComponent();
        }

        /// <summary>
        /// Builds the image label and the four action labels. btnXml must be added before btnSrt
        /// and btnMp3 because their Left values come from finding it in Controls: for example, with
        /// btnXml at Left 40 and Width 35, btnSrt sits at 85 and btnMp3 at 95.
        /// </summary>
        private void InitializeComponent()
        {
            Size = new Size(250, 137);
            var Img = _CreateLabel("Image", "", 0.85, false, 9, null);
            Img.Left = 5;
            Controls.Add(Img);
            var btnDanmaku = _CreateLabel("SmallDanmaku", "", 0.35, true, 9, Cursors.Hand);
            btnDanmaku.Text = "[弹幕]";
            btnDanmaku.Font = new Font("微软雅黑", 9, FontStyle.Underline);
            btnDanmaku.MouseClick += new MouseEventHandler(this.SmallDanmaku);
            Controls.Add(btnDanmaku);
            var btnXml = _CreateLabel("SmallDanmakuXml", "", 0.5, false, 9, Cursors.Hand);
            btnXml.Left = 40;
            btnXml.Text = "[xml]";
            btnXml.Font = new Font("微软雅黑", 9, FontStyle.Underline);
            btnXml.MouseClick += new MouseEventHandler(this.SmallDanmakuXml);
            Controls.Add(btnXml);
            var btnSrt = _CreateLabel("BtnSrt", "", 0.5, false, 9, Cursors.Hand);
            btnSrt.Left = Controls.Find("SmallDanmakuXml", true)[0].Left + Controls.Find("SmallDanmakuXml", true)[0].Width + 10;
            btnSrt.Text = "[srt]";
            btnSrt.MouseClick += new MouseEventHandler(this.Srt_MouseClick);
            btnSrt.Font = new Font("微软雅黑", 9, FontStyle.Underline);
            Controls.Add(btnSrt);
            var btnMp3 = _CreateLabel("BtnMp3", "", 0.65, true, 9, Cursors.Hand);
            btnMp3.Left = Controls.Find("SmallDanmakuXml", true)[0].Left + Controls.Find("SmallDanmakuXml", true)[0].Width + 20;
            btnMp3.Text = "[Mp3]";
            btnMp3.Font = new Font("微软雅黑", 9, FontStyle.Underline);
            btnMp3.MouseClick += new MouseEventHandler(this.BtnMp3_Click);
            Controls.Add(btnMp3);
        }

        /// <summary>
        /// Reads the text of the first control named "Name" under the grandparent and caches it. A
        /// lookup that returns empty text is repeated on the next read. It is also read from the
        /// worker threads.
        /// </summary>
        private string Title
        {
            get
            {
                if (title != "")
                {
                    return title;
                }
                title = Parent.Parent.Controls.Find("Name", true)[0].Text;
                return title;
            }
        }

        /// <summary>
        /// Handler for the [Mp3] label, which starts DoClick to download the danmaku XML for this
        /// part.
        /// </summary>
        private void BtnMp3_Click(object e, MouseEventArgs o)
        {
            try
            {
                // PerformClick passes null args, so reading Button throws; the catch swallows it
                // and the click goes on as a left click.
                if (o.Button == MouseButtons.Right) return;
            }
            catch (Exception) { }
            // Any label text containing the cancel word blocks the click.
            if ((e as DSkinLabel).Text.Contains("取消")) return;
            // DoClick sets the text to "下载弹幕" when it finishes, so a later click takes the
            // Process.Start branch with FilePath instead of downloading again.
            if ((e as DSkinLabel).Text != "下载弹幕")
            {
                (e as DSkinLabel).Text = "正在下载弹幕";
            }
            else
            {
                Process.Start("", "" + FilePath + "");
                return;
            }
            // DoClick runs on a new thread and updates the label through Invoke.
            Thread a = new Thread(DoClick);
            a.Start(e);
        }

        /// <summary>
        /// Handler for the [srt] label, which queues a Download with Type 2 and the audio image.
        /// SrtClick does not read index 1 of the list and passes true as isMp4.
        /// </summary>
        private void Srt_MouseClick(object e, MouseEventArgs o)
        {
            try
            {
                if (o.Button == MouseButtons.Right) return;
            }
            catch (Exception) { }
            if ((e as DSkinLabel).Text.Contains("取消")) return;
            if ((e as DSkinLabel).Text != "下载Xml")
            {
                (e as DSkinLabel).Text = "正在下载Xml";
            }
            Thread a = new Thread(SrtClick);
            a.Start(new List<object>() { e, false, 2, Properties.Resources.audio });
        }

        /// <summary>
        /// Xml下载
        /// </summary>
        /// <param name="isMp4">是否是Mp4</param>
        /// <param name="Image">封面图</param>
        private void XmlClick(object e, bool isMp4, int Type, Image Image)
        {
            // This check runs before the label is touched, so a failed check leaves the text the
            // click handler set.
            if (!IsExistCurl())
            {
                MessageBox.Show("请在“工具设置”中先配置并同步工具。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
                return;
            }
            var sender = e as DSkinLabel;
            var OldText = sender.Text;
            try
            {
                // Once the label reads "下载Xml" (queued), the click only switches the tab control
                // five parents up to page 1 and queues nothing. "正在下载Xml" is the text the click
                // handlers set before they get here, so it goes on to queue.
                if (sender.Text == "下载Xml")
                {
                    (sender.Parent.Parent.Parent.Parent.Parent as DSkinTabControl).SelectedIndex = 1;
                    return;
                }

                sender.Text = "正在下载Xml";
                // The label's parent is this panel, so this reads the Tag the worker has just
                // replaced. The fresh copy carries this request's isMp4 and Type.
                var MyOldPInfo = sender.Parent.Tag as Mode.BilibiliPInfo;
                var MyPInfo = new Mode.BilibiliPInfo()
                {
                    Av = MyOldPInfo.Av,
                    Cid = MyOldPInfo.Cid,
                    IsMp4 = isMp4,
                    Type = Type,
                    Name = MyOldPInfo.Name,
                    PName = MyOldPInfo.PName,
                    Mp3Url = MyOldPInfo.Mp3Url,
                    P = MyOldPInfo.P
                };

                Download MyUcDown;
                // A part counts as already queued when a Download in the in-progress panel has the
                // same Cid, IsMp4 and Type. In that case the label is marked queued and nothing is
                // added. The same Cid can therefore be queued once with Type 0 and once with Type
                // 1.
                foreach (System.Windows.Forms.Control Item in Parent.Parent.Parent.Parent.Controls.Find("FlowLayout_Downloing", true)[0].Controls)
                {

                    if (Item.GetType() == typeof(Download))
                    {
                        var mypinfo = (Item as Download).Tag as Mode.BilibiliPInfo;
                        if (mypinfo.Cid == MyPInfo.Cid && mypinfo.IsMp4 == isMp4 && mypinfo.Type == MyPInfo.Type)
                        {
                            sender.Text = "下载Xml";
                            return;
                        }
                    }
                }
                // The same check against the panel of finished downloads.
                foreach (System.Windows.Forms.Control Item in Parent.Parent.Parent.Parent.Controls.Find("DownloadOkPan", true)[0].Controls)
                {

                    if (Item.GetType() == typeof(Download))
                    {
                        var mypinfo = (Item as Download).Tag as Mode.BilibiliPInfo;
                        if (mypinfo.Cid == MyPInfo.Cid && mypinfo.IsMp4 == isMp4 && mypinfo.Type == MyPInfo.Type)
                        {
                            sender.Text = "下载Xml";
                            return;
                        }
                    }
                }
                // The request record goes into Tag so that later duplicate checks can compare
                // against it, and Start runs after the item is in the panel.
                MyUcDown = new Download();
                MyUcDown.Size = new Size(1053, 100);
                (MyUcDown.Controls.Find("pic", true)[0] as DSkinPictureBox).Image = Image;
                MyUcDown.Controls.Find("Name", true)[0].Text = string.Format("{0} - {1}", MyPInfo.Name, MyPInfo.PName);
                MyUcDown.Tag = MyPInfo;

                Parent.Parent.Parent.Parent.Controls.Find("FlowLayout_Downloing", true)[0].Controls.Add(MyUcDown);
                MyUcDown.Start();
                sender.Text = "下载Xml";
            }
            catch (Exception ex)
            {

                // On any failure the label goes back to the text it had before this call.
                MessageBox.Show($"下载Xml失败，原因：{ex.ToString()}", "提示", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                sender.Text = OldText;
            }

        }

        /// <summary>
        /// Returns true when the configured curl file exists and its MD5 equals the configured
        /// value, both upper-cased, or when the hash helper returns an empty string. The hash is
        /// computed before File.Exists is checked.
        /// </summary>
        bool IsExistCurl()
        {
            string Md5 = Common.NewC.GetMD5HashFromFile(Common.PubliConfig.CurlPath).ToUpper();
            if (File.Exists(Common.PubliConfig.CurlPath) && (Md5 == "" || Md5 == Common.PubliConfig.CurlMd5.ToUpper()))
            {
                return true;
            }
            else
                return false;
        }
        /// <summary>
        /// Same test for the ffmpeg file against its configured MD5.
        /// </summary>
        bool IsExistFFmpeg()
        {
            string Md5 = Common.NewC.GetMD5HashFromFile(Common.PubliConfig.FFMPEGFilePath).ToUpper();
            if (File.Exists(Common.PubliConfig.FFMPEGFilePath) && (Md5 == "" || Md5 == Common.PubliConfig.FFMPEGFileMD5.ToUpper()))
            {
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Handler for the [xml] label: queues with isMp4 true, Type 1 and the downloading image.
        /// It makes no tool check of its own; XmlClick checks curl later.
        /// </summary>
        private void SmallDanmakuXml(object e, MouseEventArgs o)
        {
            try
            {
                if (o.Button == MouseButtons.Right) return;
            }
            catch (Exception) { }
            if ((e as DSkinLabel).Text.Contains("取消")) return;
            if ((e as DSkinLabel).Text != "下载Xml")
            {
                (e as DSkinLabel).Text = "正在下载Xml";
            }
            Thread a = new Thread(SmallDanmaku2);
            a.Start(new List<object>() { e, true, 1, Properties.Resources.downloading });
        }

        /// <summary>
        /// Handler for the [弹幕] label: needs ffmpeg, then queues with isMp4 false, Type 0 and the
        /// video image. The ffmpeg check comes before the right-button check, so a right click also
        /// shows the message when ffmpeg is missing.
        /// </summary>
        private void SmallDanmaku(object e, MouseEventArgs o)
        {
            if (!IsExistFFmpeg())
            {
                MessageBox.Show("请在“工具设置”中先配置并同步工具。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
                return;
            }
            try
            {
                if (o.Button == MouseButtons.Right) return;
            }
            catch (Exception) { }
            if ((e as DSkinLabel).Text.Contains("取消")) return;
            if ((e as DSkinLabel).Text != "下载Xml")
            {
                (e as DSkinLabel).Text = "正在下载Xml";
            }
            Thread a = new Thread(SmallDanmaku2);
            a.Start(new List<object>() { e, false, 0, Properties.Resources.video });
        }

        /// <summary>
        /// Worker for the two danmaku labels; the list holds the label, isMp4, Type and image in
        /// that order. After the lookup replaces Tag, later clicks skip the network call.
        /// Exceptions are shown in a message box from this thread.
        /// </summary>
        private void SmallDanmaku2(object e)
        {
            try
            {
                var sender = (e as List<object>)[0];
                var isMp4 = (bool)(e as List<object>)[1];
                var type = (int)(e as List<object>)[2];
                var image = (Image)(e as List<object>)[3];
                if (Tag.GetType() != typeof(Mode.BilibiliPInfo))
                {
                    // The value stored under Constant.Page is read as the part number and matched
                    // against item.P; the one under Constant.Aid is passed as the video id.
                    var Page = Convert.ToInt32((Tag as Dictionary<string, object>)[Common.Constant.Page]);
                    var PInfo = Dal.Bilibili.GetVideoInfo(Convert.ToInt32((Tag as Dictionary<string, object>)[Common.Constant.Aid]), Page);
                    int Cid = 0;
                    // GetVideoInfo reports failure through Title; the message is shown and the
                    // label is reset through Invoke, since this code runs off the UI thread.
                    if (PInfo.Title.Contains(ERROR))
                    {
                        MessageBox.Show(PInfo.Title, "提示", MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
                        UiUpdateHandler a = () =>
                        {
                            (sender as DSkinLabel).Text = "下载DanMaku";
                        };
                        Invoke(a);
                        return;
                    }
                    foreach (var item in PInfo.DownLoadData)
                    {
                        if (Page == item.P)
                        {
                            Cid = item.Cid;
                            break;
                        }
                    }
                    // When no entry matches the page, the first entry's Cid is used. For example,
                    // Page 3 against entries with P 1 and 2 gives the Cid of the entry with P 1.
                    if (Cid == 0)
                        Cid = PInfo.DownLoadData[0].Cid;
                    // If building the record fails, Tag stays a dictionary; XmlClick's cast then
                    // yields null and its catch reports the failure.
                    try
                    {
                        // PNumber may be missing or not numeric; the value under Page is used as the
                        // fallback. The 1.0 default is only kept if the fallback also throws.
                        var pp = 1.0;
                        try
                        {
                            pp = Convert.ToDouble((Tag as Dictionary<string, object>)[Common.Constant.PNumber]);
                        }
                        catch
                        {
                            pp = Convert.ToDouble((Tag as Dictionary<string, object>)[Common.Constant.Page]);
                        }

                        var p = new Mode.BilibiliPInfo()
                        {
                            Name = Title,
                            PName = (Tag as Dictionary<string, object>)[Common.Constant.Pname].ToString(),
                            Av = Convert.ToInt32((Tag as Dictionary<string, object>)[Common.Constant.Aid]),
                            P = pp,
                            Cid = Cid
                        };
                        // From here on Tag is a BilibiliPInfo, so the type check above skips the
                        // lookup.
                        Tag = p;

                    }
                    catch { }
                }
                UiUpdateHandler b = () => XmlClick(sender, isMp4, type, image);
                Invoke(b);
            }
            catch (Exception ex)
            {
                MessageBox.Show("下载DanMaku出错，原因：" + ex.Message, "提示", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        /// <summary>
        /// Worker for the [srt] label. It resolves the Cid like SmallDanmaku2 but has no outer
        /// catch. After the lookup it asks Mp3Service for the part's URL before queuing.
        /// </summary>
        private void SrtClick(object e)
        {
            var sender = (e as List<object>)[0];
            var type = (int)(e as List<object>)[2];
            var image = (Image)(e as List<object>)[3];
            // Same lookup as SmallDanmaku2, with the same fallback for PNumber.
            if (Tag.GetType() != typeof(Mode.BilibiliPInfo))
            {
                var Page = Convert.ToInt32((Tag as Dictionary<string, object>)[Common.Constant.Page]);
                var PInfo = Dal.Bilibili.GetVideoInfo(Convert.ToInt32((Tag as Dictionary<string, object>)[Common.Constant.Aid]), Page);
                int Cid = 0;
                if (PInfo.Title.Contains(ERROR))
                {
                    MessageBox.Show(PInfo.Title, "提示", MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
                    UiUpdateHandler a = () =>
                    {
                        (sender as DSkinLabel).Text = "下载DanMaku";
                    };
                    Invoke(a);
                    return;
                }
                foreach (var item in PInfo.DownLoadData)
                {
                    if (Page == item.P)
                    {
                        Cid = item.Cid;
                        break;
                    }
                }
                if (Cid == 0)
                    Cid = PInfo.DownLoadData[0].Cid;
                try
                {
                    var pp = 1.0;
                    try
                    {
                        pp = Convert.ToDouble((Tag as Dictionary<string, object>)[Common.Constant.PNumber]);
                    }
                    catch
                    {
                        pp = Convert.ToDouble((Tag as Dictionary<string, object>)[Common.Constant.Page]);
                    }
                    var p = new Mode.BilibiliPInfo()
                    {
                        Name = Title,
                        PName = (Tag as Dictionary<string, object>)[Common.Constant.Pname].ToString(),
                        Av = Convert.ToInt32((Tag as Dictionary<string, object>)[Common.Constant.Aid]),
                        P = pp,
                        Cid = Cid
                    };
                    Tag = p;
                }
                catch { }
            }
            // Mp3Url is set on the shared Tag object, so the copy XmlClick makes carries the URL
            // into the Download.
            var MyMp3 = Dal.Mp3Service.GetMp3Url((Tag as Mode.BilibiliPInfo).Cid);
            (Tag as Mode.BilibiliPInfo).Mp3Url = MyMp3.Data;
            UiUpdateHandler b = () => XmlClick(sender, true, type, image);
            Invoke(b);
        }

        /// <summary>
        /// Worker for the [Mp3] label: it checks curl, resolves the Cid and replaces Tag in the
        /// same way, then downloads the danmaku list for that Cid with curl and marks the label
        /// done.
        /// </summary>
        private void DoClick(object e)
        {
            var sender = e;
            if (!IsExistCurl())
            {
                MessageBox.Show("请在“工具设置”中先配置并同步工具。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
                return;
            }
            int Cid = 0;
            Mode.BilibiliPInfo BiliBiliData;
            if (Tag.GetType() != typeof(Mode.BilibiliPInfo))
            {
                var Page = Convert.ToInt32((Tag as Dictionary<string, object>)[Common.Constant.Page]);
                var PInfo = Dal.Bilibili.GetVideoInfo(Convert.ToInt32((Tag as Dictionary<string, object>)[Common.Constant.Aid]), Page);
                if (PInfo.Title.Contains(ERROR))
                {
                    MessageBox.Show(PInfo.Title, "提示", MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
                    UiUpdateHandler a = () =>
                    {
                        (sender as DSkinLabel).Text = "下载DanMaku";
                    };
                    this.Invoke(a);
                    return;
                }
                foreach (var item in PInfo.DownLoadData)
                {
                    if (Page == item.P)
                    {
                        Cid = item.Cid;
                        break;
                    }
                }
                if (Cid == 0)
                    Cid = PInfo.DownLoadData[0].Cid;
                try
                {
                    var pp = 1.0;
                    try
                    {
                        pp = Convert.ToDouble((Tag as Dictionary<string, object>)[Common.Constant.PNumber]);
                    }
                    catch
                    {
                        pp = Convert.ToDouble((Tag as Dictionary<string, object>)[Common.Constant.Page]);
                    }

                    var p = new Mode.BilibiliPInfo()
                    {
                        Name = Title,
                        PName = (Tag as Dictionary<string, object>)[Common.Constant.Pname].ToString(),
                        Av = Convert.ToInt32((Tag as Dictionary<string, object>)[Common.Constant.Aid]),
                        P = pp,
                        Cid = Cid
                    };
                    Tag = p;

                }
                catch { }
            }

            BiliBiliData = Tag as Mode.BilibiliPInfo;
            // The path is kept in the field so that BtnMp3_Click can use it on a later click.
            FilePath = Common.NewC.GetFilePath(BiliBiliData.P, Title, BiliBiliData.PName, BiliBiliData.Av, ".xml");
            Common.Curl.DownFile($"https://api.bilibili.com/x/v1/dm/list.so?oid={BiliBiliData.Cid}", FilePath, true);
            UiUpdateHandler aa = () =>
            {
                (sender as DSkinLabel).Text = "下载弹幕";
            };
            Invoke(aa);
        }

        /// <summary>
        /// 根据模拟单击事件
        /// </summary>
        public void PerformClick(string Name)
        {
            // Only the two danmaku labels can be clicked this way; any other name does nothing.
            // Passing null args relies on the handlers' try/catch around the button check.
            switch (Name)
            {
                case "SmallDanmaku":
                    SmallDanmaku(Controls.Find(Name, true)[0], null);
                    break;
                case "SmallDanmakuXml":
                    SmallDanmakuXml(Controls.Find(Name, true)[0], null);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// GetVideoInfo puts this text into Title when it fails; the workers test for it with
        /// Contains.
        /// </summary>
        const string ERROR = "解析的视频无弹幕信息";
        /// <summary>
        /// Parameterless delegate used with Invoke to run label updates and XmlClick on the UI
        /// thread.
        /// </summary>
        private delegate void UiUpdateHandler();
    }
}
