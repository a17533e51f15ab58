namespace JalroLia.App.Tests;

public class LaunchOptionsTests
{
    [Fact]
    public void Smoke()
    {
        var options = LaunchOptions.Parse(["app", "--preview", "--out", Path.GetTempPath()]);
        Assert.True(options.Preview);
    }
}
