/*
 * Creates a diagnostics client adapter for a given process ID.
 */
namespace Jitdump.Dotnet;

class DiagnosticsClientFactory : IDiagnosticsClientFactory
{
    public IDiagnosticsClient CreateClient(int pid)
    {
        return new DiagnosticsClientAdapter(pid);
    }
}
