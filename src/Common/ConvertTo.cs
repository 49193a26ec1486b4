/*
 * Holds an empty class with only a do-nothing constructor.
 */
namespace GalvoDex.NET.Common
{
	public class ConvertTo
	{
		public ConvertTo()
		{
		}
	}
}
