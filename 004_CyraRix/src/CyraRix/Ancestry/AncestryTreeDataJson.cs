namespace CyraRix.Ancestry;

/// <summary>
/// Captured Ancestry tree data JSON, staged for persisting to the tree store.
/// </summary>
public sealed record AncestryTreeDataJson(string Json);
