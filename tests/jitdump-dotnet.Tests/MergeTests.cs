/*
 * Builds small jitdump files byte by byte and checks the reader, the enriching and cleaning
 * writers, the source mapping builder, the merge pipeline's folder handling and PDB resolution.
 * Each instance gets its own temporary folder, which Dispose deletes with everything in it.
 * Records splits a written jitdump back into typed records so that outputs can be compared byte
 * for byte; RuntimeJobTests uses it as well.
 */
using System.Buffers.Binary;
using System.Text;
using Xunit;

namespace Jitdump.Dotnet.Tests;

public sealed class MergeTests : IDisposable
{
    /// <summary>
    /// A method name the reader treats as a .NET stub. A code load with this name and no code bytes
    /// is dropped from reads and copies.
    /// </summary>
    private const string StubName = "stub<ReportStubBlock<PrecodeStub>>";
    /// <summary>
    /// xUnit creates a new instance for each test, so each test writes into a fresh folder.
    /// </summary>
    private readonly string directory = Directory.CreateTempSubdirectory("jitdump-dotnet-merge-rules").FullName;

    public void Dispose() => Directory.Delete(directory, true);

    [Fact]
    public void EnrichedCopyPutsDebugInfoBeforeItsCodeLoadAndDropsStubsWithoutCode()
    {
        // Four records follow the header: A with its 16 code bytes, the stub declaring 64 bytes of
        // code but carrying none, a 24-byte record of type 3, and B.
        var input = WriteJitdump("in.dump",
            CodeLoad(0x1000, 16, "void A()", 16),
            CodeLoad(0x2000, 64, StubName, 0),
            Record(3, 24),
            CodeLoad(0x3000, 16, "void B()", 16));
        var read = new JitdumpFileReader().ReadCodeLoadRecords(input);
        // RecordCount counts every record read, including the dropped stub and the type 3 record.
        // CodeLoadRecords keeps only A and B.
        Assert.Equal(4, read.RecordCount);
        Assert.Equal(["void A()", "void B()"], read.CodeLoadRecords.Select(record => record.MethodName));
        Assert.Equal("Skipped 1 .NET stub JIT_CODE_LOAD record(s) without embedded native code bytes.", read.Warning);
        var offsets = new[] { new SourceMappedNativeOffset(0x1004, "a.cs", 12, 2) };
        var model = new SourceMappingModel(
            new SourceMappingSummary(2, 1, 1, 1, 1, 1, 1),
            [new SourceMappedNativeRange(read.CodeLoadRecords[0], offsets)],
            []);

        // The out subfolder is not created here, so the writer has to create it.
        var output = Path.Combine(directory, "out", "enriched.dump");
        new EnrichedJitdumpFileWriter().WriteEnrichedCopy(input, output, model);

        var records = Records(File.ReadAllBytes(output));
        // A's debug info record (type 2) comes right before A's code load, the stub is gone and
        // the type 3 record stays. B has no mapped offsets, so it gets no debug info.
        Assert.Equal([2u, 0u, 3u, 0u], records.Select(record => record.Type));
        var debugInfo = records[0].Bytes;
        Assert.Equal(32 + 16 + 5, debugInfo.Length);
        Assert.Equal(1UL, BinaryPrimitives.ReadUInt64LittleEndian(debugInfo.AsSpan(8)));
        Assert.Equal(0x1000UL, BinaryPrimitives.ReadUInt64LittleEndian(debugInfo.AsSpan(16)));
        Assert.Equal(1UL, BinaryPrimitives.ReadUInt64LittleEndian(debugInfo.AsSpan(24)));
        Assert.Equal(0x1004UL, BinaryPrimitives.ReadUInt64LittleEndian(debugInfo.AsSpan(32)));
        Assert.Equal(12, BinaryPrimitives.ReadInt32LittleEndian(debugInfo.AsSpan(40)));
        Assert.Equal("a.cs\0", Encoding.UTF8.GetString(debugInfo, 48, 5));
        // The code load itself is copied byte for byte.
        Assert.Equal(CodeLoad(0x1000, 16, "void A()", 16), records[1].Bytes);
    }

    [Fact]
    public void RecordsPastADamagedOneAreCopiedVerbatim()
    {
        // A 16-byte record plus 3 more bytes, whose header claims 500 bytes, far past the end of
        // the file.
        var damaged = Record(0, 16).Concat(new byte[] { 1, 2, 3 }).ToArray();
        BinaryPrimitives.WriteUInt32LittleEndian(damaged.AsSpan(4), 500);
        var input = WriteJitdump("in.dump", CodeLoad(0x1000, 16, "void A()", 16), damaged);

        var read = new JitdumpFileReader().ReadCodeLoadRecords(input);
        new EnrichedJitdumpFileWriter().WriteCopyDroppingMalformedDotnetStubs(input, Path.Combine(directory, "copy.dump"));

        Assert.Equal(1, read.CodeLoadRecordCount);
        // The offset is the 40-byte header plus A's 81 bytes (56 fixed, 8 for "void A()", 1 NUL,
        // 16 code), which gives 121. Reading stops there with one code load found.
        Assert.Equal("Invalid jitdump record at offset 121: id=0, size=500.", read.Warning);
        // Nothing from the damaged record onward is parsed, so the copy equals the input.
        Assert.Equal(File.ReadAllBytes(input), File.ReadAllBytes(Path.Combine(directory, "copy.dump")));

        var badHeader = Path.Combine(directory, "bad-header.dump");
        // 48 zero bytes are not a valid header, so the whole file, stub included, is copied
        // unchanged.
        File.WriteAllBytes(badHeader, new byte[48].Concat(CodeLoad(0x2000, 64, StubName, 0)).ToArray());
        new EnrichedJitdumpFileWriter().WriteCopyDroppingMalformedDotnetStubs(badHeader, Path.Combine(directory, "copy2.dump"));
        Assert.Equal(File.ReadAllBytes(badHeader), File.ReadAllBytes(Path.Combine(directory, "copy2.dump")));
    }

    [Fact]
    public void SourceMappingJoinsExactRangesAndGivesAReasonForEveryOtherRange()
    {
        const string assembly = "/app/a.dll";
        // Seven code loads of 0x40 bytes at 0x1000 through 0x7000, each a separate case for the
        // builder.
        var jitdump = new JitdumpCodeLoadReadResult("jit.dump", 7,
            new ulong[] { 0x1000, 0x2000, 0x3000, 0x4000, 0x5000, 0x6000, 0x7000 }
                .Select(address => new JitdumpCodeLoadRecord($"M{address:x}", address, 0x40, 0)).ToArray(),
            null);
        // Each method gives an id, a module id, a metadata token and a start address. 0x2000 has
        // no method and 0x3000 has two. Method 5 is in module 2, which has no path. Token
        // 0x06000005 has no sequence points and method 7 has no IL map. Method 8's only IL offset
        // has only a hidden point.
        var methods = new[]
        {
            Method(1, 1, 0x06000001, 0x1000),
            Method(3, 1, 0x06000002, 0x3000),
            Method(4, 1, 0x06000003, 0x3000),
            Method(5, 2, 0x06000001, 0x4000),
            Method(6, 1, 0x06000005, 0x5000),
            Method(7, 1, 0x06000001, 0x6000),
            Method(8, 1, 0x06000007, 0x7000),
        };
        // Each map gives a method id, an IL offset and a native offset from the method start. Only
        // methods 1 and 8 have maps.
        var maps = new[] { Map(1, 0, 0), Map(1, 5, 0x10), Map(1, 9, 0x20), Map(1, 3, 0x80), Map(8, 0, 0) };
        var points = new[]
        {
            Point(0x06000001, 0, 10), Point(0x06000001, 5, 11), Point(0x06000001, 5, 0, hidden: true),
            Point(0x06000001, 9, 12), Point(0x06000007, 0, 0, hidden: true),
        };
        // Module 1 is the only module with a path.
        var trace = new EventPipeTraceSummary("trace", methods, maps, [new EventPipeModuleInfo(0, 1, assembly)], 0, false);
        var pdbs = new AssemblyPdbScanSummary(1, 0, 1, 0, 0, 0, 0, points.Length, 1, points);

        var model = new SourceMappingModelBuilder().Build(jitdump, trace, pdbs);

        var range = Assert.Single(model.NativeRanges);
        Assert.Equal(0x1000UL, range.CodeLoadRecord.NativeAddress);
        Assert.Equal([(0x1000UL, 10), (0x1020UL, 12)], range.Offsets.Select(offset => (offset.NativeAddress, offset.SourceLine)));
        // Each unmapped range gets one reason, listed in address order from 0x2000 to 0x7000.
        Assert.Equal(
            [
                UnmappedJitdumpNativeRangeReason.MissingExactEventPipeNativeRange,
                UnmappedJitdumpNativeRangeReason.AmbiguousExactEventPipeNativeRange,
                UnmappedJitdumpNativeRangeReason.MissingEventPipeModulePath,
                UnmappedJitdumpNativeRangeReason.MissingPdbSequencePoints,
                UnmappedJitdumpNativeRangeReason.MissingEventPipeIlNativeMap,
                UnmappedJitdumpNativeRangeReason.MissingPdbLineForEventPipeIlOffsets,
            ],
            model.UnmappedRanges.Select(unmapped => unmapped.Reason));
    }

    [Fact]
    public void MergeWritesCleanedCopiesWhereItCannotEnrich()
    {
        var original = Path.Combine(directory, "external", "jitdump-dotnet", "jitdumps-original");
        var eventPipe = Path.Combine(directory, "external", "jitdump-dotnet", "eventpipe");
        Directory.CreateDirectory(eventPipe);
        // A folder that does not exist fails, and so does one without a jitdumps-original folder.
        Assert.False(MergePipeline.Run(Path.Combine(directory, "missing")));
        Assert.False(MergePipeline.Run(directory));

        var jitdump = Concat(Header(), CodeLoad(0x1000, 16, "void A()", 16), CodeLoad(0x2000, 64, StubName, 0));
        Directory.CreateDirectory(original);
        File.WriteAllBytes(Path.Combine(original, "jit-1.dump"), jitdump);
        File.WriteAllBytes(Path.Combine(original, "jit-2.dump"), jitdump);
        // jit-1 has no trace and jit-2 has one that cannot be read, so neither can be enriched.
        File.WriteAllBytes(Path.Combine(eventPipe, "eventpipe-2.nettrace"), Encoding.ASCII.GetBytes("not a trace"));

        Assert.True(MergePipeline.Run(directory));
        // Both outputs are the input with the stub code load removed and nothing added.
        var cleaned = Concat(Header(), CodeLoad(0x1000, 16, "void A()", 16));
        var enriched = Path.Combine(directory, "external", "jitdump-dotnet", "jitdumps-enriched");
        Assert.Equal(cleaned, File.ReadAllBytes(Path.Combine(enriched, "jit-1.dump")));
        Assert.Equal(cleaned, File.ReadAllBytes(Path.Combine(enriched, "jit-2.dump")));

        File.WriteAllBytes(Path.Combine(original, "jit-01.dump"), jitdump);
        // Adding jit-01.dump next to jit-1.dump makes the run fail.
        Assert.False(MergePipeline.Run(directory));
    }

    [Fact]
    public void PdbResolutionAcceptsOnlyThePdbOfTheSameBuild()
    {
        var resolver = new PdbResolver();
        var target = Path.Combine(AppContext.BaseDirectory, "TestTarget.dll");
        // TestTarget.dll in the test output folder has its matching PDB found beside it.
        Assert.Equal(PdbResolutionStatus.FoundExternal, resolver.Resolve(target).Status);

        var copy = Path.Combine(directory, "TestTarget.dll");
        File.Copy(target, copy);
        // The copied DLL has no PDB next to it.
        Assert.Equal(PdbResolutionStatus.Missing, resolver.Resolve(copy).Status);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "jitdump-dotnet.pdb"), Path.Combine(directory, "TestTarget.pdb"));
        // A PDB from another build, renamed to the expected name, is rejected rather than used.
        Assert.Equal(PdbResolutionStatus.Rejected, resolver.Resolve(copy).Status);
        File.WriteAllText(Path.Combine(directory, "native.dll"), "MZ not a PE image");
        // The file starts with MZ but is not a PE image.
        Assert.Equal(PdbResolutionStatus.NotManagedAssembly, resolver.Resolve(Path.Combine(directory, "native.dll")).Status);

        var guid = Guid.NewGuid();
        // The 20-byte id is the 16 GUID bytes followed by a 4-byte stamp. The bytes 44 33 22 11
        // read little-endian give 0x11223344, so only that stamp matches.
        var id = guid.ToByteArray().Concat(new byte[] { 0x44, 0x33, 0x22, 0x11 }).ToArray();
        Assert.True(PdbResolver.PortablePdbIdMatchesCodeView(id, guid, 0x11223344));
        Assert.False(PdbResolver.PortablePdbIdMatchesCodeView(id, guid, 0x44332211));
        // Both backslash and forward slash count as separators, and the last part is returned.
        Assert.Equal("a.pdb", PdbResolver.GetFileNameFromCodeViewPath(@"C:\build\obj/a.pdb"));
    }

    /// <summary>
    /// A size of 0x40 matches the code loads in the mapping test, and the name is built from the
    /// id.
    /// </summary>
    private static EventPipeMethodInfo Method(long id, long module, int token, ulong address) =>
        new(id, module, token, address, 0x40, $"M{id}", 0, 0);

    private static EventPipeIlNativeMap Map(long method, int ilOffset, int nativeOffset) =>
        new(method, 0, 0, ilOffset, nativeOffset);

    /// <summary>
    /// A hidden point carries an empty file name.
    /// </summary>
    private static SequencePointInfo Point(int token, int ilOffset, int line, bool hidden = false) =>
        new("/app/a.dll", token, ilOffset, hidden ? "" : "a.cs", line, 1, line, 2, IsHidden: hidden);

    private string WriteJitdump(string name, params byte[][] records)
    {
        var path = Path.Combine(directory, name);
        File.WriteAllBytes(path, Concat([Header(), .. records]));
        return path;
    }

    private static byte[] Concat(params byte[][] parts) => parts.SelectMany(part => part).ToArray();

    /// <summary>
    /// A 40-byte file header: the magic value at 0, version 1 at 4 and the header size 40 at 8. The
    /// size at 8 is where Records and the reader find the first record.
    /// </summary>
    private static byte[] Header()
    {
        var header = new byte[40];
        BinaryPrimitives.WriteUInt32LittleEndian(header, 0x4A695444);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(4), 1);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(8), 40);
        return header;
    }

    /// <summary>
    /// The record header holds the type at 0, the total size including the header at 4, and the
    /// value 1 at 8. The rest stays zero.
    /// </summary>
    private static byte[] Record(uint type, int size)
    {
        var record = new byte[size];
        BinaryPrimitives.WriteUInt32LittleEndian(record, type);
        BinaryPrimitives.WriteUInt32LittleEndian(record.AsSpan(4), (uint)size);
        BinaryPrimitives.WriteUInt64LittleEndian(record.AsSpan(8), 1);
        return record;
    }

    /// <summary>
    /// A JIT_CODE_LOAD record with codeBytes bytes of code after its name.
    /// </summary>
    private static byte[] CodeLoad(ulong address, ulong codeSize, string name, int codeBytes)
    {
        var nameBytes = Encoding.UTF8.GetBytes(name);
        // 56 fixed bytes, then the NUL-terminated name, then zeroed code bytes. For "void A()"
        // with 16 code bytes that is 56 + 8 + 1 + 16 = 81.
        var record = Record(0, 56 + nameBytes.Length + 1 + codeBytes);
        // The same address is written at 24 and at 32. The codeSize at 40 can differ from the code
        // bytes actually carried, as the stub's 64 with none shows.
        BinaryPrimitives.WriteUInt64LittleEndian(record.AsSpan(24), address);
        BinaryPrimitives.WriteUInt64LittleEndian(record.AsSpan(32), address);
        BinaryPrimitives.WriteUInt64LittleEndian(record.AsSpan(40), codeSize);
        nameBytes.CopyTo(record, 56);
        return record;
    }

    /// <summary>
    /// The records of a jitdump, each with its type, after the header of the size it declares.
    /// </summary>
    internal static List<(uint Type, byte[] Bytes)> Records(byte[] data)
    {
        var records = new List<(uint, byte[])>();
        // Starts at the header size stored at offset 8 and continues while a full 16-byte record
        // header still fits.
        for (var offset = (int)BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(8)); offset + 16 <= data.Length;)
        {
            var size = (int)BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(offset + 4));
            // Each slice is cut by the record's declared size, header included.
            records.Add((BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(offset)), data[offset..(offset + size)]));
            offset += size;
        }

        return records;
    }
}
