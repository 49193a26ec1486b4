/*
 * Static pattern checks for URLs, IPv4-shaped addresses and email addresses. Each method returns
 * true only when the whole string matches, and a null argument makes Regex throw.
 */
using System.Text.RegularExpressions;

namespace GalvoDex.NET.Common
{
	public class Check
	{
		public static bool IsValidURL(string url)
		{
			string strRegex = @"^(http://www\.|www\.|http://|https://)[0-9a-z\-\.]+\.[a-z\.]+[0-9a-z\-_\&\=\+\/\?\.\%\~]*$";
			Regex re = new Regex(strRegex, RegexOptions.IgnoreCase);
			
			if (re.IsMatch(url))
			    return true;
			else
			    return false;
		}

		public static bool IsPossibleURL(string url)
		{
			// Same as IsValidURL, except that the trailing part also allows @, !, ", $,
			// parentheses and apostrophes.
			string strRegex = @"^(http://www\.|www\.|http://|https://)[0-9a-z\-\.]+\.[a-z\.]+[0-9a-z\-_\&\=\+\/\?\.\%\@!\""\$\(\)/\~\']*$";
			Regex re = new Regex(strRegex, RegexOptions.IgnoreCase);
			if (re.IsMatch(url))
			    return true;
			else
			    return false;
		}

		public static bool IsIP(string ip)
		{
			string strRegex = @"^[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}$";
			Regex re = new Regex(strRegex, RegexOptions.IgnoreCase);
			if (re.IsMatch(ip))
			    return true;
			else
			    return false;
		}

		public static bool IsEmail(string emailAddress)
		{
			return Regex.IsMatch(emailAddress, @"^[A-Za-z0-9_\.-]+@[A-Za-z0-9\.-]+\.[A-Za-z]+$", RegexOptions.IgnoreCase); 
		}
	}
}
