using ExportFinderSetup;

namespace ExportFinder.Tests;

public class SetupTests
{
    [Fact]
    public void InstallCore_extracts_the_embedded_payload_and_a_second_install_replaces_the_files()
    {
        string dest = Directory.CreateTempSubdirectory().FullName;

        string exe = Setup.InstallCore(true, dest);

        Assert.Equal(Path.Combine(dest, "ExportFinder.exe"), exe);
        Assert.True(File.Exists(exe));
        string dll = Path.Combine(dest, "ExportFinder.dll");
        byte[] installed = File.ReadAllBytes(dll);
        // Changing the dll's content shows that a second install overwrites existing files instead
        // of skipping them.
        File.WriteAllText(dll, "an older build");
        Setup.InstallCore(true, dest);
        Assert.Equal(installed, File.ReadAllBytes(dll));
    }
}
