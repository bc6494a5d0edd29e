/*
 * Checks ParcelBrowser's two static address rules, Allowed for the backup source and
 * OfficialAllowed for the official site, by calling them through reflection.
 */
using System;
using System.Reflection;
using Xunit;

public class AllowListTests
{
    // WPF doesn't run here, so the rules are reached on the built type without creating it.
    private static bool Check(string rule, string address)
    {
        // Passing true makes GetType throw if the assembly or type isn't found, instead of
        // returning null.
        MethodInfo method = Type.GetType("ParcelBrowser, ParcelBrowser", true)
            .GetMethod(rule, BindingFlags.NonPublic | BindingFlags.Static);
        return (bool)method.Invoke(null, new object[] { address });
    }

    [Fact]
    public void BackupSourceAcceptsOnlyHttpsOnBaiduOrDanniao()
    {
        Assert.True(Check("Allowed", "https://baidu.com/s?wd=JD1"));
        Assert.True(Check("Allowed", "https://m.baidu.com/s?wd=JD1"));
        Assert.True(Check("Allowed", "https://danniao.sto.cn/"));
        // A host match needs a dot boundary, so a host that only ends in the same letters is
        // refused, as are plain http, a non-default port and text that isn't a URL.
        Assert.False(Check("Allowed", "https://xbaidu.com/"));
        Assert.False(Check("Allowed", "http://www.baidu.com/"));
        Assert.False(Check("Allowed", "https://www.baidu.com:8443/"));
        Assert.False(Check("Allowed", "https://www.jdl.com/"));
        Assert.False(Check("Allowed", "no address"));
    }

    [Fact]
    public void OfficialSiteAcceptsOnlyHttpsOnWwwJdl()
    {
        Assert.True(Check("OfficialAllowed", "https://www.jdl.com/"));
        Assert.False(Check("OfficialAllowed", "https://jdl.com/"));
        Assert.False(Check("OfficialAllowed", "http://www.jdl.com/"));
        Assert.False(Check("OfficialAllowed", "https://www.jd.com/"));
    }
}
