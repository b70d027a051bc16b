/*
 * Checks Logic.Options against the current user's registry key read by Stored. Padding reads back
 * as set, and a dash-separated code is stored as its bytes yet reads back null. An empty code
 * leaves the stored bytes in place.
 */
using Microsoft.Win32;
using Xunit;

namespace CodePsy.Tests
{
	public class OptionsTests
	{
		internal static object Stored(string name)
		{
			return Registry.CurrentUser.OpenSubKey(@"Software\Veldavia\CodePsy\Options").GetValue(name);
		}

		[Fact]
		public void PaddingRoundTrips()
		{
			Logic.Options.Padding = true;
			Assert.True(Logic.Options.Padding);
			Logic.Options.Padding = false;
			Assert.False(Logic.Options.Padding);
		}

		[Fact]
		public void LicenseCodeIsStoredAsBytesAndReadsBackNullWhenItDoesNotDecrypt()
		{
			Logic.Options.LicenseCode = "1-2-3";
			Assert.Equal(new byte[] {1, 2, 3}, Stored("LicenseCode"));
			Assert.Null(Logic.Options.LicenseCode);
		}

		[Fact]
		public void EmptyLicenseCodeStoresNothing()
		{
			Logic.Options.LicenseCode = "4-5";
			Logic.Options.LicenseCode = "";
			Assert.Equal(new byte[] {4, 5}, Stored("LicenseCode"));
		}
	}
}
