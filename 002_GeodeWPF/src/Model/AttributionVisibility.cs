/*
 * Attribution visibility choices: Both, LiveOnly, or StillOnly.
 */
namespace GeodeWPF.Model
{
	public enum AttributionVisibility
	{
		Both,
		LiveOnly,
		StillOnly,
	}
}
