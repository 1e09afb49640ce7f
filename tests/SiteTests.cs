/*
 * Calls Bilibili.GetVideoInfo, the sign-in methods and Mp3Service over the network and checks what
 * each returns. GetVideoInfo is expected to use the app reply where it answers and the web page
 * otherwise. The sign-in test clears the shared cookie, and the audio test swaps the process-wide
 * default proxy.
 */
using System;
using System.Linq;
using System.Net;
using Common;
using Dal;
using Xunit;

// Against the stand-in site (stubs/bilibili), reached through http_proxy.
public class SiteTests
{
    [Fact]
    public void VideosComeThroughTheAppReply()
    {
        var first = Bilibili.GetVideoInfo(10001);
        Assert.Equal("第一个视频", first.Title);
        Assert.Equal("测试UP主", first.Up);
        Assert.Equal("167", first.Sort);
        Assert.Equal(50001, Assert.Single(first.DownLoadData).Cid);

        var second = Bilibili.GetVideoInfo(10002);
        Assert.Equal("Second video & more", second.Title);
        Assert.Equal("Twolines", second.Description);
        Assert.Equal(50002, Assert.Single(second.DownLoadData).Cid);
    }

    [Fact]
    public void RefusedAndMovedVideosComeThroughTheWebPage()
    {
        var video = Bilibili.GetVideoInfo(10003);
        Assert.Equal("网页视频", video.Title);
        Assert.Equal(30003, video.UPID);
        Assert.Equal("https://i0.hdslb.com/face/30003.jpg", video.UpImage);
        Assert.Equal(50003, Assert.Single(video.DownLoadData).Cid);
        // The publish time is kept as the ConvertDateTimeInt number, so the test compares through
        // the same conversion.
        Assert.Equal(NewC.ConvertDateTimeInt(new DateTime(2019, 9, 9, 9, 9, 9)), video.BilibiliTime);

        // Each part of a listed video is looked up on its own page.
        var parts = Bilibili.GetVideoInfo(10006).DownLoadData;
        Assert.Equal(new[] { 50061, 50062 }, parts.Select(p => p.Cid));
        // P holds double values, so the parts compare as 1.0 and 2.0.
        Assert.Equal(new[] { 1.0, 2.0 }, parts.Select(p => p.P));
        Assert.Equal(new[] { "上集", "下集" }, parts.Select(p => p.PName));

        var moved = Bilibili.GetVideoInfo(10005);
        // A moved video reports the av it was moved to, not the one asked for.
        Assert.Equal(10003, moved.Av);
        Assert.Equal("网页视频", moved.Title);
    }

    [Fact]
    public void BannedVideoShowsTheNotice()
    {
        Assert.Equal(PubliConfig.NullOrBanVideoMsg, Bilibili.GetVideoInfo(10004).Title);
    }

    [Fact]
    public void SignInNeedsTheRightPasswordAndACode()
    {
        // An empty cookie starts the test signed out, whatever ran before.
        PubliConfig.BilibiliCookie = "";
        Assert.NotNull(Dal.bi.Login.getVerCodeImage());
        Bilibili.Login("tester", "wrong", "abcd");
        Assert.Equal("未登录", new Dal.bi.User().getUserInfo().uName);
        // A fresh code image is fetched before each attempt; the right password with an empty code
        // still fails.
        Dal.bi.Login.getVerCodeImage();
        Bilibili.Login("tester", "secret", "");
        Assert.Equal("未登录", new Dal.bi.User().getUserInfo().uName);
        Assert.False(PubliConfig.BilibiliIsLogin);

        // Only the right password with the code abcd signs in.
        Dal.bi.Login.getVerCodeImage();
        Bilibili.Login("tester", "secret", "abcd");
        var user = new Dal.bi.User().getUserInfo();
        Assert.Equal("测试用户", user.uName);
        Assert.Equal(12, user.coins);
        Assert.Equal(-1, user.officialVerify);
        Assert.True(PubliConfig.BilibiliIsLogin);
    }

    [Fact]
    public void AudioAddressNeedsAKnownCid()
    {
        var audio = Mp3Service.GetMp3Url(50001);
        Assert.Equal(0, audio.Code);
        // Data holds the audio address, and its length is read over the network.
        Assert.Equal(40960, NewC.GetFileLength(audio.Data));
        Assert.NotEqual(0, Mp3Service.GetMp3Url(99999).Code);

        // A site that can't be reached is no success either.
        IWebProxy proxy = WebRequest.DefaultWebProxy;
        // A proxy with nothing behind it makes the request fail, and Code must then be non-zero.
        WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:9");
        try
        {
            Assert.NotEqual(0, Mp3Service.GetMp3Url(50001).Code);
        }
        finally
        {
            // Restoring the proxy lets later tests reach the site again.
            WebRequest.DefaultWebProxy = proxy;
        }
    }
}
