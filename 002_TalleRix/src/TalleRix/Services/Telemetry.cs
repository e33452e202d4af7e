using System;
using AlnoTro.Logging;
using CyraRix;

namespace TalleRix.Services;

/// <summary>
/// The app's diagnostics, over AppInsightsLogger: sent in the background, only while the user's
/// Send diagnostics setting is on, and with no identity, URL or body in them.
/// </summary>
public static class Telemetry
{
    /// <summary>
    /// This sets the process-wide AppInsightsLogger.Enabled, so it also governs logging by other
    /// code that uses that logger.
    /// </summary>
    public static void Initialize(AppSettings settings) => SetUserEnabled(settings.SendDiagnostics);

    public static void SetUserEnabled(bool enabled) => AppInsightsLogger.Enabled = enabled;

    public static void Flush(TimeSpan timeout) => AppInsightsLogger.Flush(timeout);

    /// <summary>
    /// The message carries only the exception's type name; any other detail travels only in the
    /// exception object.
    /// </summary>
    public static void LogCrash(string where, Exception ex) =>
        AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.General, "Crash: " + ex.GetType().Name, where);

    public static void Info(string message, string operation) =>
        AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.General, message, operation);

    public static void Warning(string message, string operation) =>
        AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.General, message, operation);

    public static void Error(Exception ex, string message, string operation) =>
        AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.General, message, operation);

    /// <summary>The caller passes the endpoint's shape, not its URL.</summary>
    public static void ParseFailed(string vendor, string endpointKind, string reason) =>
        AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.Browser,
            $"{vendor} {endpointKind}: parse failed: {reason}", "Capture.ParseFailed");

    /// <summary>Counts only: the URL and the first error may carry credentials.</summary>
    public static void RowsDropped(RowDropReport report) =>
        AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.Browser,
            $"{report.Vendor} {report.EndpointKind} ({EndpointShape.Of(report.Url)}): {report.Dropped} of {report.Seen} rows dropped" +
            (report.FirstError is null ? "" : $" ({report.FirstError.GetType().Name})"), "Capture.RowsDropped");

    /// <summary>
    /// error is passed through verbatim, so the caller decides what it may contain.
    /// </summary>
    public static void WriteFailed(string vendor, string endpointKind, string error) =>
        AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.Database,
            $"{vendor} {endpointKind}: write failed: {error}", "Capture.WriteFailed");
}
