/*
 * Type of a variable described by a namestr: numeric or character.
 */
namespace ZALVAVIA.eValidator.Xpt
{
	public enum XptNameStrType
	{
		Numeric = 1,
		Char = 2
	}
}
