namespace CyraRix;

/// <summary>
/// Counts the rows a parser saw and dropped during one Parse. The open tally is per thread: Seen and
/// Dropped do nothing when none is open.
/// </summary>
public static class RowDrops
{
    public sealed class Tally
    {
        public int Seen { get; internal set; }
        public int Dropped { get; internal set; }
        public Exception? FirstError { get; internal set; }
    }

    [ThreadStatic]
    private static Tally? open;

    /// <summary>Opens a new tally on this thread and returns it.</summary>
    public static Tally Begin() => open = new Tally();

    /// <summary>Closes this thread's tally.</summary>
    public static void End() => open = null;

    /// <summary>One candidate row.</summary>
    public static void Seen()
    {
        if (open != null) open.Seen++;
    }

    /// <summary>One row that threw or was rejected.</summary>
    public static void Dropped(Exception ex)
    {
        if (open == null) return;
        open.Dropped++;
        open.FirstError ??= ex;
    }
}

/// <summary>
/// Rows a parser dropped from one response. Url and FirstError may carry URL credential material.
/// </summary>
public sealed record RowDropReport(
    string Vendor,
    string EndpointKind,
    string Url,
    int Seen,
    int Dropped,
    Exception? FirstError)
{
    /// <summary>Every row seen was dropped.</summary>
    public bool AllDropped => Seen > 0 && Dropped == Seen;
}
