using DatabaseCore;

namespace CyraRix;

/// <summary>
/// A kit-registry lookup result that flows through the pipeline as one unit.
/// </summary>
/// <param name="Kit">The resolved kit.</param>
public sealed record KitWithFallbackName(DNA_Kits Kit);
