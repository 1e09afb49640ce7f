/*
 * Tests three parts of the Common code on their own: the saved download list, the RSA encryption
 * of the sign-in password, and the multi-threaded downloader. SaveDownList resets the static
 * DownListInfo state and file path, and WindowTests calls it too, so both classes share that
 * state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Common;
using Mode;
using Xunit;

public class CommonTests
{
    static JJ_DownInfo Task(int cid, string text)
    {
        // Name and Cid both follow cid, so two tasks built with the same cid describe the same
        // part and differ only in SubText.
        return new JJ_DownInfo { Name = "n" + cid, SubText = text, Pinfo = new BilibiliPInfo { Av = 1, Cid = cid, P = 1, Name = "n", PName = "p" } };
    }

    /// <summary>
    /// Empties the saved download list and points it at a new file that holds these tasks.
    /// </summary>
    internal static void SaveDownList(List<JJ_DownInfo> tasks)
    {
        DownListInfo.Start = true;
        // ToList walks a copy, because Del removes entries from downListInfo itself.
        DownListInfo.downListInfo.ToList().ForEach(DownListInfo.Del);
        DownListInfo.Start = false;
        PubliConfig.DownInfoPath = Path.GetTempFileName();
        File.WriteAllText(PubliConfig.DownInfoPath, JsonToDictionary.ObjectToJSON(tasks));
    }

    [Fact]
    public void DownListInfoKeepsReplacesAndDeletesTasksAcrossAReload()
    {
        SaveDownList(new List<JJ_DownInfo> { Task(1, "a"), Task(2, "b") });
        // The list was just emptied, so both tasks are expected to come back from the new file.
        Assert.Equal(2, DownListInfo.downListInfo.Count);
        // With Start on, every Set and Del is expected in the file: Set with cid 1 replaces "a" in
        // place, Set with cid 3 appends, and Del removes cid 2 though its SubText differs, which
        // leaves a2 then c.
        DownListInfo.Start = true;
        DownListInfo.Set(Task(1, "a2"));
        DownListInfo.Set(Task(3, "c"));
        DownListInfo.Del(Task(2, "whatever"));

        var saved = JsonToDictionary.JSONToObject<List<JJ_DownInfo>>(File.ReadAllText(PubliConfig.DownInfoPath));
        Assert.Equal(new[] { "a2", "c" }, saved.ConvertAll(d => d.SubText));
        Assert.Equal(3, saved[1].Pinfo.Cid);
    }

    /// <summary>
    /// The private key that pairs with the public key text in the next test, so the test can
    /// decrypt the cipher.
    /// </summary>
    const string PrivateKey = "<RSAKeyValue><Modulus>zx30AI/Ds5rCz9YfiD5nJalBSiF1AkytW8DsGKPaX2sHQ3lo+TA/pYgoPcnO7JOrnJuGJ3RYEICZd3XTebHQPlIredtMZAnbC+a58+eC3gJ2BpAG8kbI5omp7DmFrE/YLqhlc4gKITNLiaF4NGq8eMb2g0c79GN6IXepx2sj5wk=</Modulus><Exponent>AQAB</Exponent><P>7iGSsCqtLJItPnaRR596L5EmsBfC+wMCDv7+r1Lu6EdLxYqHcjfPnM+1RS7hzz8ancagM4wEbjsaNj4fCWLp4w==</P><Q>3qiboGVtlJD5S16PNsjszpZn6EDVhHTy1Bb6T87k0Qjj52uTGz7dAhFZpyjCSyoukbmA091niiUREyvlDCHvIw==</Q><DP>M8VIxtQAYjhFbdcJLrEVN1IvPwlrcnbs86WsaSF2nzkg2AmN+N75W/YsSqYuoYfumW6dVZeTPwPKZxCKXtgKUQ==</DP><DQ>HPW5KCeJFSW2BwOJhQqlIkmVwjOMkenUG5nRfMfgIwARBGyNeaG3hSlUi9VVUAlwfSuvgd7uNJ2VlvTCmc1gGQ==</DQ><InverseQ>t9KrcLtATKlVoZr2axGHQjP5Y1cZUfsiHT8X0p4EjoZC7PwfNwqSIuXJ/4sQhvvTJyKioIth4KOwYgL9yC9QbQ==</InverseQ><D>r9vA+FEZXADF9O7cazSBJEsoMqdh0IgGkmemj+1gV7BqxHHsHdlH0Wdgs8YMundQOXMcX5e7xpdKt1IGM8g1BY5C5H9yC8+AxXEwogkV/YRclCRrl7NTGTvVV6p2aMq3wlr/Wk+4sD3sgzAT7DUnzLsQO6/xNP+rVYpDfbnPiXk=</D></RSAKeyValue>";

    [Fact]
    public void RsaEncryptsWithTheKeyTextAsLoginHandsItOver()
    {
        // As Login reads it from the JSON reply: escaped line breaks, begin marker removed.
        string key = "\\nMIGfMA0GCSqGSIb3DQEBAQUAA4GNADCBiQKBgQDPHfQAj8OzmsLP1h+IPmclqUFK\\nIXUCTK1bwOwYo9pfawdDeWj5MD+liCg9yc7sk6ucm4YndFgQgJl3ddN5sdA+Uit5\\n" +
            "20xkCdsL5rnz54LeAnYGkAbyRsjmiansOYWsT9guqGVziAohM0uJoXg0arx4xvaD\\nRzv0Y3ohd6nHayPnCQIDAQAB\\n-----END PUBLIC KEY-----\\n";
        // The key has literal backslash-n pairs and no begin marker, and the Chinese characters
        // only survive if the text is encoded as UTF-8.
        string cipher = RSAFromPkcs8.encryptData("hash密码", key, "utf-8");
        using (var rsa = new RSACryptoServiceProvider())
        {
            rsa.FromXmlString(PrivateKey);
            // Decrypt with false expects PKCS#1 v1.5 padding, so the cipher must be Base64 of such
            // a block, not OAEP.
            Assert.Equal("hash密码", Encoding.UTF8.GetString(rsa.Decrypt(Convert.FromBase64String(cipher), false)));
        }
    }

    [Fact]
    public void MultiThreadDownloadEndsInErrorWhenARangeFails()
    {
        string url = "https://upos.bilibili.com/audio/50001.m4a";
        // Curl's arguments are hidden strings in this build, so every range fails.
        var download = new MultiThreadDownload(0, new[] { url }, Path.GetTempFileName(), 9, 1, 0);
        download.Start();
        // Waits at most 100 × 100 ms, about ten seconds.
        for (int i = 0; i < 100 && !download.IsComplete; i++) Thread.Sleep(100);
        Assert.True(download.IsComplete);
        Assert.True(download.Error);
        // The size is still known after the ranges fail; it matches the length SiteTests reads for
        // this audio address.
        Assert.Equal(40960, download.FileSize);
    }
}
