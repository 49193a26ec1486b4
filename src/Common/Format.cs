/*
 * Turns HTTP status text into a number. The response and exception overloads pass their status
 * description or message to the string overload.
 */
using System.Text.RegularExpressions;
using System.Net;

namespace GalvoDex.NET.Common
{
	public class Format
	{
		public static int HttpStatusCode(HttpWebResponse response)
		{
			return HttpStatusCode(response.StatusDescription);
		}

		public static int HttpStatusCode(WebException e)
		{
			return HttpStatusCode(e.Message);
		}

		public static int HttpStatusCode(string text)
		{
			string strRegex;
			// Exactly "OK" gives 200. Otherwise each code is searched for anywhere in the text, so
			// "(403) Forbidden" falls to the 4xx rule and gives 400, and text with no match gives
			// 0.
			switch (text)
			{
				case "OK":
					return 200;
			}

			strRegex = "(401)";
			if (Regex.IsMatch(text, strRegex))
			    return 401;

			strRegex = "(400)";
			if (Regex.IsMatch(text, strRegex))
			    return 400;

			strRegex = "(404)";
			if (Regex.IsMatch(text, strRegex))
			    return 404;

			strRegex = "(500)";
			if (Regex.IsMatch(text, strRegex))
			    return 500;

			strRegex = "(4\\d\\d)";
			if (Regex.IsMatch(text, strRegex))
			    return 400;

			strRegex = "(5\\d\\d)";
			if (Regex.IsMatch(text, strRegex))
			    return 500;
			
			return 0;
		}
	}
}
