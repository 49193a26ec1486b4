using GalvoDex.NET.Common;
using GalvoDex.NET.SimpleCUrl.Engine;
using Xunit;

namespace GalvoDex.NET.SimpleCUrl.Tests
{
	public class LibraryTests
	{
		[Fact]
		public void CheckAdmitsAndRefuses()
		{
			Assert.True(Check.IsValidURL("http://www.site.test/a?b=1&c=%20"));
			Assert.False(Check.IsValidURL("http://localhost/page.html"));
			Assert.False(Check.IsValidURL("http://www.site.test:8080/"));
			Assert.False(Check.IsValidURL("http://www.site.test/a(b)"));
			Assert.True(Check.IsPossibleURL("http://www.site.test/a(b)@c!"));
			Assert.False(Check.IsPossibleURL("ftp://www.site.test/"));
			Assert.True(Check.IsIP("127.0.0.1"));
			Assert.False(Check.IsIP("127.0.0"));
			Assert.True(Check.IsEmail("john.doe@site.test"));
			Assert.False(Check.IsEmail("john.doe(at)site.test"));
		}

		[Fact]
		public void HttpStatusCodeFromText()
		{
			Assert.Equal(200, Format.HttpStatusCode("OK"));
			Assert.Equal(401, Format.HttpStatusCode("The remote server returned an error: (401) Unauthorized."));
			Assert.Equal(404, Format.HttpStatusCode("(404) Not Found"));
			Assert.Equal(400, Format.HttpStatusCode("(403) Forbidden"));
			Assert.Equal(500, Format.HttpStatusCode("(503) Server Unavailable"));
			Assert.Equal(0, Format.HttpStatusCode("Not Found"));
		}

		[Fact]
		public void EmailParserFindsPlainAndMaskedAddresses()
		{
			EmailParser parser = new EmailParser();
			Assert.Equal(4, parser.Parse("<p>Mail ann@site.test. or bob&#64;site.test, carl(at)site.test, dan_at_site.test</p>"));
			Assert.Equal("ann@site.test", parser[0]);
			Assert.Equal("bob@site.test", parser[1]);
			Assert.Equal("carl@site.test", parser[2]);
			Assert.Equal("dan@site.test", parser[3]);
			Assert.Equal(0, parser.Parse("no addresses here"));
		}
	}
}
