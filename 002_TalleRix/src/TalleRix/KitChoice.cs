using AlleTo;

namespace TalleRix;

/// <summary>
/// One option in the "write output through this kit" selection list.
/// </summary>
public sealed class KitChoice
{
	/// <summary>The captured kit behind this row.</summary>
	public required CapturedKit Kit { get; init; }

	/// <summary>Whether this kit is selected for output.</summary>
	public bool IsSelected { get; set; }

	/// <summary>Display text: "Vendor — Name (Key)" when the name is known, otherwise "Vendor — Key".</summary>
	public string Display =>
		string.IsNullOrEmpty(Kit.Name)
			? $"{Kit.Vendor} — {Kit.Key}"
			: $"{Kit.Vendor} — {Kit.Name} ({Kit.Key})";
}
