/*
 * Empty internal class with only a parameterless constructor and no state.
 */
namespace Briderix.Mail
{
	internal class EmbeddedLicense
	{
		public EmbeddedLicense()
		{
		}
	}
}
