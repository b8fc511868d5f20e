/*
 * Runs the built tool against real TestTarget processes in five cases: attach by pid until
 * SIGTERM, attach until the target exits, a pid that is not running, live mode, and merging a
 * capture into source lines. CaptureFixture makes one capture, which xUnit shares among the tests
 * of RuntimeJobTests, and it disposes the target and deletes the folder after them.
 * DebugInfoSourceFiles reads the enriched jitdump back through MergeTests.Records.
 */
using System.Buffers.Binary;
using System.Text;
using Xunit;

namespace Jitdump.Dotnet.Tests;

/// <summary>
/// One capture of a running target, made with `-p PID` and stopped with SIGTERM.
/// </summary>
public sealed class CaptureFixture : IDisposable
{
    public CaptureFixture()
    {
        OutputDirectory = Directory.CreateTempSubdirectory("jitdump-dotnet-capture").FullName;
        UserActionsPath = Path.Combine(OutputDirectory, "actions.jsonl");
        Target = RunningProcess.Target();
        // The target prints ready before its input loop, so the tool attaches to a runtime that is
        // already waiting for input.
        Target.WaitForOutput("ready");

        using var tool = RunningProcess.Tool(
            "-p", Target.Id.ToString(), "-o", OutputDirectory, "--user-actions-file", UserActionsPath);
        // Work.Sum is first called only after jitdump is on, so its first compilation is written
        // to the capture; 0 + 1 + ... + 99 gives 4950.
        tool.WaitForOutput($"jitdump enabled for PID {Target.Id}");
        Target.WriteLine("100");
        Target.WaitForOutput("4950");
        // Only the tool is stopped here; the target keeps running until Dispose kills it.
        ExitCode = tool.Terminate();
        Output = tool.Output;
    }

    internal RunningProcess Target { get; }

    public string OutputDirectory { get; }

    public string UserActionsPath { get; }

    public int ExitCode { get; }

    public string Output { get; }

    public void Dispose()
    {
        Target.Dispose();
        Directory.Delete(OutputDirectory, true);
    }
}

public class RuntimeJobTests(CaptureFixture capture) : IClassFixture<CaptureFixture>
{
    [Fact]
    public void AttachToPidRecordsUntilSigtermAndLeavesTheTargetRunning()
    {
        var pid = capture.Target.Id;
        Assert.Equal(0, capture.ExitCode);
        Assert.Contains($"EventPipeSession disposed for PID {pid}", capture.Output);
        Assert.Contains($"jitdump disabled for PID {pid}", capture.Output);
        // More than 40 bytes means at least one record after the file header.
        Assert.True(new FileInfo(Path.Combine(capture.OutputDirectory, $"jit-{pid}.dump")).Length > 40);
        Assert.True(new FileInfo(Path.Combine(capture.OutputDirectory, $"eventpipe-{pid}.nettrace")).Length > 0);

        var actions = File.ReadAllLines(capture.UserActionsPath);
        Assert.Contains(actions, line => line.Contains("\"code\":\"MustSetJitFramedCompilationDisabled\"") && line.Contains($"\"pid\":{pid}"));
        Assert.Contains(actions, line => line.Contains("\"code\":\"JitdumpOutputDirectory\"") && line.Contains($"\"outputDirectory\":\"{capture.OutputDirectory}\""));

        // Sends another count to the target after the tool has exited, expecting 0 + ... + 9 = 45.
        capture.Target.WriteLine("10");
        capture.Target.WaitForOutput("45");
    }

    [Fact]
    public void MergeAddsSourceLinesOfTheTargetToItsCapture()
    {
        var pid = capture.Target.Id;
        var input = Directory.CreateTempSubdirectory("jitdump-dotnet-merge").FullName;
        try
        {
            var tool = Path.Combine(input, "external", "jitdump-dotnet");
            // The merge input places jitdumps-original and eventpipe under
            // external/jitdump-dotnet, with the same pid in both file names.
            Directory.CreateDirectory(Path.Combine(tool, "jitdumps-original"));
            Directory.CreateDirectory(Path.Combine(tool, "eventpipe"));
            File.Copy(Path.Combine(capture.OutputDirectory, $"jit-{pid}.dump"), Path.Combine(tool, "jitdumps-original", $"jit-{pid}.dump"));
            File.Copy(Path.Combine(capture.OutputDirectory, $"eventpipe-{pid}.nettrace"), Path.Combine(tool, "eventpipe", $"eventpipe-{pid}.nettrace"));

            var result = RunningProcess.Run("--input-dir", input);

            Assert.Equal(0, result.ExitCode);
            var sourceFiles = DebugInfoSourceFiles(Path.Combine(tool, "jitdumps-enriched", $"jit-{pid}.dump"));
            // Exactly one source file is named, and it is the target's Program.cs. Path.Combine
            // gives the separator of the current system.
            Assert.Contains(Path.Combine("TestTarget", "Program.cs"), sourceFiles.Single());
        }
        finally
        {
            Directory.Delete(input, true);
        }
    }

    [Fact]
    public void AttachEndsWhenTheTargetExits()
    {
        var outputDirectory = Directory.CreateTempSubdirectory("jitdump-dotnet-exit").FullName;
        try
        {
            using var target = RunningProcess.Target();
            target.WaitForOutput("ready");
            using var tool = RunningProcess.Tool("-p", target.Id.ToString(), "-o", outputDirectory);
            tool.WaitForOutput($"jitdump enabled for PID {target.Id}");

            // Closing stdin ends the target's read loop, so the target exits, and the tool must
            // then end on its own with exit code 0.
            target.CloseInput();

            Assert.Equal(0, tool.WaitForExit());
            Assert.Contains($"EventPipeSession disposed for PID {target.Id}", tool.Output);
            Assert.True(new FileInfo(Path.Combine(outputDirectory, $"eventpipe-{target.Id}.nettrace")).Length > 0);
        }
        finally
        {
            Directory.Delete(outputDirectory, true);
        }
    }

    [Fact]
    public void AttachToAPidThatIsNotRunningExitsWithTwo()
    {
        // The largest int is used as a pid that has no running process.
        var result = RunningProcess.Run("-p", "2147483647", "-o", Path.GetTempPath());

        Assert.Equal(2, result.ExitCode);
        Assert.Contains("Error: ", result.Error);
    }

    [Fact]
    public void LiveModeConfiguresARuntimeStartedAfterIt()
    {
        var outputDirectory = Directory.CreateTempSubdirectory("jitdump-dotnet-live").FullName;
        try
        {
            using var tool = RunningProcess.Tool("-o", outputDirectory);
            // The tool's own runtime already exists when it starts and is skipped, so a target
            // started after this line counts as new.
            tool.WaitForOutput($"Runtime {tool.Id} already exists - ignoring.");
            using var target = RunningProcess.Target();

            tool.WaitForOutput($"Found new runtime {target.Id} - configuring.");
            tool.WaitForOutput($"jitdump enabled for PID {target.Id}");
            // Live mode is ended here by SIGTERM, and the exit code must be 0.
            Assert.Equal(0, tool.Terminate());

            Assert.Contains($"jitdump disabled for PID {target.Id}", tool.Output);
            Assert.True(File.Exists(Path.Combine(outputDirectory, $"jit-{target.Id}.dump")));
            Assert.True(new FileInfo(Path.Combine(outputDirectory, $"eventpipe-{target.Id}.nettrace")).Length > 0);
        }
        finally
        {
            Directory.Delete(outputDirectory, true);
        }
    }

    /// <summary>
    /// The distinct source files named by the JIT_CODE_DEBUG_INFO records of a jitdump.
    /// </summary>
    private static HashSet<string> DebugInfoSourceFiles(string path)
    {
        var files = new HashSet<string>();
        foreach (var (_, record) in MergeTests.Records(File.ReadAllBytes(path)).Where(record => record.Type == 2))
        {
            // Entries start after the 32-byte head, and the entry count is read from offset 24.
            var entry = 32;
            for (var i = 0UL; i < BinaryPrimitives.ReadUInt64LittleEndian(record.AsSpan(24)); i++)
            {
                // Each entry has 16 fixed bytes followed by a NUL-terminated file name. The next
                // entry starts right after that NUL.
                var end = Array.IndexOf(record, (byte)0, entry + 16);
                files.Add(Encoding.UTF8.GetString(record, entry + 16, end - entry - 16));
                entry = end + 1;
            }
        }

        return files;
    }
}
