/*
 * Copies a jitdump file record by record, inserting a code-debug-info record before each code-load
 * record that matches a source-mapped native range, and dropping .NET stub code-load records whose
 * native code bytes are missing. Both public methods run WriteCopy; the enriched path passes a
 * lookup keyed by address, size, code index and timestamp, the other an empty one, so only stub
 * dropping happens. An unusable file header means a verbatim copy, and an out-of-range record size
 * copies the remainder raw.
 */
using System.Buffers.Binary;
using System.Linq;
using System.Text;

namespace Jitdump.Dotnet;

internal class EnrichedJitdumpFileWriter
{
    public virtual void WriteEnrichedCopy(string inputPath, string outputPath, SourceMappingModel sourceMappingModel)
    {
        // Several ranges can share one key; taking the first of each group keeps ToDictionary from
        // throwing on duplicates.
        var sourceMappedRanges = sourceMappingModel.NativeRanges
            .GroupBy(range => new CodeLoadKey(
                range.CodeLoadRecord.NativeAddress,
                range.CodeLoadRecord.NativeSize,
                range.CodeLoadRecord.CodeIndex,
                range.CodeLoadRecord.Timestamp))
            .ToDictionary(group => group.Key, group => group.First());

        WriteCopy(inputPath, outputPath, sourceMappedRanges);
    }

    public virtual void WriteCopyDroppingMalformedDotnetStubs(string inputPath, string outputPath) =>
        WriteCopy(inputPath, outputPath, new Dictionary<CodeLoadKey, SourceMappedNativeRange>());

    private static void WriteCopy(
        string inputPath,
        string outputPath,
        IReadOnlyDictionary<CodeLoadKey, SourceMappedNativeRange> sourceMappedRanges)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);

        using var input = File.OpenRead(inputPath);
        // A jitdump file header is 40 bytes, so a shorter file cannot be parsed and is copied as
        // is.
        if (input.Length < 40)
        {
            CopyInput(input, outputPath);
            return;
        }

        byte[] header = JitdumpFileIO.ReadExactly(input, 40);
        // Bytes 8..11 hold the total header size; below 40 or past the end of the file, the header
        // cannot be used and the copy falls back to verbatim.
        uint totalHeaderSize = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(8, 4));
        if (totalHeaderSize < 40 || totalHeaderSize > (ulong)input.Length)
        {
            CopyInput(input, outputPath);
            return;
        }

        using var output = File.Create(outputPath);
        output.Write(header);
        // Header bytes beyond the fixed 40 (a total size of 48 leaves 8) are copied unchanged.
        CopyBytes(input, output, totalHeaderSize - 40);

        int droppedMalformedStubCount = 0;

        // Each record starts with a 16-byte prefix, type at offset 0 and total size at 4; a tail
        // shorter than that ends the loop and is copied afterwards.
        while (input.Position + 16 <= input.Length)
        {
            long recordStart = input.Position;
            byte[] recordHeader = JitdumpFileIO.ReadExactly(input, 16);
            uint recordType = BinaryPrimitives.ReadUInt32LittleEndian(recordHeader.AsSpan(0, 4));
            uint recordSize = BinaryPrimitives.ReadUInt32LittleEndian(recordHeader.AsSpan(4, 4));

            // A size smaller than the prefix or running past the end of the file stops parsing,
            // and everything from this record on is copied raw.
            if (recordSize < 16 || recordSize > (ulong)(input.Length - recordStart))
            {
                input.Position = recordStart;
                input.CopyTo(output);
                break;
            }

            CodeLoadKey key = default;
            CodeLoadRecordStatus status = CodeLoadRecordStatus.Parsed;
            byte[]? recordData = null;
            if (recordType == (uint)JitdumpRecordType.CodeLoad)
            {
                // Code-load records are buffered whole so they can be classified and possibly
                // dropped; one too large for a byte array is marked Invalid and streamed later.
                if (recordSize <= int.MaxValue)
                {
                    recordData = JitdumpFileIO.ReadRecordBytes(input, recordHeader, (int)recordSize);
                    status = TryReadCodeLoadKey(recordData, 0, (int)recordSize, out key);
                }
                else
                {
                    status = CodeLoadRecordStatus.Invalid;
                }

                // Stub records are omitted entirely, prefix and body; Invalid records still pass
                // through unchanged.
                if (status == CodeLoadRecordStatus.DotnetStubWithoutCodeBytes)
                {
                    droppedMalformedStubCount++;
                    continue;
                }
            }
            else
            {
                output.Write(recordHeader);
                CopyBytes(input, output, recordSize - 16);
                continue;
            }

            // The debug-info record goes before its code-load record and reuses that record's
            // timestamp from offset 8.
            if (recordType == (uint)JitdumpRecordType.CodeLoad &&
                status == CodeLoadRecordStatus.Parsed &&
                sourceMappedRanges.TryGetValue(key, out var sourceMappedRange))
            {
                ulong codeLoadTimestamp = BinaryPrimitives.ReadUInt64LittleEndian(recordData.AsSpan(8, 8));
                WriteCodeDebugInfoRecord(output, sourceMappedRange, codeLoadTimestamp);
            }

            if (recordData is not null)
                output.Write(recordData);
            else
            {
                // Reached only for an oversized code-load record, whose body still follows the
                // prefix in the input.
                output.Write(recordHeader);
                CopyBytes(input, output, recordSize - 16);
            }
        }

        if (input.Position < input.Length)
            input.CopyTo(output);

        if (droppedMalformedStubCount > 0)
        {
            Console.Error.WriteLine(
                $"Dropped {droppedMalformedStubCount} malformed .NET stub JIT_CODE_LOAD record(s) without embedded native code bytes while writing enriched jitdump; sl-analyze cannot consume those records.");
        }
    }

    private static void CopyInput(Stream input, string outputPath)
    {
        // Rewinds because the header may already have been read, so the output is a byte-for-byte
        // copy.
        input.Position = 0;
        using var output = File.Create(outputPath);
        input.CopyTo(output);
    }

    private static void CopyBytes(Stream input, Stream output, long byteCount)
    {
        if (byteCount == 0)
            return;

        byte[] buffer = new byte[81920];
        while (byteCount > 0)
        {
            int toRead = (int)Math.Min(buffer.Length, byteCount);
            int read = input.Read(buffer, 0, toRead);
            // Input ending before byteCount bytes arrive throws rather than leaving a short
            // record.
            if (read == 0)
                throw new EndOfStreamException();

            output.Write(buffer, 0, read);
            byteCount -= read;
        }
    }

    /// <summary>
    /// Layout read here: timestamp at 8, native address at 32, native size at 40, code index at 48,
    /// NUL-terminated name at 56, native code in the final nativeSize bytes. Only Parsed sets key.
    /// </summary>
    private static CodeLoadRecordStatus TryReadCodeLoadKey(byte[] data, int recordOffset, int recordSize, out CodeLoadKey key)
    {
        key = default;
        const int codeLoadFixedSize = 56;

        if (recordSize < codeLoadFixedSize)
            return CodeLoadRecordStatus.Invalid;

        ulong timestamp = BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(recordOffset + 8, 8));
        ulong nativeAddress = BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(recordOffset + 32, 8));
        ulong nativeSize = BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(recordOffset + 40, 8));
        ulong codeIndex = BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(recordOffset + 48, 8));

        int nameOffset = recordOffset + codeLoadFixedSize;
        int recordEnd = Math.Min(recordOffset + recordSize, data.Length);

        // Code bytes cannot fit after the fixed part (recordSize 80 with nativeSize 64 needs 120);
        // such a record is a droppable stub only if its terminated name starts with a
        // ReportStubBlock stub prefix.
        if (nativeSize > int.MaxValue || codeLoadFixedSize + (int)nativeSize > recordSize)
        {
            int nameEnd = Array.IndexOf(data, (byte)0, nameOffset, recordEnd - nameOffset);
            if (nameEnd < 0)
                return CodeLoadRecordStatus.Invalid;

            string methodName = Encoding.UTF8.GetString(data, nameOffset, nameEnd - nameOffset);
            if (!IsDotnetStubWithoutCodeBytes(methodName))
                return CodeLoadRecordStatus.Invalid;

            return CodeLoadRecordStatus.DotnetStubWithoutCodeBytes;
        }

        // Code occupies the tail: recordSize 120 and nativeSize 32 put it at 88, so the name's NUL
        // must lie within 56..87.
        int nativeCodeOffset = recordOffset + recordSize - (int)nativeSize;
        if (nativeCodeOffset <= nameOffset)
            return CodeLoadRecordStatus.Invalid;

        if (Array.IndexOf(data, (byte)0, nameOffset, nativeCodeOffset - nameOffset) < 0)
            return CodeLoadRecordStatus.Invalid;

        key = new CodeLoadKey(nativeAddress, nativeSize, codeIndex, timestamp);
        return CodeLoadRecordStatus.Parsed;
    }

    private static bool IsDotnetStubWithoutCodeBytes(string methodName) =>
        methodName.StartsWith("stub ReportStubBlock<", StringComparison.Ordinal) ||
        methodName.StartsWith("stub<ReportStubBlock<", StringComparison.Ordinal);

    /// <summary>
    /// Record layout: a 32-byte prefix of type, total size, timestamp, code address and entry
    /// count, followed by the entries back to back.
    /// </summary>
    private static void WriteCodeDebugInfoRecord(Stream output, SourceMappedNativeRange sourceMappedRange, ulong timestamp)
    {
        byte[][] offsets = sourceMappedRange.Offsets.Select(BuildCodeDebugInfoEntry).ToArray();
        int size = 32 + offsets.Sum(entry => entry.Length);
        byte[] header = new byte[size];
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(0, 4), (uint)JitdumpRecordType.CodeDebugInfo);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(4, 4), (uint)size);
        BinaryPrimitives.WriteUInt64LittleEndian(header.AsSpan(8, 8), timestamp);
        BinaryPrimitives.WriteUInt64LittleEndian(header.AsSpan(16, 8), sourceMappedRange.CodeLoadRecord.NativeAddress);
        BinaryPrimitives.WriteUInt64LittleEndian(header.AsSpan(24, 8), (ulong)offsets.Length);

        int dst = 32;
        foreach (byte[] entry in offsets)
        {
            Array.Copy(entry, 0, header, dst, entry.Length);
            dst += entry.Length;
        }

        output.Write(header);
    }

    private static byte[] BuildCodeDebugInfoEntry(SourceMappedNativeOffset sourceMappedOffset)
    {
        byte[] pathBytes = Encoding.UTF8.GetBytes(sourceMappedOffset.SourceFile);
        // Entry: 8-byte address, 4-byte line, a 4-byte field written as zero, UTF-8 path, and one
        // extra zero byte as terminator, so "a.cs" gives 16 + 4 + 1 = 21 bytes.
        byte[] entry = new byte[16 + pathBytes.Length + 1];
        BinaryPrimitives.WriteUInt64LittleEndian(entry.AsSpan(0, 8), sourceMappedOffset.NativeAddress);
        BinaryPrimitives.WriteInt32LittleEndian(entry.AsSpan(8, 4), sourceMappedOffset.SourceLine);
        BinaryPrimitives.WriteInt32LittleEndian(entry.AsSpan(12, 4), 0);
        Array.Copy(pathBytes, 0, entry, 16, pathBytes.Length);
        return entry;
    }

    /// <summary>
    /// Value equality over all four fields decides which code-load record matches a source-mapped
    /// range.
    /// </summary>
    private readonly record struct CodeLoadKey(ulong NativeAddress, ulong NativeSize, ulong CodeIndex, ulong Timestamp);
}
