/*
 * Reads a jitdump file in one forward pass. It checks the file header, then uses the header-size
 * field at offset 8 to jump past it. It walks the records that follow, each starting with a
 * 16-byte header, and parses only code-load records into method name, address, size, code index
 * and timestamp, seeking over all others. Structural errors in the record stream stop the walk and
 * return what was parsed so far with an error message. Bad or stub code-load records are only
 * counted and reported as one combined warning.
 */
using System.Buffers.Binary;
using System.Text;

namespace Jitdump.Dotnet;

internal class JitdumpFileReader
{
    public virtual JitdumpCodeLoadReadResult ReadCodeLoadRecords(string path)
    {
        using var fileStream = File.OpenRead(path);
        // Files shorter than the 40 bytes read as the header below are rejected first, so
        // ReadExactly is never asked for more than the file holds.
        if (fileStream.Length < 40)
        {
            return new JitdumpCodeLoadReadResult(
                path,
                0,
                Array.Empty<JitdumpCodeLoadRecord>(),
                $"Jitdump file is too small: {fileStream.Length} bytes.");
        }

        var headerSize = BinaryPrimitives.ReadUInt32LittleEndian(
            JitdumpFileIO.ReadExactly(fileStream, 40).AsSpan(8, 4));
        // The declared header size must cover the 40 bytes just read and may not point past the
        // end of the file; a 60-byte header in a 50-byte file is rejected.
        if (headerSize < 40 || headerSize > (ulong)fileStream.Length)
        {
            return new JitdumpCodeLoadReadResult(
                path,
                0,
                Array.Empty<JitdumpCodeLoadRecord>(),
                $"Invalid jitdump header size: {headerSize}.");
        }

        fileStream.Position = headerSize;
        var recordCount = 0;
        var codeLoadRecords = new List<JitdumpCodeLoadRecord>();
        var skippedStubRecords = 0;
        var invalidRecords = 0;
        // Stops when fewer than 16 bytes remain; any leftover bytes are then caught by the
        // trailing-bytes check after the loop.
        while (fileStream.Position + 16 <= fileStream.Length)
        {
            var recordOffset = fileStream.Position;
            var recordHeader = JitdumpFileIO.ReadExactly(fileStream, 16);
            var id = BinaryPrimitives.ReadUInt32LittleEndian(recordHeader.AsSpan(0, 4));
            var size = BinaryPrimitives.ReadUInt32LittleEndian(recordHeader.AsSpan(4, 4));
            // A size below 16 would not cover its own header and could stall the loop, and one
            // beyond the remaining bytes would seek past the end; either ends the walk, keeping
            // the records collected so far.
            if (size < 16 ||
                size > (ulong)fileStream.Length - (ulong)recordOffset)
            {
                return new JitdumpCodeLoadReadResult(
                    path,
                    recordCount,
                    codeLoadRecords,
                    $"Invalid jitdump record at offset {recordOffset}: id={id}, size={size}.");
            }

            if (id == (uint)JitdumpRecordType.CodeLoad)
            {
                // Such a size cannot be cast to int for ReadRecordBytes, so the record is seeked
                // over and counted as invalid instead of ending the walk.
                if (size > int.MaxValue)
                {
                    invalidRecords++;
                    fileStream.Position = recordOffset + size;
                    // Incremented here because continue skips the shared increment at the end of
                    // the loop body.
                    recordCount++;
                    continue;
                }

                // The record is read from offset 0, so offsets inside ReadCodeLoadRecord count
                // from the record start, header included.
                var result = ReadCodeLoadRecord(
                    JitdumpFileIO.ReadRecordBytes(fileStream, recordHeader, (int)size),
                    0,
                    (int)size);
                if (result.Status == CodeLoadRecordStatus.DotnetStubWithoutCodeBytes)
                {
                    skippedStubRecords++;
                }
                else if (result.Status == CodeLoadRecordStatus.Invalid)
                {
                    invalidRecords++;
                }
                else if (result.Record is not null)
                {
                    codeLoadRecords.Add(result.Record);
                }
            }
            else
            {
                // Other record types are skipped by seeking to their end, using the size already
                // checked against the file length.
                fileStream.Position = recordOffset + size;
            }

            recordCount++;
        }

        // Reached only when the loop stopped with 1 to 15 unparsed bytes left.
        if (fileStream.Position != fileStream.Length)
        {
            return new JitdumpCodeLoadReadResult(
                path,
                recordCount,
                codeLoadRecords,
                $"Jitdump file has trailing bytes: parsed {fileStream.Position} bytes of {fileStream.Length}.");
        }

        var warnings = new List<string>();
        if (skippedStubRecords > 0)
        {
            warnings.Add(
                $"Skipped {skippedStubRecords} .NET stub JIT_CODE_LOAD record(s) without embedded native code bytes.");
        }

        if (invalidRecords > 0)
        {
            warnings.Add($"Skipped {invalidRecords} invalid JIT_CODE_LOAD record(s).");
        }

        // Null means no code-load record was skipped; otherwise both notes are joined with a
        // space.
        var warning = warnings.Count == 0 ? null : string.Join(" ", warnings);
        return new JitdumpCodeLoadReadResult(path, recordCount, codeLoadRecords, warning);
    }

    /// <summary>
    /// Layout past the 16-byte header: pid and tid, vma at 24, code address at 32, code size at 40
    /// and code index at 48; then the NUL-terminated name and the code bytes fill the rest.
    /// </summary>
    private static CodeLoadRecordResult ReadCodeLoadRecord(byte[] data, int recordOffset, int recordSize)
    {
        // The fixed fields end after the code index at 56, where the method name begins.
        const int fixedSize = 56;
        if (recordSize < fixedSize)
        {
            return new CodeLoadRecordResult(CodeLoadRecordStatus.Invalid, null);
        }

        var timestamp = BinaryPrimitives.ReadUInt64LittleEndian(
            data.AsSpan(recordOffset + 8, 8));
        var nativeAddress = BinaryPrimitives.ReadUInt64LittleEndian(
            data.AsSpan(recordOffset + 32, 8));
        var nativeSize = BinaryPrimitives.ReadUInt64LittleEndian(
            data.AsSpan(recordOffset + 40, 8));
        var codeIndex = BinaryPrimitives.ReadUInt64LittleEndian(
            data.AsSpan(recordOffset + 48, 8));

        var methodNameStart = recordOffset + fixedSize;
        // Clamps the name search to both the record and the buffer.
        var searchEnd = Math.Min(recordOffset + recordSize, data.Length);

        int codeStart;
        // If the declared code size fits, the code bytes fill the record's tail and the name must
        // end before them; recordSize 100 with nativeSize 30 gives codeStart 70, so the name
        // terminator is searched in bytes 56 to 69.
        if (nativeSize <= int.MaxValue && fixedSize + (int)nativeSize <= recordSize)
        {
            codeStart = recordOffset + recordSize - (int)nativeSize;
            // At least one byte must lie between the fixed fields and the code for the name
            // terminator; recordSize 100 with nativeSize 44 gives codeStart 56 and is invalid.
            if (codeStart <= methodNameStart)
            {
                return new CodeLoadRecordResult(CodeLoadRecordStatus.Invalid, null);
            }
        }
        else
        {
            // The code size exceeds the record, which is accepted only for a stub whose name
            // matches the prefixes checked below.
            var methodTerminator = Array.IndexOf(data, (byte)0, methodNameStart, searchEnd - methodNameStart);
            if (methodTerminator < 0)
            {
                return new CodeLoadRecordResult(CodeLoadRecordStatus.Invalid, null);
            }

            if (!IsDotnetStubWithoutCodeBytes(Encoding.UTF8.GetString(data, methodNameStart, methodTerminator - methodNameStart)))
            {
                return new CodeLoadRecordResult(CodeLoadRecordStatus.Invalid, null);
            }

            return new CodeLoadRecordResult(CodeLoadRecordStatus.DotnetStubWithoutCodeBytes, null);
        }

        // A name whose terminator is not found before the code bytes makes the record invalid.
        var methodNameTerminator = Array.IndexOf(data, (byte)0, methodNameStart, codeStart - methodNameStart);
        if (methodNameTerminator < 0)
        {
            return new CodeLoadRecordResult(CodeLoadRecordStatus.Invalid, null);
        }

        var methodName = Encoding.UTF8.GetString(data, methodNameStart, methodNameTerminator - methodNameStart);

        return new CodeLoadRecordResult(
            CodeLoadRecordStatus.Parsed,
            new JitdumpCodeLoadRecord(methodName, nativeAddress, nativeSize, codeIndex, timestamp));
    }

    /// <summary>
    /// Ordinal prefix test on two name forms; any other name whose code size overflows its record
    /// is treated as invalid.
    /// </summary>
    private static bool IsDotnetStubWithoutCodeBytes(string methodName) =>
        methodName.StartsWith("stub ReportStubBlock<", StringComparison.Ordinal) ||
        methodName.StartsWith("stub<ReportStubBlock<", StringComparison.Ordinal);
}

/// <summary>
/// Record is set only when Status is Parsed.
/// </summary>
internal sealed record CodeLoadRecordResult(
    CodeLoadRecordStatus Status,
    JitdumpCodeLoadRecord? Record);

/// <summary>
/// RecordCount counts every record walked, of any type, while CodeLoadRecords holds only parsed
/// code-load records; Warning holds either the error that stopped parsing or the skipped-record
/// summary.
/// </summary>
internal sealed record JitdumpCodeLoadReadResult(
    string Path,
    int RecordCount,
    IReadOnlyList<JitdumpCodeLoadRecord> CodeLoadRecords,
    string? Warning)
{
    public int CodeLoadRecordCount => CodeLoadRecords.Count;
}

internal sealed record JitdumpCodeLoadRecord(
    string MethodName,
    ulong NativeAddress,
    ulong NativeSize,
    ulong CodeIndex,
    ulong Timestamp = 0)
{
    /// <summary>
    /// Half-open range: address 0x1000 with size 0x20 contains 0x101F but not 0x1020.
    /// </summary>
    public bool Contains(ulong nativeAddress) =>
        nativeAddress >= NativeAddress &&
        nativeAddress < NativeAddress + NativeSize;
}
