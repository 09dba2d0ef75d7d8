/*
 * Checks how SetGameTypeFromCommandLine turns launcher arguments into the edition and the user
 * fields.
 */
using Patch;
using Xunit;

public class GameResourceManagerTests
{
    [Fact]
    public void CommandLineWithLaunchParametersSetsEditionAndUser()
    {
        var manager = new GameResourceManager();
        Assert.Equal(GameResourceManager.GameType.FS1, manager.CurrentGameType);

        // The '_kr' suffix is dropped before parsing, so fsre_kr selects FSRE, and the fifth
        // argument fills MemberId.
        Assert.True(manager.SetGameTypeFromCommandLine(new[] { "FreeStyleLauncher.exe", "fsre_kr", "1001", "KEY", "member01" }));
        Assert.Equal(GameResourceManager.GameType.FSRE, manager.CurrentGameType);
        Assert.Equal("1001", manager.UserNo);
        Assert.Equal("KEY", manager.AuthKey);
        Assert.Equal("member01", manager.MemberId);
        Assert.Equal("FSREFIXDATE", manager.GetCurrentResource().LauncherFixDateKey);
        Assert.Equal("LauncherDataST.ini", manager.GetCurrentResource().LauncherIniFile);
    }

    [Fact]
    public void CommandLineWithoutLaunchParametersLeavesUserEmpty()
    {
        var manager = new GameResourceManager();
        Assert.False(manager.SetGameTypeFromCommandLine(new[] { "FreeStyleLauncher.exe" }));
        // The edition is applied before the argument count is checked, so this call still switches
        // to FSRE while returning false.
        Assert.False(manager.SetGameTypeFromCommandLine(new[] { "FreeStyleLauncher.exe", "fsre", "1001" }));
        Assert.Equal(GameResourceManager.GameType.FSRE, manager.CurrentGameType);
        // An argument that starts with a digit is not an edition, so FSRE stays, and no failed
        // call sets UserNo, AuthKey or MemberId.
        Assert.False(manager.SetGameTypeFromCommandLine(new[] { "FreeStyleLauncher.exe", "1", "1001" }));
        Assert.Equal(GameResourceManager.GameType.FSRE, manager.CurrentGameType);
        Assert.Null(manager.UserNo);
        Assert.Null(manager.AuthKey);
        Assert.Null(manager.MemberId);
    }
}
