/*
 * Finds .NET processes by their diagnostic file names, attaches jitdump collection to each new
 * one, and detaches all of them on Dispose. The constructor either attaches to every process
 * already present or marks those processes as seen, so only later ones get attached. PollRuntimes
 * must be called again to pick up new processes. Attach and detach errors are logged per pid and
 * don't stop the loop.
 */
using System.Text.RegularExpressions;

namespace Jitdump.Dotnet.Injector;

/// <summary>
/// Watches for .NET runtimes starting up and injects the environment variable to enable jitdump collection as soon as possible.
/// </summary>
public sealed partial class InjectorLive : Injector, IDisposable
{
  private readonly IEnumerateFiles enumerateFiles;

  /// <summary>
  /// Matches anywhere in the name; for example, "dotnet-diagnostic-4242-123-socket" gives group 1 =
  /// "4242".
  /// </summary>
  [GeneratedRegex(@"dotnet-diagnostic-([0-9]+).*")]
  private static partial Regex PidFromFilenameRegex();

  private readonly Regex regex = PidFromFilenameRegex();

  /// <summary>
  /// Every pid ever matched, attached or not; a pid whose attach failed is not retried by later
  /// polls.
  /// </summary>
  private readonly HashSet<int> seenPids = [];
  /// <summary>
  /// Pids whose attach succeeded; Dispose detaches only these.
  /// </summary>
  private readonly HashSet<int> activatedRuntimes = [];

  public InjectorLive(
      string outputPath,
      IJitdumpEnablerDisabler jitdumpEnablerDisabler,
      IEnumerateFiles enumerateFiles,
      IDiagnosticsClientFactory clientFactory,
      Stream userActionsStream,
      bool attachAll,
      IEventPipeCollector eventPipeCollector)
    : base(outputPath, jitdumpEnablerDisabler, clientFactory, userActionsStream, eventPipeCollector)
  {
    this.enumerateFiles = enumerateFiles;

    if (attachAll)
    {
      this.PollRuntimes();
    }
    else
    {
      // Seed the list so pre-existing runtimes are ignored but new ones are picked up
      EnumerateRuntimes(pid => Console.WriteLine($"Runtime {pid} already exists - ignoring."));
    }
  }

  public void PollRuntimes()
  {
    EnumerateRuntimes(pid =>
    {
      Console.WriteLine($"Found new runtime {pid} - configuring.");

      this.EnableJitdumps(pid);
    });
  }

  void IDisposable.Dispose()
  {
    // Detaching from processes will restore the .NET env variables in each process.
    foreach (var pid in activatedRuntimes)
    {
      Console.WriteLine($"Detaching from PID {pid}");
      this.DisableJitdumps(pid);
    }
  }

  protected override void EnableJitdumps(int pid)
  {
    try
    {
      base.EnableJitdumps(pid);
      _ = activatedRuntimes.Add(pid);
    }
    catch (Exception ex)
    {
      // Swallowed so one failing process doesn't end the enumeration in PollRuntimes; the base has
      // already rolled back.
      Console.Error.WriteLine($"Error attaching to PID {pid}: {ex.Message}");
    }
  }

  protected override void DisableJitdumps(int pid)
  {
    try
    {
      base.DisableJitdumps(pid);
    }
    catch (Exception ex)
    {
      Console.Error.WriteLine($"Error detaching from PID {pid}: {ex.Message}");
    }
  }

  private void EnumerateRuntimes(Action<int> callback)
  {
    foreach (var file in this.enumerateFiles.EnumerateFiles())
    {
      Match m = this.regex.Match(file);

      if (m.Success)
      {
        int pid = int.Parse(m.Groups[1].ToString());

        if (this.seenPids.Add(pid))
        {
          callback(pid);
        }
      }
    }
  }
}
