/*
 * Runs stubs/codex_account.py against a fresh temporary folder. The folder holds the given usage
 * body as a file and a CODEX_HOME path for the script. The constructor picks a free loopback port
 * and passes the port, Home and UsageFile to the script. It then blocks until the script prints
 * "ready". Usage builds the bodies the tests hand in, and Dispose stops the script before deleting
 * the folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace CodexUsageViewer.Tests;

/// <summary>
/// Runs the stand-in account (stubs/codex_account.py) with its own CODEX_HOME and usage file in a
/// temporary folder.
/// </summary>
internal sealed class CodexAccount : IDisposable
{
    private readonly Process _server;

    /// <summary>
    /// Created once when the instance is built. Home is only a path under it and is not created
    /// here.
    /// </summary>
    public string Folder { get; } = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
    public string Home => Path.Combine(Folder, "codex-home");
    public string UsageFile => Path.Combine(Folder, "usage.json");

    public CodexAccount(string usage)
    {
        File.WriteAllText(UsageFile, usage);
        // Port 0 lets the OS pick a free port. The listener is stopped again so the script can
        // bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var script = Path.Combine(RepositoryRoot, "stubs", "codex_account.py");
        _server = Process.Start(new ProcessStartInfo("python3", $"\"{script}\" {port} \"{Home}\" \"{UsageFile}\"")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
        })!;
        // ReadLine blocks until the script writes its first line; any other first line fails the
        // test.
        Assert.Equal("ready", _server.StandardOutput.ReadLine());
    }

    /// <summary>
    /// Walks up from the test binaries' folder until it reaches a folder that contains "stubs".
    /// </summary>
    public static string RepositoryRoot
    {
        get
        {
            var folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(folder, "stubs"))) folder = Path.GetDirectoryName(folder)!;
            return folder;
        }
    }

    /// <summary>
    /// The server's usage shape with absolute reset times; a null weekly leaves that window out.
    /// </summary>
    public static string Usage(int fiveHourUsed, DateTimeOffset fiveHourReset, int? weeklyUsed, DateTimeOffset weeklyReset)
        => "{\"plan_type\":\"plus\",\"credits\":null,\"rate_limit\":{\"allowed\":true,\"limit_reached\":false,"
            + $"\"primary_window\":{{\"used_percent\":{fiveHourUsed},\"limit_window_seconds\":18000,\"reset_at\":{fiveHourReset.ToUnixTimeSeconds()}}}"
            + (weeklyUsed is null ? "" : $",\"secondary_window\":{{\"used_percent\":{weeklyUsed},\"limit_window_seconds\":604800,\"reset_at\":{weeklyReset.ToUnixTimeSeconds()}}}")
            + "}}";

    public void Dispose()
    {
        // The script is killed first, because Directory.Delete then removes the usage file it
        // reads.
        _server.Kill();
        _server.Dispose();
        Directory.Delete(Folder, true);
    }
}
