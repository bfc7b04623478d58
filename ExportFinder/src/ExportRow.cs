namespace ExportFinder;

/// <summary>One row of the export table.</summary>
public sealed class ExportRow
{
    public int Ordinal { get; init; }

    /// <summary>RVA of the export. For a forwarder this is still the RVA of the forwarder string.</summary>
    public uint Rva { get; init; }

    public string Name { get; init; } = "";

    /// <summary>Non-empty when the export is a forwarder ("OTHERDLL.OtherExport").</summary>
    public string Forwarder { get; init; } = "";

    /// <summary>The DLL the export was found in — only filled in for Search All results.</summary>
    public string DllName { get; set; } = "";

    public string DllPath { get; set; } = "";

    public string OrdinalText => "#" + Ordinal;
    /// <summary>
    /// Forwarders show "forwarder" instead of the address; others show eight hex digits, e.g.
    /// "0x0001A2B0".
    /// </summary>
    public string RvaText => Forwarder.Length > 0 ? "forwarder" : "0x" + Rva.ToString("X8");
    /// <summary>
    /// Placeholder for exports that only have an ordinal.
    /// </summary>
    public string DisplayName => Name.Length > 0 ? Name : "(ordinal only)";
    public bool IsNamed => Name.Length > 0;
}
