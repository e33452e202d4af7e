using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace TalleRix.Services;

/// <summary>
/// Clears the browser's IndexedDB, blob storage, service workers and code cache so pages re-fetch
/// their data on revisit.
/// </summary>
/// <remarks>
/// The stores can only be cleared while no browser has the profile open, so nothing is removed
/// while it is in use.
/// </remarks>
public static class BrowserProfileCache
{
    public static IReadOnlyList<string> ClearSiteStores(string userDataDirectory)
    {
        var cleared = new List<string>();
        // A profile in use gives back an empty list, the same answer as a profile with nothing to
        // clear.
        if (IsInUse(userDataDirectory))
            return cleared;

        foreach (var store in SiteStores)
        {
            // Only the "Default" profile's stores are touched.
            var path = Path.Combine(userDataDirectory, "Default", store);
            try
            {
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, recursive: true);
                    // Only stores that existed and were removed are listed; a missing folder is
                    // not an error.
                    cleared.Add(store);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // One store failing is logged and the remaining stores are still tried.
                Telemetry.Warning($"Could not clear the browser's {store} store ({ex.GetType().Name}: {ex.Message}); " +
                                  "pages already visited may not be captured again this session", "Browser.ClearCache");
            }
        }
        return cleared;
    }

    /// <summary>
    /// Waits for a shut-down browser actually to have let go of its profile, or for the timeout.
    /// </summary>
    public static async Task WaitUntilFreeAsync(string userDataDirectory, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        // Polls every 100 ms and returns quietly at the deadline, so callers must check again
        // themselves, as ClearSiteStores does.
        while (IsInUse(userDataDirectory) && DateTime.UtcNow < deadline)
            await Task.Delay(100);
    }

    /// <summary>
    /// Whether another running Chromium has the profile open, which is exactly when removing the
    /// stores would fail or, worse, corrupt it.
    /// </summary>
    internal static bool IsInUse(string userDataDirectory)
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                // Chromium locks the profile's lockfile with sharing mode 0, so whether it is in use
                // is answered by trying to take that lock, not by looking for the file: the file
                // remains after a clean shutdown. A failure to open it here is Chromium holding it.
                var lockFile = Path.Combine(userDataDirectory, "lockfile");
                // With no lockfile, no browser can be holding the profile.
                if (!File.Exists(lockFile)) return false;
                // The handle is released at once; if the open throws, the catch below reports the
                // profile as in use.
                using (File.Open(lockFile, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) return false;
            }

            // Elsewhere the running instance keeps a SingletonLock symlink ending in its pid
            // (<c>host-pid</c>); whether that process is still alive is what matters.
            var link = new FileInfo(Path.Combine(userDataDirectory, "SingletonLock")).LinkTarget;
            // No SingletonLock link, or a path that is not a link, counts as free.
            if (link is null) return false;
            // For a target such as "host-4321" the pid is 4321. A tail that is not a number counts
            // as in use, which keeps the stores from being removed.
            return !int.TryParse(link[(link.LastIndexOf('-') + 1)..], out var pid) || IsRunning(pid);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // If the lock cannot be checked, the profile is reported as in use so nothing gets
            // deleted.
            return true;
        }
    }

    private static bool IsRunning(int pid)
    {
        // An unknown pid throws ArgumentException, which is read as not running.
        try { using var process = Process.GetProcessById(pid); return !process.HasExited; }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { return false; }
    }

    // Cookies, history and site preferences are left alone.
    private static readonly string[] SiteStores = ["IndexedDB", "blob_storage", "Service Worker", "Code Cache"];
}
