/*
 * Holds an empty class whose constructor does nothing.
 */
namespace GalvoDex.NET.Common
{
	public class Common
	{
		public Common()
		{
			
		}
	}
}
