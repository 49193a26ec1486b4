/*
 * Downloads one web page from the command line and can store it. Main takes settings from app
 * config, lets command-line switches override them and checks the URL. It then calls DownloadPage,
 * Save and Display in that order. DownloadPage fills the webPage table and the encoding field;
 * Save uses them to write a file or pass every entry to a stored procedure, and Display prints
 * them. With /info, Display also ends the process with exit code 0 or 1.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections;

using System.Data;
using System.Data.SqlClient;

using GalvoDex.NET.Common;
using GalvoDex.NET.SimpleCUrl.Engine;

namespace GalvoDex.NET.SimpleCUrl
{
	internal class UrlDownload
	{
		private bool databaseSave = false,
			         displayInfo  = false;

		private string server,
					   database,
			           username,
			           password,
                       spName;

		/// <summary>
		/// Result table keyed by successful, http_description, http_status, url, file_size, html,
		/// content_type, server and html_title. DownloadPage adds keys with Add, so calling it
		/// twice on one instance throws for duplicate keys.
		/// </summary>
		private Hashtable webPage = new Hashtable();
		private string urlPage;
		private string fileOut = "";
		private Encoding encoding;

		[STAThread]
		private static void Main(string[] args)
		{
			string urlAddress = "",
			       fileOut    = "",
			       dbName     = "",
			       dbServer   = "",
			       dbUsername = "",
			       dbPassword = "",
			       spName     = "";
			bool displayInfo  = false;
			UrlDownload ud    = new UrlDownload();

			// Code pages such as 1252, which DownloadPage reads with, are served only once registered.
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

			// Any app setting present means all eight keys are read; a missing key counts as empty.
			if (System.Configuration.ConfigurationSettings.AppSettings.Count > 0)
			{
				urlAddress = System.Configuration.ConfigurationSettings.AppSettings["/url"] ?? "";
				fileOut    = System.Configuration.ConfigurationSettings.AppSettings["/file"] ?? "";
				dbName     = System.Configuration.ConfigurationSettings.AppSettings["/dbname"] ?? "";
				dbServer   = System.Configuration.ConfigurationSettings.AppSettings["/server"] ?? "";
				dbUsername = System.Configuration.ConfigurationSettings.AppSettings["/username"] ?? "";
				dbPassword = System.Configuration.ConfigurationSettings.AppSettings["/password"] ?? "";
				spName     = System.Configuration.ConfigurationSettings.AppSettings["/spname"] ?? "";
				string info = (System.Configuration.ConfigurationSettings.AppSettings["/info"] ?? "").ToLower();
				if (info == "true" || info =="false")
				{
					displayInfo = Convert.ToBoolean(info);
				}
			}

			// Each switch carries its value glued on, so /filepage.html gives page.html. /sp takes
			// everything after three characters, so /spnameX gives nameX, and /info with any
			// suffix turns info on.
			foreach (string s in args)
			{
				if (s.StartsWith("/url"))
				    urlAddress = s.Substring(4);
				if (s.StartsWith("/file"))
				    fileOut = s.Substring(5);
				if (s.StartsWith("/dbname"))
				    dbName = s.Substring(7);
				if (s.StartsWith("/server"))
				    dbServer = s.Substring(7);
				if (s.StartsWith("/username"))
				    dbUsername = s.Substring(9);
				if (s.StartsWith("/password"))
				    dbPassword = s.Substring(9);
				if (s.StartsWith("/sp"))
				    spName = s.Substring(3);
				if (s.StartsWith("/info"))
					displayInfo = true;
			}

			// Without a /url switch, the first argument is taken as the URL whatever it is; an
			// argument like /info then fails the checks below and Help runs.
			if (args.Length > 0 && urlAddress == "")
			    urlAddress = args[0];

			if (urlAddress.StartsWith("www."))
			    urlAddress = "http://" + urlAddress;

			// Help also runs when there are no arguments, even if app config supplied a URL.
			if (args.Length == 0 || (!Check.IsValidURL(urlAddress) && !Check.IsPossibleURL(urlAddress)))
			{
				Help();
				return;
			}

			// The setter keeps only URLs that pass IsValidURL. A URL passing only IsPossibleURL
			// leaves urlPage null, so DownloadPage and Save return at once and Display finds an
			// empty table; with /info that exits with code 1.
			ud.UrlPage = urlAddress;
			ud.SpName = spName;
			ud.Server = dbServer;
			ud.Database = dbName;
			ud.Username = dbUsername;
			ud.Password = dbPassword;
			ud.displayInfo = displayInfo;
			ud.fileOut = fileOut;

			// A non-empty server alone turns database saving on; the other database settings are
			// not checked.
			if (ud.Server != "")
				ud.DatabaseSave = true;

			ud.DownloadPage();
			ud.Save();
			ud.Display();
		}

		private static void Help()
		{
			Console.WriteLine("Provides help information for SimpleCUrl - Web Downloader");
			Console.WriteLine();
			Console.WriteLine("BASIC USAGE:");
			Console.WriteLine();
			Console.WriteLine("SimpleCUrl url [/info]");
			Console.WriteLine();
			Console.WriteLine();
			Console.WriteLine("Examples:");
			Console.WriteLine();
			Console.WriteLine("SimpleCUrl http://www.google.com");
			Console.WriteLine("SimpleCUrl http://www.google.com /info");
			Console.WriteLine();
		}

		public Hashtable WebPage
		{
			get { return webPage; }
		}

		public bool DatabaseSave
		{
			get { return databaseSave; }
			set { this.databaseSave = value; }
		}

		public string Server
		{
			get { return server; }
			set	{ this.server = value; }
		}

		public string UrlPage
		{
			get { return urlPage; }
			set
			{
				if (Check.IsValidURL(value))
				    urlPage  = value;
			}
		}

		public string Database
		{
			get { return database; }
			set { this.database = value; }
		}

		public string Username
		{
			get { return username; }
			set { this.username = value; }
		}

		public string Password
		{
			get { return password; }
			set { this.password = value; }
		}

		public string SpName
		{
			get { return spName; }
			set { this.spName = value; }
		}

		public void Save()
		{
			if (urlPage == null)
			{
				return;
			}

			// successful holds the string "False" or the bool true, and Convert.ToBoolean reads
			// both.
			if (!Convert.ToBoolean(webPage["successful"]))
			{
				return;
			}

			// Written with the encoding DownloadPage read with, so the file holds the downloaded
			// bytes.
			if (fileOut != "")
			{
				File.WriteAllBytes(fileOut, encoding.GetBytes(webPage["html"].ToString()));
			}

			if (databaseSave)
			{
				InsertToDatabase();
			}
		}

		private void Display()
		{
			if (displayInfo)
			{
				Console.WriteLine("Successful: " + webPage["successful"]);
				Console.WriteLine("Description: " + webPage["http_description"]);
				Console.WriteLine("URL: " + webPage["url"]);
				// InsertToDatabase sets successful to "False" on error, so a failed database save
				// also ends with exit code 1.
				if (Convert.ToBoolean(webPage["successful"]))
				{
					Console.WriteLine("HTTP Status: " + webPage["http_status"]);
					Console.WriteLine("Content Type: " + webPage["content_type"]);
					Console.WriteLine("File Size: " + webPage["file_size"]);
					Console.WriteLine("Server: " + webPage["server"]);
					Console.WriteLine();
					Environment.Exit(0);
				}
				else
				{
					Console.WriteLine();
					Environment.Exit(1);
				}
			}
			else
			{
				// Without /info, only the page text is printed.
				if (webPage["html"] != null)
				    Console.WriteLine(webPage["html"].ToString());				
			}
		}

		private void InsertToDatabase()
		{
			SqlConnection myConnection = null;
			SqlCommand myCommand;

			try
			{
				myConnection = new SqlConnection(String.Concat("SERVER=", server, ";DATABASE=", database, ";USER ID=" , username, ";PASSWORD=", password, ";"));
				myConnection.Open();

				myCommand = new SqlCommand();
				myCommand.CommandText = SpName;
				myCommand.CommandType = CommandType.StoredProcedure;
				myCommand.Connection  = myConnection;

				// Every table entry becomes a parameter named @ plus its key. Save calls this only
				// after a successful download, so all nine keys are present and the procedure must
				// accept them.
				foreach (string key in webPage.Keys)
				{
					myCommand.Parameters.AddWithValue("@" + key, webPage[key]);
				}

			    myCommand.ExecuteNonQuery();
				myConnection.Close();
				myConnection.Dispose();
			}
			catch (Exception error)
			{
				// The error text, with \n characters removed, replaces the description and marks
				// the run unsuccessful for Display.
				string errorMessage = error.Message + " " + error.StackTrace;
				errorMessage = errorMessage.Replace("\n", "");
				webPage["http_description"] = errorMessage;
				webPage["successful"] = "False";
				// The connection is released when the call fails too.
				if (myConnection != null)
				{
					myConnection.Dispose();
				}
			}
		}

		public void DownloadPage()
		{
			if (urlPage == null)
			{
				return;
			}

			// Defaults go in before the try, so any failure leaves successful "False", status
			// "400" and the URL in the table.
			webPage.Add("successful", "False");
			webPage.Add("http_description", "Not Downloaded");
			webPage.Add("http_status", "400");
			webPage.Add("url", urlPage);

			try
			{
				StreamReader reader;
		        WebRequest request = WebRequest.Create(UrlPage);
				HttpWebResponse response = (HttpWebResponse)request.GetResponse();
				// The charset the server declares is used; with none, or ISO-8859-1 (the default for
				// text), code page 1252 is.
				encoding = Encoding.GetEncoding(1252);
				// Prefixing "" turns a null CharacterSet into an empty string. Quotes are trimmed,
				// so a quoted UTF-8 becomes utf-8, and an unknown name makes GetEncoding throw,
				// which ends in the last catch.
				string charset = ("" + response.CharacterSet).Trim('"').ToLower();
				if (charset != "" && charset != "iso-8859-1")
				{
					encoding = Encoding.GetEncoding(charset);
				}
				reader = new StreamReader(response.GetResponseStream(), encoding);
				String html = reader.ReadToEnd();
				webPage["http_description"] = response.StatusDescription;
				// file_size is the count of decoded characters, not bytes.
				webPage.Add("file_size", html.Length);
				webPage.Add("html", html);
				// http_status starts as the string "400" and is replaced here by an int from the
				// status description.
				webPage["http_status"] = Format.HttpStatusCode(response);
				webPage.Add("content_type", response.ContentType);
				webPage.Add("server", response.Server);
				webPage.Add("html_title", GetHtmlTitle(html));
				reader.Close();
				response.Close();
				// Set last, so an exception at any earlier step leaves successful as "False".
				webPage["successful"] = true;
			}
			//URI formatting is wrong.
			catch (UriFormatException e)
			{
				webPage["http_description"] = e.ToString();
			}
			//Other Http Errors
			catch (WebException e)
			{
				// For error statuses GetResponse throws WebException; the description becomes the
				// code found in the message, a dash, and the message.
				webPage["http_description"] = Format.HttpStatusCode(e) + " - " + e.Message;
			}
			catch (Exception e)
			{
				webPage["http_description"] = e.Message;
			}
		}

		private string GetHtmlTitle(string htmlPage)
		{
			// Without Singleline, "." stops at \n, so a title is found only when both tags are on
			// one line. The removal below then clears \r and the Unicode line separators.
			string strRegex = @"<title>(.*)</title>";
			string[] newLines = {"\r", "\n", "\x0085", "\x2028", "\x2029"};
						
			MatchCollection matches = Regex.Matches(htmlPage, strRegex, 
				              RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace);

			if (matches.Count > 0 && matches[0].Groups.Count > 1)
			{
				string title = matches[0].Groups[1].ToString();
				foreach(string s in newLines)
				{
					title = title.Replace(s, "");
				}
				title = title.Trim();
				return title;
			}
			else
			{
				return "";
			}
		}
	}
}
