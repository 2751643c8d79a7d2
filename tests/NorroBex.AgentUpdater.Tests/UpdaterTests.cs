using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;

namespace NorroBex.AgentUpdater.Tests;

/// <summary>
/// Runs the built updater as a process with stubs/ on PATH. Off Windows, Program Files is empty,
/// so the installed root is NorroBex/Agent-v3 under the working folder, and packages and the log
/// sit under /usr/share/NorroBex/v3.
/// </summary>
public sealed class UpdaterTests : IDisposable
{
    private static readonly string Repository = FindRoot(AppContext.BaseDirectory);
    private static readonly string Data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NorroBex", "v3");
    private static readonly string Log = Path.Combine(Data, "logs", "updater.log");
    private readonly string _work = Directory.CreateTempSubdirectory("norrobex-updater-").FullName;
    /// <summary>
    /// A fresh name per test instance, so no run meets another's package. It lives outside _work,
    /// so Dispose deletes it separately.
    /// </summary>
    private readonly string _package = Path.Combine(Data, "updates", $"agent-{Guid.NewGuid():N}.zip");
    private string Installed => Path.Combine(_work, "NorroBex", "Agent-v3");
    private string AgentExe => Path.Combine(Installed, "NorroBex.Agent.exe");
    private string HelperExe => Path.Combine(Installed, "UserHelper", "NorroBex.UserHelper.exe");

    public UpdaterTests()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(HelperExe)!);
        File.WriteAllText(AgentExe, "old agent");
        File.WriteAllText(HelperExe, "old helper");
        Directory.CreateDirectory(Path.GetDirectoryName(_package)!);
        // Every test starts with the stub service running. Its state file sits under _work, so
        // tests never share it.
        Assert.Equal(0, Run(Path.Combine(Repository, "stubs", "sc.exe"), "start", "NorroBexAgent").ExitCode);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void GoodPackageReplacesBothBinaries(bool trailingSeparator)
    {
        var hash = MakePackage(withHelper: true);

        // ToHexString yields upper case, so passing lower case shows the hash is compared without
        // regard to case.
        Update("--package", _package, "--root", Installed + (trailingSeparator ? Path.DirectorySeparatorChar : ""), "--sha256", hash.ToLowerInvariant());

        Assert.Equal("new agent", File.ReadAllText(AgentExe));
        Assert.Equal("new helper", File.ReadAllText(HelperExe));
        Assert.Contains("RUNNING", ServiceState());
        Assert.False(File.Exists(_package));
    }

    [Theory]
    [InlineData(false, true)]
    [InlineData(true, false)]
    public void FailedUpdateRestoresStartsTheServiceAndLogs(bool packageHasHelper, bool installedHasHelper)
    {
        var hash = MakePackage(packageHasHelper);
        if (!installedHasHelper) File.Delete(HelperExe);
        // The log is shared and never cleared here, so growth past this length proves this run
        // wrote to it. The length is zero when no log exists yet.
        var logged = File.Exists(Log) ? new FileInfo(Log).Length : 0;

        // Update asserts exit code 0, so a failed update still exits 0 and shows only through the
        // files and the log.
        Update("--package", _package, "--root", Installed, "--sha256", hash);

        Assert.Equal("old agent", File.ReadAllText(AgentExe));
        Assert.Contains("RUNNING", ServiceState());
        Assert.True(new FileInfo(Log).Length > logged);
        // An attempted update consumes the package even when it fails. Refused arguments leave it
        // in place.
        Assert.False(File.Exists(_package));
    }

    [Theory]
    [InlineData("hash")]
    [InlineData("root")]
    [InlineData("order")]
    public void RefusedArgumentsChangeNothing(string fault)
    {
        var hash = MakePackage(withHelper: true);
        // "hash" is well formed but not the package's hash. "root" names the folder above the
        // installed root. "order" passes the right values with --root before --package.
        string[] args = fault switch
        {
            "hash" => ["--package", _package, "--root", Installed, "--sha256", new string('0', 64)],
            "root" => ["--package", _package, "--root", _work, "--sha256", hash],
            _ => ["--root", Installed, "--package", _package, "--sha256", hash],
        };

        Update(args);

        Assert.Equal("old agent", File.ReadAllText(AgentExe));
        Assert.Equal("old helper", File.ReadAllText(HelperExe));
        Assert.Contains("RUNNING", ServiceState());
        Assert.True(File.Exists(_package));
    }

    private string MakePackage(bool withHelper)
    {
        using (var zip = ZipFile.Open(_package, ZipArchiveMode.Create))
        {
            using (var agent = new StreamWriter(zip.CreateEntry("Agent/NorroBex.Agent.exe").Open())) agent.Write("new agent");
            if (withHelper)
                using (var helper = new StreamWriter(zip.CreateEntry("UserHelper/NorroBex.UserHelper.exe").Open())) helper.Write("new helper");
        }
        // The archive must be disposed before hashing, since its central directory is only written
        // on close.
        return Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(_package)));
    }

    private string ServiceState() => Run(Path.Combine(Repository, "stubs", "sc.exe"), "query", "NorroBexAgent").Output;

    private void Update(params string[] args)
    {
        // BaseDirectory ends in bin/<configuration>/<framework>/, so the parent folder's name is
        // the configuration. For example, .../bin/Release/net10.0/ gives Release, so the updater
        // runs from the same build.
        var configuration = Path.GetFileName(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)))!;
        Assert.Equal(0, Run("dotnet", [Path.Combine(Repository, "NorroBex.AgentUpdater", "bin", configuration, "net10.0", "NorroBex.AgentUpdater.dll"), .. args]).ExitCode);
    }

    private (int ExitCode, string Output) Run(string program, params string[] args)
    {
        var info = new ProcessStartInfo(program) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = _work };
        foreach (var arg in args) info.ArgumentList.Add(arg);
        // Stubs come first on PATH, so sc.exe resolves to the stub.
        info.Environment["PATH"] = Path.Combine(Repository, "stubs") + Path.PathSeparator + info.Environment["PATH"];
        info.Environment["NORROBEX_SC_STATE"] = Path.Combine(_work, "sc");
        using var process = Process.Start(info)!;
        // Output is drained before WaitForExit so a full pipe cannot block the child.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    /// <summary>
    /// Walks upward to the solution file. At the filesystem root GetDirectoryName returns null and
    /// Path.Combine throws.
    /// </summary>
    private static string FindRoot(string folder) =>
        File.Exists(Path.Combine(folder, "NorroBex.slnx")) ? folder : FindRoot(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(folder))!);

    public void Dispose()
    {
        File.Delete(_package);
        Directory.Delete(_work, true);
    }
}
