/*
 * A WinForms row control for one download task. It builds its named child controls, can restore a
 * saved task through Init, and on Start runs a worker thread: DownAV for video, or DownMp3 for
 * Type 2 audio. That thread polls a Common.MultiThreadDownload once a second and pushes status
 * text and progress back to the UI thread through Invoke. The flags isPause, isWait, isError,
 * isComplete, getAudio and isConverting are shared between UI handlers and the worker, and the
 * worker stops when it sees isPause. Common.PubliConfig.NowTask counts running tasks against
 * MaxTask. Finished rows move themselves into the panel named DownloadOkPan.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using DSkin;
using DSkin.Controls;

namespace Control
{
    /// <summary>
    /// Child controls are found by name through Controls.Find, so the names given in
    /// SInitializeComponent ("p", "pic", "down", "down2", "name", "dir", "status", "status2") must
    /// match every lookup below.
    /// </summary>
    public class Download : DSkinPanel
    {

        /// <summary>
        /// Persisted record of this task: Init reads it to restore a row, and Sl_TextChanged and
        /// MultiThreadDown write it back through Common.DownListInfo.Set.
        /// </summary>
        public Mode.JJ_DownInfo DownInfo = new Mode.JJ_DownInfo();

        //状态
        public bool isPause = true; //暂停下载
        /// <summary>
        /// isPause starts true, so a new row stays idle until Start clears it; Start sets isWait
        /// instead of running when the task limit is reached.
        /// </summary>
        public bool isWait = false; //等待中
        bool isError = false;   //是否错误
        bool getAudio = false;  //是否提取音频
        bool isConverting = false;  //是否在转码中
        public bool isComplete = false; //下载完成
        public bool Loadding = false;   //是否在加载中
        public string errorData = "";
        /// <summary>
        /// Incremented once per one-second poll in MultiThreadDown and handed to the completion tip
        /// as the elapsed time.
        /// </summary>
        public int DownTime = 0;    //持续下载时间
        public string _Name = "";   //下载的完整名称
        public string DirPath = "";     //下载到的文件夹位置
        /// <summary>
        /// Empty means not yet computed; OutPath fills it on first read, and DownMp3 and DownAudio
        /// later replace it with the audio file path.
        /// </summary>
        string _OutPath = "";      //下载到的文件完整位置

        //实时速度信息
        public List<double> AllSpeed = new List<double>();

        public Download()
        {

            DownInfo = new Mode.JJ_DownInfo();
            //初始化右键菜单
            InitializeComponent();

            //绘制动态的
            SInitializeComponent();

        }

        Thread DownThread;
        /// <summary>
        /// Builds the row's children. "p" is the progress bar: a full-height box that stays hidden
        /// until SetProgress gives it a non-zero width. "down" at x=1000 is the
        /// start/pause/retry/delete button, and "down2" at x=950 deletes the task together with its
        /// temp files. "status2" sits exactly over "status" and is shown only while a delete is
        /// running.
        /// </summary>
        void SInitializeComponent()
        {
            this.Margin = new Padding(3, 0, 3, 0);
            this.Borders.BottomColor = Common.PubliConfig.LowProfile ? Color.White : Color.FromArgb(50, Color.White);

            DSkinPictureBox sp = CreatePictureBox("p");
            sp.BackColor = Common.PubliConfig.DownloadBackColor;
            sp.Height = Height;
            sp.Visible = false;
            sp.MouseDoubleClick += new MouseEventHandler(Download_MouseDoubleClick);
            Controls.Add(sp);

            sp = CreatePictureBox("pic");
            sp.Width = sp.Height = 60;
            sp.SizeMode = PictureBoxSizeMode.Zoom;
            sp.Location = new Point(16, 19);
            sp.Image = Properties.Resources.pic;
            sp.MouseDoubleClick += new MouseEventHandler(Download_MouseDoubleClick);
            Controls.Add(sp);

            sp = CreatePictureBox("down");
            sp.Width = sp.Height = 30;
            sp.SizeMode = PictureBoxSizeMode.Zoom;
            sp.Location = new Point(1000, 35);
            sp.Image = Properties.Resources.down;
            sp.MouseClick += new MouseEventHandler(Download_switch);
            sp.Cursor = Cursors.Hand;
            Controls.Add(sp);

            sp = CreatePictureBox("down2");
            sp.Width = sp.Height = 30;
            sp.SizeMode = PictureBoxSizeMode.Zoom;
            sp.Location = new Point(950, 35);
            sp.Image = Properties.Resources.Del;
            sp.MouseClick += new MouseEventHandler(Download_delWithTempFiles);
            sp.Cursor = Cursors.Hand;
            Controls.Add(sp);

            DSkinLabel sl = CreateLabel("name");
            sl.Location = new Point(100, 19);
            sl.Font = new Font("宋体", 9);
            sl.ForeColor = Color.WhiteSmoke;
            sl.MouseDoubleClick += new MouseEventHandler(Download_MouseDoubleClick);
            sl.Click += new EventHandler(Lab_name_Open);
            sl.Cursor = Cursors.Hand;
            sl.Text = "name";
            Controls.Add(sl);

            sl = CreateLabel("dir");
            sl.Location = new Point(100, 42);
            sl.Font = new Font("宋体", 9);
            sl.Cursor = Cursors.Hand;
            sl.MouseClick += new MouseEventHandler(Lab_dir_Open);
            sl.MouseEnter += new EventHandler(label_MouseEnter);
            sl.MouseLeave += new EventHandler(label_MouseLeave);
            sl.ForeColor = Color.Silver;
            sl.Text = DirPath = Common.PubliConfig.DownloadDir;
            Controls.Add(sl);

            sl = CreateLabel("status");
            sl.Location = new Point(100, 60);
            sl.Font = new Font("宋体", 9);
            sl.ForeColor = Color.Silver;
            sl.Text = "加载中...";
            sl.MouseDoubleClick += new MouseEventHandler(Download_MouseDoubleClick);
            sl.TextChanged += Sl_TextChanged;
            Controls.Add(sl);

            sl = CreateLabel("status2");
            sl.Location = new Point(100, 60);
            sl.Font = new Font("宋体", 9);
            sl.ForeColor = Color.Silver;
            sl.Visible = false;
            sl.Text = "连接中...";
            sl.MouseDoubleClick += new MouseEventHandler(Download_MouseDoubleClick);
            Controls.Add(sl);

            Controls.Find("p", true)[0].SendToBack();
        }

        /// <summary>
        /// Lazily builds the output file path from the BilibiliPInfo in Tag and caches it, so Tag
        /// must hold one before the first read.
        /// </summary>
        public string OutPath
        {
            get
            {
                // An empty string is the "not computed" sentinel; once a path is set, later
                // changes to Tag no longer affect it.
                if (_OutPath != "")
                {
                    return _OutPath;
                }
                Mode.BilibiliPInfo i = base.Tag as Mode.BilibiliPInfo;
                // The extension follows IsMp4, giving ".mp4" or ".flv".
                _OutPath = Common.NewC.GetFilePath(i.P, i.Name, i.PName, i.Av, i.IsMp4 ? ".mp4" : ".flv");
                return _OutPath;
            }
        }

        /// <summary>
        /// 下载界面加载
        /// </summary>
        /// <returns></returns>
        public bool Init()
        {
            // Restoration runs only when the caller has set Loadding, and clears it so a second
            // call returns false.
            if (!Loadding) return false;
            Loadding = false;
            // The presence of DEBUG.txt next to the executable turns on
            // Common.PubliConfig.ForcedEnabled.
            if (File.Exists(Application.StartupPath + "\\DEBUG.txt"))
            {
                Common.PubliConfig.ForcedEnabled = true;
            }
            if (!string.IsNullOrEmpty(DownInfo.Name))
            {
                // The icon is chosen by task type: 0, 2, and every other value each get their own
                // image.
                switch (DownInfo.Type)
                {
                    case 0: (Controls.Find("pic", true)[0] as DSkinPictureBox).Image = Properties.Resources.dm73; break;
                    case 2: (Controls.Find("pic", true)[0] as DSkinPictureBox).Image = Properties.Resources.yinyue_yinyue_music_wangyiyun86; break;
                    default: (Controls.Find("pic", true)[0] as DSkinPictureBox).Image = Properties.Resources.shipin_shipin_121; break;
                }

                // Tag is restored from the saved Pinfo, because OutPath, Start and the click
                // handlers all read Tag as a BilibiliPInfo.
                this.Tag = DownInfo.Pinfo;
                _Name = DownInfo.Name;
                isComplete = DownInfo.isComplete;
                isError = DownInfo.isError;
                getAudio = DownInfo.getAudio;

                Controls.Find("name", true)[0].Text = string.Format("{0} - {1}", DownInfo.Pinfo.Name, DownInfo.Pinfo.PName);
                // Setting the status text fires Sl_TextChanged, which writes DownInfo back to the
                // saved list.
                Controls.Find("status", true)[0].Text = DownInfo.SubText;
                SetProgress(DownInfo.Progress);
                // Error takes priority over complete. A row that is neither is left paused
                // (isPause is still true) with the retry button showing.
                if (DownInfo.isError)
                {

                    DownErrorLoad();
                }
                else if (DownInfo.isComplete)
                {
                    DownCompleteLoad();
                }
                else
                {
                    ShowRetryButton();
                }
                return true;
            }
            return false;

        }

        /// <summary>
        /// Mirrors every change of the status label into DownInfo.SubText and persists it. Any
        /// failure is swallowed, so a status update never throws into the UI.
        /// </summary>
        private void Sl_TextChanged(object sender, EventArgs e)
        {
            try
            {
                DownInfo.SubText = (sender as DSkinLabel).Text;
                Common.DownListInfo.Set(DownInfo);
            }
            catch { }

        }

        /// <summary>
        /// 删除任务及临时文件
        /// </summary>
        private void Download_delWithTempFiles(object sender, MouseEventArgs e)
        {
            // Ignored during audio conversion, so the files being converted are not removed.
            if (isConverting) return;
            if (MessageBox.Show("是否将下载任务下载在第一位？", "下载任务", MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1) != DialogResult.OK)
                return;
            // A running task's worker sees isPause and gives its NowTask slot back itself.
            (sender as DSkinPictureBox).Visible = false;
            // Setting isPause makes the worker's poll loop in MultiThreadDown return at its next
            // one-second check; isError blocks double-clicks on the children.
            isPause = true;
            isWait = false;
            isError = true;
            // Moves the progress bar and the main button off-screen and swaps "status" for
            // "status2" while the deletion runs.
            Controls.Find("p", true)[0].Location = new Point(-9999, 0);
            Controls.Find("status", true)[0].Visible = false;
            Controls.Find("down", true)[0].Location = new Point(-9999, 0);
            Controls.Find("status2", true)[0].Visible = true;
            new Thread(() =>
            {
                // The two-second wait is longer than the worker's one-second poll, so the worker
                // has seen isPause before its temp files are deleted.
                Thread.Sleep(2000);
                int num = 0;
                Mode.BilibiliPInfo i = Tag as Mode.BilibiliPInfo;

                // Temp files are matched by the prefix Av_P_Type; for example, Av 123, P 2, Type 1
                // matches files whose names start with "123_2_1".
                string name = string.Format("{0}_{1}_{2}", i.Av, i.P, i.Type);
                foreach (FileInfo info in new DirectoryInfo(Common.PubliConfig.TempDir).GetFiles())
                {
                    if (info.Name.StartsWith(name))
                    {
                        num = 0;
                        // Each matching file gets up to 15 delete attempts 300 ms apart, about 4.5
                        // seconds in total, and is left in place if every attempt fails.
                        while (num < 15)
                        {
                            try
                            {
                                info.Delete();
                            }
                            catch
                            {
                                num++;
                                Thread.Sleep(300);
                                continue;
                            }
                            break;
                        }
                    }

                }
                // Del disposes the control, so it is marshalled back to the UI thread.
                this.Invoke(new UiAction(delegate ()
                {
                    Download_del(new object(), null);
                }));
            }).Start();

        }

        /// <summary>
        /// 开始、暂停或删除已完成的任务
        /// </summary>
        private void Download_switch(object sender, MouseEventArgs e)
        {
            // OnMouseDoubleClick calls this with a null e. The resulting exception is swallowed
            // and the toggle goes ahead; that caller has already checked isConverting itself.
            try
            {
                if (e.Button == MouseButtons.Right || isConverting) return;
            }
            catch { }
            // A finished video shows the delete icon, so the click removes the task. Otherwise the
            // click toggles between Start and Pause.
            if (isComplete && !getAudio)
            {
                Del();
            }
            else
            {
                if (isPause) Start(); else Pause(sender);
            }
        }

        /// <summary>
        /// 打开网页
        /// </summary>
        private void Lab_name_Open(object sender, EventArgs e)
        {
            // Only stores the video page address in Common.PubliConfig.OpenUrl; this method does
            // not open it.
            Common.PubliConfig.OpenUrl = string.Format("https://www.bilibili.com/video/av{0}", (Tag as Mode.BilibiliPInfo).Av);
        }

        /// <summary>
        /// 现在下载步骤
        /// </summary>
        private void NowDowning(string name)
        {
            // Logs a progress step keyed by the Av, P and Type of the task in Tag.
            Common.NewC.SetLog((Tag as Mode.BilibiliPInfo).Av, (Tag as Mode.BilibiliPInfo).P, (Tag as Mode.BilibiliPInfo).Type, name);
        }

        /// <summary>
        /// 开始下载
        /// </summary>
        public void Start()
        {
            // A task that failed earlier may also have been marked complete, so clearing
            // isComplete here lets Retry download it again; the retry is no longer in error.
            if (isError) isComplete = isError = false;
            // A task that is already complete (and not waiting for audio extraction) only has its
            // completed layout reapplied.
            if (isComplete && !getAudio)
            {
                DownCompleteLoad(); return;
            }
            _Name = string.Format("{0} - {1}", Common.NewC.FormatFileName((Tag as Mode.BilibiliPInfo).Name), Common.NewC.FormatFileName((Tag as Mode.BilibiliPInfo).PName));
            DownInfo.Name = _Name;
            DownInfo.FolderPath = DirPath;
            DownInfo.Type = (Tag as Mode.BilibiliPInfo).Type;
            // Copies the fields into a new Pinfo, so the persisted record does not share the
            // object held in Tag.
            DownInfo.Pinfo = new Mode.BilibiliPInfo
            {
                Av = (Tag as Mode.BilibiliPInfo).Av,
                Cid = (Tag as Mode.BilibiliPInfo).Cid,
                IsMp4 = (Tag as Mode.BilibiliPInfo).IsMp4,
                Type = (Tag as Mode.BilibiliPInfo).Type,
                Name = (Tag as Mode.BilibiliPInfo).Name,
                PName = (Tag as Mode.BilibiliPInfo).PName,
                Mp3Url = (Tag as Mode.BilibiliPInfo).Mp3Url,
                P = (Tag as Mode.BilibiliPInfo).P,
            };
            // When the running-task count has reached MaxTask, the task is marked waiting and no
            // thread starts; isPause stays true.
            if (Common.PubliConfig.NowTask >= Common.PubliConfig.MaxTask)
            {
                ChangeStatus("加载失败 : 下载任务已满\r\n目前最大下载线程 : ");
                isWait = true;
                return;
            }
            // This increase is matched by the finally block in DownAV or at the end of DownMp3's
            // direct-MP3 path.
            Common.PubliConfig.NowTask++;
            // isPause must be cleared before the thread starts, or the first poll in
            // MultiThreadDown would stop immediately.
            isPause = false;
            isWait = false;
            (Controls.Find("down", true)[0] as DSkinPictureBox).Image = Properties.Resources.down;
            ParameterizedThreadStart pts;
            // Type 2 goes to the audio path; every other type downloads video.
            if ((Tag as Mode.BilibiliPInfo).Type == 2)
            {
                pts = new ParameterizedThreadStart(DownMp3);
            }
            else
            {
                pts = new ParameterizedThreadStart(DownAV);
            }
            DownThread = new Thread(pts);
            // Tag is passed as the thread argument, and the worker casts it back to BilibiliPInfo.
            DownThread.Start(Tag);
            (Controls.Find("p", true)[0] as DSkinPictureBox).BackColor = Common.PubliConfig.DownloadBackColor;

        }

        /// <summary>
        /// 暂停下载
        /// </summary>
        /// <param name="e"></param>
        public void Pause(object e)
        {
            // Only sets flags; the worker notices isPause within one poll and returns.
            isPause = true;
            isWait = false;
            // A null argument means the call did not come from the button, so the "down" button is
            // used instead.
            if (e == null) e = Controls.Find("down", true)[0];
            // The button stays hidden until the worker's pause branch shows it again as a retry
            // button.
            if (!isComplete) (e as DSkinPictureBox).Visible = false;
            NowDowning("已暂停");

        }


        /// <summary>
        /// 删除任务
        /// </summary>
        public void Del()
        {
            // The persisted record is removed before the control is disposed, so the task does not
            // come back on the next load.
            Common.DownListInfo.Del(DownInfo);
            base.Dispose();
        }

        /// <summary>
        /// 跨UI设置标题
        /// </summary>
        private delegate void UiAction();
        /// <summary>
        /// Called from the worker thread. Invoke blocks until the label has been updated on the UI
        /// thread.
        /// </summary>
        void ChangeStatus(string msg)
        {
            Invoke(new UiAction(delegate ()
            {
                this.Controls.Find("status", true)[0].Text = msg;
            }));
        }

        /// <summary>
        /// 视频下载
        /// </summary>
        /// <param name="st"></param>
        private void DownAV(object st)
        {

            // Runs on the worker thread. Every path ends in the finally block, which gives back
            // the NowTask slot taken by Start.
            try
            {
                NowDowning("开始加载视频");
                Mode.BilibiliPInfo SI = st as Mode.BilibiliPInfo;
                // Each Durl entry is one segment of the video, and each segment carries its own
                // URL list.
                Mode.bilibiliDownInfo Infos = Dal.Bilibili.GetDownInfo(SI.Cid, SI.IsMp4);
                // No URL was found. NeedPause stops the task and shows the error; with zero
                // segments neither branch below runs, and finally gives the NowTask slot back.
                if (Infos.Durls.Count == 0)
                {
                    NowDowning("未解析到视频链接");

                    Invoke(new UiAction(NeedPause));

                    // The message box is shown from the worker thread after the row has been
                    // switched to its error state.
                    MessageBox.Show("获取视频地址时失败啦", "提示");

                }
                //是否为分段视频
                if (Infos.Durls.Count > 1)
                {
                    NowDowning("视频加载完成[该视频为多段视频]");

                    // Collects one "file '<path>'" line per segment; Common.Cffmpeg.MergeFiles
                    // receives this text to join the segments.
                    StringBuilder bf = new StringBuilder();
                    List<string> deLatefile = new List<string>();
                    int segment = 0;
                    long size = 0;
                    foreach (Mode.DownInfoDurl Durls in Infos.Durls)
                    {
                        // A pause or delete between segments ends the method here, and the finally
                        // block still runs.
                        if (isPause) return;
                        //开始下载临时文件
                        string tempPath = string.Format("{0}\\{1}-{2}{3}", Common.PubliConfig.TempDir, SI.Cid, ++segment, SI.IsMp4 ? ".mp4" : ".flv");
                        bf.Append(string.Format("file '{0}'\r\n", tempPath));
                        deLatefile.Add(tempPath);
                        NowDowning(string.Format("开始加载[分段视频{0}]", tempPath));
                        //下载

                        size += MultiThreadDown(Durls.Urls, tempPath, SI.Cid, segment, Infos.Durls.Count);
                    }
                    // The merge runs only if no pause happened while the last segment was
                    // downloading.
                    if (!isPause)
                    {
                        ChangeStatus("自动合并中.....");
                        // size is the sum of bytes returned for all segments. A false result
                        // throws, and the catch below turns it into the error state.
                        if (!Common.Cffmpeg.MergeFiles(bf.ToString(), OutPath, size)) throw new Exception("合并失败");
                        ChangeStatus("下载弹幕");
                        DownXmlBarrage(SI.Cid, OutPath);
                        // isComplete is set before the completion UI, which DownAudio relies on
                        // when it checks the outcome.
                        isComplete = true;
                        //完事了
                        Invoke(new UiAction(MergedCompleteLoad));
                        // Segment files are deleted only after a successful merge; files that
                        // cannot be deleted are left behind without an error.
                        foreach (string filepath in deLatefile)
                        {
                            try
                            {
                                File.Delete(filepath);
                            }
                            catch
                            {

                            }
                        }
                    }
                }
                else if (Infos.Durls.Count == 1)
                {
                    NowDowning("视频加载完成[该视频为单段视频]");
                    // A single segment downloads straight to OutPath. With maxDurls 0,
                    // MultiThreadDown itself fetches the danmaku and completes the row.
                    MultiThreadDown(Infos.Durls[0].Urls, OutPath, SI.Cid, 0, 0);
                }

            }
            catch (Exception ex)
            {
                // An error stops the task and shows it, as a failed transfer does; the row may
                // already be gone if it was deleted meanwhile.
                NowDowning(string.Format("下载出错 : {0}", ex.Message));
                // Marks the error in the saved record and sets isPause, so the finally block logs
                // the run as unfinished.
                DownInfo.isError = true;
                isPause = true;
                try { DownErrorLoad(); } catch { }
            }
            finally
            {
                // Every stop (pause, delete or error) leaves isPause set; only a download that ran
                // to its end is logged as complete.
                NowDowning(isPause ? "下载未完成" : "下载完成");
                // The guard keeps the shared counter from going below zero.
                if (Common.PubliConfig.NowTask > 0)
                    Common.PubliConfig.NowTask--;
            }
        }
        /// <summary>
        /// mp3文件下载
        /// </summary>
        /// <param name="obj"></param>
        private void DownMp3(object obj)
        {
            NowDowning("开始下载音频文件");
            Mode.BilibiliPInfo st = obj as Mode.BilibiliPInfo;
            // A direct audio download is used when Mp3Url is non-empty and the server reports a
            // positive length. Otherwise the video is downloaded and its audio extracted.
            if (st.Mp3Url != "" && Common.NewC.GetFileLength(st.Mp3Url) > 0)
            {

                //与视频文件同名的音频文件路径
                FileInfo fi = new FileInfo(OutPath);
                string outpath = fi.FullName;
                // Swaps the extension for AudioFormat; for example, "a.flv" with "mp3" becomes
                // "a.mp3".
                outpath = outpath.Replace(fi.Extension, "." + Common.PubliConfig.AudioFormat);
                //生成音频文件
                long sizei = MultiThreadDown(new string[] { st.Mp3Url }, outpath, st.Cid, 0, 0);
                //下载完成后将播放路径替换为音频文件地址
                _OutPath = outpath;
                // A failed or paused transfer keeps the status that MultiThreadDown showed.
                if (!isPause) ChangeStatus("下载封面");
                // The direct-MP3 path gives its slot back here. The fallback path gives it back in
                // DownAV's finally block.
                if (Common.PubliConfig.NowTask > 0)
                    Common.PubliConfig.NowTask--;
            }
            else
            {
                DownAudio(st);
            }
        }

        /// <summary>
        /// 单纯的下载音频
        /// </summary>
        /// <param name="e"></param>
        private void DownAudio(Mode.BilibiliPInfo e)
        {
            // getAudio makes DownCompleteLoad and ShowDownedTips do nothing, and keeps the switch
            // button from deleting the task while the video is only an intermediate file.
            DownInfo.getAudio = true;
            this.getAudio = true;
            ChangeStatus("获取音频地址");
            // Runs the whole video download synchronously on this same worker thread; _OutPath
            // still points to the video file afterwards.
            DownAV(Tag);

            // Conversion starts only after a successful, unpaused and error-free video download.
            if (isComplete && !isPause && !isError)
            {
                // isConverting locks the row during conversion: switch, delete and double-click all
                // return early while it is set.
                isConverting = true;
                ChangeStatus("转码中...");
                NowDowning("开始转换格式");
                // Hides both buttons so the row cannot be toggled or deleted during conversion.
                Invoke(new UiAction(delegate ()
                {
                    (Controls.Find("down", true)[0] as DSkinPictureBox).Visible = false;
                    (Controls.Find("down2", true)[0] as DSkinPictureBox).Visible = false;
                }));

                // OutPath is still the video here. Its length is passed to GetAudio, and the audio
                // path is derived from it.
                FileInfo fi = new FileInfo(OutPath);
                string outpath = fi.FullName;
                outpath = outpath.Replace(fi.Extension, "." + Common.PubliConfig.AudioFormat);
                // A failed conversion keeps the video and leaves the task in error, to be retried.
                if (!Common.Cffmpeg.GetAudio(OutPath, outpath, fi.Length))
                {
                    isConverting = false;
                    DownInfo.isError = true;
                    isPause = true;
                    DownErrorLoad();
                    return;
                }
                //删除视频文件
                try
                {
                    // The intermediate video file is removed; a failure is ignored and leaves it
                    // on disk.
                    if (File.Exists(_OutPath))
                    {
                        File.Delete(_OutPath);
                    }
                }
                catch { }

                // From now on, double-click opens the audio file.
                _OutPath = outpath;
                // getAudio must be cleared before DownCompleteLoad and ShowDownedTips, because
                // both return early while it is set.
                DownInfo.getAudio = false;
                this.getAudio = false;
                isConverting = false;
                DownCompleteLoad();
                ChangeStatus("下载完成");
                ShowDownedTips();

            }
        }
        /// <summary>
        /// 下载弹幕，并将其转换为ass
        /// </summary>
        public static void DownXmlBarrage(int CID, string VideoFilePath)
        {
            // Does nothing unless danmaku download is switched on in the config.
            if (!Common.PubliConfig.GetBarrage) return;
            // The comment XML is fetched by CID.
            string url = string.Format("http://comment.bilibili.com/{0}.xml", CID);
            string data = Common.NewC.GET_HTTP(url, "", false);
            // Strips .mp4 or .flv from the path; for example, D:\v\a.mp4 becomes D:\v\a.xml next
            // to the video.
            string xmlPath = VideoFilePath.Replace(".mp4", "").Replace(".flv", "") + ".xml";
            string assPath = VideoFilePath.Replace(".mp4", "").Replace(".flv", "") + ".ass";
            System.IO.File.WriteAllText(xmlPath, data, Encoding.UTF8);
            // Converts the saved XML into an .ass file beside it.
            GetAss(xmlPath);
        }

        /// <summary>
        /// 将弹幕xml转换为ass
        /// </summary>
        public static void GetAss(string XmlPath)
        {
            try
            {
                // Runs the converter named in Danmu2AssFilePath with a hidden window and blocks
                // the calling thread until it exits; every failure is ignored.
                System.Diagnostics.Process p = new System.Diagnostics.Process();
                p.StartInfo.FileName = Common.PubliConfig.Danmu2AssFilePath;
                // The .ass output path is the input path with .xml replaced by .ass.
                p.StartInfo.Arguments = string.Format("-i \"{0}\" -D 7 -f compatible -a 0.6 -s 1.0 -fn \"微软雅黑\" -fs 30 -dm 55 -ds 5  -o \"{1}\" ", XmlPath, XmlPath.Replace(".xml", ".ass"));
                p.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                p.Start();
                p.WaitForExit();
            }
            catch { }
        }


        /// <summary>
        /// 下载完成提示
        /// </summary>
        private void ShowDownedTips()
        {
            // Runs on the UI thread; both the sound and the tip window are skipped while getAudio
            // is set.
            Invoke(new UiAction(delegate ()
            {
                if (Common.PubliConfig.PlayDownedSound && !getAudio)
                {
                    new System.Media.SoundPlayer(Properties.Resources.downed).Play();
                }
                if (Common.PubliConfig.ShowDownTips && !getAudio)
                {
                    Tips tips = new Tips();
                    tips.FilePath = OutPath;
                    tips.SpeedList = AllSpeed;
                    tips.Time = DownTime;
                    tips._Name = _Name;
                    tips.Show();
                }
            }));
        }

        /// <summary>
        /// Downloads Urls into tempPath and polls progress once a second. Now and maxDurls are the
        /// segment index and count; maxDurls 0 means a single-file task, which this method
        /// completes itself. Returns the bytes downloaded.
        /// </summary>
        private long MultiThreadDown(string[] Urls, string tempPath, int CID, int Now = 0, int maxDurls = 0)
        {
            // LastLength holds the byte count from the previous poll, so the difference between
            // polls gives the bytes of the last second.
            double LastLength = 0;
            string Progress = "";
            double NowLength = 0;
            double AllLength = 0;
            double Speed = 0;
            // LowSpeedNum counts slow polls and is never reset within one call.
            int LowSpeedNum = 0;
            Common.MultiThreadDownload MT = new Common.MultiThreadDownload(0, Urls, tempPath, (Tag as Mode.BilibiliPInfo).Av, (Tag as Mode.BilibiliPInfo).P, (Tag as Mode.BilibiliPInfo).Type);

            MT.Start();

            // Loops until the downloader reports completion; on each pass it either returns for a
            // pause or updates the UI and sleeps one second.
            while (!MT.IsComplete)
            {

                if (isPause)
                {
                    // Tells the downloader to stop and copies its error state into the saved
                    // record.
                    MT.Pause = isPause;
                    DownInfo.isError = MT.Error;

                    Invoke(new UiAction(delegate ()
                    {
                        ShowRetryButton();
                        // Percentage of bytes done; the MB conversions cancel out. For example, 50
                        // MB of 200 MB gives "25.00".
                        Progress = ((double)MT.DownloadSize / 1024 / 1024 / ((double)MT.FileSize / 1024 / 1024) * 100).ToString("0.00");
                        NowLength = MT.DownloadSize;
                        AllLength = MT.FileSize;
                        Controls.Find("status", true)[0].Text = string.Format("{0}/{1} - {2}%{3}", Common.NewC.FormatSize(NowLength), Common.NewC.FormatSize(AllLength), Progress, isPause ? "[已暂停]" : "");
                        SetProgress(Convert.ToDouble(Progress));
                        NowDowning("[已暂停]");
                    }));

                    // Returning here leaves the file partly written; Start later builds a fresh
                    // MultiThreadDownload over the same path, which keeps the parts that are
                    // complete (Curl skips them) and fetches the rest again.
                    return 0;
                }

                Invoke(new UiAction(delegate ()
                {
                    try
                    {
                        // Nothing is shown until the downloader knows the total size.
                        if (MT.FileSize > 0)
                        {
                            Progress = ((double)MT.DownloadSize / 1024 / 1024 / ((double)MT.FileSize / 1024 / 1024) * 100).ToString("0.00");
                            NowLength = MT.DownloadSize;
                            // The byte delta since the last poll, smoothed by GetNowSpeed over
                            // recent polls.
                            Speed = GetNowSpeed(NowLength - LastLength);
                            AllSpeed.Add(Speed);
                            //判断是否低速
                            if (Speed <= 10240 && !isPause && !MT.merge)
                            {
                                // A poll at 10240 bytes/s or less counts as slow unless merging;
                                // after three such polls the slow marker is added to the status.
                                LowSpeedNum++;
                            }

                            // Segmented tasks prefix the status with "Now/maxDurls". The Debug
                            // flag appends the slow-poll count.
                            Controls.Find("status", true)[0].Text = string.Format("{0}{1}/{2} {3}/s - {4}%{5}{6}", maxDurls > 0 ? string.Format("[自动合并中下载] 分段视频进度 {0}/{1} ", Now, maxDurls) : "", Common.NewC.FormatSize(NowLength), Common.NewC.FormatSize(MT.FileSize), Common.NewC.FormatSize(Speed), Progress, (!isPause && LowSpeedNum >= 3 ? "[速度较慢]" : ""), Common.PubliConfig.Debug ? ("[" + LowSpeedNum + "]") : "");
                            SetProgress(Convert.ToDouble(Progress));
                            LastLength = NowLength;
                        }
                    }
                    catch { }
                }));

                // Counted once per one-second poll, so it approximates the elapsed seconds.
                DownTime++;
                Thread.Sleep(1000);
            }

            // A failed transfer records both isError and isComplete in the saved record (Start
            // clears both on retry), switches to the error layout and sets isPause.
            if (MT.Error)
            {
                DownInfo.isError = true;
                DownInfo.isComplete = true;
                Invoke(new UiAction(DownErrorLoad));
                isPause = true;
                return MT.DownloadSize;
            }
            else
            {
                DownInfo.isError = false;
                // Danmaku is fetched here only for a single-file task that was not paused;
                // segmented tasks fetch it after the merge.
                if (maxDurls == 0 && !isPause)
                {
                    ChangeStatus("下载弹幕");
                    DownXmlBarrage(CID, tempPath);
                }
                Invoke(new UiAction(delegate ()
                {
                    try
                    {
                        if (MT.FileSize > 0)
                        {
                            // Shows 100 on success and the real percentage if paused.
                            Progress = isPause ? ((double)MT.DownloadSize / 1024 / 1024 / ((double)MT.FileSize / 1024 / 1024) * 100).ToString("0.00") : "100";
                            NowLength = MT.DownloadSize;
                            AllLength = MT.FileSize;
                            Controls.Find("status", true)[0].Text = string.Format("{0}/{1} - {2}%{3}", Common.NewC.FormatSize(NowLength), Common.NewC.FormatSize(AllLength), Progress, isPause ? "[已暂停]" : "");
                            SetProgress(Convert.ToDouble(Progress));
                            if (isPause)
                            {
                                (Controls.Find("down", true)[0] as DSkinPictureBox).Image = Properties.Resources.shuaxin;
                                (Controls.Find("down", true)[0] as DSkinPictureBox).Visible = true;
                            }
                            else if (maxDurls == 0)
                            {
                                // Completes a single-file task: tip, completed layout, and the
                                // saved record marked complete. Segmented tasks are completed by
                                // DownAV after the merge.
                                ShowDownedTips();
                                isComplete = true;
                                DownCompleteLoad();
                                DownInfo.isComplete = true;
                                Common.DownListInfo.Set(DownInfo);
                            }
                        }
                    }
                    catch (System.Exception ex)
                    {
                        NowDowning(string.Format("更新下载状态出错 : {0}", ex.Message));
                    }
                }));

                return MT.DownloadSize;
            }

        }
        /// <summary>
        /// 出错后界面更新
        /// </summary>
        private void DownErrorLoad()
        {
            // Shows the failed status, the retry icon and the error background. Invoke lets worker
            // and UI threads both call it.
            Invoke(new UiAction(delegate ()
            {
                Controls.Find("status", true)[0].Text = "加载失败";
                (Controls.Find("down", true)[0] as DSkinPictureBox).Image = Properties.Resources.shuaxin;
                (Controls.Find("p", true)[0] as DSkinPictureBox).BackColor = Common.PubliConfig.DownloadBackColor_Error;
                (Controls.Find("down", true)[0] as DSkinPictureBox).Visible = true;
            }));
        }
        /// <summary>
        /// Shows the "down" button as a retry button.
        /// </summary>
        private void ShowRetryButton()
        {
            Invoke(new UiAction(delegate ()
            {
                (Controls.Find("down", true)[0] as DSkinPictureBox).Image = Properties.Resources.shuaxin;
                (Controls.Find("down", true)[0] as DSkinPictureBox).Visible = true;
            }));
        }
        private void DownCompleteLoad()
        {
            // Skipped while getAudio is set, so an intermediate video neither shows the delete
            // icon nor moves to the finished panel.
            if (getAudio) return;
            Invoke(new UiAction(delegate ()
            {
                (Controls.Find("down", true)[0] as DSkinPictureBox).Image = Properties.Resources.Del;
                (Controls.Find("down", true)[0] as DSkinPictureBox).Visible = true;
                (Controls.Find("down2", true)[0] as DSkinPictureBox).Visible = false;
                // Moves the row into DownloadOkPan, found three parents up, so it needs that
                // control hierarchy.
                Parent = Parent.Parent.Parent.Controls.Find("DownloadOkPan", true)[0];
            }));
        }
        #region 自定义函数

        /// <summary>
        /// Must run on the UI thread. The bar's width is the percentage of the row's width; for
        /// example, Width 1000 and Value 37.5 give 375.
        /// </summary>
        public void SetProgress(double Value)
        {
            DSkinPictureBox db = Controls.Find("p", true)[0] as DSkinPictureBox;
            // A value of 0 hides the bar completely.
            db.Visible = Value != 0;
            db.Width = (int)(this.Width * (Value / 100));
            DownInfo.Progress = Value;
        }

        /// <summary>
        /// Speed samples kept for the whole life of the control, across segments and restarts.
        /// </summary>
        List<double> Speeds = new List<double>();
        /// <summary>
        /// Moving average over the last Avg samples; for example, samples 100, 200 and 300 give
        /// 200. The oldest sample is dropped once there are more than 15.
        /// </summary>
        private double GetNowSpeed(double speed, int Avg = 15)
        {
            Speeds.Add(speed);
            if (Speeds.Count > Avg)
            {
                Speeds.RemoveAt(0);
            }
            double Allspeed = 0;

            foreach (double s in Speeds)
            {
                Allspeed += s;
            }

            return Allspeed / Speeds.Count;
        }
        #endregion

        #region 控件讯息
        protected override void OnSizeChanged(EventArgs e)
        {
            // Keeps the progress bar as tall as the row.
            Controls.Find("p", true)[0].Height = this.Height;
            base.OnSizeChanged(e);
        }
        /// <summary>
        /// Hover colour: opaque grey in LowProfile mode, otherwise a translucent tint. The child
        /// controls forward their mouse events here, so the whole row highlights together.
        /// </summary>
        protected override void OnMouseEnter(EventArgs e)
        {
            this.BackColor = Common.PubliConfig.LowProfile ? Color.FromArgb(150, 150, 150) : Color.FromArgb(50, 213, 232, 244);
            base.OnMouseEnter(e);
        }
        protected override void OnMouseLeave(EventArgs e)
        {
            this.BackColor = Common.PubliConfig.LowProfile ? Color.FromArgb(128, 128, 128) : Color.Transparent;
            base.OnMouseLeave(e);
        }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            this.BackColor = Common.PubliConfig.LowProfile ? Color.FromArgb(165, 165, 165) : Color.FromArgb(80, 213, 232, 244);
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            this.BackColor = Common.PubliConfig.LowProfile ? Color.FromArgb(150, 150, 150) : Color.FromArgb(50, 213, 232, 244);
            base.OnMouseUp(e);
        }
        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            // A right click or a conversion in progress does nothing.
            try
            {
                if (e.Button == MouseButtons.Right || isConverting) return;
            }
            catch { }
            // A finished file is opened with its associated program if it still exists; otherwise
            // the double-click acts like the switch button.
            if (isComplete && !getAudio)
            {
                if (File.Exists(OutPath))
                    System.Diagnostics.Process.Start(OutPath);
            }
            else
            {
                // Passes the "down" button as sender, so that Pause hides that button.
                Download_switch(Controls.Find("down", true)[0], null);
            }
            base.OnMouseDoubleClick(e);
        }

        private void Download_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            // Rows in error ignore double-clicks on their child controls.
            if (isError) return;
            try
            {
                if (e.Button == MouseButtons.Right) return;
            }
            catch { }
            OnMouseDoubleClick(e);
        }

        private void label_MouseEnter(object sender, EventArgs e)
        {
            // The old Font is disposed after being replaced, so each hover does not leave a GDI
            // font behind.
            Font old = (sender as DSkinLabel).Font;
            (sender as DSkinLabel).Font = new Font("宋体", 9, FontStyle.Underline);
            old.Dispose();
        }

        private void label_MouseLeave(object sender, EventArgs e)
        {
            Font old = (sender as DSkinLabel).Font;
            (sender as DSkinLabel).Font = new Font("宋体", 9);
            old.Dispose();
        }
        private void Lab_dir_Open(object sender, MouseEventArgs e)
        {
            try
            {
                if (e.Button == MouseButtons.Right) return;
            }
            catch { }
            try
            {
                Mode.BilibiliPInfo st = Tag as Mode.BilibiliPInfo;
                // Rebuilds the expected file name; for example, Name "A", PName "B", Av 1, P 2,
                // MP4 gives "<dir>\A - B-1-2.mp4".
                string file = (sender as DSkinLabel).Text + string.Format(@"\{0} - {1}-{2}-{3}{4}", Common.NewC.FormatFileName(st.Name), Common.NewC.FormatFileName(st.PName), st.Av, st.P, st.IsMp4 ? ".mp4" : ".flv");
                // If the file exists, Explorer opens with it selected; otherwise only the folder
                // is opened.
                if (File.Exists(file)) System.Diagnostics.Process.Start("explorer.exe", "/select," + file);
                else System.Diagnostics.Process.Start((sender as DSkinLabel).Text);
            }

            catch (System.Exception ex)
            {
                // Errors from launching are shown to the user in full.
                MessageBox.Show(ex.ToString());
            }
        }
        #endregion

        #region 动态
        /// <summary>
        /// Every child forwards its hover and press events to the row's own handlers, so the row's
        /// background reacts when the pointer is over any child.
        /// </summary>
        DSkinPictureBox CreatePictureBox(string name)
        {
            DSkinPictureBox sp = new DSkinPictureBox();
            sp.Name = name;
            sp.MouseEnter += new EventHandler(sp_MouseEnter);
            sp.MouseLeave += new EventHandler(sp_MouseLeave);
            sp.MouseDown += new MouseEventHandler(sp_MouseDown);
            sp.MouseUp += new MouseEventHandler(sp_MouseUp);
            return sp;
        }
        DSkinLabel CreateLabel(string name)
        {
            DSkinLabel sp = new DSkinLabel();
            sp.Name = name;
            sp.MouseEnter += new EventHandler(sp_MouseEnter);
            sp.MouseLeave += new EventHandler(sp_MouseLeave);
            sp.MouseDown += new MouseEventHandler(sp_MouseDown);
            sp.MouseUp += new MouseEventHandler(sp_MouseUp);
            return sp;
        }
        private void sp_MouseUp(object sender, MouseEventArgs e)
        {
            OnMouseUp(e);
        }

        private void sp_MouseDown(object sender, MouseEventArgs e)
        {
            OnMouseDown(e);
        }

        private void sp_MouseLeave(object sender, EventArgs e)
        {
            OnMouseLeave(e);
        }

        private void sp_MouseEnter(object sender, EventArgs e)
        {
            OnMouseEnter(e);
        }
        #endregion

        #region 右键菜单界面
        /// <summary>
        /// 释放
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            // Releases the designer container before the base panel disposes its children.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region 组件设计器生成的代码

        System.ComponentModel.IContainer components = null;
        DSkinContextMenuStrip DSkinContextMenuStrip1;
        /// <summary>
        /// Designer-style setup that creates and styles the context menu strip.
        /// </summary>
        private void InitializeComponent()
        {

            this.DSkinContextMenuStrip1 = new DSkin.Controls.DSkinContextMenuStrip();
            this.SuspendLayout();
            // 
            // DSkinContextMenuStrip1
            // 
            this.DSkinContextMenuStrip1.Arrow = System.Drawing.Color.Black;
            this.DSkinContextMenuStrip1.Back = System.Drawing.Color.White;
            this.DSkinContextMenuStrip1.BackRadius = 4;
            this.DSkinContextMenuStrip1.Base = System.Drawing.Color.FromArgb(((int)(((byte)(105)))), ((int)(((byte)(200)))), ((int)(((byte)(254)))));
            this.DSkinContextMenuStrip1.DropDownImageSeparator = System.Drawing.Color.FromArgb(((int)(((byte)(197)))), ((int)(((byte)(197)))), ((int)(((byte)(197)))));
            this.DSkinContextMenuStrip1.Fore = System.Drawing.Color.Black;
            this.DSkinContextMenuStrip1.HoverFore = System.Drawing.Color.White;
            this.DSkinContextMenuStrip1.ItemAnamorphosis = true;
            this.DSkinContextMenuStrip1.ItemBorder = System.Drawing.Color.FromArgb(((int)(((byte)(60)))), ((int)(((byte)(148)))), ((int)(((byte)(212)))));
            this.DSkinContextMenuStrip1.ItemBorderShow = true;
            this.DSkinContextMenuStrip1.ItemHover = System.Drawing.Color.FromArgb(((int)(((byte)(60)))), ((int)(((byte)(148)))), ((int)(((byte)(212)))));
            this.DSkinContextMenuStrip1.ItemPressed = System.Drawing.Color.FromArgb(((int)(((byte)(60)))), ((int)(((byte)(148)))), ((int)(((byte)(212)))));
            this.DSkinContextMenuStrip1.ItemRadius = 4;
            this.DSkinContextMenuStrip1.ItemRadiusStyle = DSkin.Common.RoundStyle.All;
            this.DSkinContextMenuStrip1.ItemSplitter = System.Drawing.Color.FromArgb(((int)(((byte)(60)))), ((int)(((byte)(148)))), ((int)(((byte)(212)))));
            this.DSkinContextMenuStrip1.Name = "DSkinContextMenuStrip1";
            this.DSkinContextMenuStrip1.RadiusStyle = DSkin.Common.RoundStyle.All;
            this.DSkinContextMenuStrip1.Size = new System.Drawing.Size(61, 4);
            this.DSkinContextMenuStrip1.SkinAllColor = true;
            this.DSkinContextMenuStrip1.TitleAnamorphosis = true;
            this.DSkinContextMenuStrip1.TitleColor = System.Drawing.Color.FromArgb(((int)(((byte)(209)))), ((int)(((byte)(228)))), ((int)(((byte)(236)))));
            this.DSkinContextMenuStrip1.TitleRadius = 4;
            this.DSkinContextMenuStrip1.TitleRadiusStyle = DSkin.Common.RoundStyle.All;
            this.ResumeLayout(false);

        }

        #endregion

        /// <summary>
        /// Event-signature adapter, so the delete thread can run Del through Invoke.
        /// </summary>
        private void Download_del(object sender, MouseEventArgs e)
        {
            Del();
        }
        #endregion

        #region  回调函数
        /// <summary>
        /// 未解析到链接时转为暂停并标记错误
        /// </summary>
        private void NeedPause()
        {
            // Runs on the UI thread through Invoke from DownAV when no URL was found, and leaves
            // the row paused in its error layout.
            isPause = true;
            isWait = false;
            (Controls.Find("down", true)[0] as DSkinPictureBox).Visible = true;
            (Controls.Find("down", true)[0] as DSkinPictureBox).Image = Properties.Resources.shuaxin;
            (Controls.Find("p", true)[0] as DSkinPictureBox).BackColor = Common.PubliConfig.DownloadBackColor_Error;
            // Also sets the failed status text.
            DownErrorLoad();
        }
        /// <summary>
        /// Completion UI for merged segmented downloads; the completion tip is still suppressed by
        /// its own getAudio check.
        /// </summary>
        private void MergedCompleteLoad()
        {
            ShowDownedTips();
            Controls.Find("status", true)[0].Text = "已完成";
            (Controls.Find("down", true)[0] as DSkinPictureBox).Image = Properties.Resources.Del;
            (Controls.Find("down", true)[0] as DSkinPictureBox).Visible = true;
            (Controls.Find("down2", true)[0] as DSkinPictureBox).Visible = false;
            // As in DownCompleteLoad, the finished row moves into the DownloadOkPan found three
            // parents up.
            Parent = Parent.Parent.Parent.Controls.Find("DownloadOkPan", true)[0];
        }
        #endregion
    }
}
