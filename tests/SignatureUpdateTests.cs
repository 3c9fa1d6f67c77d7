using System.Text;
using SollaVik.Services;

namespace SollaVik.Tests;

/// <summary>
/// Modo instalado: ClamAV/clamscan.exe bajo el directorio de trabajo y las firmas en LocalAppData,
/// así lo descargado nunca llega a la carpeta embebida que usan las pruebas de escaneo.
/// </summary>
[Collection("Entorno")]
public class SignatureUpdateTests : IDisposable
{
    private static readonly string[] Mirrors =
        { "database.clamav.net", "clamav.mirror.garr.it", "clamav.mirror.digitalpacific.com.au" };

    // daily.cvd empieza con la cabecera de 512 bytes que clamscan --version lee; su versión es 27123.
    private static readonly Dictionary<string, byte[]> Files = new()
    {
        ["main.cvd"] = Encoding.ASCII.GetBytes("firmas main"),
        ["daily.cvd"] = Encoding.ASCII.GetBytes(
            "ClamAV-VDB:13 Dec 2026 10-00 +0000:27123:2000000:90:00000000000000000000000000000000:x:vellabex:1765620000"
                .PadRight(512) + "firmas daily"),
        ["bytecode.cvd"] = Encoding.ASCII.GetBytes("firmas bytecode")
    };

    private readonly string _cwd = Directory.GetCurrentDirectory();
    private readonly string _dbPath;
    private readonly ClamEngine _engine = new();
    private readonly List<string> _statuses = new();

    public SignatureUpdateTests()
    {
        // A fresh LocalAppData for each test means every test starts with no database folder.
        _dbPath = Path.Combine(TestEnv.UseLocalAppData(), "VellaBexPreCheck", "clamav-db");
        var work = TestEnv.NewDir();
        Directory.CreateDirectory(Path.Combine(work, "ClamAV"));
        // Installed mode looks for ClamAV/clamscan.exe under the working directory, so the scanner
        // shipped beside the tests is copied there.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "clamav", "clamscan.exe"), Path.Combine(work, "ClamAV", "clamscan.exe"));
        Directory.SetCurrentDirectory(work);
        _engine.OnStatusUpdate += _statuses.Add;
    }

    public void Dispose() => Directory.SetCurrentDirectory(_cwd);

    /// <summary>El primer mirror queda vacío; el segundo sirve los archivos pedidos.</summary>
    private static void ServeOnSecondMirror(params string[] files)
    {
        foreach (var mirror in Mirrors)
        {
            var dir = Path.Combine(TestEnv.StubRoot, mirror);
            // Every mirror is emptied first so that files left by the other test do not leak into
            // this one.
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
        var second = Directory.CreateDirectory(Path.Combine(TestEnv.StubRoot, Mirrors[1])).FullName;
        foreach (var file in files) File.WriteAllBytes(Path.Combine(second, file), Files[file]);
    }

    [Fact]
    public async Task Update_DownloadsFromTheNextMirror_ThenWaitsADay()
    {
        ServeOnSecondMirror("main.cvd", "daily.cvd", "bytecode.cvd");
        Assert.True(await _engine.Initialize(false));

        await _engine.UpdateSignatures(CancellationToken.None);

        foreach (var (name, bytes) in Files)
        {
            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(_dbPath, name)));
            Assert.Contains($"{name} descargado", _statuses);
        }
        // This matches the version written in the daily.cvd header.
        Assert.Equal(27123, _engine.SignatureCount);

        _statuses.Clear();
        await _engine.UpdateSignatures(CancellationToken.None);
        // The second call produces exactly one status, so nothing is downloaded again.
        Assert.Equal(new[] { "Firmas actualizadas (menos de 24h)" }, _statuses);
    }

    [Fact]
    public async Task Update_OfAFileThatNoMirrorHolds_SaysSo()
    {
        ServeOnSecondMirror("main.cvd", "daily.cvd");
        await _engine.Initialize(false);

        await _engine.UpdateSignatures(CancellationToken.None);

        Assert.Contains("No se pudo descargar bytecode.cvd", _statuses);
        // A file that no mirror holds leaves nothing behind, and the other files still download.
        Assert.False(File.Exists(Path.Combine(_dbPath, "bytecode.cvd")));
        Assert.True(File.Exists(Path.Combine(_dbPath, "daily.cvd")));
    }
}
