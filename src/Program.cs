/*
 * Entry point that either prints the version, runs the merge pipeline, or enables JitDump perf
 * maps in .NET processes until told to stop. Without a PID, InjectorLive is polled once a second
 * against diagnostic sockets found in the temp directory. With a PID, an InjectorPID is created
 * for that process, and the loop waits for the process to exit. SIGTERM, SIGQUIT and SIGINT
 * handlers clear the shared running flag to end either loop, so the using and finally blocks
 * dispose the injector, the event pipe collector and the user-actions file. Exit codes are 0 on
 * success, 1 for bad arguments, a failed merge or a missing directory, and 2 for an error in PID
 * mode.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Jitdump.Dotnet.Injector;

namespace Jitdump.Dotnet;

class Program
{
    /// <summary>
    /// The signal handlers run on another thread, and volatile makes the loops see the cleared
    /// flag.
    /// </summary>
    private static volatile bool running = true;

    static int Main(string[] argv)
    {
        Args? args;
        try
        {
            args = Args.Parse(argv);
        }
        catch (Exception e) when (e is ArgumentException or FormatException or OverflowException)
        {
            // Only these three exception types are reported as usage errors with exit code 1; any
            // other exception propagates.
            Console.Error.WriteLine(e.Message);
            return 1;
        }

        // assume --help was specified
        if (args == null)
        {
            return 0;
        }

        if (args.ShowVersion)
        {
            Console.WriteLine(Constants.VERSION);
            return 0;
        }

        if (args.Merge)
        {
            // Merge mode exits here, before any directory check or signal registration.
            return MergePipeline.Run(args.MergeInputDir) ? 0 : 1;
        }

        string outputDir = args.OutputDir ?? Environment.CurrentDirectory;
        if (!Directory.Exists(outputDir))
        {
            Console.Error.WriteLine($"Directory {outputDir} does not exist.");
            return 1;
        }
        Console.WriteLine($"Writing jitdump files to {outputDir}");

        int result = 0;
        // Stream.Null stands in when no path is given, so injectors always receive a stream.
        // Comparing against it later decides whether to log and dispose. File.Create truncates an
        // existing file.
        var userActionsFile = string.IsNullOrWhiteSpace(args.UserActionsPath)
            ? Stream.Null
            : File.Create(args.UserActionsPath);

        try
        {
            if (userActionsFile != Stream.Null)
            {
                Console.WriteLine($"Writing user-actions file to {args.UserActionsPath}");
            }

            // Register cleanup signal handlers
            using var sigTerm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, ctx =>
            {
                Console.Error.WriteLine("Got SIGTERM signal");
                // Cancelling suppresses the default termination, so the loop can exit and the
                // disposals below still run.
                ctx.Cancel = true;
                running = false;
            });

            using var sigQuit = PosixSignalRegistration.Create(PosixSignal.SIGQUIT, ctx =>
            {
                Console.Error.WriteLine("Got SIGQUIT signal");
                ctx.Cancel = true;
                running = false;
            });

            using var sigInt = PosixSignalRegistration.Create(PosixSignal.SIGINT, ctx =>
            {
                Console.Error.WriteLine("Got SIGINT signal");
                ctx.Cancel = true;
                running = false;
            });


            var diagnosticsClientFactory = new DiagnosticsClientFactory();
            var eventPipeCollector = new EventPipeCollector();
            try
            {
                var enabler = new JitdumpEnablerDisabler();
                if (!args.Pid.HasValue)
                {
                    using (var injector = new InjectorLive(
                        outputDir,
                        enabler,
                        new EnumerateFilesLinux(),
                        diagnosticsClientFactory,
                        userActionsFile,
                        args.AttachAll,
                        eventPipeCollector))
                    {
                        // The flag is checked once a second, so shutdown can lag a signal by up to
                        // a second.
                        while (running)
                        {
                            injector.PollRuntimes();
                            Thread.Sleep(1000);
                        }
                    }
                }
                else
                {
                    try
                    {
                        using var injector = new InjectorPID(
                            outputDir,
                            enabler,
                            diagnosticsClientFactory,
                            userActionsFile,
                            args.Pid.Value,
                            eventPipeCollector);

                        // GetProcessById throws if no such process is running; that is caught
                        // below and gives exit code 2.
                        using (var process = Process.GetProcessById(args.Pid.Value))
                        {
                            while (running && !process.HasExited)
                            {
                                Thread.Sleep(1000);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine($"Error: {e.Message}");
                        result = 2;
                    }
                }
                return result;
            }
            finally
            {
                // This runs after either injector's using scope has closed, so the collector
                // outlives the injectors.
                eventPipeCollector.Dispose();
            }
        }
        finally
        {
            if (userActionsFile != Stream.Null)
            {
                userActionsFile.Dispose();
            }
        }
    }
}

/// <summary>
/// Lists the runtime diagnostic sockets named dotnet-diagnostic-* in the temp directory, which on
/// Linux honours TMPDIR.
/// </summary>
class EnumerateFilesLinux : IEnumerateFiles
{
    IEnumerable<string> IEnumerateFiles.EnumerateFiles()
    {
        // Diagnostic socket location on Linux
        string tmpDir = Path.GetTempPath();
        return Directory.EnumerateFiles(tmpDir, "dotnet-diagnostic-*");
    }
}
