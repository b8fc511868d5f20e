/*
 * Checks how the tool's command line is handled in two ways: by running the built tool through
 * RunningProcess.Run and reading its exit code and streams, and by calling Args.Parse directly and
 * expecting either an ArgumentException or a result.
 */
using Xunit;

namespace Jitdump.Dotnet.Tests;

public class CommandLineTests
{
    [Fact]
    public void HelpVersionAndBadArgumentsGiveTheirExitCodes()
    {
        var help = RunningProcess.Run("--help");
        Assert.Equal(0, help.ExitCode);
        Assert.Contains("Usage: jitdump-dotnet", help.Output);

        var version = RunningProcess.Run("-V");
        Assert.Equal(0, version.ExitCode);
        Assert.Equal(Constants.VERSION, version.Output.Trim());

        // Each case must exit with code 1 and print exactly this message on standard error. The
        // "-o -x" case shows that a following argument beginning with a dash counts as a missing
        // value, not as the value.
        foreach (var (args, message) in new[]
                 {
                     (new[] { "-p" }, "Missing value for -p"),
                     (["-p", "abc"], "The input string 'abc' was not in a correct format."),
                     (["-o", "-x"], "Missing value for -o"),
                     (["--input-dir", "in", "-p", "1"], "--pid cannot be used with --input-dir"),
                     (["--bogus"], "Invalid argument: --bogus"),
                     (["-o", "/nonexistent-jitdump-dir"], "Directory /nonexistent-jitdump-dir does not exist."),
                 })
        {
            var result = RunningProcess.Run(args);
            Assert.Equal(1, result.ExitCode);
            Assert.Equal(message, result.Error.Trim());
        }
    }

    [Fact]
    public void MergeModeRejectsEveryRuntimeOption()
    {
        foreach (var extra in new[] { new[] { "-o", "out" }, ["--attach-all"], ["--user-actions-file", "f"] })
        {
            Assert.Throws<ArgumentException>(() => Args.Parse(["--input-dir", "in", .. extra]));
        }

        Assert.Throws<ArgumentException>(() => Args.Parse(["--input-dir", " "]));
        // -V next to --input-dir is accepted, and the result still has Merge set.
        Assert.True(Args.Parse(["--input-dir", "in", "-V"])!.Merge);
    }

    [Fact]
    public void HelpEndsParsingButAnEarlierBadArgumentStillFails()
    {
        // A bare "help" makes Parse return null before the later --bogus is read. In the next line
        // --bogus comes first, so it throws.
        Assert.Null(Args.Parse(["-p", "1", "help", "--bogus"]));
        Assert.Throws<ArgumentException>(() => Args.Parse(["--bogus", "--help"]));
        Assert.Throws<ArgumentException>(() => Args.Parse(["--user-actions-file", "-o", "dir"]));
    }
}
