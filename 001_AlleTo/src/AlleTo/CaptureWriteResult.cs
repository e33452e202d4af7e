using CyraRix;

namespace AlleTo;

/// <summary>
/// Result of writing a parsed capture: the capture, the number of rows written and
/// any error.
/// </summary>
public sealed record CaptureWriteResult(ParsedCapture Capture, int RowsWritten, string Error);
