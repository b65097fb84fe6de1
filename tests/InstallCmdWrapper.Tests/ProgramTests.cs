/*
 * Runs the built wrapper as a child process against package folders that each test builds, then
 * checks the exit code, console output and log files it leaves behind. Each test instance gets its
 * own package and work folders, which Dispose removes. Run must come after every Write or
 * WriteScript call, since the wrapper reads the package folder once at start.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using Xunit;

namespace InstallCmdWrapper.Tests;

/// <summary>
/// Each test lays out a new package folder holding the built InstallCmdWrapper.exe, runs it under
/// Mono from another new working folder, with the stand-ins of stubs/ in place, and reads its exit
/// code (low 8 bits on Linux), console and log files.
/// </summary>
[UnsupportedOSPlatform("windows")]
public sealed class ProgramTests : IDisposable
{
    /// <summary>
    /// Resolved from where this source file sat at compile time, two folders up, rather than from
    /// the build output folder.
    /// </summary>
    private static readonly string Stubs = Path.GetFullPath(Path.Combine(SourceDir(), "..", "..", "stubs"));

    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets fresh empty folders.
    /// </summary>
    private readonly string package = NewFolder();
    private readonly string work = NewFolder();

    public void Dispose()
    {
        // Recursive delete, because tests create nested folders such as Apps and DCHU.
        Directory.Delete(package, true);
        Directory.Delete(work, true);
    }

    [Fact]
    public void TopLevelScriptFailureIsTheExitCode()
    {
        // The top-level script needs its shebang and execute bit, so it goes through WriteScript
        // rather than Write.
        WriteScript("install.cmd", "exit 3");

        Assert.Equal(3, Run().ExitCode);
    }

    [Fact]
    public void TopLevelScriptSuccessSkipsDriversAndApps()
    {
        WriteScript("install.cmd", "exit 0");
        Write("DCHU/install.cmd", "echo DCHU ran");
        Write("Apps/App.appx", "");

        var (exitCode, _) = Run();

        Assert.Equal(0, exitCode);
        Assert.Contains("|Warning|Skip installing DCHU driver (install.cmd already executed)", Log());
        Assert.Contains("|Warning|Skip installing UWP application (install.cmd already executed)", Log());
        // The DCHU log is missing, which shows the driver step never ran.
        Assert.False(File.Exists(Path.Combine(work, "InstallCmdWrapper-DCHU.log")));
    }

    [Fact]
    public void NothingToInstallGives9627()
    {
        var (exitCode, console) = Run();

        // Only the low byte survives on Linux: 9627 is 37 × 256 + 155, so the expected value is
        // 155.
        Assert.Equal(9627 & 0xFF, exitCode);
        Assert.Contains("|Error|Unable to locate anything for installation", console);
        Assert.Contains("|Error|Unable to locate anything for installation", Log());
    }

    [Fact]
    public void FailingDriverScriptGives9547()
    {
        Write("DCHU/install.cmd", "echo DCHU output\nexit 0");
        Write("Fusion/install.cmd", "exit 4");

        var (exitCode, console) = Run();

        Assert.Equal(9547 & 0xFF, exitCode);
        // The `$` after "DCHU output" proves nothing was logged after the script's own output.
        Assert.Matches(@"\|Info\|Attempt to execute .*DCHU.install\.cmd\.\.\.\nDCHU output\n$", Log("-DCHU"));
        foreach (var text in new[] { console, Log() })
        {
            Assert.Contains("|Error|Failed, exit code: 4", text);
            Assert.Contains("|Error|Refer to InstallCmdWrapper-Fusion.log for more info", text);
        }
    }

    [Theory]
    [InlineData(new[] { "Main.appxbundle", "Dep.appx" }, @"\nProvisioned \S*/Apps/Main\.appxbundle with license \S*/Apps/License\.xml and dependencies: \S*/Apps/Dep\.appx\n")]
    [InlineData(new[] { "{6F9619FF-8B86-D011-B42D-00CF4FC964FF}/Main.msixbundle", "Dep.appx" }, @"Provisioned \S*/\{6F9619FF-8B86-D011-B42D-00CF4FC964FF}/Main\.msixbundle with license \S*/License\.xml and dependencies: \S*/Dep\.appx\n")]
    [InlineData(new[] { "Only.appx" }, @"Provisioned \S*/Only\.appx with license \S*/License\.xml and dependencies:\n")]
    public void BundleIsProvisionedWithLicenseAndDependencies(string[] packages, string provisioned)
    {
        // License.xml is added in every case, so only the package layout differs between rows.
        foreach (var name in packages.Append("License.xml"))
        {
            Write("Apps/" + name, "");
        }

        var (exitCode, console) = Run();

        Assert.Equal(0, exitCode);
        Assert.Contains("|Info|Completed", console);
        // `\S*` absorbs the absolute temp-folder prefix before each relative path.
        Assert.Matches(provisioned, Log("-Appx"));
    }

    [Fact]
    public void MissingLicenseGives9557WithoutDism()
    {
        Write("Apps/Main.appxbundle", "");
        Write("Apps/Dep.appx", "");

        var (exitCode, console) = Run();

        Assert.Equal(9557 & 0xFF, exitCode);
        Assert.Contains("|Error|No license files found", console);
        // The Appx log is absent, so nothing was provisioned once the license check failed.
        Assert.False(File.Exists(Path.Combine(work, "InstallCmdWrapper-Appx.log")));
    }

    private (int ExitCode, string Console) Run()
    {
        // File.Copy without overwrite throws if the target exists, so Run can be called only once
        // per test.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "InstallCmdWrapper.exe"), Path.Combine(package, "InstallCmdWrapper.exe"));
        var info = new ProcessStartInfo("mono", Path.Combine(package, "InstallCmdWrapper.exe"))
        {
            WorkingDirectory = work,
            RedirectStandardOutput = true,
        };
        // Mono's path mapping lets Windows-style paths with backslashes or different letter case
        // resolve on Linux.
        info.Environment["MONO_IOMAP"] = "all";
        // Prepending puts the programs in Stubs ahead of any system programs with the same names.
        info.Environment["PATH"] = Stubs + ":" + info.Environment["PATH"];

        using var process = Process.Start(info)!;
        // Reading all output before WaitForExit keeps a full pipe buffer from blocking the child
        // while the parent waits.
        string console = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, console);
    }

    private string Log(string component = "") => File.ReadAllText(Path.Combine(work, "InstallCmdWrapper" + component + ".log"));

    private void Write(string relativePath, string text)
    {
        string path = Path.Combine(package, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The trailing newline matches the "\n" line endings the log regexes expect.
        File.WriteAllText(path, text + "\n");
    }

    /// <summary>Mono starts the top-level script itself: it needs a shebang line and its run bit.</summary>
    private void WriteScript(string relativePath, string text)
    {
        string path = Path.Combine(package, relativePath);
        Write(relativePath, "#!/bin/sh\n" + text);
        // Only the user execute bit is added; the other permission bits are kept.
        File.SetUnixFileMode(path, File.GetUnixFileMode(path) | UnixFileMode.UserExecute);
    }

    private static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

    private static string SourceDir([CallerFilePath] string path = "") => Path.GetDirectoryName(path)!;
}
