/*
 * Runs a fixed sequence of local network repairs on Windows and gathers what each one did into one
 * RepairResult. RunFullRepair awaits the seven steps one after another, and every step writes into
 * the same result object: lines in Actions, problems in Warnings, counts into IssuesFixed. The
 * hosts and proxy steps edit the hosts file and the current user's registry directly. The DNS,
 * Winsock and firewall steps drive netsh and ipconfig through RunCommand and parse their text
 * output, while the certificate step only reports. Each step catches its own exceptions, so a
 * failing step adds a warning and the sequence goes on.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace SollaVik.Services;

/// <summary>
/// Resultado de la reparación de red.
/// </summary>
public class RepairResult
{
    /// <summary>
    /// Readable log of what each step did, including lines for steps that found nothing to change.
    /// </summary>
    public List<string> Actions { get; set; } = new();
    /// <summary>
    /// Exceptions caught by the steps, plus one entry per certificate whose issuer is not
    /// recognized; none of these change IssuesFixed.
    /// </summary>
    public List<string> Warnings { get; set; } = new();
    /// <summary>
    /// Sum over all steps: removed hosts lines, proxy and PAC removals, adapters whose DNS was
    /// rewritten, a Winsock reset reported as successful, and deleted firewall rules.
    /// </summary>
    public int IssuesFixed { get; set; }
    /// <summary>
    /// Set only by ResetWinsock, and only when netsh's output reports success.
    /// </summary>
    public bool RequiresReboot { get; set; }
}

/// <summary>
/// Reparación offline de red: Winsock, DNS, proxy, hosts.
/// </summary>
public class NetworkRepair
{
    /// <summary>Dominios protegidos — una entrada de hosts que los redirige es sospechosa</summary>
    private static readonly string[] ProtectedDomains = new[]
    {
        "microsoft.com", "windowsupdate.com", "windows.com",
        "clamav.net", "database.clamav.net",
        "virustotal.com", "malwarebytes.com", "kaspersky.com",
        "avast.com", "avg.com", "eset.com", "bitdefender.com",
        "sophos.com", "symantec.com", "norton.com", "mcafee.com",
        "trendmicro.com", "pandasecurity.com",
        "google.com", "cloudflare.com",
        "reports.example"
    };

    /// <summary>DNS seguros conocidos</summary>
    private static readonly string[] SafeDnsServers = new[]
    {
        "8.8.8.8", "8.8.4.4",           // Google
        "1.1.1.1", "1.0.0.1",           // Cloudflare
        "208.67.222.222"                  // OpenDNS
    };

    /// <summary>
    /// Raised only from RunFullRepair, with one message before each step and a final one after the
    /// last, so listeners learn which step is running but not its outcome.
    /// </summary>
    public event Action<string>? OnStatus;

    /// <summary>
    /// Ejecuta toda la reparación de red. Retorna resumen de acciones.
    /// </summary>
    public async Task<RepairResult> RunFullRepair()
    {
        // This one instance is passed to every step, so counts add up: two hosts lines removed
        // plus one proxy cleared gives IssuesFixed of 3 before the DNS step starts.
        var result = new RepairResult();

        // 1. Hosts file
        OnStatus?.Invoke("Analizando archivo hosts...");
        await CleanHostsFile(result);

        // 2. Proxy
        OnStatus?.Invoke("Verificando configuración de proxy...");
        await RemoveMaliciousProxy(result);

        // 3. DNS
        OnStatus?.Invoke("Reparando DNS...");
        await RepairDns(result);

        // 4. Winsock reset
        OnStatus?.Invoke("Reseteando Winsock...");
        await ResetWinsock(result);

        // 5. Flush DNS
        OnStatus?.Invoke("Limpiando caché DNS...");
        // Flushing comes after the hosts cleanup, the DNS change and the Winsock reset, so cached
        // names resolved under the old settings are dropped.
        await FlushDns(result);

        // 6. Reglas de firewall sospechosas
        OnStatus?.Invoke("Verificando firewall...");
        await CheckFirewallRules(result);

        // 7. Certificados sospechosos
        OnStatus?.Invoke("Verificando certificados sospechosos...");
        // The certificate step only adds warnings and action lines; it never removes anything or
        // raises IssuesFixed.
        await CheckSuspiciousCerts(result);

        OnStatus?.Invoke("Reparación completada");
        return result;
    }

    // ─────────────────────────────────────────────
    // Hosts file
    // ─────────────────────────────────────────────

    private async Task CleanHostsFile(RepairResult result)
    {
        try
        {
            // The path is built from the system folder rather than a fixed drive, so it follows
            // wherever Windows is installed.
            var hostsPath = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.System), "drivers", "etc", "hosts");

            if (!File.Exists(hostsPath))
            {
                result.Actions.Add("Archivo hosts no encontrado");
                return;
            }

            // The whole file is read first and rebuilt from the kept lines, so every kept line is
            // written back with its original text, indentation included.
            var lines = await File.ReadAllLinesAsync(hostsPath);
            var cleaned = new List<string>();
            int removed = 0;

            foreach (var line in lines)
            {
                var trimmed = line.Trim();

                // Comentarios y líneas vacías, siempre mantener
                if (string.IsNullOrEmpty(trimmed) || trimmed.StartsWith("#"))
                {
                    cleaned.Add(line);
                    continue;
                }

                // localhost → siempre mantener
                if (trimmed.Contains("localhost"))
                {
                    // Any line that mentions localhost is kept before the domain and address
                    // checks run, even if it also names a protected domain or a non-loopback
                    // address.
                    cleaned.Add(line);
                    continue;
                }

                // Redirigir un dominio protegido es sospechoso
                bool isSuspicious = false;
                foreach (var domain in ProtectedDomains)
                {
                    if (trimmed.Contains(domain, StringComparison.OrdinalIgnoreCase))
                    {
                        isSuspicious = true;
                        break;
                    }
                }

                // Detectar redireccionamientos sospechosos
                // (IP != 127.0.0.1 && IP != ::1 && IP != 0.0.0.0)
                var parts = trimmed.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 2)
                {
                    var ip = parts[0];
                    if (ip != "127.0.0.1" && ip != "::1" && ip != "0.0.0.0")
                    {
                        isSuspicious = true;
                    }
                }

                if (isSuspicious)
                {
                    // Entrada maliciosa → eliminar
                    removed++;
                    // Each removed line is logged here, and the total is logged again after the
                    // loop.
                    result.Actions.Add($"Hosts: eliminada entrada maliciosa → {trimmed}");
                }
                else
                {
                    cleaned.Add(line);
                }
            }

            // Solo escribir si hubo cambios
            if (removed > 0)
            {
                // Writing needs administrator rights; a denied open lands in the
                // UnauthorizedAccessException handler before anything is written.
                await File.WriteAllLinesAsync(hostsPath, cleaned);
                // Counted only after the write returns, so IssuesFixed never includes entries that
                // failed to be removed.
                result.IssuesFixed += removed;
                result.Actions.Add($"Hosts: {removed} entrada(s) maliciosa(s) eliminadas");
            }
            else
            {
                result.Actions.Add("Hosts: archivo limpio ✓");
            }
        }
        catch (UnauthorizedAccessException)
        {
            result.Warnings.Add("Hosts: se necesitan permisos de administrador para limpiar");
        }
        catch (Exception ex)
        {
            result.Warnings.Add($"Hosts: error — {ex.Message}");
        }
    }

    // ─────────────────────────────────────────────
    // Proxy
    // ─────────────────────────────────────────────

    private async Task RemoveMaliciousProxy(RepairResult result)
    {
        // The registry calls are synchronous, so they run on a thread-pool thread; RunFullRepair
        // awaits this before the next step, so no other step touches the result lists at the same
        // time.
        await Task.Run(() =>
        {
            try
            {
                // Opened writable because values may be changed; if the key is missing, the step
                // returns without adding any line.
                using var key = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Internet Settings", true);
                if (key is null) return;

                // Verificar si hay proxy habilitado
                var enableValue = key.GetValue("ProxyEnable");
                // ProxyEnable is a DWORD and comes back as int; any other type or value is treated
                // as disabled.
                if (enableValue is int proxyEnabled && proxyEnabled == 1)
                {
                    var proxyServer = key.GetValue("ProxyServer")?.ToString() ?? "";
                    // Solo limpiar si es un proxy claramente malicioso
                    if (!string.IsNullOrEmpty(proxyServer) &&
                        !proxyServer.Contains("127.0.0.1") && // proxy local legítimo para desarrollo
                        !proxyServer.Contains("localhost"))
                    {
                        key.SetValue("ProxyEnable", 0);
                        key.DeleteValue("ProxyServer", false);
                        key.DeleteValue("ProxyOverride", false);
                        result.IssuesFixed++;
                        result.Actions.Add($"Proxy: eliminado proxy malicioso → {proxyServer}");
                    }
                    else
                    {
                        result.Actions.Add("Proxy: configuración legítima ✓");
                    }
                }
                else
                {
                    result.Actions.Add("Proxy: deshabilitado ✓");
                }

                // Verificar AutoConfigURL
                var autoConfig = key.GetValue("AutoConfigURL")?.ToString();
                // Checked whether or not a manual proxy was enabled: any non-empty auto-config
                // script URL is deleted and counted, with no test of where it points.
                if (!string.IsNullOrEmpty(autoConfig))
                {
                    key.DeleteValue("AutoConfigURL", false);
                    result.IssuesFixed++;
                    result.Actions.Add($"Proxy: eliminado PAC sospechoso → {autoConfig}");
                }
            }
            catch (Exception ex)
            {
                result.Warnings.Add($"Proxy: error — {ex.Message}");
            }
        });
    }

    // ─────────────────────────────────────────────
    // DNS
    // ─────────────────────────────────────────────

    private async Task RepairDns(RepairResult result)
    {
        try
        {
            // Encontrar adaptador con conexión
            string output = await RunCommand("netsh", "interface show interface");

            // Buscar adaptador activo (connected)
            var adaptersFound = new List<string>();
            foreach (var line in output.Split('\n'))
            {
                // Both the Spanish and English state words are matched, so the table is read on
                // either language of Windows.
                if (line.Contains("Conectado") || line.Contains("Connected"))
                {
                    // netsh pads its table columns with runs of spaces, so splitting on three
                    // spaces isolates the fields; a data row must give at least four pieces, and
                    // the last one, trimmed, is taken as the interface name.
                    var parts = line.Trim().Split(new[] { "   " }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length >= 4)
                    {
                        adaptersFound.Add(parts.Last().Trim());
                    }
                }
            }

            // No matching row means nothing to configure; this is reported as a warning and ends
            // only this step.
            if (adaptersFound.Count == 0)
            {
                result.Warnings.Add("DNS: no se encontraron adaptadores activos");
                return;
            }

            // Configurar DNS en cada adaptador activo
            foreach (var adapter in adaptersFound)
            {
                // The current server list is read per adapter, with quotes stripped from the name
                // so it stays inside one quoted netsh argument.
                var dnsOutput = await RunCommand("netsh", $"interface ip show dns name=\"{SanitizeArg(adapter)}\"");

                // Si el DNS actual no está en nuestra lista segura
                bool needsUpdate = !SafeDnsServers.Any(d => dnsOutput.Contains(d));

                if (needsUpdate)
                {
                    // Google + Cloudflare como redundancia
                    await RunCommand("netsh", $"interface ip set dns name=\"{SanitizeArg(adapter)}\" static 8.8.8.8 primary");
                    await RunCommand("netsh", $"interface ip add dns name=\"{SanitizeArg(adapter)}\" 1.1.1.1 index=2");
                    result.IssuesFixed++;
                    result.Actions.Add($"DNS: configurado 8.8.8.8 + 1.1.1.1 en '{adapter}'");
                }
                else
                {
                    result.Actions.Add($"DNS: '{adapter}' tiene DNS seguros ✓");
                }
            }
        }
        catch (Exception ex)
        {
            result.Warnings.Add($"DNS: error — {ex.Message}");
        }
    }

    // ─────────────────────────────────────────────
    // Winsock
    // ─────────────────────────────────────────────

    private async Task ResetWinsock(RepairResult result)
    {
        try
        {
            var output = await RunCommand("netsh", "winsock reset");
            // Success is recognized by a Spanish or English word in netsh's output; only then is
            // the reset counted and a reboot flagged.
            if (output.Contains("correctamente") || output.Contains("successfully"))
            {
                result.IssuesFixed++;
                result.RequiresReboot = true;
                result.Actions.Add("Winsock: catálogo reseteado (requiere reinicio)");
            }
            else
            {
                result.Actions.Add("Winsock: reset ejecutado");
            }

            // TCP/IP reset
            await RunCommand("netsh", "int ip reset");
            // The TCP/IP reset always runs after the Winsock reset and is logged without looking
            // at its output or adding to IssuesFixed.
            result.Actions.Add("TCP/IP: stack reseteado");
        }
        catch (Exception ex)
        {
            result.Warnings.Add($"Winsock: error — {ex.Message}");
        }
    }

    // ─────────────────────────────────────────────
    // Flush DNS cache
    // ─────────────────────────────────────────────

    private async Task FlushDns(RepairResult result)
    {
        try
        {
            // None of these outputs are inspected, so each action line is added once its command
            // exits; an exception, such as ipconfig failing to start, ends the step and skips the
            // remaining commands.
            await RunCommand("ipconfig", "/flushdns");
            result.Actions.Add("DNS: caché limpiada ✓");

            await RunCommand("ipconfig", "/registerdns");
            result.Actions.Add("DNS: registro renovado ✓");

            // Release runs to completion before renew starts, because each RunCommand awaits
            // process exit; between the two calls the adapters hold no leased address.
            await RunCommand("ipconfig", "/release");
            await RunCommand("ipconfig", "/renew");
            result.Actions.Add("IP: dirección renovada ✓");
        }
        catch (Exception ex)
        {
            result.Warnings.Add($"DNS flush: error — {ex.Message}");
        }
    }

    // ─────────────────────────────────────────────
    // Firewall rules (detección básica)
    // ─────────────────────────────────────────────

    private async Task CheckFirewallRules(RepairResult result)
    {
        try
        {
            // Lists outbound rules only; the text is parsed line by line, each rule being a name
            // line followed by its fields.
            var output = await RunCommand("netsh", "advfirewall firewall show rule name=all dir=out");
            int suspicious = 0;

            // Buscar reglas creadas con nombres extraños/sin sentido
            var lines = output.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                var trimmed = lines[i].Trim();
                // Buscar nombre de regla
                if (trimmed.StartsWith("Nombre de regla:") || trimmed.StartsWith("Rule Name:"))
                {
                    // Everything after the first colon, so a name containing a colon stays whole.
                    var ruleName = trimmed.Split(':', 2)[1].Trim();
                    // Check: si la regla bloquea tráfico sospechoso saliente
                    bool isSuspicious = false;
                    // Looks up to 14 lines ahead for the action, stopping at the next rule's name.
                    for (int j = i + 1; j < Math.Min(i + 15, lines.Length); j++)
                    {
                        var innerLine = lines[j].Trim();
                        if (innerLine.StartsWith("Nombre de regla:") || innerLine.StartsWith("Rule Name:")) break;
                        // A rule is flagged when a line in its block mentions Block or Bloquear
                        // and its name contains none of Windows, Microsoft or Core Networking
                        // while containing Update or Security (case-sensitive), antivirus (any
                        // case), or consisting of eight or more hex digits. 'Security Updater'
                        // with action Block is flagged, 'Microsoft Update' is not, and 'a3f8b2c1'
                        // is.
                        if (innerLine.Contains("Bloquear") || innerLine.Contains("Block"))
                        {
                            // Si bloquea y el nombre es extraño (no describe seguridad)
                            // o sin sentido (hex random, ej: a3f8b2c1d4e5f6a7)
                            if (!ruleName.Contains("Windows") && !ruleName.Contains("Microsoft") &&
                                !ruleName.Contains("Core Networking") &&
                                (ruleName.Contains("Update") || ruleName.Contains("Security") ||
                                 ruleName.Contains("antivirus", StringComparison.OrdinalIgnoreCase) ||
                                 Regex.IsMatch(ruleName, @"^[a-f0-9]{8,}$", RegexOptions.IgnoreCase)))
                            {
                                isSuspicious = true;
                                break;
                            }
                        }
                    }

                    if (isSuspicious)
                    {
                        // The rule is deleted by its displayed name; netsh's reply is not checked,
                        // so the count reflects delete commands run.
                        await RunCommand("netsh", $"advfirewall firewall delete rule name=\"{SanitizeArg(ruleName)}\"");
                        suspicious++;
                        result.Actions.Add($"Firewall: eliminada regla sospechosa → {ruleName}");
                    }
                }
            }

            if (suspicious > 0)
            {
                // No summary line is added here, because the loop has already logged each deleted
                // rule.
                result.IssuesFixed += suspicious;
            }
            else
            {
                result.Actions.Add("Firewall: sin reglas sospechosas ✓");
            }
        }
        catch (Exception ex)
        {
            result.Warnings.Add($"Firewall: error — {ex.Message}");
        }
    }

    // ─────────────────────────────────────────────
    // Certificates check
    // ─────────────────────────────────────────────

    private async Task CheckSuspiciousCerts(RepairResult result)
    {
        await Task.Run(() =>
        {
            try
            {
                // Only the current user's trusted root store is read, and it is opened read-only,
                // so this step changes no certificates.
                using var store = new System.Security.Cryptography.X509Certificates.X509Store(
                    System.Security.Cryptography.X509Certificates.StoreName.Root,
                    System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser);
                store.Open(System.Security.Cryptography.X509Certificates.OpenFlags.ReadOnly);

                int suspicious = 0;
                // Issuers are matched by case-insensitive substring, so broad entries such as
                // 'Root CA' or 'Certification Authority' accept any issuer containing those words.
                var knownCAs = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                {
                    "Microsoft", "DigiCert", "GlobalSign", "Comodo", "Symantec",
                    "GeoTrust", "Thawte", "VeriSign", "GoDaddy", "Go Daddy",
                    "Let's Encrypt", "ISRG", "Entrust", "Sectigo", "Amazon",
                    "Google", "Apple", "Baltimore", "Starfield", "Certum",
                    "USERTrust", "AddTrust", "QuoVadis", "DST Root", "SSL.com",
                    "Equifax", "Hotspot", "StartCom", "Security Communication",
                    "Cybertrust", "TC TrustCenter", "T-TeleSec", "SwissSign",
                    "NetLock", "Microsec", "TWCA", "CFCA", "Certigna",
                    "Buypass", "Actalis", "Atos", "D-TRUST", "Dhimyotis",
                    "e-Tugra", "Hongkong Post", "IdenTrust", "Izenpe",
                    "Kamu", "OISTE", "SECOM", "Sonera", "TeliaSonera",
                    "Trustwave", "TurkTrust", "WISeKey", "XRamp",
                    "AAA Certificate", "Autoridad de Certificacion",
                    "Chambers of Commerce", "Class 2 Primary", "Class 3 Public",
                    "Root CA", "Certification Authority"
                };

                foreach (var cert in store.Certificates)
                {
                    var issuer = cert.Issuer;
                    // Tested against the full issuer distinguished name: 'CN=Example Root CA,
                    // O=Example' counts as known through 'Root CA'.
                    bool known = knownCAs.Any(ca => issuer.Contains(ca, StringComparison.OrdinalIgnoreCase));

                    if (!known)
                    {
                        suspicious++;
                        var subject = cert.GetNameInfo(
                            System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, false);
                        // Unrecognized certificates are listed by simple subject name for manual
                        // review; they are neither removed nor counted in IssuesFixed.
                        result.Warnings.Add($"Certificado no reconocido: {subject}");
                    }
                }

                store.Close();

                if (suspicious == 0)
                {
                    result.Actions.Add("Certificados: todos reconocidos ✓");
                }
                else
                {
                    result.Actions.Add($"Certificados: {suspicious} no reconocido(s) — revisar manualmente");
                }
            }
            catch (Exception ex)
            {
                result.Warnings.Add($"Certificados: error — {ex.Message}");
            }
        });
    }

    // ─────────────────────────────────────────────
    // Helpers
    // ─────────────────────────────────────────────

    /// <summary>Quita comillas para que un valor no pueda salir del argumento entrecomillado</summary>
    private static string SanitizeArg(string value) => value.Replace("\"", "");

    /// <summary>
    /// Runs a program with no window, returns its standard output as text and waits for it to exit;
    /// an empty string comes back when no process is started, which callers treat as output with no
    /// matches.
    /// </summary>
    private static async Task<string> RunCommand(string fileName, string arguments)
    {
        var psi = new ProcessStartInfo
        {
            FileName = fileName,
            Arguments = arguments,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8
        };

        using var proc = Process.Start(psi);
        if (proc is null) return "";

        // Output is read to the end before waiting, so a long listing cannot fill the pipe and
        // stall the process. Standard error is redirected but not read, so its text never reaches
        // callers.
        var output = await proc.StandardOutput.ReadToEndAsync();
        await proc.WaitForExitAsync();
        return output;
    }
}
