/*
 * Drives MainForm the way a user would: text in Input, clicks on Search, on the buttons of each
 * part panel and in the login dialog, then waits for named controls to change. Every wait pumps
 * the message loop on the test thread, where the form was created. Open gives each test an empty
 * or chosen saved download list and a curl path before the form is built, and the form reads that
 * list when it starts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Common;
using Mode;
using Xunit;
using Download = Control.Download;

// The main window as Main creates it, under Xvfb, against the stand-in site.
public class WindowTests
{
    static void WaitFor(Func<bool> done)
    {
        // Gives up after 400 × 25 ms, about ten seconds, and then fails through the final
        // assertion.
        for (int i = 0; i < 400 && !done(); i++)
        {
            // DoEvents handles the queued window messages, so updates posted to the form can run
            // while this thread waits.
            Application.DoEvents();
            Thread.Sleep(25);
        }
        Assert.True(done());
    }

    static System.Windows.Forms.Control Find(System.Windows.Forms.Control parent, string name)
    {
        // Searches all nested controls and takes the first match; a missing name throws.
        return parent.Controls.Find(name, true)[0];
    }

    static void Click(System.Windows.Forms.Control label)
    {
        // OnMouseClick is protected, so reflection raises MouseClick on a control without
        // PerformClick, as a left single click at 0,0.
        typeof(System.Windows.Forms.Control).GetMethod("OnMouseClick", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(label, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0) });
    }

    /// <summary>
    /// Starts the window on a saved download list of its own.
    /// </summary>
    static Main.MainForm Open(List<JJ_DownInfo> saved = null)
    {
        CommonTests.SaveDownList(saved ?? new List<JJ_DownInfo>());
        PubliConfig.CurlPath = "/usr/bin/curl";
        // The hash is computed from the same file, so path and hash agree on this machine.
        PubliConfig.CurlMd5 = NewC.GetMD5HashFromFile(PubliConfig.CurlPath);
        var form = new Main.MainForm();
        // Show rather than ShowDialog leaves the test thread free to drive the form.
        form.Show();
        return form;
    }

    static Control.PInfo LookUp(Main.MainForm form, string text)
    {
        Find(form, "Input").Text = text;
        ((Button)Find(form, "Search")).PerformClick();
        var parts = Find(form, "Parts");
        WaitFor(() => parts.Controls.Count > 0);
        return (Control.PInfo)parts.Controls[0];
    }

    [Fact]
    public void LookupShowsTheTitleAndOnePanelPerPart()
    {
        using (var form = Open())
        {
            var part = LookUp(form, "https://www.bilibili.com/video/av10001/");
            Assert.Equal("第一个视频", Find(form, "VideoPanel").Controls["Name"].Text);
            Assert.Single(Find(form, "Parts").Controls);
            Assert.Equal(50001, ((BilibiliPInfo)part.Tag).Cid);
        }
    }

    [Fact]
    public void XmlQueuesOneVideoRowAndASecondClickShowsIt()
    {
        using (var form = Open())
        {
            // A plain av number is accepted as input, as are a full link and av10001.
            var part = LookUp(form, "10002");
            var downloading = Find(form, "FlowLayout_Downloing");
            part.PerformClick("SmallDanmakuXml");
            WaitFor(() => downloading.Controls.Count == 1);
            // The second click on the same part adds no row; it switches Tabs to its second page,
            // where the row is shown.
            part.PerformClick("SmallDanmakuXml");
            WaitFor(() => ((TabControl)Find(form, "Tabs")).SelectedIndex == 1);
            var row = (Download)Assert.Single(downloading.Controls.OfType<Download>());
            Assert.Equal(1, ((BilibiliPInfo)row.Tag).Type);
            Assert.True(((BilibiliPInfo)row.Tag).IsMp4);
            // The play address is a hidden string: the row shows the error and gives its slot back.
            WaitFor(() => Find(row, "status").Text == "加载失败" && row.DownInfo.isError && PubliConfig.NowTask == 0);
        }
    }

    [Fact]
    public void SrtQueuesAnAudioRowThatGivesItsSlotBack()
    {
        using (var form = Open())
        {
            var part = LookUp(form, "av10001");
            var downloading = Find(form, "FlowLayout_Downloing");
            Click(Find(part, "BtnSrt"));
            WaitFor(() => downloading.Controls.Count == 1);
            var row = (Download)downloading.Controls[0];
            // Type 2 marks the audio row, and Mp3Url holds the address it downloads.
            Assert.Equal(2, ((BilibiliPInfo)row.Tag).Type);
            Assert.Equal("https://upos.bilibili.com/audio/50001.m4a", ((BilibiliPInfo)row.Tag).Mp3Url);
            // curl's arguments are hidden strings, so the download fails and the slot comes back.
            WaitFor(() => row.DownInfo.isError && PubliConfig.NowTask == 0);
            Assert.Equal("加载失败", Find(row, "status").Text);
        }
    }

    [Fact]
    public void SrtOnAnEpisodeWithoutANumberTakesItsPage()
    {
        using (var form = Open())
        {
            // The episode carries aid, page and part name but no cid, so clicking Srt must find
            // the cid from aid and page.
            var episode = new Dictionary<string, object> { { Constant.Aid, 10001 }, { Constant.Page, 1 }, { Constant.Pname, "第1话" } };
            // ShowParts is private, so it is called through reflection with a heading and one item
            // and label pair.
            typeof(Main.MainForm).GetMethod("ShowParts", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(form, new object[] { "番剧", new[] { Tuple.Create((object)episode, "第1话") } });
            var downloading = Find(form, "FlowLayout_Downloing");
            Click(Find(Find(form, "Parts").Controls[0], "BtnSrt"));
            WaitFor(() => downloading.Controls.Count == 1);
            var pinfo = (BilibiliPInfo)downloading.Controls[0].Tag;
            Assert.Equal(50001, pinfo.Cid);
            Assert.Equal(1, pinfo.P);
            Assert.Equal("第1话", pinfo.PName);
        }
    }

    [Fact]
    public void TimerStartsARowThatWaitsForASlot()
    {
        using (var form = Open())
        {
            var part = LookUp(form, "10002");
            int max = PubliConfig.MaxTask;
            // With MaxTask at zero no slot is free, so the queued row is left waiting.
            PubliConfig.MaxTask = 0;
            part.PerformClick("SmallDanmakuXml");
            var downloading = Find(form, "FlowLayout_Downloing");
            WaitFor(() => downloading.Controls.Count == 1);
            var row = (Download)downloading.Controls[0];
            Assert.True(row.isWait);
            // Putting MaxTask back frees a slot, and the row leaves the wait without another
            // click.
            PubliConfig.MaxTask = max;
            WaitFor(() => !row.isWait);
        }
    }

    [Fact]
    public void SavedRowsComeBackOnStart()
    {
        var pinfo = new BilibiliPInfo { Av = 10001, Cid = 50001, P = 1, Name = "第一个视频", PName = "", IsMp4 = true, Type = 1 };
        var saved = new List<JJ_DownInfo>
        {
            new JJ_DownInfo { Name = "waiting", Type = 1, Pinfo = pinfo, SubText = "已暂停", Progress = 40 },
            new JJ_DownInfo { Name = "done", Type = 1, Pinfo = new BilibiliPInfo { Av = 10002, Cid = 50002, P = 1, Name = "Second", PName = "" }, isComplete = true, SubText = "已完成", Progress = 100 },
        };
        using (var form = Open(saved))
        {
            // The finished row goes to DownloadOkPan, and the paused one to the downloading list
            // with its saved SubText as status.
            WaitFor(() => Find(form, "DownloadOkPan").Controls.Count == 1);
            var waiting = (Download)Assert.Single(Find(form, "FlowLayout_Downloing").Controls.OfType<Download>());
            Assert.Equal(50001, ((BilibiliPInfo)waiting.Tag).Cid);
            Assert.Equal("已暂停", Find(waiting, "status").Text);
            // Start is on once the saved list has been loaded.
            Assert.True(DownListInfo.Start);
        }
    }

    [Fact]
    public void SignInThroughTheDialogShowsTheAccount()
    {
        using (var form = Open())
        {
            WaitFor(() => Find(form, "User").Text != "");
            ((Button)Find(form, "LoginButton")).PerformClick();
            var dialog = Application.OpenForms.OfType<Main.LoginForm>().Single();
            // The captcha loads after the dialog opens, so the fields are filled only once it is
            // shown.
            WaitFor(() => ((PictureBox)Find(dialog, "Captcha")).Image != null);
            Find(dialog, "UserName").Text = "tester";
            Find(dialog, "Password").Text = "secret";
            Find(dialog, "Code").Text = "abcd";
            ((Button)Find(dialog, "OK")).PerformClick();
            // After OK, the main window's User label shows the signed-in name.
            WaitFor(() => Find(form, "User").Text == "测试用户");
        }
    }
}
