/*
 * Tests a command-line tool that adds or removes the SQL Server Compact provider entry in
 * machine.config, running it under mono inside a per-test temporary directory. Hive fakes the Mono
 * file-based registry so the tool can find an install root, and MachineConfig seeds a config file
 * there. Start and Run launch the tool with that directory as both its registry path and TMPDIR.
 * Each test then reads back the config file and the log the tool writes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

// Runs sqlce30.machine.config.exe under mono, with its own Mono registry (MONO_REGISTRY_PATH) and TMPDIR.
public class MachConfigTests
{
    const string SqlCe = "name=\"SQL Server Compact Edition Data Provider\"";
    const string Odbc = "<add name=\"Odbc Data Provider\" invariant=\"System.Data.Odbc\" />";
    const string SqlClient = "<add name=\"SqlClient Data Provider\" invariant=\"System.Data.SqlClient\" />";
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own unique directory.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    string Log => Path.Combine(dir, "MachineConfigLog.txt");

    // Writes HKLM\<key> with InstallRoot root and Policy\v2.0; returns the machine.config path FindPath builds from it.
    string Hive(string key, string root)
    {
        // Mirrors the Mono registry layout, where each lowercased key folder holds a values.xml.
        string k = Path.Combine(dir, "LocalMachine", key, "microsoft", ".netframework");
        Directory.CreateDirectory(Path.Combine(k, "policy", "v2.0"));
        File.WriteAllText(Path.Combine(k, "values.xml"), "<values><value name=\"InstallRoot\" type=\"string\">" + root + "</value></values>");
        File.WriteAllText(Path.Combine(k, "policy", "v2.0", "values.xml"), "<values><value name=\"50727\" type=\"string\">50727-50727</value></values>");
        // On Unix the backslashes stay inside a single file name directly under root, so callers
        // can write to it without creating folders.
        return root + @"\v2.0.50727\config\machine.config";
    }

    string MachineConfig(string systemData)
    {
        string path = Hive("software", dir + "/");
        File.WriteAllText(path, "<configuration><system.data>" + systemData + "</system.data></configuration>");
        return path;
    }

    Process Start(string arg)
    {
        var info = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sqlce30.machine.config.exe") + " " + arg) { UseShellExecute = false };
        info.EnvironmentVariables["MONO_REGISTRY_PATH"] = dir;
        info.EnvironmentVariables["TMPDIR"] = dir;
        return Process.Start(info);
    }

    /// <summary>
    /// Only checks that the tool exits within 60 seconds; the exit code is not examined.
    /// </summary>
    void Run(string arg) => Assert.True(Start(arg).WaitForExit(60000));

    [Fact]
    public void InstallAddsOrReplacesTheEntryInTheWow6432NodeMachineConfig()
    {
        Directory.CreateDirectory(dir);
        // A second hive under plain software points elsewhere, so the assertions show that the
        // wow6432node root is the one used.
        Hive("software", dir + "/32/");
        string path = Hive("software/wow6432node", dir + "/");
        File.WriteAllText(path, "<configuration><system.data><DbProviderFactories>" + Odbc + "<add " + SqlCe + " invariant=\"old\" />" + SqlClient + "</DbProviderFactories></system.data></configuration>");
        // A stale log must be gone after a successful install.
        File.WriteAllText(Log, "earlier run");
        Run("-Install");
        string config = File.ReadAllText(path);
        // Exactly one match proves the old entry was replaced, not duplicated.
        Assert.Single(Regex.Matches(config, SqlCe));
        Assert.Contains(SqlCe + " invariant=\"System.Data.SqlServerCe\"", config);
        Assert.DoesNotContain("\"old\"", config);
        Assert.Contains(Odbc, config);
        Assert.Contains(SqlClient, config);
        Assert.False(File.Exists(Log));
    }

    [Fact]
    public void UninstallRemovesOnlyTheEntry()
    {
        string path = MachineConfig("<DbProviderFactories>" + Odbc + "<add " + SqlCe + " />" + SqlClient + "</DbProviderFactories>");
        Run("-u");
        string config = File.ReadAllText(path);
        Assert.DoesNotContain(SqlCe, config);
        Assert.Contains(Odbc, config);
        Assert.Contains(SqlClient, config);
    }

    [Fact]
    public void WrongArgumentShowsUsageAndChangesNothing()
    {
        string path = MachineConfig("<DbProviderFactories>" + Odbc + "</DbProviderFactories>");
        string before = File.ReadAllText(path);
        Process program = Start("-x");
        // The tool shows its usage in a window; xdotool waits for a visible window titled exactly
        // OK and clicks it, so success means the box appeared and was dismissed.
        Process ok = Process.Start("timeout", "60 xdotool search --sync --onlyvisible --name ^OK$ mousemove --window %1 5 5 click 1");
        Assert.True(ok.WaitForExit(70000) && ok.ExitCode == 0, "no usage box");
        Assert.True(program.WaitForExit(30000));
        Assert.Equal(before, File.ReadAllText(path));
    }

    [Fact]
    public void FailuresAreLogged()
    {
        Directory.CreateDirectory(dir);
        // No hive exists yet, so the install root lookup fails.
        Run("-i");
        Assert.Contains("Unable to find machine.config path associated with .NET Framework installation.", File.ReadAllText(Log));

        // Now the root resolves but the config lacks DbProviderFactories, and the file must stay
        // untouched.
        string path = MachineConfig("");
        Run("-i");
        Assert.Contains("Invalid machine.config file specified", File.ReadAllText(Log));
        Assert.Equal("<configuration><system.data></system.data></configuration>", File.ReadAllText(path));
    }
}
