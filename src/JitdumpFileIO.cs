/*
 * Static helpers that read fixed-length byte blocks from a stream and fail rather than return
 * short data.
 */
using System;
using System.IO;

namespace Jitdump.Dotnet;

internal static class JitdumpFileIO
{
    /// <summary>
    /// The already-consumed header bytes go first, so an 8-byte header with recordSize 40 leads to
    /// 32 more bytes being read, and Stream.ReadExactly throws if the stream ends first.
    /// </summary>
    internal static byte[] ReadRecordBytes(Stream input, byte[] recordHeader, int recordSize)
    {
        var buffer = new byte[recordSize];
        Array.Copy(recordHeader, buffer, recordHeader.Length);
        input.ReadExactly(buffer, recordHeader.Length, recordSize - recordHeader.Length);
        return buffer;
    }

    internal static byte[] ReadExactly(Stream input, int byteCount)
    {
        var bytes = new byte[byteCount];
        input.ReadExactly(bytes);
        return bytes;
    }
}
