using System.Diagnostics;
using System.Net.Sockets;

namespace DalviVex.Api.Tests;

// Starts a stand-in from stubs/ (python3 stubs/SCRIPT PORT) on a free port for a test class; stops it at the end.
public abstract class StubServer : IDisposable
{
    private readonly Process process;
    public string Url { get; } = $"http://127.0.0.1:{PlatformIntegrationServiceTests.FreePort()}";

    protected StubServer(string script)
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs", script))) root = Path.GetDirectoryName(root)!;
        process = Process.Start("python3", [Path.Combine(root, "stubs", script), new Uri(Url).Port.ToString()]);
        for (var tries = 0; ; tries++)
        {
            try { using var probe = new TcpClient("127.0.0.1", new Uri(Url).Port); return; }
            catch (SocketException) when (tries < 100) { Thread.Sleep(100); }
        }
    }

    public void Dispose()
    {
        process.Kill();
        process.Dispose();
    }
}
