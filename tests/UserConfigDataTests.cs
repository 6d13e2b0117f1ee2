/*
 * Writes AppConfigData XML to temp files and loads them with UserConfigData.Load. It checks the
 * filled fields, the password round trip through ProtectText, the fallback for an unknown proxy
 * setting, and the results for a missing file and a truncated one.
 */
using System.IO;
using PublishingUtility;
using UnityEngine;
using Xunit;

public class UserConfigDataTests
{
    static string WriteConfig(string proxySetting, string ep)
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path,
            "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<AppConfigData>" +
            "<PsnID>dev@example.com</PsnID><Ep>" + ep + "</Ep>" +
            "<proxySetting>" + proxySetting + "</proxySetting>" +
            "<saveProxyAddress>127.0.0.1</saveProxyAddress><savePort>3128</savePort></AppConfigData>");
        return path;
    }

    [Fact]
    public void LoadFillsTheFieldsAndDecryptsThePassword()
    {
        var config = new UserConfigData();
        // Ep holds ProtectText output, and Load must turn it back into "s3cret".
        Assert.True(config.Load(WriteConfig("UseProxy", UserConfigData.ProtectText("s3cret"))));

        Assert.Equal("dev@example.com", config.sen_account);
        Assert.Equal("s3cret", config.password);
        Assert.Equal(UserConfigData.ProxySettingType.UseProxy, config.proxy_setting);
        Assert.Equal("127.0.0.1", config.proxy_address);
        Assert.Equal("3128", config.port);
    }

    [Fact]
    public void AnUnknownProxySettingFallsBackToNotUseProxy()
    {
        var config = new UserConfigData();
        // An empty Ep gives an empty password.
        Assert.True(config.Load(WriteConfig("Sometimes", "")));
        Assert.Equal(UserConfigData.ProxySettingType.NotUseProxy, config.proxy_setting);
        Assert.Equal(string.Empty, config.password);
    }

    [Fact]
    public void AMissingFileIsFalseAndABrokenOneThrows()
    {
        var missing = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Assert.False(new UserConfigData().Load(missing));

        var broken = Path.GetTempFileName();
        File.WriteAllText(broken, "<AppConfigData><PsnID>");
        // Unlike a missing file, a truncated file is an error raised as UnityException.
        Assert.Throws<UnityException>(() => new UserConfigData().Load(broken));
    }
}
