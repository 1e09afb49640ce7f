using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Common
{
    /// <summary>
    /// 分段下载：把文件分成几个字节范围，各自用 Curl 下载到 TempDir（以 Av_P_Type 开头），再合并到 FilePath
    /// </summary>
    public class MultiThreadDownload
    {
        public bool IsComplete = false;
        public bool Error = false;
        public bool merge = false;
        public bool Pause = false;
        public long FileSize = 0;

        readonly int ThreadNum;
        readonly string[] Urls;
        readonly string FilePath;
        readonly int Av;
        readonly double P;
        readonly int Type;

        public MultiThreadDownload(int threadNum, string[] Urls, string FilePath, int Av, double P, int Type)
        {
            ThreadNum = threadNum > 0 ? threadNum : 4;
            this.Urls = Urls;
            this.FilePath = FilePath;
            this.Av = Av;
            this.P = P;
            this.Type = Type;
        }

        /// <summary>
        /// 已下载的大小（各分段文件之和）
        /// </summary>
        public long DownloadSize
        {
            get
            {
                if (IsComplete && !Error && File.Exists(FilePath)) return new FileInfo(FilePath).Length;
                return PartPaths().Where(File.Exists).Sum(p => new FileInfo(p).Length);
            }
        }

        List<string> PartPaths()
        {
            return Enumerable.Range(0, ThreadNum).Select(i => Path.Combine(PubliConfig.TempDir, string.Format("{0}_{1}_{2}_{3}.part", Av, P, Type, i))).ToList();
        }

        public void Start()
        {
            new Thread(Run) { IsBackground = true }.Start();
        }

        void Run()
        {
            try
            {
                FileSize = NewC.GetFileLength(Urls[0]);
                if (FileSize <= 0) throw new Exception("文件大小获取失败");
                List<string> parts = PartPaths();
                long block = FileSize / ThreadNum + 1;
                List<Thread> threads = new List<Thread>();
                for (int i = 0; i < ThreadNum; i++)
                {
                    long from = i * block;
                    long[] range = { from, Math.Min(from + block, FileSize) - 1 };
                    if (range[1] < range[0]) break;
                    string url = Urls[i % Urls.Length];
                    string part = parts[i];
                    Thread thread = new Thread(() =>
                    {
                        try
                        {
                            if (!Curl.DownFile(url, part, range, Av, P, Type)) Error = true;
                        }
                        catch
                        {
                            Error = true;
                        }
                    });
                    thread.IsBackground = true;
                    thread.Start();
                    threads.Add(thread);
                }
                threads.ForEach(t => t.Join());
                if (Error || Pause) return;
                merge = true;
                using (FileStream output = new FileStream(FilePath, FileMode.Create))
                {
                    foreach (string part in parts.Take(threads.Count))
                    {
                        using (FileStream input = File.OpenRead(part))
                        {
                            input.CopyTo(output);
                        }
                    }
                }
                parts.ForEach(File.Delete);
                merge = false;
            }
            catch
            {
                Error = true;
            }
            finally
            {
                IsComplete = true;
            }
        }
    }
}
