/*
 * Drives a ClamAV-backed malware scan from a WPF window. On load it initializes the engine. The
 * scan button builds a folder list from the checkboxes, refreshes signatures, then scans on a pool
 * thread. The engine's per-file, per-threat and status events reach handlers that marshal onto the
 * UI thread with Dispatcher.Invoke, which update counters and the _threats collection bound to the
 * results list. Results go to ShowResults, and cancellation flows through the shared _cts.
 * Separate handlers quarantine selected threats and run a network repair, each disabling its
 * button while it runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;
using SollaVik.Models;
using SollaVik.Services;

namespace SollaVik.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// One engine instance is reused for every scan, so its events are attached per scan and
    /// detached in BtnScan_Click's finally block to keep handlers from piling up.
    /// </summary>
    private readonly ClamEngine _engine = new();
    private readonly ReportService _report = new();
    /// <summary>
    /// ListThreats is bound to this in the constructor, so Add and Clear show up directly, while
    /// handlers that change items call ListThreats.Items.Refresh afterward to redraw them.
    /// </summary>
    private readonly ObservableCollection<ThreatItem> _threats = new();
    /// <summary>
    /// A new source is made on every scan, so Cancel reaches only the current scan; it is null
    /// before the first scan, hence the null-conditional in BtnCancel_Click.
    /// </summary>
    private CancellationTokenSource? _cts;
    private ScanResult? _lastResult;
    private DateTime _scanStart;
    private System.Windows.Threading.DispatcherTimer? _timer;
    /// <summary>
    /// Counts one per file event; _dataScanned below is an estimate grown by a fixed 4096 bytes per
    /// event, not a measured size, and both reset at scan start.
    /// </summary>
    private int _filesScanned;
    private long _dataScanned;

    public MainWindow()
    {
        InitializeComponent();
        ListThreats.ItemsSource = _threats;

        // Inicializar motor al cargar
        Loaded += MainWindow_Loaded;
    }

    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Looks for clamscan.exe in a clamav folder beside the executable to choose embedded or
        // installed mode, then Initialize runs on the thread pool so the window stays responsive.
        var isEmbedded = File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "clamav", "clamscan.exe"));
        TxtEngine.Text = isEmbedded ? "Motor: ClamAV (Embebido)" : "Motor: ClamAV (Lite)";

        // Inicializar sin actualizar firmas (eso se hace al escanear)
        var setup = await Task.Run(() => _engine.Initialize(isEmbedded));
        if (setup)
        {
            TxtEngine.Text = $"Motor: {_engine.EngineVersion}";
            // A zero signature count is shown as a prompt to verify rather than as 0.
            TxtSignatures.Text = _engine.SignatureCount > 0
                ? $"Firmas: {_engine.SignatureCount:N0}"
                : "Firmas: Verificar";
        }
        else
        {
            TxtSignatures.Text = "Firmas: No disponible";
            MessageBox.Show(
                "No se encontró ClamAV instalado.\n\n" +
                "Para la versión Lite, instale ClamAV primero:\n" +
                "https://www.clamav.net/downloads\n\n" +
                "Para la versión Full, descargue VellaBex Cleaner Full desde descargas.example",
                "ClamAV no encontrado",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    // --- Botones ---

    private async void BtnScan_Click(object sender, RoutedEventArgs e)
    {
        var paths = BuildScanPaths();
        // An empty selection returns before any panel or counter changes, so the start panel stays
        // visible.
        if (paths.Count == 0)
        {
            MessageBox.Show("Seleccione al menos un area para escanear.", "VellaBex PreCheck", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Cambiar UI a modo escaneo
        PanelInicio.Visibility = Visibility.Collapsed;
        PanelResults.Visibility = Visibility.Collapsed;
        PanelScanning.Visibility = Visibility.Visible;
        _filesScanned = 0;
        _dataScanned = 0;
        _threats.Clear();
        ListDetections.Items.Clear();
        TxtScanned.Text = "0";
        TxtThreats.Text = "0";
        TxtDataSize.Text = "0 MB";
        TxtElapsed.Text = "0:00";
        ProgressFill.Width = 0;

        // Animación de rotación
        var spinAnim = (Storyboard)FindResource("SpinAnimation");
        spinAnim.Begin();

        // Timer
        _scanStart = DateTime.Now;
        // Ticks on the UI thread once a second; minutes are total minutes, so 75 seconds shows
        // 1:15 and 3725 seconds shows 62:05.
        _timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) =>
        {
            var elapsed = DateTime.Now - _scanStart;
            TxtElapsed.Text = $"{(int)elapsed.TotalMinutes}:{elapsed.Seconds:D2}";
        };
        _timer.Start();

        _cts = new CancellationTokenSource();

        // Subscribed only for this scan; the matching removals in finally run after success,
        // cancellation or any other exception.
        _engine.OnFileScanned += OnFileScanned;
        _engine.OnThreatFound += OnThreatFound;
        _engine.OnStatusUpdate += OnStatusUpdate;

        try
        {
            // Primero: actualizar firmas (descargar definiciones recientes)
            TxtScanStatus.Text = "Descargando firmas de virus...";
            TxtCurrentFile.Text = "Conectando a mirrors de ClamAV...";
            // The inner try swallows any update failure so scanning still happens, but rethrows
            // cancellation so the outer catch ends the whole scan.
            try
            {
                await Task.Run(() => _engine.UpdateSignatures(_cts.Token));
            }
            catch (OperationCanceledException) { throw; }
            catch { /* Sin actualización, sigue con firmas locales */ }

            TxtScanStatus.Text = "Escaneando...";
            TxtCurrentFile.Text = "";
            TxtSignatures.Text = _engine.SignatureCount > 0
                ? $"Firmas: {_engine.SignatureCount:N0}" : "Firmas: Local";

            // Scan blocks a pool thread, so events raised while it runs go through handlers that
            // marshal with Dispatcher.Invoke before touching controls.
            _lastResult = await Task.Run(() => _engine.Scan(paths, _cts.Token));
            ShowResults(_lastResult);
        }
        catch (OperationCanceledException)
        {
            TxtScanStatus.Text = "Escaneo cancelado";
            // Keeps the cancelled message on screen for 1.5 seconds before returning to the start
            // panel.
            await Task.Delay(1500);
            ResetToStart();
        }
        finally
        {
            _engine.OnFileScanned -= OnFileScanned;
            _engine.OnThreatFound -= OnThreatFound;
            _engine.OnStatusUpdate -= OnStatusUpdate;
            _timer?.Stop();
            spinAnim.Stop();
        }
    }

    private void OnFileScanned(string line)
    {
        Dispatcher.Invoke(() =>
        {
            _filesScanned++;
            TxtScanned.Text = _filesScanned.ToString("N0");
            // Each event counts as one file whatever the line holds; a line over 80 characters
            // keeps only its last 77 behind "...", so a 100-character line shows as 80 characters.
            TxtCurrentFile.Text = line.Length > 80 ? "..." + line[^77..] : line;

            // Estimar MB escaneados
            _dataScanned += 4096; // Aproximación
            // Switches to GB above 1 GiB: 300,000 events give 1,228,800,000 bytes, shown as 1.1
            // GB, while 1,000 events give 4,096,000 bytes, shown as 4 MB.
            if (_dataScanned > 1073741824) // > 1 GB
                TxtDataSize.Text = $"{_dataScanned / (1024.0 * 1024 * 1024):F1} GB";
            else
                TxtDataSize.Text = $"{_dataScanned / (1024.0 * 1024):F0} MB";
        });
    }

    private void OnStatusUpdate(string status)
    {
        Dispatcher.Invoke(() => { TxtScanStatus.Text = status; });
    }

    private void OnThreatFound(ThreatItem threat)
    {
        Dispatcher.Invoke(() =>
        {
            _threats.Add(threat);
            TxtThreats.Text = _threats.Count.ToString();
            // The detection log is a separate list of plain strings scrolled to its newest entry;
            // _threats is what the selectable results list and quarantine use.
            ListDetections.Items.Add($"⚠ {threat.ThreatName} → {threat.FilePath}");
            ListDetections.ScrollIntoView(ListDetections.Items[ListDetections.Items.Count - 1]);
        });
    }

    private async void BtnClean_Click(object sender, RoutedEventArgs e)
    {
        var selected = _threats.Where(t => t.Selected).ToList();
        if (selected.Count == 0)
        {
            MessageBox.Show("Seleccione las amenazas a limpiar.", "VellaBex PreCheck", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var result = MessageBox.Show(
            $"Se van a mover {selected.Count} archivo(s) a cuarentena.\n\n¿Continuar?",
            "Confirmar limpieza", MessageBoxButton.YesNo, MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes) return;

        BtnClean.IsEnabled = false;
        int cleaned = 0, failed = 0;
        // Quarantines one file at a time, awaiting each; a false result counts as failed and the
        // loop goes on to the next item.
        foreach (var threat in selected)
        {
            if (await _engine.Quarantine(threat)) cleaned++;
            else failed++;
        }
        BtnClean.IsEnabled = true;

        // Quarantined items are not removed from _threats, so the list is only redrawn here.
        ListThreats.Items.Refresh();
        MessageBox.Show(
            $"Limpieza completada:\n• {cleaned} archivo(s) en cuarentena\n• {failed} error(es)",
            "VellaBex PreCheck", MessageBoxButton.OK,
            failed > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
    }

    private async void BtnRepairNet_Click(object sender, RoutedEventArgs e)
    {
        var confirm = MessageBox.Show(
            "Se va a reparar la conexión de red:\n\n" +
            "• Limpiar archivo hosts de entradas maliciosas\n" +
            "• Eliminar proxies inyectados por malware\n" +
            "• Resetear DNS a servidores seguros (Google/Cloudflare)\n" +
            "• Resetear catálogo Winsock y stack TCP/IP\n" +
            "• Limpiar caché DNS y renovar IP\n" +
            "• Verificar reglas de firewall sospechosas\n" +
            "• Verificar certificados raíz no reconocidos\n\n" +
            "Se recomienda ejecutar como Administrador.\n¿Continuar?",
            "VellaBex — Reparar conexión",
            MessageBoxButton.YesNo, MessageBoxImage.Question);

        if (confirm != MessageBoxResult.Yes) return;

        // Scan is disabled too so no scan starts mid-repair; finally restores both buttons and the
        // caption whether the repair succeeds or throws.
        BtnRepairNet.IsEnabled = false;
        BtnScan.IsEnabled = false;
        BtnRepairNet.Content = "🔧  Reparando...";

        // A new repair object per click; its status events rewrite the button caption through
        // Dispatcher because RunFullRepair runs on a pool thread.
        var repair = new NetworkRepair();
        repair.OnStatus += status =>
        {
            Dispatcher.Invoke(() => { BtnRepairNet.Content = $"🔧  {status}"; });
        };

        try
        {
            var result = await Task.Run(() => repair.RunFullRepair());

            var lines = new System.Text.StringBuilder();
            // Builds the summary as issues fixed and actions, then warnings only when there are
            // any, then a reboot note only when flagged.
            lines.AppendLine($"Reparación completada — {result.IssuesFixed} problema(s) corregido(s)\n");
            lines.AppendLine("ACCIONES:");
            foreach (var action in result.Actions)
                lines.AppendLine($"  • {action}");

            if (result.Warnings.Count > 0)
            {
                lines.AppendLine("\nADVERTENCIAS:");
                foreach (var warn in result.Warnings)
                    lines.AppendLine($"  ⚠ {warn}");
            }

            if (result.RequiresReboot)
                lines.AppendLine("\n⚡ Se recomienda reiniciar el equipo para completar la reparación.");

            MessageBox.Show(lines.ToString(), "VellaBex — Resultado",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error durante la reparación:\n{ex.Message}", "VellaBex — Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            BtnRepairNet.IsEnabled = true;
            BtnScan.IsEnabled = true;
            BtnRepairNet.Content = "🔧  Reparar conexión";
        }
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        // Only signals the token; the scan handler's catch switches the UI back once the engine or
        // update step throws OperationCanceledException.
        _cts?.Cancel();
    }

    private void BtnNewScan_Click(object sender, RoutedEventArgs e)
    {
        ResetToStart();
    }

    private void BtnSelectAll_Click(object sender, RoutedEventArgs e)
    {
        // Acts as a toggle: if any item is unselected all become selected, and if every item is
        // already selected all are cleared; on an empty list nothing changes.
        var selectAll = _threats.Any(t => !t.Selected);
        foreach (var t in _threats) t.Selected = selectAll;
        ListThreats.Items.Refresh();
    }

    private void ShowResults(ScanResult result)
    {
        PanelScanning.Visibility = Visibility.Collapsed;
        PanelResults.Visibility = Visibility.Visible;
        // Uses the engine's own counts and duration, not the live UI counters, so the
        // estimate-based numbers shown during the scan may differ.
        TxtResultSummary.Text =
            $"Archivos analizados: {result.FilesScanned:N0} — Amenazas: {result.ThreatsFound} — " +
            $"Duración: {(int)result.Duration.TotalMinutes}:{result.Duration.Seconds:D2}";

        // El reporte se envía en segundo plano; SendReport nunca lanza excepciones.
        _ = _report.SendReport(result);
    }

    private void ResetToStart()
    {
        PanelScanning.Visibility = Visibility.Collapsed;
        PanelResults.Visibility = Visibility.Collapsed;
        PanelInicio.Visibility = Visibility.Visible;
        // Clearing here leaves quarantine and select-all nothing to act on until the next scan
        // fills the list again.
        _threats.Clear();
    }

    private List<string> BuildScanPaths()
    {
        // Each checked area adds folders, mostly after an existence check; the temp path and the
        // system entries are added without one. Distinct removes only exact string duplicates, so
        // one folder spelled with different case or a trailing separator is kept twice.
        var paths = new List<string>();
        var user = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        if (ChkTemp.IsChecked == true)
        {
            paths.Add(Path.GetTempPath());
            var winTemp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Temp");
            if (Directory.Exists(winTemp)) paths.Add(winTemp);
        }

        if (ChkDownloads.IsChecked == true)
        {
            var dl = Path.Combine(user, "Downloads");
            if (Directory.Exists(dl)) paths.Add(dl);
        }

        if (ChkStartup.IsChecked == true)
        {
            var startup = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
            if (Directory.Exists(startup)) paths.Add(startup);
            var commonStartup = Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup);
            if (Directory.Exists(commonStartup)) paths.Add(commonStartup);
        }

        if (ChkMemory.IsChecked == true)
        {
            // Directorios de procesos en ejecución
            var procs = Process.GetProcesses();
            var procDirs = new HashSet<string>();
            foreach (var p in procs)
            {
                try
                {
                    if (p.MainModule?.FileName != null)
                        procDirs.Add(Path.GetDirectoryName(p.MainModule.FileName)!);
                }
                catch { }
                finally { p.Dispose(); }
            }
            foreach (var d in procDirs)
            {
                // The substring match also excludes any deeper folder whose path contains these
                // segments, not just the two system folders themselves.
                if (!d.Contains("Windows\\System32", StringComparison.OrdinalIgnoreCase) &&
                    !d.Contains("Windows\\SysWOW64", StringComparison.OrdinalIgnoreCase))
                    paths.Add(d);
            }
        }

        if (ChkSystem.IsChecked == true)
        {
            paths.Add(@"C:\Windows\Temp");
            var appdata = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            paths.Add(appdata);
        }

        if (ChkFullDisk.IsChecked == true)
        {
            // A full-disk choice discards every other selection and scans only the C: root.
            paths.Clear();
            paths.Add(@"C:\");
        }

        return paths.Distinct().ToList();
    }
}
