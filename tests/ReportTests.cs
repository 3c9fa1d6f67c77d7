using Newtonsoft.Json.Linq;
using SollaVik.Models;
using SollaVik.Services;

namespace SollaVik.Tests;

/// <summary>
/// There is no collection attribute because this class changes neither environment variables nor
/// the working directory.
/// </summary>
public class ReportTests
{
    [Fact]
    public async Task SendReport_PostsTheScanResultAsJson()
    {
        var folder = Path.Combine(TestEnv.StubRoot, "reports.example", "api", "cleaner", "report");
        // Files from earlier runs stay in this folder, so the list taken here lets Except pick out
        // the one new file.
        var before = Directory.Exists(folder) ? Directory.GetFiles(folder) : Array.Empty<string>();
        var result = new ScanResult
        {
            FilesScanned = 120, ThreatsFound = 2, Duration = TimeSpan.FromSeconds(42.5),
            EngineVersion = "ClamAV 1.4.6", SignatureCount = 27123,
            Threats =
            {
                new ThreatItem { ThreatName = "Eicar-Test-Signature", FilePath = "/tmp/a.com" },
                new ThreatItem { ThreatName = "Win.Trojan.Agent", FilePath = "/tmp/b.exe", Action = "En cuarentena" }
            }
        };

        Assert.True(await new ReportService().SendReport(result));

        var json = JObject.Parse(File.ReadAllText(Assert.Single(Directory.GetFiles(folder).Except(before))));
        Assert.Equal(JTokenType.Date, json["timestamp"]!.Type);
        Assert.Equal(Environment.MachineName, (string?)json["machine"]);
        Assert.Equal(Environment.OSVersion.ToString(), (string?)json["os"]);
        Assert.Equal("anonymous", (string?)json["clientId"]);
        Assert.Equal(120, (int)json["filesScanned"]!);
        Assert.Equal(2, (int)json["threatsFound"]!);
        Assert.Equal(42.5, (double)json["durationSeconds"]!);
        Assert.Equal("ClamAV 1.4.6", (string?)json["engineVersion"]);
        Assert.Equal(27123, (int)json["signaturesCount"]!);
        // The first threat never set Action, so its default value, "Cuarentena", is sent.
        Assert.Equal(
            new[] { "Eicar-Test-Signature|/tmp/a.com|Cuarentena", "Win.Trojan.Agent|/tmp/b.exe|En cuarentena" },
            json["threats"]!.Select(t => $"{t["name"]}|{t["file"]}|{t["action"]}"));
    }
}
