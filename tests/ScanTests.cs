/*
 * Runs ClamEngine with the scanner shipped beside the test program, on files written at run time.
 * Initialize must come before Scan. Results arrive both in the returned ScanResult and through the
 * OnFileScanned and OnThreatFound events. The tests also cover installed mode failing without a
 * scanner, heavy stderr output and an already cancelled token.
 */
using SollaVik.Models;
using SollaVik.Services;

namespace SollaVik.Tests;

[Collection("Entorno")]
public class ScanTests
{
    // Se escribe en tiempo de ejecución: el repositorio no guarda ningún archivo EICAR.
    internal static string WriteEicar(string folder)
    {
        var path = Path.Combine(folder, "eicar.com");
        // The string is verbatim, so the backslash is literal: 28 + 40 characters are written as
        // 68 ASCII bytes, which is the FileSize the scan test expects.
        File.WriteAllText(path, @"X5O!P%@AP[4\PZX54(P^)7CC)7}$" + "EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*");
        return path;
    }

    [Fact]
    public async Task Initialize_Embedded_FindsTheScannerBesideTheProgram()
    {
        var engine = new ClamEngine();

        Assert.True(await engine.Initialize(true));
        Assert.StartsWith("ClamAV ", engine.EngineVersion);
    }

    [Fact]
    public async Task Initialize_Installed_WithoutScanner_FailsAndCreatesNoDatabaseFolder()
    {
        var appData = TestEnv.UseLocalAppData();
        var cwd = Directory.GetCurrentDirectory();
        // An empty working directory has no ClamAV folder, so installed mode finds no scanner.
        Directory.SetCurrentDirectory(TestEnv.NewDir());
        try
        {
            Assert.False(await new ClamEngine().Initialize(false));
            // A failed Initialize must not leave the database folder behind.
            Assert.False(Directory.Exists(Path.Combine(appData, "VellaBexPreCheck", "clamav-db")));
        }
        finally { Directory.SetCurrentDirectory(cwd); }
    }

    [Fact]
    public async Task Scan_ReportsEveryFileAndTheThreatFound()
    {
        var folder = TestEnv.NewDir();
        var eicar = WriteEicar(folder);
        File.WriteAllText(Path.Combine(folder, "limpio.txt"), "nada que ver");
        var engine = new ClamEngine();
        await engine.Initialize(true);
        var scanned = new List<string>();
        var found = new List<ThreatItem>();
        engine.OnFileScanned += scanned.Add;
        engine.OnThreatFound += found.Add;

        // The missing path adds nothing and does not fail the scan: FilesScanned is 2, counting
        // eicar.com and limpio.txt.
        var result = await engine.Scan(new List<string> { folder, Path.Combine(folder, "no-existe") }, CancellationToken.None);

        Assert.Equal(2, result.FilesScanned);
        Assert.Equal(1, result.ThreatsFound);
        var threat = Assert.Single(result.Threats);
        Assert.Equal(eicar, threat.FilePath);
        Assert.Equal(68, threat.FileSize);
        Assert.Equal("Eicar-Test-Signature.UNOFFICIAL", threat.ThreatName);
        Assert.Equal(2, scanned.Count);
        // The event passes the very ThreatItem object that ends up in Threats.
        Assert.Same(threat, Assert.Single(found));
    }

    [Fact]
    public async Task Scan_FinishesWhenTheScannerWritesManyErrors()
    {
        // Archivos .xz dañados (solo la cabecera): clamscan escribe un error por cada uno en stderr,
        // más de lo que cabe en la tubería.
        var folder = TestEnv.NewDir();
        var header = Convert.FromHexString("FD377A585A000004E6D6B446");
        // Each file gets its index appended, so no two files have the same content.
        for (int i = 0; i < 1200; i++)
            File.WriteAllBytes(Path.Combine(folder, $"descarga{i}.xz"), [.. header, .. System.Text.Encoding.ASCII.GetBytes($"archivo {i}")]);
        var engine = new ClamEngine();
        await engine.Initialize(true);

        // En otro hilo: EndOfStream bloquea el hilo que llama.
        var result = await Task.Run(() => engine.Scan(new List<string> { folder }, CancellationToken.None)).WaitAsync(TimeSpan.FromSeconds(60));

        // The 60-second WaitAsync turns a hang into a failure, and every damaged file must still
        // count as scanned.
        Assert.Equal(1200, result.FilesScanned);
    }

    [Fact]
    public async Task Cancel_StopsTheScanAndTheSignatureUpdate()
    {
        var folder = TestEnv.NewDir();
        WriteEicar(folder);
        var engine = new ClamEngine();
        await engine.Initialize(true);
        var cancelled = new CancellationToken(true);

        // Scan does not throw on a cancelled token; it returns an empty result.
        var result = await engine.Scan(new List<string> { folder }, cancelled);
        Assert.Equal(0, result.FilesScanned);
        Assert.Empty(result.Threats);

        // UpdateSignatures throws instead, and ThrowsAnyAsync also accepts subclasses such as
        // TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => engine.UpdateSignatures(cancelled));
    }
}
