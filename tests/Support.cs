using System.Diagnostics;
using System.Runtime.CompilerServices;
using Xunit;

namespace A4Office.Tests;

internal static class Files {
    /// <summary>Points the library at the core stand-in that the build publishes to out/core.</summary>
    [ModuleInitializer]
    internal static void UseCoreStandIn() =>
        Environment.SetEnvironmentVariable("A4OFFICE_SDK_LIB", Environment.GetEnvironmentVariable("A4OFFICE_SDK_LIB") ?? Path.Combine(AppContext.BaseDirectory, "../../../../out/core"));

    /// <summary>A fresh copy of a file under tests/data, so a test may change it.</summary>
    internal static string Copy(string name) {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + Path.GetExtension(name));
        File.Copy(Path.Combine(AppContext.BaseDirectory, "data", name), path);
        return path;
    }
}

/// <summary>Tests that change environment variables run alone, after the others.</summary>
[CollectionDefinition("environment", DisableParallelization = true)]
public sealed class EnvironmentCollection;

/// <summary>The server stand-in on a port of the system's choosing.</summary>
public sealed class ServerFixture : IDisposable {
    public const string Token = "test-token";
    private readonly Process _process;

    public string Url { get; }

    public ServerFixture() {
        var start = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "Server.dll"), "http://127.0.0.1:0"]) { RedirectStandardOutput = true };
        start.Environment["A4OFFICE_SERVER_TOKEN"] = Token;
        _process = Process.Start(start)!;
        const string listening = "Now listening on: ";
        string? line;
        while ((line = _process.StandardOutput.ReadLine()) != null && !line.Contains(listening)) {
        }
        Url = line?[(line.IndexOf(listening) + listening.Length)..] ?? throw new InvalidOperationException("server did not start");
    }

    public void Dispose() => _process.Kill();
}
