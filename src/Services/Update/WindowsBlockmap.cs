/*
 * Parses a blockmap, which is gzip-packed or plain JSON, into an ordered list of back-to-back
 * chunks, each with an offset, a size and a checksum. It then rebuilds a target setup file from a
 * base file already on disk. Chunks whose checksum and size also occur in the base map are copied
 * from the base file. Each run of other chunks is fetched from the setup URL with a single HTTP
 * range request. Both maps must come from Parse, and the base file's length must match its map's
 * size.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace PrisaVan.Services.Update;

internal sealed class WindowsBlockmap
{
    internal IReadOnlyList<Chunk> Chunks { get; }

    internal long Size { get; }

    private WindowsBlockmap(List<Chunk> chunks, long size)
    {
        Chunks = chunks;
        Size = size;
    }

    /// <summary>
    /// Liest eine Blockmap des Setups (gzip-gepacktes JSON: <c>files[]</c> mit <c>offset</c>,
    /// <c>checksums</c> und <c>sizes</c>); null, wenn sie unlesbar ist oder ihre Bloecke nicht
    /// lueckenlos genau <paramref name="size"/> Bytes abdecken.
    /// </summary>
    internal static WindowsBlockmap? Parse(byte[] bytes, long size)
    {
        try
        {
            // The bytes 0x1f 0x8b are the gzip magic number; without them the bytes are read as
            // plain JSON.
            using var roh = new MemoryStream(bytes);
            using Stream quelle = bytes.Length > 1 && bytes[0] == 0x1f && bytes[1] == 0x8b
                ? new GZipStream(roh, CompressionMode.Decompress)
                : roh;
            using var dokument = JsonDocument.Parse(quelle);
            var chunks = new List<Chunk>();
            var offset = 0L;
            foreach (var datei in dokument.RootElement.GetProperty("files").EnumerateArray())
            {
                var pruefsummen = datei.GetProperty("checksums");
                var groessen = datei.GetProperty("sizes");
                // Each file entry must start where the previous one ended, so a first file at
                // offset 0 with sizes 100 and 50 forces the next file's offset to be 150.
                if (datei.GetProperty("offset").GetInt64() != offset
                    || pruefsummen.GetArrayLength() != groessen.GetArrayLength())
                {
                    return null;
                }

                for (var i = 0; i < groessen.GetArrayLength(); i++)
                {
                    var groesse = groessen[i].GetInt32();
                    var pruefsumme = pruefsummen[i].GetString();
                    // One chunk with a non-positive size or an empty checksum rejects the whole
                    // map.
                    if (groesse <= 0 || string.IsNullOrEmpty(pruefsumme))
                    {
                        return null;
                    }

                    chunks.Add(new Chunk(offset, groesse, pruefsumme));
                    offset += groesse;
                }
            }

            // An empty map, or chunks summing to anything other than size, yields null.
            return chunks.Count > 0 && offset == size ? new WindowsBlockmap(chunks, size) : null;
        }
        catch (Exception ex) when (ex is JsonException or InvalidDataException or KeyNotFoundException
                                       or InvalidOperationException or FormatException)
        {
            // Missing properties, wrong JSON value types or corrupt gzip data make the map
            // unreadable instead of throwing.
            return null;
        }
    }

    internal static async Task<bool> ReconstructAsync(
        HttpClient client,
        string setupUrl,
        string baseFile,
        WindowsBlockmap baseMap,
        WindowsBlockmap targetMap,
        string targetFile,
        CancellationToken ct)
    {
        // Base offsets are only meaningful if the file on disk has exactly the size the base map
        // describes.
        if (!File.Exists(baseFile) || new FileInfo(baseFile).Length != baseMap.Size)
        {
            return false;
        }

        var baseOffsets = new Dictionary<(string Checksum, int Size), long>();
        foreach (var chunk in baseMap.Chunks)
        {
            // For duplicate checksum and size pairs, TryAdd keeps the first offset.
            baseOffsets.TryAdd((chunk.Checksum, chunk.Size), chunk.Offset);
        }

        await using var source = new FileStream(baseFile, FileMode.Open, FileAccess.Read, FileShare.Read, 131072, true);
        await using var target = new FileStream(targetFile, FileMode.Create, FileAccess.Write, FileShare.None, 131072, true);
        var buffer = new byte[32768];
        var index = 0;
        while (index < targetMap.Chunks.Count)
        {
            var chunk = targetMap.Chunks[index];
            // The target is written strictly in targetMap order, so known chunks are copied by
            // seeking the base file to their stored offset.
            if (baseOffsets.TryGetValue((chunk.Checksum, chunk.Size), out var baseOffset))
            {
                source.Position = baseOffset;
                if (!await CopyExactAsync(source, target, buffer, chunk.Size, ct))
                {
                    return false;
                }

                index++;
                continue;
            }

            // Consecutive chunks absent from the base form one download; missing chunks of 100 and
            // 50 bytes at offset 400 request bytes 400-549.
            var start = chunk.Offset;
            var length = 0L;
            var end = index;
            while (end < targetMap.Chunks.Count)
            {
                var missing = targetMap.Chunks[end];
                if (baseOffsets.ContainsKey((missing.Checksum, missing.Size)))
                {
                    break;
                }

                length += missing.Size;
                end++;
            }

            using var request = new HttpRequestMessage(HttpMethod.Get, setupUrl);
            request.Headers.Range = new RangeHeaderValue(start, start + length - 1);
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            var range = response.Content.Headers.ContentRange;
            // A plain 200 reply, a shifted range or a different total file size all abort
            // reconstruction.
            if (response.StatusCode != HttpStatusCode.PartialContent
                || range == null
                || range.From != start
                || range.To != start + length - 1
                || range.Length != targetMap.Size)
            {
                return false;
            }

            await using var body = await response.Content.ReadAsStreamAsync(ct);
            // The body must hold exactly length bytes; a single extra byte fails the run.
            if (!await CopyExactAsync(body, target, buffer, length, ct)
                || await body.ReadAsync(buffer.AsMemory(0, 1), ct) != 0)
            {
                return false;
            }

            index = end;
        }

        await target.FlushAsync(ct);
        // On false, targetFile may hold a partly written result.
        return target.Length == targetMap.Size;
    }

    /// <summary>
    /// Copies exactly length bytes in reads of at most the buffer size, returning false if the
    /// source ends early; 70000 bytes with a 32768-byte buffer takes reads of at most 32768, 32768
    /// and 4464.
    /// </summary>
    private static async Task<bool> CopyExactAsync(Stream source, Stream target, byte[] buffer, long length, CancellationToken ct)
    {
        while (length > 0)
        {
            var read = await source.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, length)), ct);
            if (read == 0)
            {
                return false;
            }

            await target.WriteAsync(buffer.AsMemory(0, read), ct);
            length -= read;
        }

        return true;
    }

    /// <summary>
    /// ToHexString produces uppercase, so the ignore-case comparison also accepts lowercase
    /// expected hashes.
    /// </summary>
    internal static bool HashMatches(byte[] bytes, string expectedHex) =>
        string.Equals(Convert.ToHexString(SHA256.HashData(bytes)), expectedHex, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Offset is the chunk's position within the file its map describes.
    /// </summary>
    internal sealed record Chunk(long Offset, int Size, string Checksum);
}
