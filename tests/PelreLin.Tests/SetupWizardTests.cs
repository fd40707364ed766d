/*
 * Drives InstallService's copy install, silent setup run and uninstall against temporary folders,
 * checking both the files left behind and the progress reported. Failures are checked through the
 * exact exception message built from the WizardStrings formats.
 */
using PelreLin.SetupWizard;
using Xunit;

namespace PelreLin.Tests;

public class SetupWizardTests
{
    [Fact]
    public async Task CopyInstall_LandsEveryFileAndReportsDone()
    {
        var payload = TestHome.NewDir();
        File.WriteAllText(Path.Combine(payload, SetupPaths.ExeName), "exe");
        Directory.CreateDirectory(Path.Combine(payload, "Assets"));
        File.WriteAllText(Path.Combine(payload, "Assets", "a.png"), "png");
        var target = Path.Combine(TestHome.NewDir(), "PelreLin");
        var progress = new ProgressLog();

        // The final progress report must be 100 once the payload, including the Assets subfolder,
        // has been copied.
        await InstallService.CopyInstallAsync(payload, target, false, false, false, "0.1.0", progress);

        Assert.True(File.Exists(Path.Combine(target, SetupPaths.ExeName)));
        Assert.Equal("png", File.ReadAllText(Path.Combine(target, "Assets", "a.png")));
        Assert.Equal(100, progress.Values[^1]);
    }

    [Fact]
    public async Task CopyInstall_WithoutExe_Fails()
    {
        var payload = TestHome.NewDir();
        var ex = await Assert.ThrowsAnyAsync<Exception>(() => InstallService.CopyInstallAsync(
            payload, TestHome.NewDir(), false, false, false, "0.1.0", new ProgressLog()));
        // The payload folder is empty, so the missing executable stops the install.
        Assert.Equal(string.Format(WizardStrings.MissingExeFmt, SetupPaths.ExeName), ex.Message);
    }

    /// <summary>
    /// Writes a shell script under the name setup.exe and makes it executable for the user, so the
    /// tests can see how InstallService launches a setup program; SetUnixFileMode works here
    /// because TestHome refuses Windows.
    /// </summary>
    private static string Setup(string script)
    {
        var setup = Path.Combine(TestHome.NewDir(), "setup.exe");
        File.WriteAllText(setup, "#!/bin/sh\n" + script + "\n");
        File.SetUnixFileMode(setup, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return setup;
    }

    [Fact]
    public async Task SilentSetup_GetsSilentSwitchAndFolder_AndReportsDone()
    {
        var record = Path.Combine(TestHome.NewDir(), "args.txt");
        var target = TestHome.NewDir();
        var progress = new ProgressLog();

        // The script writes its arguments to record, so the test sees exactly what was passed.
        await InstallService.RunSilentNsisAsync(Setup($"echo \"$@\" > '{record}'"), target, false, false, progress);

        // The setup receives the silent switch /S followed by the target folder as /D=, in that
        // order.
        Assert.Equal($"/S /D={target}", File.ReadAllText(record).Trim());
        Assert.Equal(100, progress.Values[^1]);
    }

    [Fact]
    public async Task SilentSetup_NonZeroExit_Fails()
    {
        var ex = await Assert.ThrowsAnyAsync<Exception>(() => InstallService.RunSilentNsisAsync(
            Setup("exit 3"), TestHome.NewDir(), false, false, new ProgressLog()));
        // Exit code 3 surfaces in the exception message.
        Assert.Equal(string.Format(WizardStrings.InstallExitCodeFmt, 3), ex.Message);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Uninstall_RemovesFolder_AndUserDataByFlag(bool removeUserData)
    {
        var installDir = Path.Combine(TestHome.NewDir(), "PelreLin");
        Directory.CreateDirectory(Path.Combine(installDir, "sub"));
        File.WriteAllText(Path.Combine(installDir, SetupPaths.ExeName), "exe");
        File.WriteAllText(Path.Combine(installDir, "sub", "x.dll"), "dll");
        Directory.CreateDirectory(SetupPaths.AppDataDir);
        File.WriteAllText(Path.Combine(SetupPaths.AppDataDir, "wizard-test.json"), "{}");

        // Both the install folder and a file in the app-data folder exist beforehand; the folder
        // is removed in both cases, while the user-data file survives only when removeUserData is
        // false.
        await InstallService.UninstallAsync(installDir, true, removeUserData, true, new ProgressLog());

        Assert.False(Directory.Exists(installDir));
        Assert.Equal(!removeUserData, File.Exists(Path.Combine(SetupPaths.AppDataDir, "wizard-test.json")));
    }
}
