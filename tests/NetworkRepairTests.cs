/*
 * Runs NetworkRepair.RunFullRepair against files rather than the machine: a hosts file under a
 * per-test working directory, and adapter and firewall lists in a per-test state folder. The
 * constructor runs before each test and points the variable and the working directory at fresh
 * folders. Dispose restores the working directory afterwards. Each test then checks the rewritten
 * files and the result's Actions, Warnings, IssuesFixed and RequiresReboot.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using SollaVik.Services;

namespace SollaVik.Tests;

/// <summary>
/// netsh e ipconfig son los sustitutos de stubs/bin, con su estado en NET_STUB_STATE; el archivo hosts
/// es drivers/etc/hosts bajo el directorio de trabajo (SpecialFolder.System está vacío en Linux).
/// </summary>
[Collection("Entorno")]
public class NetworkRepairTests : IDisposable
{
    /// <summary>
    /// Saved so that Dispose can restore the working directory for later tests in the collection.
    /// </summary>
    private readonly string _cwd = Directory.GetCurrentDirectory();
    private readonly string _state = TestEnv.NewDir();
    private readonly string _hostsPath;

    public NetworkRepairTests()
    {
        var work = TestEnv.NewDir();
        _hostsPath = Path.Combine(work, "drivers", "etc", "hosts");
        Directory.CreateDirectory(Path.GetDirectoryName(_hostsPath)!);
        Environment.SetEnvironmentVariable("NET_STUB_STATE", _state);
        Directory.SetCurrentDirectory(work);
    }

    public void Dispose() => Directory.SetCurrentDirectory(_cwd);

    private string State(string name) => Path.Combine(_state, name);

    [Fact]
    public async Task RunFullRepair_CleansHostsDnsAndFirewall()
    {
        File.WriteAllLines(_hostsPath, new[]
        {
            "# hosts de prueba", "127.0.0.1 localhost", "0.0.0.0 ads.example",
            "127.0.0.1 microsoft.com", "203.0.113.7 bank.example"
        });
        // Each adapter line has five fields separated by "|", and the last field holds the DNS
        // servers. Only the connected Ethernet adapter, whose DNS is not accepted, gets rewritten.
        // The disconnected adapter keeps its unlisted DNS untouched.
        File.WriteAllLines(State("adapters"), new[]
        {
            "Habilitado|Conectado|Dedicado|Ethernet|192.0.2.53",
            "Habilitado|Conectado|Dedicado|Wi-Fi|1.1.1.1",
            "Habilitado|Desconectado|Dedicado|Ethernet 2|192.0.2.54"
        });
        File.WriteAllLines(State("firewall"), new[] { "Windows Update|Bloquear", "a3f8b2c1d4e5f6a7|Bloquear" });

        var result = await new NetworkRepair().RunFullRepair();

        Assert.Equal(new[] { "# hosts de prueba", "127.0.0.1 localhost", "0.0.0.0 ads.example" }, File.ReadAllLines(_hostsPath));
        Assert.Equal(new[]
        {
            "Habilitado|Conectado|Dedicado|Ethernet|8.8.8.8 1.1.1.1",
            "Habilitado|Conectado|Dedicado|Wi-Fi|1.1.1.1",
            "Habilitado|Desconectado|Dedicado|Ethernet 2|192.0.2.54"
        }, File.ReadAllLines(State("adapters")));
        // Only the rule named a3f8b2c1d4e5f6a7 is removed, and the Windows Update rule stays.
        Assert.Equal(new[] { "Windows Update|Bloquear" }, File.ReadAllLines(State("firewall")));

        Assert.True(result.RequiresReboot);
        Assert.Equal(5, result.IssuesFixed); // 2 entradas de hosts, DNS de Ethernet, Winsock, 1 regla
        foreach (var action in new[]
        {
            "Hosts: eliminada entrada maliciosa → 127.0.0.1 microsoft.com",
            "Hosts: eliminada entrada maliciosa → 203.0.113.7 bank.example",
            "Hosts: 2 entrada(s) maliciosa(s) eliminadas",
            "DNS: configurado 8.8.8.8 + 1.1.1.1 en 'Ethernet'",
            "DNS: 'Wi-Fi' tiene DNS seguros ✓",
            "Winsock: catálogo reseteado (requiere reinicio)",
            "TCP/IP: stack reseteado",
            "DNS: caché limpiada ✓",
            "IP: dirección renovada ✓",
            "Firewall: eliminada regla sospechosa → a3f8b2c1d4e5f6a7"
        })
            Assert.Contains(action, result.Actions);
        Assert.DoesNotContain(result.Actions, a => a.Contains("Ethernet 2") || a.Contains("Windows Update"));
        // En Linux no hay registro de Windows: el paso del proxy termina en su propio aviso.
        Assert.StartsWith("Proxy: error — ", Assert.Single(result.Warnings));
    }

    [Fact]
    public async Task Hosts_ACleanFileIsLeftByteForByte_AndAMissingOneIsSaid()
    {
        // The file mixes CRLF and LF line endings, uses a tab separator and has no final newline.
        // Any rewrite that normalised these would change the bytes, so the comparison shows that a
        // clean file is not rewritten.
        var clean = "# hosts\r\n127.0.0.1\tlocalhost\n::1 localhost\n0.0.0.0 ads.example"u8.ToArray();
        File.WriteAllBytes(_hostsPath, clean);

        Assert.Contains("Hosts: archivo limpio ✓", (await new NetworkRepair().RunFullRepair()).Actions);
        Assert.Equal(clean, File.ReadAllBytes(_hostsPath));

        File.Delete(_hostsPath);
        // A new NetworkRepair, run after the file is deleted, reports the missing file among its
        // Actions.
        Assert.Contains("Archivo hosts no encontrado", (await new NetworkRepair().RunFullRepair()).Actions);
    }

    [Fact]
    public async Task Certificates_FromAnUnknownIssuer_BecomeAWarning()
    {
        using var key = RSA.Create(2048);
        // The certificate is exported as X509ContentType.Cert and loaded back, which keeps only
        // the public certificate, so no private key goes into the store.
        using var cert = X509CertificateLoader.LoadCertificate(
            new CertificateRequest("CN=Raiz Desconocida Prueba", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1))
                .Export(X509ContentType.Cert));
        // This writes to the current user's Root store, so finally must remove the certificate
        // even when an assertion fails, or later runs would still find it.
        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Add(cert);
        try
        {
            var result = await new NetworkRepair().RunFullRepair();

            // The warning names the certificate by its CN.
            Assert.Contains("Certificado no reconocido: Raiz Desconocida Prueba", result.Warnings);
        }
        finally { store.Remove(cert); }
    }
}
