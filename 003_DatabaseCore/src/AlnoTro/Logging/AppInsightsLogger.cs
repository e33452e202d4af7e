/*
 * Sends traces and exceptions to Application Insights through one TelemetryClient that Lazy builds
 * on first use. Every send goes through Sender, which yields null whenever Enabled is off or no
 * client could be built, so the calls become no-ops. Each entry carries ServiceArea and Operation
 * properties from Properties. LogErrorWithProperties also walks the exception chain for SQLite's
 * fatal texts and uses an Interlocked flag, so the callback runs once until reset.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;

namespace AlnoTro.Logging
{
    /// <summary>
    /// The product's logging, over Application Insights. Nothing is sent unless the SDK's
    /// APPLICATIONINSIGHTS_CONNECTION_STRING environment variable is set. A logged database
    /// error that is fatal to the open database raises OnDatabaseFatal once, until
    /// ResetDatabaseFatalTracking re-arms it.
    /// </summary>
    public static class AppInsightsLogger
    {
        /// <summary>
        /// The enum member's name becomes the logged ServiceArea value, so renaming a member
        /// changes what is recorded.
        /// </summary>
        public enum ServiceArea
        {
            General,
            Browser,
            Database,
            DatabaseOperation,
            DBManager,
            DataStore,
            AncestryBundle,
            AncestryDNAScraping
        }

        // SQLite's texts for a database file that can no longer be used.
        private static readonly string[] FatalDatabaseErrors =
            { "database disk image is malformed", "disk I/O error", "file is not a database" };

        /// <summary>
        /// The environment variable is read only once per process, so setting it after the first
        /// log has no effect.
        /// </summary>
        private static readonly Lazy<TelemetryClient?> Client = new(() =>
        {
            var connectionString = Environment.GetEnvironmentVariable("APPLICATIONINSIGHTS_CONNECTION_STRING");
            if (string.IsNullOrWhiteSpace(connectionString))
                return null;
            var config = TelemetryConfiguration.CreateDefault();
            config.ConnectionString = connectionString;
            return new TelemetryClient(config);
        });

        /// <summary>
        /// This holds 0 or 1; Interlocked.Exchange lets only the first of several concurrent fatal
        /// errors see 0.
        /// </summary>
        private static int _databaseFatalRaised;
        /// <summary>
        /// It starts at the default DateTime, so the first call of the process always logs.
        /// </summary>
        private static DateTime _lastVersionLogDay;

        /// <summary>Whether anything is sent: the user's Send diagnostics choice.</summary>
        public static bool Enabled { get; set; } = true;

        /// <summary>
        /// Enabled is checked on every call, so turning it off stops sending at once while the
        /// built client stays alive.
        /// </summary>
        private static TelemetryClient? Sender => Enabled ? Client.Value : null;

        /// <summary>Raised with the reason when a database error fatal to the open database is logged.</summary>
        public static Action<string>? OnDatabaseFatal { get; set; }

        /// <summary>
        /// Setting the flag back to 0 lets the next fatal error raise OnDatabaseFatal again.
        /// </summary>
        public static void ResetDatabaseFatalTracking() => Interlocked.Exchange(ref _databaseFatalRaised, 0);

        public static void LogError(Exception ex, ServiceArea area, string message, string? operation = null)
            => LogErrorWithProperties(ex, area, message, new Dictionary<string, object>(), operation);

        public static void LogError(ServiceArea area, string message, string operation)
            => Trace(SeverityLevel.Error, area, message, operation);

        public static void LogWarning(ServiceArea area, string message, string operation)
            => Trace(SeverityLevel.Warning, area, message, operation);

        public static void LogInfo(ServiceArea area, string message, string operation)
            => Trace(SeverityLevel.Information, area, message, operation);

        public static void LogErrorWithProperties(Exception ex, ServiceArea area, string message,
            Dictionary<string, object> properties, string? operation)
        {
            // The caller's properties are applied after the defaults, so a key such as "Message"
            // or "ServiceArea" overrides them; null values become "".
            var props = Properties(area, operation);
            props["Message"] = message;
            foreach (var p in properties)
                props[p.Key] = Convert.ToString(p.Value) ?? "";
            Sender?.TrackException(ex, props);

            // The fatal check runs whether or not anything was sent, so OnDatabaseFatal still
            // fires with diagnostics off.
            var fatal = FatalReason(ex);
            if (fatal != null && Interlocked.Exchange(ref _databaseFatalRaised, 1) == 0)
                OnDatabaseFatal?.Invoke(fatal);
        }

        /// <summary>Logs the running version once per calendar day.</summary>
        public static void LogDailyVersionIfNeeded()
        {
            var today = DateTime.Today;
            // Because only the date is compared, calls at 09:00 and at 17:00 on the same day log
            // once.
            if (_lastVersionLogDay == today)
                return;
            _lastVersionLogDay = today;
            var version = Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "unknown";
            LogInfo(ServiceArea.General, "Running version " + version, "DailyVersion");
        }

        /// <summary>Sends what is queued, waiting at most the timeout.</summary>
        public static void Flush(TimeSpan timeout)
        {
            // This returns early without creating the client, so a flush never triggers the
            // connection-string lookup.
            if (!Client.IsValueCreated || Client.Value == null)
                return;
            using var cts = new CancellationTokenSource(timeout);
            // A cancelled or failed flush surfaces as AggregateException and is dropped, so
            // shutdown waits at most about the timeout.
            try { Client.Value.FlushAsync(cts.Token).Wait(timeout); }
            catch (AggregateException) { /* not sent in time */ }
        }

        private static string? FatalReason(Exception? ex)
        {
            // The chain is walked from outer to innermost, and the first fatal text found is
            // returned, matched case-insensitively as a substring.
            for (; ex != null; ex = ex.InnerException)
                foreach (var text in FatalDatabaseErrors)
                    if (ex.Message.Contains(text, StringComparison.OrdinalIgnoreCase))
                        return text;
            return null;
        }

        private static void Trace(SeverityLevel level, ServiceArea area, string message, string operation)
            => Sender?.TrackTrace(message, level, Properties(area, operation));

        private static Dictionary<string, string> Properties(ServiceArea area, string? operation) => new()
        {
            ["ServiceArea"] = area.ToString(),
            ["Operation"] = operation ?? ""
        };
    }
}
