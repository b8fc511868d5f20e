/*
 * Reads a recorded .nettrace file and gathers the runtime's method load, IL-to-native map and
 * module load events into an EventPipeTraceSummary. ReadSummary attaches handlers to both the
 * runtime parser and the rundown parser, because the same records arrive as load events and as
 * rundown start/stop events, then replays the file. The collected lists are then deduplicated: a
 * module is kept only if its ID maps to a single path, each method keeps its earliest report, and
 * identical map entries merge.
 */
using System.Linq;
using Microsoft.Diagnostics.Tracing;
using Microsoft.Diagnostics.Tracing.Parsers.Clr;

namespace Jitdump.Dotnet;

internal class EventPipeTraceReader
{
    /// <summary>
    /// Only a FormatException about reading past the end is absorbed; everything gathered before it
    /// is still summarized and flagged, and any other exception propagates.
    /// </summary>
    public virtual EventPipeTraceSummary ReadSummary(string path)
    {
        var methods = new List<EventPipeMethodInfo>();
        var ilNativeMaps = new List<EventPipeIlNativeMap>();
        var modules = new List<EventPipeModuleInfo>();
        var incompleteFinalBlock = false;
        try
        {
            using var source = new EventPipeEventSource(path);
            var rundown = new ClrRundownTraceEventParser(source);
            source.Clr.MethodLoadVerbose += (MethodLoadUnloadVerboseTraceData method) =>
            {
                AddMethodInfo(methods, method);
            };
            source.Clr.MethodDCStartVerboseV2 += (MethodLoadUnloadVerboseTraceData method) =>
            {
                AddMethodInfo(methods, method);
            };
            source.Clr.MethodDCStopVerboseV2 += (MethodLoadUnloadVerboseTraceData method) =>
            {
                AddMethodInfo(methods, method);
            };
            source.Clr.MethodILToNativeMap += (MethodILToNativeMapTraceData map) =>
            {
                AddIlNativeMaps(ilNativeMaps, map);
            };
            source.Clr.LoaderModuleLoad += (ModuleLoadUnloadTraceData module) =>
            {
                AddModule(modules, module.ClrInstanceID, module.ModuleID, module.ModuleILPath);
            };
            source.Clr.LoaderModuleDCStartV2 += (ModuleLoadUnloadTraceData module) =>
            {
                AddModule(modules, module.ClrInstanceID, module.ModuleID, module.ModuleILPath);
            };
            source.Clr.LoaderModuleDCStopV2 += (ModuleLoadUnloadTraceData module) =>
            {
                AddModule(modules, module.ClrInstanceID, module.ModuleID, module.ModuleILPath);
            };
            rundown.LoaderModuleDCStart += (ModuleLoadUnloadTraceData module) =>
            {
                AddModule(modules, module.ClrInstanceID, module.ModuleID, module.ModuleILPath);
            };
            rundown.LoaderModuleDCStop += (ModuleLoadUnloadTraceData module) =>
            {
                AddModule(modules, module.ClrInstanceID, module.ModuleID, module.ModuleILPath);
            };
            rundown.MethodDCStartVerbose += (MethodLoadUnloadVerboseTraceData method) =>
            {
                AddMethodInfo(methods, method);
            };
            rundown.MethodDCStopVerbose += (MethodLoadUnloadVerboseTraceData method) =>
            {
                AddMethodInfo(methods, method);
            };
            rundown.MethodILToNativeMapDCStart += (MethodILToNativeMapTraceData map) =>
            {
                AddIlNativeMaps(ilNativeMaps, map);
            };
            rundown.MethodILToNativeMapDCStop += (MethodILToNativeMapTraceData map) =>
            {
                AddIlNativeMaps(ilNativeMaps, map);
            };
            // Process replays the file synchronously, calling the handlers above in event order.
            source.Process();
        }
        catch (FormatException ex) when (IsIncompleteFinalBlock(ex))
        {
            incompleteFinalBlock = true;
        }

        var resolvedModules = ResolveModules(modules, out var ambiguousModuleCount);
        // Duplicate map entries are removed using the entry type's default equality.
        return new EventPipeTraceSummary(path, DistinctMethods(methods), ilNativeMaps.Distinct().ToArray(), resolvedModules, ambiguousModuleCount, incompleteFinalBlock);
    }

    private static void AddMethodInfo(List<EventPipeMethodInfo> methods, MethodLoadUnloadVerboseTraceData method)
    {
        // EventIndex is the list count before this add, i.e. arrival order, used later to break
        // timestamp ties.
        methods.Add(new EventPipeMethodInfo(
            method.MethodID,
            method.ModuleID,
            method.MethodToken,
            method.MethodStartAddress,
            (ulong)method.MethodSize,
            method.MethodName,
            method.ReJITID,
            method.MethodExtent,
            method.ClrInstanceID,
            method.TimeStampRelativeMSec,
            methods.Count));
    }

    internal static void AddIlNativeMaps(List<EventPipeIlNativeMap> ilNativeMaps, MethodILToNativeMapTraceData map)
    {
        // Each map event expands into one entry per IL/native offset pair; an event with zero
        // entries adds nothing.
        for (var i = 0; i < map.CountOfMapEntries; i++)
        {
            ilNativeMaps.Add(new EventPipeIlNativeMap(
                map.MethodID,
                map.ReJITID,
                map.MethodExtent,
                map.ILOffset(i),
                map.NativeOffset(i),
                map.ClrInstanceID));
        }
    }

    private static EventPipeModuleInfo[] ResolveModules(IReadOnlyList<EventPipeModuleInfo> modules, out int ambiguousModuleCount)
    {
        var resolved = new List<EventPipeModuleInfo>();
        ambiguousModuleCount = 0;
        // Example: module 7 of instance 0 reported twice with A.dll resolves to A.dll; reported
        // with A.dll and B.dll it is dropped and ambiguousModuleCount becomes 1.
        foreach (var moduleGroup in modules.GroupBy(module => new EventPipeModuleKey(module.ClrInstanceId, module.ModuleId)))
        {
            // Paths compare ordinally, so a difference only in letter case counts as ambiguous; a
            // group never has zero paths because AddModule rejects blank ones.
            var paths = moduleGroup.Select(module => module.ModuleIlPath).Distinct(StringComparer.Ordinal).ToArray();
            if (paths.Length != 1)
            {
                ambiguousModuleCount++;
                continue;
            }

            resolved.Add(new EventPipeModuleInfo(moduleGroup.Key.ClrInstanceId, moduleGroup.Key.ModuleId, paths[0]));
        }

        return resolved.ToArray();
    }

    /// <summary>
    /// Example: a DCStart at 10 ms with index 3 and a Load at 5 ms with index 7 that share every
    /// key field keep only the Load; GroupBy yields groups in first-seen order.
    /// </summary>
    private static EventPipeMethodInfo[] DistinctMethods(IReadOnlyList<EventPipeMethodInfo> methods)
    {
        // The same method can be reported by DCStart/DCStop/Load events.
        // Keep the earliest event for each method runtime identity while
        // preserving first-seen order.
        return methods
            .GroupBy(method => new EventPipeMethodKey(method.MethodId, method.ModuleId, method.MethodToken, method.NativeAddress, method.NativeSize, method.MethodName, method.ReJitId, method.MethodExtent, method.ClrInstanceId))
            .Select(group => group
                .OrderBy(method => method.TimestampRelativeMsec)
                .ThenBy(method => method.EventIndex)
                .First())
            .ToArray();
    }

    private static void AddModule(List<EventPipeModuleInfo> modules, int clrInstanceId, long moduleId, string? moduleIlPath)
    {
        // Modules without an IL path are dropped here, so they are neither resolved nor counted as
        // ambiguous.
        if (string.IsNullOrWhiteSpace(moduleIlPath))
        {
            return;
        }

        modules.Add(new EventPipeModuleInfo(clrInstanceId, moduleId, moduleIlPath));
    }

    /// <summary>
    /// Detection relies on the parser's message text, matched ordinally.
    /// </summary>
    internal static bool IsIncompleteFinalBlock(FormatException exception) =>
        exception.Message.Contains("Read past end of stream", StringComparison.Ordinal);
}

/// <summary>
/// IncompleteFinalBlock tells callers the trace ended mid-block, so the lists may be partial.
/// </summary>
internal sealed record EventPipeTraceSummary(
    string Path,
    IReadOnlyList<EventPipeMethodInfo> Methods,
    IReadOnlyList<EventPipeIlNativeMap> IlNativeMaps,
    IReadOnlyList<EventPipeModuleInfo> Modules,
    int AmbiguousModuleCount,
    bool IncompleteFinalBlock);
