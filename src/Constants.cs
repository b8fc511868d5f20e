/*
 * Exposes the executing assembly's informational version, falling back to "0.0.0" when that
 * attribute is absent.
 */
using System.Reflection;

namespace Jitdump.Dotnet;

internal class Constants
{
    public static readonly string VERSION = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ??
                                            "0.0.0";
}
