/*
 * Packs a scan result and a few machine details into JSON and posts it to a fixed reporting
 * endpoint, returning only whether the post succeeded. SendReport builds the payload, and
 * GetThreatSummaries cuts each threat down to its name, path and action.
 */
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using SollaVik.Models;

namespace SollaVik.Services;

/// <summary>
/// Envía reportes de limpieza al servidor de reportes.
/// </summary>
public class ReportService
{
    private const string API_URL = "https://reports.example/api/cleaner/report";
    /// <summary>
    /// One client per ReportService instance, reused for every report that instance sends.
    /// </summary>
    private readonly HttpClient _http = new();

    /// <summary>
    /// Envía el reporte de escaneo al endpoint de reportes.
    /// </summary>
    public async Task<bool> SendReport(ScanResult result, string? clientId = null)
    {
        try
        {
            // The property names of this anonymous object become the JSON keys; a null clientId is
            // sent as 'anonymous', and the timestamp is UTC in round-trip format.
            var payload = new
            {
                timestamp = DateTime.UtcNow.ToString("o"),
                machine = Environment.MachineName,
                os = Environment.OSVersion.ToString(),
                clientId = clientId ?? "anonymous",
                filesScanned = result.FilesScanned,
                threatsFound = result.ThreatsFound,
                durationSeconds = result.Duration.TotalSeconds,
                engineVersion = result.EngineVersion,
                signaturesCount = result.SignatureCount,
                threats = GetThreatSummaries(result.Threats)
            };

            var json = JsonConvert.SerializeObject(payload);
            var content = new StringContent(json, Encoding.UTF8, "application/json");

            var response = await _http.PostAsync(API_URL, content);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            // Both an exception and a non-success status give false, so a reporting failure never
            // throws to the caller.
            return false; // No es crítico
        }
    }

    /// <summary>
    /// Keeps three fields per threat, in list order, so file sizes are not sent.
    /// </summary>
    private static List<object> GetThreatSummaries(List<ThreatItem> threats)
    {
        var list = new List<object>();
        foreach (var t in threats)
        {
            list.Add(new
            {
                name = t.ThreatName,
                file = t.FilePath,
                action = t.Action
            });
        }
        return list;
    }
}
