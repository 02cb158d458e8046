/*
 * Pins how AppVersion parses exactly four dot-separated numbers, prints them back unchanged and
 * orders versions by their first differing part.
 */
using System;
using Obromex.PicasaUploader;
using Xunit;

public class AppVersionTests
{
	[Fact]
	public void ReadsFourPartsAndPrintsThemBack()
	{
		Assert.Equal("1.20.3.400", new AppVersion("1.20.3.400").ToString());
	}

	[Theory]
	[InlineData("1.2.3")]
	[InlineData("1.2.3.4.5")]
	[InlineData("1.2.x.4")]
	public void RefusesWrongPartCountAndNonNumbers(string version)
	{
		// Assert.Throws matches the exact type, so every bad input must raise a plain Exception,
		// not a subclass such as FormatException.
		Assert.Throws<Exception>(() => new AppVersion(version));
	}

	[Fact]
	public void ComparesByTheFirstPartThatDiffers()
	{
		Assert.True(new AppVersion(1, 2, 0, 0).CompareTo(new AppVersion(1, 1, 9, 9)) > 0);
		Assert.True(new AppVersion(1, 2, 3, 4).CompareTo(new AppVersion(1, 2, 3, 5)) < 0);
		Assert.Equal(0, new AppVersion(1, 2, 3, 4).CompareTo(new AppVersion("1.2.3.4")));
		// Comparing with anything but an AppVersion, even an equal string, must throw.
		Assert.Throws<Exception>(() => new AppVersion(1, 2, 3, 4).CompareTo("1.2.3.4"));
	}
}
