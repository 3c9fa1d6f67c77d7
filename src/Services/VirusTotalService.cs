/*
 * Looks up a file's SHA-256 hash on the VirusTotal v3 files endpoint and turns the returned
 * last-analysis counts into a VirusTotalResult. CheckFileHash hashes the file and sends the GET,
 * which carries the key header set once in the constructor, then parses the JSON. It returns null
 * in each of these cases: no key, a missing file, a non-success status, absent stats or any thrown
 * exception.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace SollaVik.Services;

public class VirusTotalService
{
    private readonly HttpClient _http;
    private readonly string _apiKey;

    public VirusTotalService(string apiKey)
    {
        _apiKey = apiKey;
        _http = new HttpClient();
        _http.DefaultRequestHeaders.Add("x-apikey", apiKey);
    }

    public bool IsConfigured => !string.IsNullOrEmpty(_apiKey);

    public async Task<VirusTotalResult?> CheckFileHash(string filePath)
    {
        if (!IsConfigured || !File.Exists(filePath))
            return null;

        try
        {
            string hash = ComputeSHA256(filePath);
            var response = await _http.GetAsync($"https://www.virustotal.com/api/v3/files/{hash}");

            // Non-success statuses return null, just like the other failures, so a caller cannot
            // tell them apart.
            if (!response.IsSuccessStatusCode)
                return null;

            string json = await response.Content.ReadAsStringAsync();
            JObject obj = JObject.Parse(json);

            var attrs = obj["data"]?["attributes"]?["last_analysis_stats"];
            if (attrs == null)
                return null;

            return new VirusTotalResult
            {
                Hash = hash,
                Malicious = attrs["malicious"]?.Value<int>() ?? 0,
                Suspicious = attrs["suspicious"]?.Value<int>() ?? 0,
                Undetected = attrs["undetected"]?.Value<int>() ?? 0,
                TotalEngines = (attrs["malicious"]?.Value<int>() ?? 0) +
                              (attrs["suspicious"]?.Value<int>() ?? 0) +
                              (attrs["undetected"]?.Value<int>() ?? 0) +
                              (attrs["harmless"]?.Value<int>() ?? 0),
                DetectionName = obj["data"]?["attributes"]?["popular_threat_classification"]?["suggested_threat_label"]?.Value<string>() ?? ""
            };
        }
        catch { return null; }
    }

    private static string ComputeSHA256(string filePath)
    {
        using var sha = SHA256.Create();
        using var stream = File.OpenRead(filePath);
        byte[] hash = sha.ComputeHash(stream);
        // BitConverter gives dash-separated uppercase pairs such as "AB-CD". Removing the dashes
        // and lowercasing yields the 64-character lowercase hex form that goes into the request
        // URL.
        return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
    }
}

public class VirusTotalResult
{
    public string Hash { get; set; } = "";
    public int Malicious { get; set; }
    public int Suspicious { get; set; }
    public int Undetected { get; set; }
    public int TotalEngines { get; set; }
    public string DetectionName { get; set; } = "";
    /// <summary>
    /// Only the malicious and suspicious counts decide whether a result is clean; undetected
    /// engines do not count against it.
    /// </summary>
    public bool IsClean => Malicious == 0 && Suspicious == 0;
    public string Summary => $"{Malicious}/{TotalEngines} motores detectaron amenaza";
}
