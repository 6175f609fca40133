using System.Buffers.Binary;
using System.Text;

namespace Tempo.Core;
public sealed partial class Media
{
    /// <summary>
    /// Reads the MP4 box headers, never the media data. ffprobe shows a CENC-encrypted file's
    /// tracks as plain avc1/mp4a, so only the box tree tells: for example, an encv entry in
    /// moov/trak/mdia/minf/stbl/stsd, an avc1 entry holding sinf, or a pssh in moov. A box cut
    /// short ends the walk, so a damaged file is left for ffprobe's checks to judge.
    /// </summary>
    private static bool HasProtection(string path)
    {
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        byte[] Read(long at, int count) { var bytes = new byte[count]; file.Position = at; file.ReadAtLeast(bytes, count, false); return bytes; }
        IEnumerable<(string Type, long Body, long End)> Boxes(long start, long end)
        {
            // A size of 1 puts a 64-bit size after the type, and 0 runs to the end of the parent.
            for (long at = start; at + 8 <= end;)
            {
                var header = Read(at, 16);
                long size = BinaryPrimitives.ReadUInt32BigEndian(header), body = at + 8;
                if (size == 1) { size = (long)BinaryPrimitives.ReadUInt64BigEndian(header.AsSpan(8)); body += 8; }
                else if (size == 0) size = end - at;
                if (size < body - at || size > end - at) yield break;
                yield return (Encoding.ASCII.GetString(header, 4, 4), body, at + size);
                at += size;
            }
        }
        string handler = "";
        bool Protected(long start, long end)
        {
            foreach (var (type, body, boxEnd) in Boxes(start, end))
            {
                if (type is "pssh" or "senc") return true;
                // hdlr precedes minf, so the handler is known before that track's stsd is read.
                if (type == "hdlr") handler = Encoding.ASCII.GetString(Read(body + 8, 4));
                if (type is "moov" or "trak" or "mdia" or "minf" or "stbl" or "moof" or "traf" && Protected(body, boxEnd)) return true;
                if (type != "stsd") continue;
                foreach (var (entry, entryBody, entryEnd) in Boxes(body + 8, boxEnd))
                {
                    if (entry is "encv" or "enca") return true;
                    // A sample entry's own fields come before its boxes: 8 bytes, then 70 for
                    // video, or 20 for sound, which version 1 grows by 16 and version 2 by 36.
                    int version = handler == "soun" ? BinaryPrimitives.ReadUInt16BigEndian(Read(entryBody + 8, 2)) : 0;
                    long children = entryBody + (handler == "vide" ? 78 : 28 + (version == 1 ? 16 : version == 2 ? 36 : 0));
                    if (handler is "vide" or "soun" && Boxes(children, entryEnd).Any(box => box.Type == "sinf")) return true;
                }
            }
            return false;
        }
        return Boxes(0, file.Length).Any(box => box.Type is "moov" or "moof" && Protected(box.Body, box.End));
    }
}
