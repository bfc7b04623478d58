using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;

namespace ExportFinderSetup;

/// <summary>
/// Self-contained install logic. The built ExportFinder payload (msbuild output)
/// is embedded into this assembly as the resource "payload.zip"; this copies it
/// into the chosen folder. No network access required.
/// </summary>
internal static class Setup
{
    public const string AppName = "ExportFinder";
    public const string Vendor = "EvdaLinInc";

    public static string DefaultDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Vendor, AppName);

    [STAThread]
    static int Main(string[] args)
    {
        bool silent = args.Any(a => a.Equals("/S", StringComparison.OrdinalIgnoreCase));
        // "/D=" with nothing after it yields an empty string, which falls back to DefaultDir on
        // the next line.
        string? customDir = args.FirstOrDefault(a => a.StartsWith("/D=", StringComparison.OrdinalIgnoreCase))?[3..];
        string target = !string.IsNullOrWhiteSpace(customDir) ? customDir : DefaultDir;

        if (silent)
        {
            try
            {
                // No progress or status sinks are given, so silent mode reports only through the
                // exit code and stderr.
                InstallCore(true, target);
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"{AppName} install failed: {ex.Message}");
                // 2 marks a silent-mode failure, separate from the 1 the window returns on cancel.
                return 2;
            }
        }

        var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
        var win = new InstallerWindow(target);
        app.Run(win);
        return win.ExitCode;
    }

    /// <summary>
    /// Extracts the embedded payload to the target directory, reporting fractional
    /// progress and a status line. Returns the installed ExportFinder.exe path.
    /// </summary>
    public static string InstallCore(bool silent, string dest,
        IProgress<double>? progress = null, IProgress<string>? status = null)
    {
        status?.Report("Preparing…");
        Directory.CreateDirectory(dest);

        using Stream payload = Assembly.GetExecutingAssembly()
                                       .GetManifestResourceStream("payload.zip")
            ?? throw new InvalidOperationException("installer payload is missing.");
        using var zip = new ZipArchive(payload, ZipArchiveMode.Read);

        // Uncompressed bytes summed across all entries. The floor of 1 avoids dividing by zero for
        // an empty payload.
        long total = Math.Max(1, zip.Entries.Sum(e => e.Length));
        long done = 0;
        foreach (var entry in zip.Entries)
        {
            string full = Path.Combine(dest, entry.FullName);
            // Parent folders are created before directory entries are skipped, so empty folders in
            // the archive still exist on disk.
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            if (entry.Name.Length == 0) continue; // directory entry
            status?.Report($"Installing {entry.Name}…");
            ExtractFile(entry, full, n =>
            {
                done += n;
                // Clamped to 1.0 in case the bytes read exceed the declared entry lengths.
                progress?.Report(Math.Min(1.0, (double)done / total));
            });
        }

        // Start-Menu shortcut only.
        status?.Report("Creating Start-Menu shortcut…");
        // The exe path is returned even if the payload did not contain it. The shortcut and Launch
        // both rely on that name.
        string exePath = Path.Combine(dest, $"{AppName}.exe");
        CreateStartMenuShortcut(exePath, dest);

        progress?.Report(1.0);
        status?.Report("Installation complete.");
        return exePath;
    }

    /// <summary>
    /// Writes one zip entry to disk, retrying when the destination file is
    /// locked. If the target is still locked after a short retry, the existing
    /// file is set aside (renamed to a hidden '.old-…' file) so the install
    /// can proceed.
    /// </summary>
    private static void ExtractFile(ZipArchiveEntry entry, string target, Action<long> onBytes)
    {
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                WriteEntry(entry, target, onBytes);
                return;
            }
            catch (IOException) when (File.Exists(target))
            {
                // Attempts 0 to 3 sleep 300 ms each, about 1.2 s in total, before the locked file
                // is renamed aside. Failures when the target does not exist propagate at once.
                if (attempt < 4) { Thread.Sleep(300); continue; }
                RenameAside(target);
                // A failure here is not caught and propagates to the caller. Bytes reported by
                // earlier partial attempts are counted again.
                WriteEntry(entry, target, onBytes);
                return;
            }
        }
    }

    private static void WriteEntry(ZipArchiveEntry entry, string target, Action<long> onBytes)
    {
        using Stream src = entry.Open();
        // FileMode.Create truncates an existing file, so an upgrade overwrites in place.
        using var dst = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None);
        var buf = new byte[1024 * 1024];
        int n;
        while ((n = src.Read(buf, 0, buf.Length)) > 0)
        {
            dst.Write(buf, 0, n);
            onBytes(n);
        }
    }

    private static void RenameAside(string target)
    {
        // Eight hex characters of a GUID make the parked name unique, so repeated installs do not
        // collide.
        string parked = target + ".old-" + Guid.NewGuid().ToString("N")[..8];
        File.Move(target, parked);
        try
        {
            File.SetAttributes(parked,
                FileAttributes.Hidden | FileAttributes.Temporary);
        }
        catch { }
    }

    /// <summary>Creates a Start-Menu .lnk pointing to the installed exe.</summary>
    private static void CreateStartMenuShortcut(string target, string workingDir)
    {
        try
        {
            // CommonPrograms is the all-users Start Menu, which needs write access to a
            // machine-wide location.
            string lnk = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),
                $"{AppName}.lnk");
            // Late-bound COM access through the ProgID. If it is unavailable, the install still
            // succeeds without a shortcut.
            var t = Type.GetTypeFromProgID("WScript.Shell");
            if (t == null) return;
            dynamic? shell = Activator.CreateInstance(t);
            dynamic? sc = shell!.CreateShortcut(lnk);
            sc.TargetPath = target;
            sc.WorkingDirectory = workingDir;
            sc.IconLocation = $"{target},0";
            sc.Description = "ExportFinder by EvdaLin Inc.";
            sc.Save();
            // Releases the COM objects right away rather than waiting for finalization. An
            // exception before this point skips the release.
            Marshal.FinalReleaseComObject(sc);
            Marshal.FinalReleaseComObject(shell);
        }
        catch { /* best effort */ }
    }
}
