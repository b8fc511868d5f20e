/*
 * Forwards each IDiagnosticsClient call unchanged to a DiagnosticsClient, so callers can depend on
 * the interface rather than the concrete diagnostics client.
 */
using System.Collections.Generic;
using Microsoft.Diagnostics.NETCore.Client;

namespace Jitdump.Dotnet;

/// <summary>
/// Wraps DiagnosticsClient as an instance implementing IDiagnosticsClient.
/// </summary>
public sealed class DiagnosticsClientAdapter : IDiagnosticsClient
{
    private readonly DiagnosticsClient _client;

    public DiagnosticsClientAdapter(int pid)
    {
        // One client is created per adapter, and every forwarded call targets this process id.
        _client = new DiagnosticsClient(pid);
    }

    public IReadOnlyDictionary<string, string> GetProcessEnvironment() =>
        _client.GetProcessEnvironment();

    public void SetEnvironmentVariable(string name, string value) =>
        _client.SetEnvironmentVariable(name, value);

    public void EnablePerfMap(PerfMapType type) =>
        _client.EnablePerfMap(type);

    public void DisablePerfMap() =>
        _client.DisablePerfMap();
}
