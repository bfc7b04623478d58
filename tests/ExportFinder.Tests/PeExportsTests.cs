using System.Collections.Immutable;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;

namespace ExportFinder.Tests;

public class PeExportsTests
{
    [Theory]
    [InlineData(Machine.Amd64)] // PE32+
    [InlineData(Machine.I386)]  // PE32
    public void Read_lists_named_ordinal_only_and_forwarded_exports_in_ordinal_order(Machine machine)
    {
        var image = new ExportingImage(machine);
        string path = image.Write();

        var rows = PeExports.Read(path).Select(r => (r.Ordinal, r.Rva, r.Name, r.Forwarder));

        (int, uint, string, string)[] expected =
        [
            (5, 0x1000, "Alpha", ""),
            (6, 0x1010, "Beta", ""),
            (8, 0x1030, "", ""),
            (9, (uint)image.ForwarderRva, "Heap", "NTDLL.RtlAllocateHeap"),
        ];
        Assert.Equal(expected, rows);
        Assert.Equal(PeExports.Read(path).Select(r => r.Name), PeExports.TryRead(path).Select(r => r.Name));
    }

    [Fact]
    public void An_image_without_an_export_directory_gives_no_rows()
    {
        Assert.Empty(PeExports.Read(typeof(PeExports).Assembly.Location));
    }

    [Fact]
    public void Files_that_are_not_whole_PE_images_throw_PeFormatException_and_TryRead_gives_no_rows()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        string text = Path.Combine(dir, "x.dll");
        File.WriteAllText(text, "This is a text file, not a PE image.");
        // The headers survive, the export section they point at does not.
        string cut = new ExportingImage(Machine.Amd64).Write();
        File.WriteAllBytes(cut, File.ReadAllBytes(cut)[..0x200]);

        foreach (string path in new[] { text, cut })
        {
            Assert.Throws<PeFormatException>(() => PeExports.Read(path));
            Assert.Empty(PeExports.TryRead(path));
        }
        Assert.Throws<FileNotFoundException>(() => PeExports.Read(Path.Combine(dir, "missing.dll")));
    }

    /// <summary>
    /// A DLL whose one section holds an export directory with ordinal base 5: Alpha and Beta by
    /// name, an empty slot, one export by ordinal only, and Heap forwarded to NTDLL.
    /// </summary>
    private sealed class ExportingImage(Machine machine) : PEBuilder(
        new PEHeaderBuilder(machine, imageCharacteristics: Characteristics.Dll | Characteristics.ExecutableImage), null)
    {
        private int _dirRva, _dirSize;

        public int ForwarderRva { get; private set; }

        public string Write()
        {
            var blob = new BlobBuilder();
            Serialize(blob);
            string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "exports.dll");
            File.WriteAllBytes(path, blob.ToArray());
            return path;
        }

        protected override ImmutableArray<Section> CreateSections()
            => [new Section(".edata", SectionCharacteristics.ContainsInitializedData | SectionCharacteristics.MemRead)];

        protected override BlobBuilder SerializeSection(string name, SectionLocation location)
        {
            int start = location.RelativeVirtualAddress;
            // After the 40-byte directory come 5 function RVAs, 3 name RVAs, 3 ushort name
            // ordinals, then the strings. With start 0x2000 these begin at 0x2028, 0x203C, 0x2048
            // and 0x204E.
            int functions = start + 40, names = functions + 5 * 4, nameOrdinals = names + 3 * 4;
            string[] strings = ["exports.dll", "Alpha", "Beta", "Heap", "NTDLL.RtlAllocateHeap"];
            var at = new int[strings.Length];
            // Each string takes its length plus a zero byte, so "exports.dll" at 0x204E puts
            // "Alpha" at 0x205A.
            for (int i = 0, rva = nameOrdinals + 3 * 2; i < strings.Length; rva += strings[i].Length + 1, i++)
                at[i] = rva;
            ForwarderRva = at[4];

            var b = new BlobBuilder();
            b.WriteInt32(0); b.WriteInt32(0); b.WriteInt32(0); b.WriteInt32(at[0]);
            // Ordinal base 5, five functions, three names. The three zero words before the DLL
            // name are characteristics, timestamp and version.
            b.WriteInt32(5); b.WriteInt32(5); b.WriteInt32(3);
            b.WriteInt32(functions); b.WriteInt32(names); b.WriteInt32(nameOrdinals);
            // RVA 0 leaves ordinal 7 empty. The last RVA points inside the export directory, which
            // marks a forwarder string.
            foreach (int rva in new[] { 0x1000, 0x1010, 0, 0x1030, ForwarderRva }) b.WriteInt32(rva);
            foreach (int i in new[] { 1, 2, 3 }) b.WriteInt32(at[i]);
            // Name ordinals index the function table: Alpha is 5, Beta is 6 and Heap is 9. Index 3
            // has no name and gives ordinal 8.
            foreach (ushort index in new ushort[] { 0, 1, 4 }) b.WriteUInt16(index);
            foreach (string s in strings) { b.WriteUTF8(s); b.WriteByte(0); }
            (_dirRva, _dirSize) = (start, b.Count);
            return b;
        }

        protected override PEDirectoriesBuilder GetDirectories()
            => new() { ExportTable = new DirectoryEntry(_dirRva, _dirSize) };
    }
}
