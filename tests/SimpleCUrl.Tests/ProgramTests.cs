using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace GalvoDex.NET.SimpleCUrl.Tests
{
	/// <summary>
	/// Runs the built program as a user does, against pages served by a proxy on 127.0.0.1.
	/// </summary>
	public class ProgramTests
	{
		// "Café" with é as the single code page 1252 byte 0xE9.
		private static byte[] page = Encoding.Latin1.GetBytes("<html><head><title>Caf\u00e9</title></head><body>Caf\u00e9</body></html>");
		// Served as UTF-8, which code page 1252 would misread.
		private static byte[] utf8Page = Encoding.UTF8.GetBytes("<title>Caf\u00e9 \u20ac</title>");
		// Over 4000 characters, so SqlClient sends it in the chunked form.
		private static string bigPage = new string('x', 5000);
		private static Hashtable pages = new Hashtable();
		private static Hashtable types = new Hashtable();
		private static int port = Serve();

		private static int Serve()
		{
			pages["http://www.site.test/page.html"] = page;
			pages["http://www.site.test/big.html"] = Encoding.ASCII.GetBytes(bigPage);
			pages["http://www.site.test/utf8.html"] = utf8Page;
			types["http://www.site.test/utf8.html"] = "text/html; charset=utf-8";
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			new Thread(() =>
			{
				while (true)
				{
					using (TcpClient client = listener.AcceptTcpClient())
					{
						NetworkStream stream = client.GetStream();
						StreamReader reader = new StreamReader(stream, Encoding.ASCII);
						// The request line names an absolute URL, as a proxy receives it.
						string url = reader.ReadLine().Split(' ')[1];
						while (reader.ReadLine() != "")
						{
						}
						byte[] body = (byte[])pages[url];
						string head = body == null ? "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\n" :
							"HTTP/1.1 200 OK\r\nContent-Type: " + (types[url] ?? "text/html") + "\r\nServer: TestServer\r\nContent-Length: " + body.Length + "\r\n";
						byte[] headBytes = Encoding.ASCII.GetBytes(head + "Connection: close\r\n\r\n");
						stream.Write(headBytes, 0, headBytes.Length);
						if (body != null)
							stream.Write(body, 0, body.Length);
					}
				}
			}) { IsBackground = true }.Start();
			return ((IPEndPoint)listener.LocalEndpoint).Port;
		}

		internal static string Run(string folder, out int exitCode, params string[] args)
		{
			ProcessStartInfo info = new ProcessStartInfo("dotnet");
			info.ArgumentList.Add(Path.Combine(folder, "SimpleCUrl.dll"));
			foreach (string s in args)
				info.ArgumentList.Add(s);
			info.RedirectStandardOutput = true;
			info.StandardOutputEncoding = Encoding.UTF8;
			info.Environment["http_proxy"] = "http://127.0.0.1:" + port;
			info.Environment.Remove("no_proxy");
			info.Environment.Remove("NO_PROXY");
			using (Process process = Process.Start(info))
			{
				string output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				exitCode = process.ExitCode;
				return output;
			}
		}

		internal static string Run(out int exitCode, params string[] args)
		{
			return Run(AppContext.BaseDirectory, out exitCode, args);
		}

		[Fact]
		public void PrintsThePageDecodedByItsCharset()
		{
			int exitCode;
			string output = Run(out exitCode, "www.site.test/page.html");
			Assert.Contains("<title>Caf\u00e9</title>", output);
			Assert.Equal(0, exitCode);
			Assert.Contains("<title>Caf\u00e9 \u20ac</title>", Run(out exitCode, "http://www.site.test/utf8.html"));
		}

		[Fact]
		public void InfoReportsTheDownloadAndExitsByItsOutcome()
		{
			int exitCode;
			string output = Run(out exitCode, "http://www.site.test/page.html", "/info");
			Assert.Contains("Successful: True", output);
			Assert.Contains("HTTP Status: 200", output);
			Assert.Contains("Content Type: text/html", output);
			Assert.Contains("File Size: " + page.Length, output);
			Assert.Contains("Server: TestServer", output);
			Assert.Equal(0, exitCode);

			output = Run(out exitCode, "http://www.site.test/missing.html", "/info");
			Assert.Contains("Successful: False", output);
			Assert.Contains("Description: 404 - ", output);
			Assert.DoesNotContain("HTTP Status", output);
			Assert.Equal(1, exitCode);
		}

		[Fact]
		public void HelpForNoArgumentsOrNoUrl()
		{
			int exitCode;
			Assert.Contains("BASIC USAGE:", Run(out exitCode));
			Assert.Contains("BASIC USAGE:", Run(out exitCode, "not a url"));
		}

		[Fact]
		public void FileHoldsTheDownloadedBytes()
		{
			string file = Path.GetTempFileName();
			File.Delete(file);
			int exitCode;
			Run(out exitCode, "http://www.site.test/missing.html", "/file" + file);
			Assert.False(File.Exists(file));

			Run(out exitCode, "http://www.site.test/page.html", "/file" + file);
			Assert.Equal(page, File.ReadAllBytes(file));
			Run(out exitCode, "http://www.site.test/utf8.html", "/file" + file);
			Assert.Equal(utf8Page, File.ReadAllBytes(file));
			File.Delete(file);
		}

		[Fact]
		public void DatabaseSaveCallsTheProcedureWithThePageTable()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			string server = "/serverlocalhost," + ((IPEndPoint)listener.LocalEndpoint).Port;
			StringWriter calls = new StringWriter();
			TextWriter output = TextWriter.Synchronized(calls);
			new Thread(() => Stubs.SqlServer.Serve(listener, output)) { IsBackground = true }.Start();

			int exitCode;
			Run(out exitCode, "http://www.site.test/big.html", "/info", server, "/dbnamepages", "/usernamesa", "/passwordpw", "/spInsertPage");
			Assert.Equal(0, exitCode);
			string call = calls.ToString();
			Assert.StartsWith("InsertPage @", call);
			Assert.Contains(" @url=http://www.site.test/big.html", call);
			Assert.Contains(" @html=" + bigPage, call);
			Assert.Contains(" @http_status=200", call);
			Assert.Contains(" @successful=True", call);

			// Nothing listens on a port whose listener is stopped.
			listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			server = "/serverlocalhost," + ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			string report = Run(out exitCode, "http://www.site.test/page.html", "/info", server, "/dbnamepages", "/usernamesa", "/passwordpw", "/spInsertPage");
			Assert.Contains("Successful: False", report);
			Assert.Contains("Description: A network-related or instance-specific error", report);
			Assert.Equal(1, exitCode);
		}

		[Fact]
		public void ConfigFileSuppliesTheUrlAndInfo()
		{
			string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Directory.CreateDirectory(folder);
			foreach (string file in Directory.GetFiles(AppContext.BaseDirectory))
				File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
			// A file holding only some of the keys.
			File.WriteAllText(Path.Combine(folder, "SimpleCUrl.dll.config"), "<configuration><appSettings>" +
				"<add key=\"/url\" value=\"http://www.site.test/page.html\" /><add key=\"/info\" value=\"true\" />" +
				"</appSettings></configuration>");

			int exitCode;
			string output = Run(folder, out exitCode, "other");
			Assert.Contains("URL: http://www.site.test/page.html", output);
			Assert.Contains("Successful: True", output);
			Directory.Delete(folder, true);
		}
	}
}
