/*
 * Holds one tab's browser and its view, which are fixed at construction, together with a header
 * title and an active flag. It raises PropertyChanged so a bound header shows the new title and
 * changes its background when the tab becomes active or inactive.
 */
using System;
using System.ComponentModel;
using Avalonia.Media;
using DotNetBrowser.AvaloniaUi;
using DotNetBrowser.Browser;

namespace TalleRix.Models;

/// <summary>One browser tab: its browser, its view, and how its header shows.</summary>
public sealed class BrowserTab : INotifyPropertyChanged
{
    /// <summary>
    /// Both brushes are static, so every tab shares the same two instances, and Background only
    /// picks between them.
    /// </summary>
    private static readonly IBrush ActiveBackground = new SolidColorBrush(Color.Parse("#DCEFE0"));
    private static readonly IBrush InactiveBackground = Brushes.Transparent;

    private string title = "New tab";
    private bool isActive;

    public BrowserTab(IBrowser browser, BrowserView view)
    {
        Browser = browser;
        View = view;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public IBrowser Browser { get; }
    public BrowserView View { get; }

    /// <summary>Unhooks the tab's browser events.</summary>
    public Action? DetachEvents { get; set; }

    public string Title
    {
        get => title;
        set
        {
            // The change is raised on every set, even when the new title equals the old one.
            title = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Title)));
        }
    }

    public bool IsActive
    {
        get => isActive;
        set
        {
            isActive = value;
            // Background has no setter and is computed from isActive, so its change is announced
            // here, under Background's name.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Background)));
        }
    }

    public IBrush Background => isActive ? ActiveBackground : InactiveBackground;
}
