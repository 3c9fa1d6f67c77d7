/*
 * Holds the totals and threat list that a scan reports. Each threat row tells listeners when its
 * selection flag changes, so bound views can update.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace SollaVik.Models;

public class ScanResult
{
    public int FilesScanned { get; set; }
    public int ThreatsFound { get; set; }
    public long DataScannedBytes { get; set; }
    public TimeSpan Duration { get; set; }
    public int SignatureCount { get; set; }
    public List<ThreatItem> Threats { get; set; } = new();
    public string EngineVersion { get; set; } = "";
}

public class ThreatItem : INotifyPropertyChanged
{
    public string ThreatName { get; set; } = "";
    public string FilePath { get; set; } = "";
    public long FileSize { get; set; }
    public string Action { get; set; } = "Cuarentena";

    /// <summary>
    /// New threats start selected.
    /// </summary>
    private bool _selected = true;
    public bool Selected
    {
        get => _selected;
        // Raises PropertyChanged on every set, even when the new value equals the old one.
        set { _selected = value; OnPropertyChanged(nameof(Selected)); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged(string name) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
