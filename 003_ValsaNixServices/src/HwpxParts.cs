using System.IO;
using System.Linq;

namespace ValsaNix.Services;

/// <summary>HWPX 묶음의 부분 파일을 이름으로 연다.</summary>
public abstract class HwpxParts
{
    public abstract IEnumerable<string> Names { get; }
    public abstract Stream? Open(string name);

    /// <summary>실제 파일</summary>
    public sealed class Zip(System.IO.Compression.ZipArchive zip) : HwpxParts
    {
        public override IEnumerable<string> Names => zip.Entries.Select(e => e.FullName);
        /// <summary>
        /// Lookup is by exact entry name; an absent entry gives null, not an exception.
        /// </summary>
        public override Stream? Open(string name) => zip.GetEntry(name)?.Open();
    }

    /// <summary>메모리에 든 부분 파일들. 없는 이름은 null 을 낸다.</summary>
    public sealed class Memory(IReadOnlyList<(string Name, byte[] Data)> parts) : HwpxParts
    {
        public IReadOnlyList<(string Name, byte[] Data)> Parts { get; } = parts;
        public override IEnumerable<string> Names => Parts.Select(p => p.Name);
        public override Stream? Open(string name)
        {
            // For a missing name, FirstOrDefault returns the default tuple, whose Data is null.
            // With duplicate names, the first one wins.
            var data = Parts.FirstOrDefault(p => p.Name == name).Data;
            // The stream wraps the stored array and cannot be written to.
            return data is null ? null : new MemoryStream(data, writable: false);
        }

        /// <summary>HWPX 파일로 쓴다 — <c>mimetype</c> 다음에 부분 파일들을 차례로 넣는다.</summary>
        public void WriteZip(string path)
        {
            using var zip = System.IO.Compression.ZipFile.Open(path, System.IO.Compression.ZipArchiveMode.Create);
            // HWPX는 mimetype을 압축하지 않은 채 맨 앞에 둔다
            using (var entry = zip.CreateEntry("mimetype", System.IO.Compression.CompressionLevel.NoCompression).Open())
            {
                entry.Write("application/hwp+zip"u8);
            }
            // Parts are written in list order after mimetype.
            foreach (var (name, data) in Parts)
            {
                using var entry = zip.CreateEntry(name, System.IO.Compression.CompressionLevel.Fastest).Open();
                entry.Write(data);
            }
        }
    }
}
