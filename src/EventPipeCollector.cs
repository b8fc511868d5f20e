/*
 * Records one EventPipe session per process ID into a .nettrace file under a given directory.
 * Start opens the session through DiagnosticsClient, creates the file and starts a task that
 * copies the session's event stream into it; all four are kept in the sessions dictionary until
 * Stop removes them. Stop ends the session, waits a bounded time for the copy to drain, then
 * disposes the session, and Dispose runs Stop for every remaining process.
 */
using Microsoft.Diagnostics.NETCore.Client;

namespace Jitdump.Dotnet;

public sealed partial class EventPipeCollector : IEventPipeCollector, IDisposable
{
    /// <summary>
    /// Keyed by process ID, an entry lives from a successful Start until Stop removes it; the File
    /// inside is disposed by the Reader task, not by this class.
    /// </summary>
    private readonly Dictionary<int, (EventPipeSession Session, Task Reader, FileStream File, string OutputPath)> sessions = new();
    private static readonly long ClrLiveKeywordMask = 0x20018;
    private static readonly TimeSpan ReaderDrainTimeout = TimeSpan.FromSeconds(30);
    private const int CircularBufferMegabytes = 256;

    public void Start(int pid, string outputDirectory)
    {
        // A second Start for a PID already being recorded is ignored, leaving the existing session
        // and file untouched.
        if (sessions.ContainsKey(pid))
        {
            return;
        }

        var outputPath = Path.Combine(outputDirectory, $"eventpipe-{pid}.nettrace");
        var providers = new List<EventPipeProvider>
        {
            new("Microsoft-Windows-DotNETRuntime", System.Diagnostics.Tracing.EventLevel.Verbose, ClrLiveKeywordMask)
        };

        var diagnosticsClient = new DiagnosticsClient(pid);
        EventPipeSession? session = null;
        try
        {
            Console.WriteLine($"EventPipe start requested for PID {pid} with requestRundown=true, requestStackwalk=false, circularBufferMB={CircularBufferMegabytes}");
            session = StartEventPipeSession(diagnosticsClient, providers, pid);
            Console.WriteLine($"EventPipe started for PID {pid}");

            // The file is created only once the session is up; if creation fails, the finally
            // block stops and disposes that session.
            var fileStream = File.Create(outputPath);
            Console.WriteLine($"Recording EventPipe data to {outputPath}");
            var reader = CopyEventStreamAsync(pid, session, fileStream);
            sessions[pid] = (session, reader, fileStream, outputPath);
            // Clearing the local hands ownership to the dictionary, so the finally block only
            // cleans up when a step after session start threw.
            session = null;
        }
        finally
        {
            if (session is not null)
            {
                try
                {
                    session.Stop();
                }
                catch
                {
                }

                session.Dispose();
            }
        }
    }

    private static EventPipeSession StartEventPipeSession(DiagnosticsClient diagnosticsClient, IEnumerable<EventPipeProvider> providers, int pid)
    {
        try
        {
            // Asks for rundown, turns stackwalk off and sets a 256 MB circular buffer.
            return diagnosticsClient.StartEventPipeSession(new EventPipeSessionConfiguration(
                providers,
                CircularBufferMegabytes,
                true,
                false));
        }
        catch (UnsupportedCommandException)
        {
            Console.WriteLine($"EventPipe configuration start is not supported for PID {pid}; retrying with legacy requestRundown=true start. Legacy fallback may enable stackwalk collection on this runtime.");
            // Runtimes that reject the configuration command get the older overload, which takes
            // only the rundown flag and buffer size.
            return diagnosticsClient.StartEventPipeSession(providers, true, CircularBufferMegabytes);
        }
    }

    public void Stop(int pid)
    {
        // Removing first makes repeated Stop calls no-ops.
        if (!sessions.Remove(pid, out var entry))
        {
            return;
        }

        try
        {
            Console.WriteLine($"EventPipe stop requested for PID {pid}");
            // Stopping the session lets the runtime end the stream, so the reader can reach EOF.
            entry.Session.Stop();
        }
        catch (Exception ex)
        {
            // The target may already have exited; the reader still drains what was sent.
            Console.Error.WriteLine($"EventPipe session stop failed for PID {pid}: {ex.Message}");
        }

        // A timeout only logs; the reader task keeps running and still owns the file.
        if (!WaitForReader(pid, entry.Reader, ReaderDrainTimeout))
        {
            Console.Error.WriteLine($"EventPipe reader for PID {pid} did not finish within {ReaderDrainTimeout.TotalSeconds:n0}s; {entry.OutputPath} may be incomplete");
        }

        // Disposal comes after the wait so the stream is not torn down while still being drained.
        TryDisposeSession(pid, entry.Session);
    }

    public void Dispose()
    {
        // Keys are copied because Stop removes entries, and changing a Dictionary during
        // enumeration throws.
        foreach (var pid in sessions.Keys.ToArray())
        {
            try { Stop(pid); }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Error stopping EventPipe session for PID {pid}: {ex}");
            }
        }
    }

    private static bool WaitForReader(int pid, Task reader, TimeSpan timeout)
    {
        try
        {
            Console.WriteLine($"Waiting up to {timeout.TotalSeconds:n0}s for EventPipe reader to finish for PID {pid}");
            // Wait returns false on timeout and throws if the task faulted; a faulted task counts
            // as finished, so only a timeout yields false.
            if (reader.Wait(timeout))
            {
                Console.WriteLine($"EventPipe reader finished for PID {pid}");
                return true;
            }

            return false;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"EventPipe reader for PID {pid} finished with error: {ex}");
            return true;
        }
    }

    private static void TryDisposeSession(int pid, EventPipeSession session)
    {
        try
        {
            session.Dispose();
            Console.WriteLine($"EventPipeSession disposed for PID {pid}");
        }
        catch
        {
        }
    }

    private static async Task CopyEventStreamAsync(int pid, EventPipeSession session, FileStream fileStream)
    {
        long bytesWritten = 0;
        try
        {
            Console.WriteLine($"EventPipe reader draining stream for PID {pid}");
            var buffer = new byte[81920];
            while (true)
            {
                var read = await session.EventStream.ReadAsync(buffer);
                if (read == 0)
                {
                    Console.WriteLine($"EventPipe stream EOF for PID {pid}");
                    break;
                }

                await fileStream.WriteAsync(buffer.AsMemory(0, read));
                bytesWritten += read;
            }
        }
        catch (Exception ex)
        {
            // A read or write error ends the copy but is only logged, so the task completes
            // normally and the partial file is kept.
            Console.Error.WriteLine($"EventPipe reader for PID {pid} stopped with error: {ex}");
        }
        finally
        {
            try
            {
                // Flush failures are swallowed so the file is still disposed below.
                await fileStream.FlushAsync();
                Console.WriteLine($"Nettrace bytes written for PID {pid}: {bytesWritten}");
                Console.WriteLine($"Nettrace flushed/closed for PID {pid}");
            }
            catch
            {
            }
            fileStream.Dispose();
        }
    }
}
