using System;
using System.Collections.Generic;
using TalleRix.Services;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;

namespace TalleRix;

/// <summary>A small dialog for entering (or importing) a list of URLs to visit in turn.</summary>
public partial class BatchWindow : Window
{
    /// <summary>The URLs to visit, in order.</summary>
    public IReadOnlyList<string> Urls { get; private set; }

    /// <summary>How long to stay on each page, in seconds.</summary>
    public int WaitSeconds { get; private set; }

    private const int MinWaitSeconds = 1;
    private const int MaxWaitSeconds = 600;

    private readonly AppSettings settings;

    /// <summary>Used by the XAML loader — not for production use.</summary>
    public BatchWindow() : this(new AppSettings())
    {
    }

    public BatchWindow(AppSettings settings)
    {
        this.settings = settings;
        InitializeComponent();
        // The window is reopened each time it's used, so start from what was
        // last run rather than the XAML sample.
        UrlsBox.Text   = settings.BatchUrls;
        WaitBox.Text   = settings.BatchWaitSeconds.ToString();
    }

    private async void LoadFile_Click(object? sender, RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title         = "Choose a text file with one URL per line",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("Text files")
                {
                    Patterns = new[] { "*.txt", "*.csv", "*.list" },
                },
                FilePickerFileTypes.All,
            },
        });
        if (files.Count != 1)
            return;

        var path = files[0].TryGetLocalPath();
        if (path is null)
            return;

        try
        {
            UrlsBox.Text = await System.IO.File.ReadAllTextAsync(path);
            ErrorText.Text = "";
        }
        catch (Exception ex)
        {
            ErrorText.Text = "Could not read file: " + ex.Message;
        }
    }

    private void Cancel_Click(object? sender, RoutedEventArgs e) => Close();

    private void Start_Click(object? sender, RoutedEventArgs e)
    {
        // The wait is checked first, so nothing is saved unless it parses and lies in 1–600.
        if (!int.TryParse(WaitBox.Text?.Trim(), out var seconds) ||
            seconds < MinWaitSeconds || seconds > MaxWaitSeconds)
        {
            ErrorText.Text = $"Wait must be {MinWaitSeconds}–{MaxWaitSeconds} seconds.";
            return;
        }

        var urls = ParseUrls(UrlsBox.Text ?? "");
        if (urls.Count == 0)
        {
            ErrorText.Text = "Enter at least one URL.";
            return;
        }

        // Remember the list and wait time for next time — it's worth keeping
        // since people tend to run the same sequence repeatedly.
        settings.BatchUrls        = UrlsBox.Text ?? "";
        settings.BatchWaitSeconds = seconds;
        settings.Save();

        // Urls is only set here, so after Cancel or closing the window it stays null; the caller
        // checks for a non-empty list.
        Urls        = urls;
        WaitSeconds = seconds;
        Close();
    }

    /// <summary>One URL per line; blank lines and # comments are skipped.</summary>
    private static List<string> ParseUrls(string text)
    {
        var urls = new List<string>();
        // Splitting on '\n' alone leaves a '\r' at the end of each line of a Windows file; the
        // Trim below removes it along with any spaces.
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#'))
                continue;

            urls.Add(line.Contains("://") ? line : "https://" + line);
        }
        return urls;
    }
}
