/*
 * Starts an Azurite blob server and an S3 server as child processes on free loopback ports, and
 * blocks until each one accepts TCP connections. xUnit builds one instance for the "servers"
 * collection and disposes it after the run, which kills the processes and deletes Azurite's data
 * folder. A module initializer also points AppPaths.Base at a temporary folder before any test
 * runs.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using DRALATO.BlobDrive.Core;

namespace DRALATO.BlobDrive.Tests;

/// <summary>Azurite and moto's S3 server on free loopback ports, for the whole run.</summary>
public sealed class Servers : IDisposable
{
    private readonly List<Process> _processes = [];
    private readonly string _azuriteData = Directory.CreateTempSubdirectory("blobdrive-azurite").FullName;

    public int AzuritePort { get; }
    public int S3Port { get; }

    public Servers()
    {
        var root = RepoRoot();
        // Both ports are picked before either server starts, so the two processes are given
        // different numbers.
        AzuritePort = FreePort();
        S3Port = FreePort();
        // Azurite comes from the tests' node_modules and keeps its data in a temporary folder; the
        // API version check is skipped so that the SDK's request version is accepted.
        Start(Path.Combine(root, "tests", "node_modules", ".bin", "azurite-blob"),
            "--blobHost", "127.0.0.1", "--blobPort", AzuritePort.ToString(), "--location", _azuriteData, "--skipApiVersionCheck");
        Start("python3", Path.Combine(root, "stubs", "s3-server.py"), S3Port.ToString());
        WaitForPort(AzuritePort);
        WaitForPort(S3Port);
    }

    /// <summary>Keeps every test's log and drive state out of the real profile.</summary>
    [ModuleInitializer]
    internal static void UseTempAppFolder() =>
        AppPaths.Base = Directory.CreateTempSubdirectory("blobdrive-tests").FullName;

    private void Start(string file, params string[] args)
    {
        // Output is redirected and drained by empty handlers, so that a full pipe cannot block the
        // child process.
        var info = new ProcessStartInfo(file) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) info.ArgumentList.Add(a);
        var process = Process.Start(info)!;
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        _processes.Add(process);
    }

    private static string RepoRoot()
    {
        // Walks up from the test binaries to the folder holding the solution file; if no such
        // folder exists, Parent becomes null and the loop throws.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "DRALATO.BlobDrive.slnx"))) dir = dir.Parent!;
        return dir.FullName;
    }

    private static int FreePort()
    {
        // Binding port 0 lets the OS choose a free port, which is read back and then released for
        // the server to take.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static void WaitForPort(int port)
    {
        // Retries every 200 ms; after 60 seconds the exception filter no longer matches, so the
        // SocketException escapes and the fixture fails.
        var until = DateTime.UtcNow.AddSeconds(60);
        while (true)
        {
            try { using var client = new TcpClient(); client.Connect(IPAddress.Loopback, port); return; }
            catch (SocketException) when (DateTime.UtcNow < until) { Thread.Sleep(200); }
        }
    }

    public void Dispose()
    {
        foreach (var p in _processes)
        {
            // The whole process tree is killed, and errors are swallowed so that one failing
            // process does not stop the others from being cleaned up.
            try { p.Kill(entireProcessTree: true); p.WaitForExit(5000); } catch { }
            p.Dispose();
        }
        try { Directory.Delete(_azuriteData, recursive: true); } catch { }
    }
}

/// <summary>
/// Ties the name "servers" to the Servers fixture, so every class in that collection shares one
/// instance.
/// </summary>
[CollectionDefinition("servers")]
public sealed class ServersCollection : ICollectionFixture<Servers>;
