/*
 * Turns the command-line array into an immutable Args record in one left-to-right pass, then
 * checks that merge mode, which --input-dir selects, is not combined with the attach options.
 * Parse returns the filled record, returns null after printing usage when help is asked for, or
 * throws ArgumentException on a bad argument. Callers read the result through init-only
 * properties, so the record cannot change once built.
 */
namespace Jitdump.Dotnet;

public record Args
{
    private static readonly string HelpMessage = """
                               Usage: jitdump-dotnet [-p <pid>] [-o <output-dir>] [--attach-all] [-V]
                                      jitdump-dotnet --input-dir <dir>

                               Configures a running .NET runtime to emit jitdumps

                               Options:
                               -p, --pid         pid of the .NET runtime to configure
                               -o, --output-dir  output directory for the jitdump files
                               --input-dir       input directory for merge mode
                               --attach-all      configure all existing .NET runtimes instead of just new ones
                               -V, --version     show version information and exit
                               --user-actions-file
                                                 output file for required user actions
                               --help, help      display usage information
                               """;

    /// <summary>
    /// Options may come in any order, and a repeated option overwrites its earlier value. With no
    /// arguments it returns a record with no pid, no directories and every flag false. For example,
    /// -p 1234 -o out gives Pid 1234, OutputDir out and Merge false.
    /// </summary>
    public static Args? Parse(string[] args)
    {
        int? pid = null;
        string? outputDir = null;
        string? userActionsPath = null;
        var mergeMode = false;
        var attachAll = false;
        var version = false;
        string? mergeInputDir = null;

        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            switch (arg)
            {
                case "--version" or "-V":
                    version = true;
                    break;
                case "--user-actions-file":
                    // A value is required and may not begin with a dash, so --user-actions-file -o
                    // is rejected instead of taking -o as the path.
                    if (i + 1 >= args.Length || args[i + 1].StartsWith('-'))
                    {
                        throw new ArgumentException($"Missing value for {arg}");
                    }

                    userActionsPath = args[++i];
                    break;
                // Help prints usage and returns at once, so arguments after it are never examined,
                // though an invalid argument before it has already thrown.
                case "--help" or "help":
                    Console.WriteLine(HelpMessage);
                    return null;
                case "--input-dir":
                    if (i + 1 >= args.Length || args[i + 1].StartsWith('-'))
                    {
                        throw new ArgumentException($"Missing value for {arg}");
                    }

                    mergeMode = true;
                    mergeInputDir = args[++i];
                    break;
                case "-p" or "--pid":
                    // Unlike the other options that take a value, the pid value is not checked for
                    // a leading dash, and int.Parse throws FormatException for any text that is
                    // not an integer.
                    if (i + 1 >= args.Length)
                    {
                        throw new ArgumentException($"Missing value for {arg}");
                    }

                    pid = int.Parse(args[++i]);
                    break;
                case "-o" or "--output-dir":
                    if (i + 1 >= args.Length || args[i + 1].StartsWith('-'))
                    {
                        throw new ArgumentException($"Missing value for {arg}");
                    }

                    outputDir = args[++i];
                    break;
                case "--attach-all":
                    attachAll = true;
                    break;
                default:
                    throw new ArgumentException($"Invalid argument: {arg}");
            }
        }

        // A value made only of whitespace passes the dash check in the loop and is caught here
        // instead.
        if (mergeMode && string.IsNullOrWhiteSpace(mergeInputDir))
        {
            throw new ArgumentException("Missing value for --input-dir");
        }

        // Merge conflicts are checked only after the loop, so they throw whatever the order of
        // options: both --input-dir d -p 5 and -p 5 --input-dir d fail here. --version is not
        // among the conflicts.
        if (mergeMode && pid is not null)
        {
            throw new ArgumentException("--pid cannot be used with --input-dir");
        }

        if (mergeMode && !string.IsNullOrWhiteSpace(outputDir))
        {
            throw new ArgumentException("--output-dir cannot be used with --input-dir");
        }

        if (mergeMode && attachAll)
        {
            throw new ArgumentException("--attach-all cannot be used with --input-dir");
        }

        if (mergeMode && !string.IsNullOrWhiteSpace(userActionsPath))
        {
            throw new ArgumentException(
                "--user-actions-file cannot be used with --input-dir");
        }

        return new Args
        {
            Pid              = pid,
            OutputDir        = outputDir,
            UserActionsPath  = userActionsPath,
            AttachAll        = attachAll,
            ShowVersion      = version,
            Merge            = mergeMode,
            MergeInputDir    = mergeInputDir,
        };
    }

    public int? Pid { get; init; }
    public string? OutputDir { get; init; }
    public string? UserActionsPath { get; init; }
    public bool Merge { get; init; } = false;
    public string? MergeInputDir { get; init; }
    public bool AttachAll { get; init; } = false;
    public bool ShowVersion { get; init; } = false;
}
