/*
 * Carries a new URL for one match profile under a Psid, as read-only positional fields.
 */
namespace CyraRix;

public sealed record FamilyTreeUrlUpdate(string Psid, string MatchProfileId, string Url);
