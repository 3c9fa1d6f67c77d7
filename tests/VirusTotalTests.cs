using System.Security.Cryptography;
using SollaVik.Services;

namespace SollaVik.Tests;

public class VirusTotalTests
{
    private static string NewSample()
    {
        var file = Path.Combine(TestEnv.NewDir(), "muestra.exe");
        // A new GUID in the content gives every sample its own hash, so no report left by another
        // test can match.
        File.WriteAllText(file, "muestra " + Guid.NewGuid());
        return file;
    }

    [Fact]
    public async Task CheckFileHash_ReadsTheReportOfTheFilesSha256()
    {
        var file = NewSample();
        // Lowercase hex, because the report file's name must equal the path the service asks for.
        var hash = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(file)));
        var reports = Directory.CreateDirectory(Path.Combine(TestEnv.StubRoot, "www.virustotal.com", "api", "v3", "files"));
        File.WriteAllText(Path.Combine(reports.FullName, hash), """
            {"data":{"attributes":{
              "last_analysis_stats":{"malicious":3,"suspicious":1,"undetected":50,"harmless":10,"timeout":2},
              "popular_threat_classification":{"suggested_threat_label":"trojan.agent/generic"}}}}
            """);

        var result = await new VirusTotalService("clave-de-prueba").CheckFileHash(file);

        Assert.NotNull(result);
        Assert.Matches("^[0-9a-f]{64}$", result.Hash);
        Assert.Equal(hash, result.Hash);
        // 3 + 1 + 50 + 10 = 64, so the timeout count of 2 is not counted as engines.
        Assert.Equal(64, result.TotalEngines);
        Assert.Equal("3/64 motores detectaron amenaza", result.Summary);
        Assert.False(result.IsClean);
        Assert.Equal("trojan.agent/generic", result.DetectionName);

        Assert.Null(await new VirusTotalService("").CheckFileHash(file));
    }

    [Fact]
    public async Task CheckFileHash_OfAHashWithNoReport_GivesNull()
    {
        Assert.Null(await new VirusTotalService("clave-de-prueba").CheckFileHash(NewSample()));
    }
}
