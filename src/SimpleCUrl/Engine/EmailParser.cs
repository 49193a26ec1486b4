/*
 * Finds email addresses in HTML, including ones written with an HTML entity or an "at" or "dot"
 * word in place of @ or a dot, and rewrites each into plain form. Parse fills the list that the
 * indexer reads, so the indexer throws until Parse has run. Each Parse call replaces the earlier
 * list and returns its count. ConvertPossibleEmail is static and works on any single string.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections;

namespace GalvoDex.NET.SimpleCUrl.Engine
{
	public class EmailParser
	{
		private ArrayList emails;

		private bool gatherPossibleEmails = false;

		public EmailParser()
		{
		}

		public String this[int index]
		{
			get { return emails[index].ToString(); }
		}

		public int Parse(string html)
		{
			string strRegexEmail     = @"([a-z0-9_.-]+@[a-z0-9.-]+\.[a-z]+)" + "|",
				   strRegexCipher    = @"([a-z0-9_.-]+\&\#0064;[a-z0-9.-]+\.[a-z]+)" + "|",
				   strRegexCipher2   = @"([a-z0-9_.-]+\&\#64;[a-z0-9.-]+\.[a-z]+)" + "|",
				   strRegexMasked    = @"([a-z0-9_.-]+.at.[a-z0-9.-]+\.[a-z]+)" + "|",
				   strRegexMasked2   = @"([a-z0-9_.-]+.at.[a-z0-9.-]+.dot.[a-z]+)";
			MatchCollection matches =
				Regex.Matches(html, strRegexEmail + strRegexCipher + strRegexCipher2 + 
				              strRegexMasked + strRegexMasked2, 
				              RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace);

			emails = new ArrayList(matches.Count);

			for (int k = 0; k < matches.Count; k++)
			{
				emails.Add(ConvertPossibleEmail(matches[k].ToString()));
			}

			return emails.Count;
		}

		public bool GatherAllPossibleEmails
		{
			get { return gatherPossibleEmails; }
			set { gatherPossibleEmails = value; }
		}

		public static string ConvertPossibleEmail(string emailAddress)
		{
			emailAddress = emailAddress.TrimEnd(new char[]{'.'});

			// (at)
			if (emailAddress.IndexOf("(at)") > 0)
			{
				// Each at form is replaced only when it is found after the first character; one at
				// index 0 is left as is, while the dot forms below are replaced wherever they
				// occur.
				emailAddress = emailAddress.Replace("(at)", "@");
			}

			// [at]
			if (emailAddress.IndexOf("[at]") > 0)
			{
				emailAddress = emailAddress.Replace("[at]", "@");
			}

			// {at}
			if (emailAddress.IndexOf("{at}") > 0)
			{
				emailAddress = emailAddress.Replace("{at}", "@");
			}

			// at
			if (emailAddress.IndexOf(" at ") > 0)
			{
				emailAddress = emailAddress.Replace(" at ", "@");
			}

			// &#64;
			if (emailAddress.IndexOf("&#64;") > 0)
			{
				emailAddress = emailAddress.Replace("&#64;", "@");
			}

			// &#0064;
			if (emailAddress.IndexOf("&#0064;") > 0)
			{
				emailAddress = emailAddress.Replace("&#0064;", "@");
			}

			// _at_
			if (emailAddress.IndexOf("_at_") > 0)
			{
				emailAddress = emailAddress.Replace("_at_", "@");
			}

			// dot, in the same forms as at
			string[] dots = {"(dot)", "[dot]", "{dot}", " dot ", "_dot_"};
			foreach (string s in dots)
			{
				emailAddress = emailAddress.Replace(s, ".");
			}

			return emailAddress;
		}
	}
}
