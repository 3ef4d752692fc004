/*
 * Justification of a variable's format, stored as 0 or 1.
 */
namespace ZALVAVIA.eValidator.Xpt
{
	public enum XptJustification
	{
		Left = 0,
		Right = 1
	}
}
