/*
 * Catch returns String.Empty whatever exception it is given.
 */
using System;

namespace GalvoDex.NET.Common
{
	public class Error
	{
		public static string Catch(Exception error)
		{
			return String.Empty;
		}
	}
}
