namespace CyraRix;

/// <summary>
/// Canonical string values for vendor names. Use these constants instead of
/// hardcoding vendor names at call sites — keeps casing consistent across the codebase.
/// </summary>
public static class Vendors
{
    public const string MyHeritage     = "MyHeritage";
    /// <summary>
    /// The member name is spelled out because a C# identifier cannot start with a digit; the value
    /// stays "23andMe".
    /// </summary>
    public const string TwentyThreeAndMe = "23andMe";
    public const string Ftdna          = "FTDNA";
    public const string Ancestry       = "Ancestry";
    public const string GedMatch       = "GEDmatch";
    public const string Genomelink     = "Genomelink";
    public const string LivingDna      = "LivingDNA";
}
