/*
 * Keeps one recognised capture: its time, vendor, endpoint kind and row count are fixed when it is
 * created. Its write status and error are set later and are announced to bound views through a
 * shared Set helper.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TalleRix.Models;

/// <summary>A capture a vendor parser recognised, and what became of its write.</summary>
public sealed class RecognizedCapture : INotifyPropertyChanged
{
    private string writeStatus = "";
    private string? error;

    public event PropertyChangedEventHandler? PropertyChanged;

    public DateTime Timestamp { get; init; }
    public string Vendor { get; init; } = "";
    public string EndpointKind { get; init; } = "";
    public int RowCount { get; init; }

    /// <summary>
    /// The format is 24-hour, with no date, so captures taken on different days can show the same
    /// time.
    /// </summary>
    public string TimeDisplay => Timestamp.ToString("HH:mm:ss");

    public string WriteStatus
    {
        get => writeStatus;
        set => Set(ref writeStatus, value);
    }

    public string? Error
    {
        get => error;
        set => Set(ref error, value);
    }

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so WriteStatus and Error each raise
    /// their own change; it notifies even when the value is unchanged.
    /// </summary>
    private void Set<T>(ref T field, T value, [CallerMemberName] string name = "")
    {
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
