/*
 * Immutable record holding one test-match pair's assignment, side flags, shared DNA figures and
 * relationship predictions.
 */
namespace CyraRix.Ancestry;

public sealed record AncestryRelationshipUpdate(
    string TestGuid,
    string MatchGuid,
    string Assignment,
    bool   Paternal,
    bool   Maternal,
    int    PercentDna,
    decimal SharedCm,
    System.Collections.Generic.IReadOnlyList<DatabaseCore.Ancestry_RelationshipPredictions> Predictions);
