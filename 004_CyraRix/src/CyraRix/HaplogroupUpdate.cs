/*
 * Holds the maternal and paternal values for one profile ID under a Psid, each as an unchecked
 * string.
 */
namespace CyraRix;

public sealed record HaplogroupUpdate(string Psid, string ProfileId, string Maternal, string Paternal);
