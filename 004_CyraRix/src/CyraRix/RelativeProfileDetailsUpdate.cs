/*
 * Groups profile detail fields for one Ehid, with birth year and last-active time kept as unparsed
 * strings.
 */
namespace CyraRix;

public sealed record RelativeProfileDetailsUpdate(
    string Ehid,
    string BirthYear,
    string TimeLastActive,
    string AboutMe,
    string GenotypeStatus);
