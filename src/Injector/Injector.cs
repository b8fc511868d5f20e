/*
 * Attaches jitdump collection to one .NET process by pid and later detaches it, undoing only what
 * the attach itself changed. EnableJitdumps reads the runtime's current jitdump and perf-map
 * settings through a diagnostics client and starts EventPipe collection. If the runtime doesn't
 * already emit jitdumps, it also sets the output directory and enables jitdumps. Each change is
 * recorded in a per-pid set. DisableJitdumps undoes a step only when removing the pid from that
 * step's set succeeds, so no step is undone twice. Subclasses decide when these two methods run.
 */
namespace Jitdump.Dotnet.Injector;

public abstract class Injector
{
  private readonly IJitdumpEnablerDisabler jitdumpEnablerDisabler;
  private readonly IEventPipeCollector eventPipeCollector;
  private readonly string outputPath;
  /// <summary>
  /// Pids where this class set the output directory; only these get it unset on detach, so a
  /// directory the process already had is left in place.
  /// </summary>
  private readonly HashSet<int> pidsWhereJitdumpPathIsSet;
  private readonly HashSet<int> pidsWhereWeEnabledJitdumpCollection;
  private readonly HashSet<int> pidsWhereWeStartedEventPipeCollection;
  private readonly HashSet<int> pidsWhereRuntimeHadJitdumpCollectionEnabled;
  private readonly HashSet<int> pidsWhereRuntimeHadPerfMapCollectionEnabled;
  private readonly Func<int, IDiagnosticsClient> createClient;
  private readonly Stream userActionsStream;

  protected Injector(
      string outputPath,
      IJitdumpEnablerDisabler jitdumpEnablerDisabler,
      IDiagnosticsClientFactory clientFactory,
      Stream userActionsStream,
      IEventPipeCollector eventPipeCollector)
  {
    this.jitdumpEnablerDisabler = jitdumpEnablerDisabler;
    this.eventPipeCollector = eventPipeCollector;
    this.outputPath = outputPath;
    this.pidsWhereJitdumpPathIsSet = [];
    this.pidsWhereWeEnabledJitdumpCollection = [];
    this.pidsWhereWeStartedEventPipeCollection = [];
    this.pidsWhereRuntimeHadJitdumpCollectionEnabled = [];
    this.pidsWhereRuntimeHadPerfMapCollectionEnabled = [];
    this.createClient = clientFactory.CreateClient;
    this.userActionsStream = userActionsStream;
  }

  protected virtual void EnableJitdumps(int pid)
  {
    try
    {
      var client = createClient(pid);
      var environmentHelpers = new EnvironmentHelpers(client, pid, userActionsStream);

      environmentHelpers.CheckDotnetJitFramed();
      var jitdumpConfiguration = environmentHelpers.GetRuntimeJitdumpConfiguration();

      var runtimeEmitsJitdump = jitdumpConfiguration.EmitsJitdump;

      if (jitdumpConfiguration.EmitsPerfMap)
      {
        // Remember the existing perf-map collection so detach can restore CLR's default perf-map JIT mode.
        _ = pidsWhereRuntimeHadPerfMapCollectionEnabled.Add(pid);
      }

      try
      {
        // A failure here is only logged and setup continues; the pid is then not recorded, so
        // detach won't try to stop it.
        this.eventPipeCollector.Start(pid, this.outputPath);
        this.pidsWhereWeStartedEventPipeCollection.Add(pid);
      }
      catch (Exception ex)
      {
        Console.Error.WriteLine($"EventPipe collection could not be started for PID {pid}: {ex}");
      }

      if (!runtimeEmitsJitdump)
      {
        if (environmentHelpers.SetOutputDirectoryIfNotAlreadySet(this.outputPath))
        {
          _ = pidsWhereJitdumpPathIsSet.Add(pid);
        }

        // Recorded before the client call, so if enabling throws, the rollback below still
        // disables jitdumps.
        _ = this.pidsWhereWeEnabledJitdumpCollection.Add(pid);

        this.jitdumpEnablerDisabler.EnableJitdumps(client, this.outputPath);

        Console.WriteLine($"jitdump enabled for PID {pid}");
      }
      else
      {
        _ = this.pidsWhereRuntimeHadJitdumpCollectionEnabled.Add(pid);
      }

      environmentHelpers.WriteJitdumpPathToUserActions();
    }
    catch (Exception)
    {
      // Do not leave the target process with partially-applied environment changes.
      this.DisableJitdumps(pid);
      // DisableJitdumps is virtual, so a subclass override decides whether rollback errors escape;
      // once rollback returns, the original exception is rethrown with its stack.
      throw;
    }
  }

  protected virtual void DisableJitdumps(int pid)
  {
    if (this.pidsWhereWeStartedEventPipeCollection.Remove(pid))
    {
      this.eventPipeCollector.Stop(pid);
    }

    var client = createClient(pid);

    if (this.pidsWhereJitdumpPathIsSet.Remove(pid))
    {
      var environmentHelpers = new EnvironmentHelpers(client, pid, userActionsStream);

      environmentHelpers.UnsetJitdumpOutputDirectory(pid);
    }

    // A single EnableJitdumps call adds the pid to at most one of these sets; || skips the second
    // Remove when the first succeeds.
    if (this.pidsWhereWeEnabledJitdumpCollection.Remove(pid) || this.pidsWhereRuntimeHadJitdumpCollectionEnabled.Remove(pid))
    {
      this.jitdumpEnablerDisabler.DisableJitdumps(client);

      // Perf-map restore runs only inside this branch, after the disabler call.
      if (this.pidsWhereRuntimeHadPerfMapCollectionEnabled.Remove(pid))
      {
        var environmentHelpers = new EnvironmentHelpers(client, pid, userActionsStream);

        environmentHelpers.RestorePerfMapOnlyCollection();
      }

      Console.WriteLine($"jitdump disabled for PID {pid}");
    }
  }
}
