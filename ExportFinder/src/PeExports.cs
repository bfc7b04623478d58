using System.IO;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;

namespace ExportFinder;

/// <summary>Thrown when a file is not a PE image or its export tables are damaged.</summary>
public sealed class PeFormatException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>Reads the export table of a PE32 or PE32+ image.</summary>
public static class PeExports
{
    /// <summary>
    /// One row per non-zero export address, in ordinal order; an address exported under several
    /// names gives a row per name. An image without an export directory gives no rows.
    /// </summary>
    public static List<ExportRow> Read(string path)
    {
        // The reader maps or reads only the headers and the sections it is asked for.
        using var pe = new PEReader(File.OpenRead(path));
        try { return ReadExports(pe); }
        catch (BadImageFormatException ex) { throw new PeFormatException("not a valid PE image (" + ex.Message + ")", ex); }
    }

    /// <summary>The same rows as Read, or none when the file can't be read for any reason.</summary>
    public static List<ExportRow> TryRead(string path)
    {
        try { return Read(path); }
        catch { return new List<ExportRow>(); }
    }

    private static List<ExportRow> ReadExports(PEReader pe)
    {
        var rows = new List<ExportRow>();
        var header = pe.PEHeaders.PEHeader ?? throw new PeFormatException("not a PE image.");
        var dir = header.ExportTableDirectory;
        if (dir.RelativeVirtualAddress == 0 || dir.Size == 0) return rows;

        // IMAGE_EXPORT_DIRECTORY: the ordinal base, the two counts and the three table RVAs
        // follow the characteristics, time stamp, version and name RVA.
        var d = At(pe, (uint)dir.RelativeVirtualAddress);
        d.Offset = 16;
        int ordinalBase = d.ReadInt32();
        uint functionCount = d.ReadUInt32(), nameCount = d.ReadUInt32();
        uint functionsRva = d.ReadUInt32(), namesRva = d.ReadUInt32(), nameOrdinalsRva = d.ReadUInt32();

        var names = new Dictionary<uint, List<string>>();
        var namePointers = At(pe, namesRva);
        var nameOrdinals = At(pe, nameOrdinalsRva);
        for (uint i = 0; i < nameCount; i++)
        {
            string name = ReadString(pe, namePointers.ReadUInt32());
            uint index = nameOrdinals.ReadUInt16();
            if (!names.TryGetValue(index, out var list)) names[index] = list = new List<string>();
            list.Add(name);
        }

        var functions = At(pe, functionsRva);
        for (uint i = 0; i < functionCount; i++)
        {
            uint rva = functions.ReadUInt32();
            if (rva == 0) continue;
            // An address inside the export directory itself holds a forwarder string, not code.
            string forwarder = rva - (uint)dir.RelativeVirtualAddress < (uint)dir.Size ? ReadString(pe, rva) : "";
            int ordinal = ordinalBase + (int)i;
            foreach (string name in names.TryGetValue(i, out var list) ? list : [""])
                rows.Add(new ExportRow { Ordinal = ordinal, Rva = rva, Name = name, Forwarder = forwarder });
        }
        return rows;
    }

    /// <summary>A reader at the RVA; empty, so that any read throws, when no section holds it.</summary>
    private static BlobReader At(PEReader pe, uint rva)
        => (rva <= int.MaxValue ? pe.GetSectionData((int)rva) : default).GetReader();

    private static string ReadString(PEReader pe, uint rva)
    {
        var r = At(pe, rva);
        int length = r.IndexOf(0);
        if (length < 0) throw new PeFormatException($"unterminated string at RVA 0x{rva:X8}.");
        return r.ReadUTF8(length);
    }
}
