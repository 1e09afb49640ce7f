/*
 * Feeds Data.ParseData hand-made text and checks the video it builds: without the third argument
 * it reads a web page, with true the JSON reply that Api builds. Text that marks a video as
 * needing login, banned or missing gives PubliConfig.NullOrBanVideoMsg as title and no parts.
 * Parallel runs are turned off for the assembly, as these test classes change static settings.
 */
using System.Collections.Generic;
using Common;
using Dal;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class DataTests
{
    /// <summary>
    /// Entities in the h1 title are decoded, the text up to the dash in the description meta is
    /// dropped, and the cid comes from the player iframe.
    /// </summary>
    const string Page = "<h1 title=\"Web &lt;Title&gt;\">Web &lt;Title&gt;</h1>" +
        "<meta name=\"description\" content=\"视频播放页面-Page text\">" +
        "<iframe src=\"//player.bilibili.com/player.html?cid=321\" scrolling=\"no\"></iframe>";

    [Fact]
    public void WebPageGivesTitleDescriptionFallbacksAndOnePart()
    {
        var video = Data.ParseData(Page, 12);
        Assert.Equal("Web <Title>", video.Title);
        Assert.Equal("Page text", video.Description);
        // With no uploader link on the page, Up falls back to this host name.
        Assert.Equal("mobile-api.bilibili.com", video.Up);
        var part = Assert.Single(video.DownLoadData);
        Assert.Equal(321, part.Cid);
        Assert.Equal(1, part.P);
        Assert.Equal("Web <Title>", part.Name);

        // Here the fields end at other markers: the title at </a>, the description at &quot;, and
        // Up is the last path part of the space link.
        var linked = Data.ParseData("<h1 title=\"Linked</a> rest</h1><div class=\"info\">Info block&quot;" +
            "<h3>观看更多精彩视频</h3><span>来自&nbsp;<a href=\"//space.bilibili.com/Uploader\">cid=5\" scrolling=\"", 12);
        Assert.Equal("Linked", linked.Title);
        Assert.Equal("Info block", linked.Description);
        Assert.Equal("Uploader", linked.Up);
    }

    [Fact]
    public void PageThatNeedsLoginGivesTheNotice()
    {
        var video = Data.ParseData("<html>" + PubliConfig.NeedLoginKeys[0] + "</html>", 12);
        Assert.Equal(PubliConfig.NullOrBanVideoMsg, video.Title);
        Assert.Empty(video.DownLoadData);
        Assert.Contains("解析的视频无弹幕信息", PubliConfig.NullOrBanVideoMsg);
    }

    static string Api(string typename)
    {
        // The title carries an entity and a trailing line break, the description an encoded
        // line-break tag, and the cid sits after cid= in the player address.
        return JsonToDictionary.ObjectToJSON(new Dictionary<string, object>
        {
            { "title", "App &amp; title\n" }, { "description", "Line&lt;br /&gt;end" }, { "author", "Up" },
            { "created_at", "2020-01-02 03:04" }, { "face", "face.jpg" }, { "mid", "77" }, { "typename", typename },
            { "player", "https://static.hdslb.com/play.swf?bilibili-player?cid=654&aid=12" },
        });
    }

    [Theory]
    [InlineData("国产电影", "167")]
    [InlineData("not a category", "9999")]
    public void AppReplyGivesFieldsAndCategory(string typename, string sort)
    {
        var video = Data.ParseData(Api(typename), 12, true);
        Assert.Equal("App & title", video.Title);
        // The decoded <br /> is removed, leaving Lineend.
        Assert.Equal("Lineend", video.Description);
        Assert.Equal("Up", video.Up);
        Assert.Equal(77, video.UPID);
        Assert.Equal("face.jpg", video.UpImage);
        // The typename maps to a category number; a name not in the table gives 9999.
        Assert.Equal(sort, video.Sort);
        Assert.Equal(654, Assert.Single(video.DownLoadData).Cid);
    }

    [Theory]
    [InlineData("{\"status\":\"user_banned\"}")]
    [InlineData("{\"result\":\"the requested video is not found\"}")]
    public void BannedOrMissingVideoGivesTheNotice(string reply)
    {
        var video = Data.ParseData(reply, 12, true);
        Assert.Equal(PubliConfig.NullOrBanVideoMsg, video.Title);
        Assert.Empty(video.DownLoadData);
    }

    [Fact]
    public void TwoKeyErrorReplyGivesItsCode()
    {
        var video = Data.ParseData("{\"code\":-404,\"message\":\"x\"}", 12, true);
        // A reply of only code and message gives the code as the title.
        Assert.Equal("-404", video.Title);
        Assert.Empty(video.DownLoadData);
    }
}
