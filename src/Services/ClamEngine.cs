using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using SollaVik.Models;

namespace SollaVik.Services;

/// <summary>
/// Motor antimalware basado en ClamAV portable.
/// Maneja actualización de firmas y escaneo con delegados por archivo detectado.
/// </summary>
public class ClamEngine
{
    private string _clamPath = "";
    private string _dbPath = "";
    private bool _isEmbedded;

    /// <summary>
    /// HttpClient para descarga de firmas. Reutilizable (singleton estático).
    /// </summary>
    private static readonly HttpClient _http = new()
    {
        Timeout = TimeSpan.FromMinutes(10)
    };

    /// <summary>
    /// Mirrors oficiales de ClamAV para descarga de firmas CVD/CLD.
    /// </summary>
    private static readonly string[] CvdMirrors = new[]
    {
        "https://database.clamav.net",
        "https://clamav.mirror.garr.it",
        "https://clamav.mirror.digitalpacific.com.au"
    };

    /// <summary>
    /// Archivos de firma a descargar (mantenemos solo CVD básicos para v1.0).
    /// </summary>
    private static readonly string[] RequiredDbs = new[]
    {
        "main.cvd", "daily.cvd", "bytecode.cvd"
    };

    /// <summary>
    /// A static constructor runs once before first use, so the shared client carries this
    /// User-Agent on every signature download from any instance.
    /// </summary>
    static ClamEngine()
    {
        _http.DefaultRequestHeaders.UserAgent.ParseAdd(
            "ClamAV/1.4.2 (SollaVik)");
    }

    /// <summary>Se dispara por cada archivo analizado</summary>
    public event Action<string>? OnFileScanned;

    /// <summary>Se dispara cuando se detecta una amenaza</summary>
    public event Action<ThreatItem>? OnThreatFound;

    /// <summary>Se dispara cuando cambia el estado general</summary>
    public event Action<string>? OnStatusUpdate;

    /// <summary>Versión del motor ClamAV detectado en portable</summary>
    public string EngineVersion { get; private set; } = "No disponible";

    /// <summary>Cantidad de firmas cargadas</summary>
    public int SignatureCount { get; private set; }

    /// <summary>True si ya hay firmas cargadas</summary>
    public bool HasSignatures =>
        Directory.Exists(_dbPath) &&
        (Directory.GetFiles(_dbPath, "*.cvd").Length > 0 ||
         Directory.GetFiles(_dbPath, "*.cld").Length > 0);

    /// <summary>
    /// Inicializa el motor: verifica que exista clamscan.exe.
    /// </summary>
    public async Task<bool> Initialize(bool embedded)
    {
        // Saved for UpdateSignatures, which skips downloading entirely in embedded mode once any
        // signature file is present.
        _isEmbedded = embedded;

        // Modo Embedded: clamav/ está junto al .exe
        if (embedded)
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            _clamPath = Path.Combine(baseDir, "clamav", "clamscan.exe");
            _dbPath = Path.Combine(baseDir, "clamav", "database");
        }
        else
        {
            // Modo descarga: buscar instalación estándar de Windows
            _clamPath = FindClam();
            // Signatures live in a per-user folder, so each Windows account keeps its own copy and
            // downloads it separately.
            _dbPath = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData),
                "VellaBexPreCheck", "clamav-db");
        }

        // Returns false before touching the database folder, so a missing scanner leaves no empty
        // directory behind.
        if (!File.Exists(_clamPath)) return false;

        // Asegurar que database existe
        Directory.CreateDirectory(_dbPath);

        // Cargar info del engine
        await LoadEngineInfo();
        return true;
    }

    /// <summary>
    /// Returns the first candidate that exists. If none exists it still returns a path, and
    /// Initialize then fails its File.Exists check.
    /// </summary>
    private string FindClam()
    {
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var candidates = new[]
        {
            Path.Combine(programFiles, "ClamAV", "clamscan.exe"),
            Path.Combine(programFiles, "clamav", "clamscan.exe"),
            @"C:\ProgramData\ClamAV\clamscan.exe",
            @"C:\Program Files\ClamAV\clamscan.exe"
        };

        foreach (var c in candidates)
            if (File.Exists(c)) return c;

        // Fallback: puede que no exista aún
        return Path.Combine(programFiles, "ClamAV", "clamscan.exe");
    }

    /// <summary>
    /// Lee clamscan --version para detectar engine + db version.
    /// </summary>
    private async Task LoadEngineInfo()
    {
        try
        {
            // The same --database argument as the scan is passed here, so the reported signature
            // count reflects the local folder.
            var psi = new ProcessStartInfo
            {
                FileName = _clamPath,
                Arguments = $"--database=\"{_dbPath}\" --version",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var proc = Process.Start(psi);
            if (proc is not null)
            {
                // Output is read to the end before waiting on exit, so a full stdout pipe cannot
                // block the child while we wait.
                var output = await proc.StandardOutput.ReadToEndAsync();
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                // If the process outlives the five seconds, the wait throws and the catch below
                // keeps the previous EngineVersion and SignatureCount.
                await proc.WaitForExitAsync(cts.Token);

                // Output such as "ClamAV 1.4.2/27000/..." splits to engine "ClamAV 1.4.2" and
                // 27000 signatures. Without a slash, the whole line becomes the version and the
                // count stays unchanged.
                var parts = output.Trim().Split('/');
                EngineVersion = parts[0].Trim();

                if (parts.Length > 1 && int.TryParse(parts[1].Trim(), out int sigs))
                    SignatureCount = sigs;
            }
        }
        catch
        {
            // Si falla el --version, se conserva la información previa
        }
    }

    /// <summary>
    /// Actualiza las firmas de ClamAV desde los mirrors CDN.
    /// Descarga main.cvd, daily.cvd y bytecode.cvd si son más viejos de 24h o no existen.
    /// </summary>
    public async Task UpdateSignatures(CancellationToken ct)
    {
        // Si embedded y ya tiene firmas, no necesita update
        if (_isEmbedded && HasSignatures)
        {
            OnStatusUpdate?.Invoke("Firmas embebidas listas");
            return;
        }

        // Verificar si las firmas son lo suficientemente recientes (< 24 horas)
        if (HasSignatures)
        {
            var mainDb = Path.Combine(_dbPath, "main.cvd");
            var dailyDb = Path.Combine(_dbPath, "daily.cvd");
            // daily.cvd changes most often, so its age is the freshness check; main.cvd is used
            // only when daily is absent.
            var referenceDb = File.Exists(dailyDb) ? dailyDb : mainDb;

            if (File.Exists(referenceDb))
            {
                // File.Move keeps the temp file's write time, so this age counts from when the
                // download finished, not from the signature build date.
                var age = DateTime.Now - File.GetLastWriteTime(referenceDb);
                if (age.TotalHours < 24)
                {
                    OnStatusUpdate?.Invoke("Firmas actualizadas (menos de 24h)");
                    await LoadEngineInfo();
                    return;
                }
            }
        }

        // Descargar cada CVD desde los mirrors
        foreach (var dbFile in RequiredDbs)
        {
            // Cancellation is checked between files only. Inside a download, the token passed to
            // each read stops the transfer.
            ct.ThrowIfCancellationRequested();

            var localPath = Path.Combine(_dbPath, dbFile);

            // Si el archivo local existe y tiene menos de 24h, saltar
            if (File.Exists(localPath))
            {
                var fileAge = DateTime.Now - File.GetLastWriteTime(localPath);
                if (fileAge.TotalHours < 24)
                {
                    continue;
                }
            }

            OnStatusUpdate?.Invoke($"Descargando {dbFile}...");

            bool downloaded = false;
            foreach (var mirror in CvdMirrors)
            {
                // Mirrors are tried in order, and the first success ends the loop for this file.
                if (downloaded) break;

                try
                {
                    var url = $"{mirror}/{dbFile}";
                    using var response = await _http.GetAsync(url,
                        HttpCompletionOption.ResponseHeadersRead, ct);

                    response.EnsureSuccessStatusCode();

                    // A missing Content-Length becomes 0, which turns off progress reporting
                    // rather than dividing by zero.
                    var totalBytes = response.Content.Headers.ContentLength ?? 0;
                    // Downloading to a .tmp file first leaves the current database untouched if a
                    // mirror fails partway.
                    var tempPath = localPath + ".tmp";

                    using (var stream = await response.Content.ReadAsStreamAsync(ct))
                    using (var fileStream = new FileStream(tempPath, FileMode.Create,
                        FileAccess.Write, FileShare.None, 8192))
                    {
                        var buffer = new byte[65536]; // 64KB buffer
                        int bytesRead;
                        long totalRead = 0;

                        while ((bytesRead = await stream.ReadAsync(buffer, ct)) > 0)
                        {
                            await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), ct);
                            totalRead += bytesRead;

                            if (totalBytes > 0)
                            {
                                // Example: 30 MB read of 60 MB gives 50. The multiplication
                                // happens in long, so large files do not overflow.
                                var pct = (int)(totalRead * 100 / totalBytes);
                                var mb = totalRead / (1024.0 * 1024);
                                var totalMb = totalBytes / (1024.0 * 1024);
                                OnStatusUpdate?.Invoke($"Descargando {dbFile}... {mb:F1}/{totalMb:F0} MB ({pct}%)");
                            }
                        }
                    }

                    // Reemplazar archivo existente (solo después de descarga exitosa)
                    if (File.Exists(localPath)) File.Delete(localPath);
                    // The file streams are closed by the using block above before this move; the
                    // move would fail on an open handle.
                    File.Move(tempPath, localPath);

                    downloaded = true;
                    OnStatusUpdate?.Invoke($"{dbFile} descargado");
                }
                catch (OperationCanceledException)
                {
                    // Cancellation must escape the mirror loop; the generic catch below would
                    // otherwise treat it as a failed mirror and try the next one.
                    throw; // Re-lanzar cancelaciones
                }
                catch
                {
                    // Siguiente mirror
                }
            }

            // If an older copy still exists, a failed refresh is silent and the stale file keeps
            // being used.
            if (!downloaded && !File.Exists(localPath))
            {
                OnStatusUpdate?.Invoke($"No se pudo descargar {dbFile}");
            }
        }

        // Refrescar info del engine
        await LoadEngineInfo();
    }

    /// <summary>
    /// Escanea una carpeta (o lista de rutas importantes) con ClamAV.
    /// Cada archivo analizado dispara OnFileScanned.
    /// </summary>
    /// <param name="paths">Rutas a escanear recursivamente</param>
    /// <param name="ct">Token de cancelación</param>
    /// <returns>ScanResult con todas las amenazas encontradas</returns>
    public async Task<ScanResult> Scan(List<string> paths, CancellationToken ct)
    {
        var result = new ScanResult
        {
            EngineVersion = EngineVersion,
            SignatureCount = SignatureCount
        };

        var sw = Stopwatch.StartNew();

        foreach (var path in paths)
        {
            // Cancellation between paths returns a partial result with what was counted so far,
            // not an exception.
            if (ct.IsCancellationRequested) break;

            // A path that is neither a folder nor a file is skipped silently and adds nothing to
            // the result.
            if (!Directory.Exists(path) && !File.Exists(path)) continue;

            // One clamscan process is started per path, so the engine loads its database once for
            // every entry in the list.
            var args = $"--recursive \"{path}\"";

            // Si hay firmas locales, usar --database
            if (HasSignatures)
                args = $"--database=\"{_dbPath}\" {args}";

            var psi = new ProcessStartInfo
            {
                FileName = _clamPath,
                Arguments = args,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            // The using statement disposes each process at the end of its loop iteration.
            using var proc = Process.Start(psi);
            if (proc is null) continue;
            // Stderr is drained in the background, so many scanner warnings cannot fill its pipe
            // and block clamscan while stdout is read below.
            proc.BeginErrorReadLine();

            while (!proc.StandardOutput.EndOfStream)
            {
                if (ct.IsCancellationRequested)
                {
                    // Kill stops only this clamscan. The break then falls through to the wait
                    // below, whose exception is swallowed, and the outer loop exits on the next
                    // check.
                    proc.Kill();
                    break;
                }

                var line = await proc.StandardOutput.ReadLineAsync();
                // The summary block that clamscan prints at the end is filtered out here. Any
                // other non-empty line counts as a scanned file.
                if (string.IsNullOrEmpty(line) ||
                    line.StartsWith("-------") ||
                    line.StartsWith("Known viruses:") ||
                    line.StartsWith("Engine version:") ||
                    line.StartsWith("Scanned directories:") ||
                    line.StartsWith("Scanned files:") ||
                    line.StartsWith("Infected files:") ||
                    line.StartsWith("Data scanned:") ||
                    line.StartsWith("Data read:") ||
                    line.StartsWith("Time:") ||
                    line.StartsWith("Start Date:") ||
                    line.StartsWith("End Date:"))
                    continue;

                // Si la línea tiene contenido sustancial, es un archivo escaneado
                result.FilesScanned++;
                OnFileScanned?.Invoke(line);

                // Detectar amenazas: "filepath: nombre FOUND"
                if (line.EndsWith("FOUND"))
                {
                    // The lazy first group stops at the first colon followed by whitespace. A
                    // drive letter such as "C:\" has no whitespace after its colon, so it stays
                    // inside the path.
                    var match = System.Text.RegularExpressions.Regex
                        .Match(line, @"^(.+?):\s+(.+?)\s+FOUND$");

                    if (match.Success)
                    {
                        var threat = new ThreatItem
                        {
                            FilePath = match.Groups[1].Value.Trim(),
                            ThreatName = match.Groups[2].Value.Trim(),
                            Action = "Cuarentena"
                        };

                        // A file that is gone or unreadable keeps the default FileSize, and it is
                        // still reported as a threat.
                        try
                        {
                            var fi = new FileInfo(threat.FilePath);
                            if (fi.Exists) threat.FileSize = fi.Length;
                        }
                        catch { }

                        result.Threats.Add(threat);
                        result.ThreatsFound++;
                        OnThreatFound?.Invoke(threat);
                    }
                }
            }

            // The result here is the same whether the wait succeeds, is cancelled or fails.
            try { await proc.WaitForExitAsync(ct); } catch { }
        }

        sw.Stop();
        result.Duration = sw.Elapsed;
        return result;
    }

    /// <summary>
    /// Mueve una amenaza a cuarentena.
    /// </summary>
    public async Task<bool> Quarantine(ThreatItem threat)
    {
        try
        {
            var quarantinePath = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData),
                "VellaBexPreCheck", "quarantine");
            Directory.CreateDirectory(quarantinePath);

            // The timestamp prefix keeps files of the same name apart unless two of them are
            // quarantined within the same second. In that case File.Move throws and the method
            // returns false.
            var newName = $"{DateTime.Now:yyyyMMdd_HHmmss}_{Path.GetFileName(threat.FilePath)}.quarantine";
            var newPath = Path.Combine(quarantinePath, newName);

            // A move, not a copy, removes the original. The folder is the same VellaBexPreCheck
            // area the database uses in installed mode.
            File.Move(threat.FilePath, newPath);
            threat.Action = "En cuarentena";
            return true;
        }
        catch
        {
            // Every failure, including a locked or missing source, returns false and leaves Action
            // unchanged.
            return false;
        }
    }

    /// <summary>
    /// Borra una amenaza directamente.
    /// </summary>
    public bool Delete(ThreatItem threat)
    {
        try
        {
            if (File.Exists(threat.FilePath))
            {
                File.Delete(threat.FilePath);
                threat.Action = "Eliminado";
                return true;
            }

            // A file that is already gone returns false, so callers cannot tell it apart from a
            // failed delete.
            return false;
        }
        catch
        {
            return false;
        }
    }
}
