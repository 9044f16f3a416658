using System.Diagnostics;
using System.Net.Sockets;

namespace DalviVex.Api.Tests;

// Starts a stand-in from stubs/ with python3 (its port first, then its other arguments) and waits until it listens.
internal static class StubProcess
{
    public static Process Start(string script, int port, params string[] args)
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs", script))) root = Path.GetDirectoryName(root)!;
        var process = Process.Start("python3", [Path.Combine(root, "stubs", script), port.ToString(), .. args]);
        // Polls for about 10 s: after 100 refused connects, 100 ms apart, the SocketException
        // reaches the caller.
        for (var tries = 0; ; tries++)
        {
            try { using var probe = new TcpClient("127.0.0.1", port); return process; }
            catch (SocketException) when (tries < 100) { Thread.Sleep(100); }
        }
    }
}
