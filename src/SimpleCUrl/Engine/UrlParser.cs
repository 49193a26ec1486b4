/*
 * Declares a parser class that has only an empty constructor.
 */
namespace GalvoDex.NET.SimpleCUrl.Engine
{
	public class UrlParser
	{
		public UrlParser()
		{
			
		}
	}
}
