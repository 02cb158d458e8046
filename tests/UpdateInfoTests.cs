/*
 * Feeds hand-built responses to UpdateInfo.ParseXml; the Xml helper wraps each body in a response
 * element that carries latestVersion 2.0.0.0.
 */
using System;
using System.Xml;
using Obromex.PicasaUploader;
using Xunit;

public class UpdateInfoTests
{
	private static XmlDocument Xml(string body)
	{
		XmlDocument doc = new XmlDocument();
		doc.LoadXml("<response><latestVersion>2.0.0.0</latestVersion>" + body + "</response>");
		return doc;
	}

	[Fact]
	public void CanUpdateGivesUrlAndDescription()
	{
		UpdateInfo info = UpdateInfo.ParseXml(Xml("<canUpdate>1</canUpdate><needUpdate>1</needUpdate><message>Zpráva</message><exit>0</exit>"
			+ "<updateInfo><description>Novinky</description><url>http://127.0.0.1/m.dll</url></updateInfo>"));
		Assert.Equal("2.0.0.0", info.LatestVersion.ToString());
		Assert.True(info.CanUpdate && info.NeedUpdate && !info.Exit);
		Assert.Equal("Zpráva", info.Message);
		Assert.Equal("Novinky", info.Description);
		Assert.Equal("http://127.0.0.1/m.dll", info.Url);
	}

	[Fact]
	public void NoUpdateAndNoMessageGiveEmptyMessageAndNoUrl()
	{
		// No message element gives String.Empty rather than null, and no updateInfo element leaves
		// Url null.
		UpdateInfo info = UpdateInfo.ParseXml(Xml("<canUpdate>0</canUpdate><needUpdate>0</needUpdate><exit>1</exit>"));
		Assert.False(info.CanUpdate);
		Assert.True(info.Exit);
		Assert.Equal(String.Empty, info.Message);
		Assert.Null(info.Url);
	}

	[Fact]
	public void NullGivesNullAndMissingNodeIsRefused()
	{
		// A null document gives null, not an exception.
		Assert.Null(UpdateInfo.ParseXml(null));
		// canUpdate 1 without an updateInfo element is refused with exactly ApplicationException,
		// as Assert.Throws checks the exact type.
		Assert.Throws<ApplicationException>(() => UpdateInfo.ParseXml(Xml("<canUpdate>1</canUpdate><needUpdate>0</needUpdate><exit>0</exit>")));
	}
}
