using System.Diagnostics;
using System.Runtime.InteropServices;
using Xunit;

// The end-to-end tests start .NET processes, and live mode attaches to every runtime that starts
// while it runs, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Jitdump.Dotnet.Tests;

/// <summary>
/// A `dotnet` process started on a program in the test output folder, with its output collected.
/// </summary>
internal sealed class RunningProcess : IDisposable
{
    private readonly Process process;
    private readonly List<string> output = new();
    private readonly List<string> error = new();

    private RunningProcess(string program, string[] args)
    {
        var startInfo = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, program));
        foreach (var arg in args)
        {
            startInfo.ArgumentList.Add(arg);
        }

        process = new Process { StartInfo = startInfo };
        process.OutputDataReceived += (_, e) => Append(output, e.Data);
        process.ErrorDataReceived += (_, e) => Append(error, e.Data);
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    public static RunningProcess Tool(params string[] args) => new("jitdump-dotnet.dll", args);

    public static RunningProcess Target() => new("TestTarget.dll", []);

    /// <summary>
    /// Runs the tool to its end: exit code, standard output and standard error.
    /// </summary>
    public static (int ExitCode, string Output, string Error) Run(params string[] args)
    {
        using var tool = Tool(args);
        var exitCode = tool.WaitForExit();
        return (exitCode, tool.Output, tool.Error);
    }

    public int Id => process.Id;

    public string Output => Join(output);

    public string Error => Join(error);

    public void WaitForOutput(string text, int seconds = 60)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!Output.Contains(text, StringComparison.Ordinal))
        {
            Assert.True(DateTime.UtcNow < deadline, $"No '{text}' in output:\n{Output}\n{Error}");
            Thread.Sleep(100);
        }
    }

    public void WriteLine(string line) => process.StandardInput.WriteLine(line);

    public void CloseInput() => process.StandardInput.Close();

    /// <summary>
    /// Sends SIGTERM, as a script stops the program, and waits for the exit.
    /// </summary>
    public int Terminate()
    {
        Assert.Equal(0, kill(process.Id, 15));
        return WaitForExit();
    }

    public int WaitForExit(int seconds = 120)
    {
        Assert.True(process.WaitForExit(seconds * 1000), $"Process did not exit:\n{Output}\n{Error}");
        process.WaitForExit();
        return process.ExitCode;
    }

    public void Dispose()
    {
        if (!process.HasExited)
        {
            process.Kill(true);
        }

        process.Dispose();
    }

    private static void Append(List<string> lines, string? line)
    {
        if (line is not null)
        {
            lock (lines)
            {
                lines.Add(line);
            }
        }
    }

    private static string Join(List<string> lines)
    {
        lock (lines)
        {
            return string.Join('\n', lines);
        }
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int signal);
}
