/*
 * Checks LaunchOptions.Parse on argument arrays whose first entry is the program path: switches
 * set flags, value switches take the next entry, and the --out folder is created. Each test uses
 * its own temporary directory.
 */
using JalroLia.Tests;

namespace JalroLia.App.Tests;

public class LaunchOptionsTests
{
    [Fact]
    public void SwitchesAndValuesAreReadAndTheOutputFolderIsCreated()
    {
        using var dir = new TempDir();
        var output = Path.Combine(dir.Path, "logs");

        var options = LaunchOptions.Parse(["app", "--preview", "--preview-connected", "--selftest", "--snapshot-login-sheet",
            "--snapshot-to", "shot.png", "--snapshot-tab", "History", "--snapshot-window", "algo", "--state-dir", "state",
            "--theme", "dark", "--out", output]);

        Assert.True(options.Preview && options.PreviewConnected && options.SelfTest && options.SnapshotSignIn);
        Assert.Equal(("shot.png", "History", "algo", "state", "dark", output),
            (options.SnapshotTo, options.SnapshotTab, options.SnapshotWindow, options.StateDir, options.Theme, options.OutDir));
        Assert.True(Directory.Exists(output));
    }

    [Theory]
    [InlineData("light", "light")]
    [InlineData("dark", "dark")]
    [InlineData("Dark", null)]
    [InlineData("--preview", null)]
    public void ThemeKeepsOnlyLightOrDarkAndConsumesItsValue(string value, string? expected)
    {
        using var dir = new TempDir();
        // The entry after --theme is always consumed, even when it is a switch, and only
        // lower-case light or dark is kept.
        var options = LaunchOptions.Parse(["app", "--theme", value, "--out", dir.Path]);

        Assert.Equal(expected, options.Theme);
        Assert.False(options.Preview);
    }

    [Fact]
    public void TheProgramPathAndUnknownSwitchesAreIgnored()
    {
        using var dir = new TempDir();
        // The first entry is skipped as the program path, so --preview is ignored here.
        var options = LaunchOptions.Parse(["--preview", "--verbose", "--out", dir.Path, "extra"]);

        Assert.False(options.Preview);
        Assert.Equal(dir.Path, options.OutDir);
    }

    [Fact]
    public void AValueSwitchGivenLastThrows()
    {
        using var dir = new TempDir();
        // A value switch with nothing after it reads past the array's end.
        Assert.Throws<IndexOutOfRangeException>(() => LaunchOptions.Parse(["app", "--out", dir.Path, "--state-dir"]));
    }
}
