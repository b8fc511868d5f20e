/*
 * Attaches source lines to native code by joining jitdump code-load records, EventPipe method and
 * IL-to-native map events, and PDB sequence points. Build indexes the PDB points by normalized
 * assembly path and method token, and resolves EventPipe module ids to a single normalized path.
 * BuildSourceMappedNativeRanges then walks the code-load records in input order, giving each one
 * either a mapped range or exactly one reason for being unmapped. Build also counts the distinct
 * method keys that match on address, size and PDB data, and packs all counts into the summary.
 */
namespace Jitdump.Dotnet;

internal sealed class SourceMappingModelBuilder
{
    public SourceMappingModel Build(
        JitdumpCodeLoadReadResult jitdumpCodeLoadRecords,
        EventPipeTraceSummary eventPipeSummary,
        AssemblyPdbScanSummary pdbSummary)
    {
        // Methods with token 0 are dropped, and this grouping feeds only the summary's count of
        // distinct tokens.
        var eventPipeMethodsByMethodToken = eventPipeSummary.Methods
            .Where(method => method.MethodToken != 0)
            .GroupBy(method => method.MethodToken)
            .ToDictionary(group => group.Key, group => group.ToArray());
        // Paths go through NormalizePath on both sides, so PDB keys compare equal to keys built
        // from EventPipe module paths. Within a key, points are sorted by IL offset so that
        // FindBestSequencePoint can stop early.
        var pdbSequencePointsByModuleMethod = pdbSummary.SequencePoints
            .GroupBy(sequencePoint => new ModuleMethodKey(
                NormalizePath(sequencePoint.AssemblyPath),
                sequencePoint.MethodToken))
            .ToDictionary(
                group => group.Key,
                group => DistinctSequencePoints(group)
                    .OrderBy(sequencePoint => sequencePoint.IlOffset)
                    .ThenBy(sequencePoint => sequencePoint.IsHidden ? 1 : 0)
                .ToArray());
        // A (runtime instance, module id) pair that was reported with two different IL paths under
        // ordinal comparison gets no entry, so methods in that module fail TryGetModuleMethodKey.
        var eventPipeModulePathsById = eventPipeSummary.Modules
            .GroupBy(module => new EventPipeModuleKey(module.ClrInstanceId, module.ModuleId))
            .Select(group => new
            {
                group.Key,
                ModulePaths = group.Select(module => module.ModuleIlPath).Distinct(StringComparer.Ordinal).ToArray()
            })
            .Where(group => group.ModulePaths.Length == 1)
            .ToDictionary(group => group.Key, group => NormalizePath(group.ModulePaths[0]));
        // For every nonzero-token method, each code-load record with the same address and size
        // contributes the method's key. The keys are deduplicated and kept only where PDB points
        // exist. Unlike the per-record pass, no uniqueness or IL-map check applies here.
        var mappedMethodKeys = eventPipeSummary.Methods
            .Where(method => method.MethodToken != 0)
            .SelectMany(method => jitdumpCodeLoadRecords.CodeLoadRecords
                .Where(codeLoadRecord => NativeRangesMatchExactly(codeLoadRecord, method))
                .Select(_ => TryGetModuleMethodKey(method, eventPipeModulePathsById, out var moduleMethodKey)
                    ? moduleMethodKey
                    : null)
                .Where(key => key is not null)
                .Cast<ModuleMethodKey>())
            .Distinct()
            .Intersect(pdbSequencePointsByModuleMethod.Keys)
            .ToArray();
        var mappingResult = BuildSourceMappedNativeRanges(
            jitdumpCodeLoadRecords.CodeLoadRecords,
            eventPipeSummary.Methods,
            eventPipeSummary.IlNativeMaps,
            eventPipeModulePathsById,
            pdbSequencePointsByModuleMethod);
        // Total number of source-mapped native offsets across all successfully mapped ranges.
        var mappedOffsetCount = mappingResult.NativeRanges.Sum(range => range.Offsets.Count);

        return new SourceMappingModel(
            new SourceMappingSummary(
                jitdumpCodeLoadRecords.CodeLoadRecords.Count,
                eventPipeMethodsByMethodToken.Count,
                eventPipeSummary.IlNativeMaps.Count,
                pdbSequencePointsByModuleMethod.Count,
                mappedMethodKeys.Length,
                mappedOffsetCount,
                mappingResult.NativeRanges.Count),
            mappingResult.NativeRanges,
            mappingResult.UnmappedRanges);
    }

    private static SourceMappingBuildResult BuildSourceMappedNativeRanges(
        IReadOnlyList<JitdumpCodeLoadRecord> codeLoadRecords,
        IReadOnlyList<EventPipeMethodInfo> eventPipeMethods,
        IReadOnlyList<EventPipeIlNativeMap> ilNativeMaps,
        IReadOnlyDictionary<EventPipeModuleKey, string> modulesById,
        IReadOnlyDictionary<ModuleMethodKey, SequencePointInfo[]> pdbSequencePointsByModuleMethod)
    {
        var indexedCodeLoadRecords = codeLoadRecords
            .Select((record, index) => new IndexedJitdumpCodeLoadRecord(record, index))
            .ToArray();
        // Records with size 0 are left out. Grouping by exact (address, size) lets the loop see
        // when two code-load records claim the same range.
        var codeLoadRecordsByNativeRange = indexedCodeLoadRecords
            .Where(record => TryCreateNativeRangeKey(record.Record, out _))
            .GroupBy(record => CreateNativeRangeKey(record.Record))
            .ToDictionary(group => group.Key, group => group.ToArray());
        // Same grouping for EventPipe methods, used to find a method whose range equals a record's
        // exactly.
        var eventPipeMethodsByNativeRange = eventPipeMethods
            .Where(method => TryCreateNativeRangeKey(method, out _))
            .GroupBy(CreateNativeRangeKey)
            .ToDictionary(group => group.Key, group => group.ToArray());
        var nativeRanges = new List<SourceMappedNativeRange>();
        var unmappedRanges = new List<UnmappedJitdumpNativeRange>();

        foreach (var indexedCodeLoadRecord in indexedCodeLoadRecords)
        {
            var codeLoadRecord = indexedCodeLoadRecord.Record;

            if (!TryCreateNativeRangeKey(codeLoadRecord, out var nativeRangeKey) ||
                !eventPipeMethodsByNativeRange.TryGetValue(nativeRangeKey, out var eventPipeMethodsForNativeRange))
            {
                unmappedRanges.Add(new UnmappedJitdumpNativeRange(
                    UnmappedJitdumpNativeRangeReason.MissingExactEventPipeNativeRange));
                continue;
            }

            // The indexer cannot miss, because this key came from a nonzero-size record and is
            // therefore in the dictionary. A range claimed by two records or by two methods is
            // rejected rather than guessed.
            if (codeLoadRecordsByNativeRange[nativeRangeKey].Length != 1 ||
                eventPipeMethodsForNativeRange.Length != 1)
            {
                unmappedRanges.Add(new UnmappedJitdumpNativeRange(
                    UnmappedJitdumpNativeRangeReason.AmbiguousExactEventPipeNativeRange));
                continue;
            }

            var eventPipeMethod = eventPipeMethodsForNativeRange[0];
            // Also fails for modules dropped earlier because their id had more than one path.
            if (!TryGetModuleMethodKey(eventPipeMethod, modulesById, out var moduleMethodKey))
            {
                unmappedRanges.Add(new UnmappedJitdumpNativeRange(
                    UnmappedJitdumpNativeRangeReason.MissingEventPipeModulePath));
                continue;
            }

            if (!pdbSequencePointsByModuleMethod.TryGetValue(moduleMethodKey, out var sequencePoints))
            {
                unmappedRanges.Add(new UnmappedJitdumpNativeRange(
                    UnmappedJitdumpNativeRangeReason.MissingPdbSequencePoints));
                continue;
            }

            var sourceMappedOffsets = new List<SourceMappedNativeOffset>();
            // A map entry is kept when it belongs to the same method instance (id, rejit id,
            // extent, runtime instance), has non-negative offsets, and its absolute address falls
            // within the record. For example, with a method at 0x1000 and a native offset of 0x10,
            // the address 0x1010 is checked. The query runs lazily in the foreach below.
            var matchingIlNativeMaps = ilNativeMaps
                .Where(map =>
                    map.MethodId == eventPipeMethod.MethodId &&
                    map.ReJitId == eventPipeMethod.ReJitId &&
                    map.MethodExtent == eventPipeMethod.MethodExtent &&
                    map.ClrInstanceId == eventPipeMethod.ClrInstanceId &&
                    map.IlOffset >= 0 &&
                    map.NativeOffset >= 0 &&
                    codeLoadRecord.Contains(eventPipeMethod.NativeAddress + (ulong)map.NativeOffset));
            // Separates "no IL-to-native entries at all" from "entries exist but none reached a
            // visible source line".
            var sawIlNativeMapForMethod = false;

            foreach (var ilNativeMap in matchingIlNativeMaps)
            {
                sawIlNativeMapForMethod = true;
                // Map entries whose IL offset precedes every point, or resolves to a hidden point,
                // are skipped without ending the range.
                var sequencePoint = FindBestSequencePoint(sequencePoints, ilNativeMap.IlOffset);
                if (sequencePoint is null)
                {
                    continue;
                }

                sourceMappedOffsets.Add(new SourceMappedNativeOffset(
                    eventPipeMethod.NativeAddress + (ulong)ilNativeMap.NativeOffset,
                    sequencePoint.DocumentPath,
                    sequencePoint.StartLine,
                    sequencePoint.IlOffset));
            }

            if (!sawIlNativeMapForMethod)
            {
                unmappedRanges.Add(new UnmappedJitdumpNativeRange(
                    UnmappedJitdumpNativeRangeReason.MissingEventPipeIlNativeMap));
                continue;
            }

            // Duplicate offsets are removed using the offset type's equality, and the rest are
            // ordered by native address.
            var distinctSourceMappedOffsets = sourceMappedOffsets
                .Distinct()
                .OrderBy(offset => offset.NativeAddress)
                .ToArray();

            if (distinctSourceMappedOffsets.Length == 0)
            {
                unmappedRanges.Add(new UnmappedJitdumpNativeRange(
                    UnmappedJitdumpNativeRangeReason.MissingPdbLineForEventPipeIlOffsets));
                continue;
            }

            nativeRanges.Add(new SourceMappedNativeRange(codeLoadRecord, distinctSourceMappedOffsets));
        }

        return new SourceMappingBuildResult(nativeRanges, unmappedRanges);
    }

    /// <summary>
    /// The key is non-null exactly when this returns true, which is why the caller in Build casts
    /// after filtering nulls.
    /// </summary>
    private static bool TryGetModuleMethodKey(
        EventPipeMethodInfo eventPipeMethod,
        IReadOnlyDictionary<EventPipeModuleKey, string> modulesById,
        out ModuleMethodKey? moduleMethodKey)
    {
        var eventPipeModuleKey = new EventPipeModuleKey(eventPipeMethod.ClrInstanceId, eventPipeMethod.ModuleId);
        if (modulesById.TryGetValue(eventPipeModuleKey, out var modulePath))
        {
            moduleMethodKey = new ModuleMethodKey(modulePath, eventPipeMethod.MethodToken);
            return true;
        }

        moduleMethodKey = null;
        return false;
    }

    /// <summary>
    /// Expects points in ascending IL order and returns the last one at or before ilOffset. For
    /// example, with points at IL 0, 5 and 12, offset 7 gives the point at 5, and offset 12 gives
    /// the one at 12. It returns null when the offset is below the first point or the chosen point
    /// is hidden.
    /// </summary>
    private static SequencePointInfo? FindBestSequencePoint(
        IReadOnlyList<SequencePointInfo> sequencePoints,
        int ilOffset)
    {
        SequencePointInfo? best = null;
        foreach (var sequencePoint in sequencePoints)
        {
            if (sequencePoint.IlOffset > ilOffset)
            {
                break;
            }

            best = sequencePoint;
        }

        return best is null || best.IsHidden ? null : best;
    }

    /// <summary>
    /// Points are deduplicated on every field except assembly path, which the caller has already
    /// grouped by, and the first of each group is kept.
    /// </summary>
    private static IEnumerable<SequencePointInfo> DistinctSequencePoints(IEnumerable<SequencePointInfo> sequencePoints)
    {
        return sequencePoints
            .GroupBy(sequencePoint => new
            {
                sequencePoint.MethodToken,
                sequencePoint.IlOffset,
                sequencePoint.DocumentPath,
                sequencePoint.StartLine,
                sequencePoint.StartColumn,
                sequencePoint.EndLine,
                sequencePoint.EndColumn,
                sequencePoint.IsHidden
            })
            .Select(group => group.First());
    }

    /// <summary>
    /// A size of zero on either side never matches, in line with zero-size ranges getting no key.
    /// </summary>
    private static bool NativeRangesMatchExactly(JitdumpCodeLoadRecord jitdumpCodeLoadRecord, EventPipeMethodInfo eventPipeMethod)
    {
        return jitdumpCodeLoadRecord.NativeSize != 0 &&
               eventPipeMethod.NativeSize != 0 &&
               jitdumpCodeLoadRecord.NativeAddress == eventPipeMethod.NativeAddress &&
               jitdumpCodeLoadRecord.NativeSize == eventPipeMethod.NativeSize;
    }

    /// <summary>
    /// The key is assigned even when this returns false, so callers must check the result before
    /// using it.
    /// </summary>
    private static bool TryCreateNativeRangeKey(JitdumpCodeLoadRecord record, out NativeRangeKey key)
    {
        key = new NativeRangeKey(record.NativeAddress, record.NativeSize);
        return record.NativeSize != 0;
    }

    private static bool TryCreateNativeRangeKey(EventPipeMethodInfo method, out NativeRangeKey key)
    {
        key = new NativeRangeKey(method.NativeAddress, method.NativeSize);
        return method.NativeSize != 0;
    }

    /// <summary>
    /// Used only after TryCreateNativeRangeKey has filtered out zero-size records, so every key
    /// produced here is valid.
    /// </summary>
    private static NativeRangeKey CreateNativeRangeKey(JitdumpCodeLoadRecord record)
    {
        return new NativeRangeKey(record.NativeAddress, record.NativeSize);
    }

    private static NativeRangeKey CreateNativeRangeKey(EventPipeMethodInfo method)
    {
        return new NativeRangeKey(method.NativeAddress, method.NativeSize);
    }

    /// <summary>
    /// Path.GetFullPath resolves relative paths against the current working directory, so both
    /// sources must be normalized in the same process to compare equal.
    /// </summary>
    private static string NormalizePath(string path)
    {
        return Path.GetFullPath(path);
    }
}

/// <summary>
/// Record value equality lets this serve as a dictionary key and work with Distinct and Intersect.
/// </summary>
internal sealed record ModuleMethodKey(
    string AssemblyPath,
    int MethodToken);

internal sealed record IndexedJitdumpCodeLoadRecord(
    JitdumpCodeLoadRecord Record,
    int Index);

/// <summary>
/// Exact address and size identify a native range, so overlapping but unequal ranges never match.
/// </summary>
internal sealed record NativeRangeKey(
    ulong NativeAddress,
    ulong NativeSize);
