using System.Diagnostics;

namespace DalviVex.Api.Tests;

// Starts a stand-in from stubs/ (python3 stubs/SCRIPT PORT) on a free port for a test class; stops it at the end.
public abstract class StubServer : IDisposable
{
    private readonly Process process;
    public string Url { get; } = $"http://127.0.0.1:{PlatformIntegrationServiceTests.FreePort()}";

    protected StubServer(string script) => process = StubProcess.Start(script, new Uri(Url).Port);

    public void Dispose()
    {
        // Dispose only releases the handle; Kill is what stops the python3 process.
        process.Kill();
        process.Dispose();
    }
}
