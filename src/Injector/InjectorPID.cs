/*
 * Attaches jitdump collection to one given process at construction and detaches it on Dispose.
 */
namespace Jitdump.Dotnet.Injector;

/// <summary>
/// Injects the environment variable to enable jitdump collection into a specified process.
/// </summary>
public sealed class InjectorPID : Injector, IDisposable
{
  private readonly int pid;

  public InjectorPID(
      string outputPath,
      IJitdumpEnablerDisabler jitdumpEnablerDisabler,
      IDiagnosticsClientFactory clientFactory,
      Stream userActionsStream,
      int pid,
      IEventPipeCollector eventPipeCollector)
    : base(outputPath, jitdumpEnablerDisabler, clientFactory, userActionsStream, eventPipeCollector)
  {
    try
    {
      this.EnableJitdumps(pid);
    }
    catch (Exception ex)
    {
      Console.Error.WriteLine($"Error attaching to PID {pid}: {ex.Message}");
      // Rethrown so construction fails; the base has already rolled back, and pid is stored only
      // after a successful attach.
      throw;
    }

    this.pid = pid;
  }

  void IDisposable.Dispose()
  {
    try
    {
      Console.WriteLine($"Detaching from PID {pid}");
      this.DisableJitdumps(pid);
    }
    catch (Exception ex)
    {
      // Detach errors are logged, not thrown, so Dispose completes.
      Console.Error.WriteLine($"Error detaching from PID {pid}: {ex.Message}");
    }
  }
}
