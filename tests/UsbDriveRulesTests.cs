/*
 * Checks three rules through fixed inputs: the serial UsbDriveReader takes from a device id,
 * whether a device id and serial may be used, and the size text of UsbDriveInfo. The size test
 * sets the thread culture to the invariant culture so the decimal separator is a dot, then
 * restores the earlier culture in finally so later tests on the thread keep theirs.
 */
using System.Globalization;
using System.Threading;
using Xunit;

namespace Dorneria.StablUsbId.Tests
{
	/// <summary>The rules every row of the list rests on: which serial is read from a device id, whether it may carry a license, and how a size is shown.</summary>
	public class UsbDriveRulesTests
	{
		[Fact]
		public void parseSerialFromDeviceIdTakesTheLastPartUpToItsFirstAmpersand()
		{
			Assert.Equal("AA01234567", UsbDriveReader.parseSerialFromDeviceId("USBSTOR\\DISK&VEN_A&PROD_B\\AA01234567&0"));
			Assert.Equal(string.Empty, UsbDriveReader.parseSerialFromDeviceId(null));
		}

		[Fact]
		public void isUsableSerialNumberRejectsMadeUpInstanceIdsAndShortSerials()
		{
			Assert.False(UsbDriveReader.isUsableSerialNumber("USBSTOR\\DISK&VEN_A&PROD_B\\7&2A1B3C&0", "2A1B3C"));
			// A four-character serial is expected to be refused and a five-character one accepted.
			Assert.False(UsbDriveReader.isUsableSerialNumber("USBSTOR\\DISK&VEN_A&PROD_B\\1234&0", "1234"));
			Assert.False(UsbDriveReader.isUsableSerialNumber(null, "AA01234567"));
			Assert.True(UsbDriveReader.isUsableSerialNumber("USBSTOR\\DISK&VEN_A&PROD_B\\12345&0", "12345"));
		}

		[Fact]
		public void formattedSizeShowsUnknownMegabytesOrGigabytes()
		{
			CultureInfo previousCulture = Thread.CurrentThread.CurrentCulture;
			Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
			try
			{
				Assert.Equal("unknown", new UsbDriveInfo { sizeInBytes = 0 }.formattedSize);
				// The expected texts count 1,000,000 bytes to a megabyte: 512000000 bytes is 512
				// MB with no decimal, and 1000000000 bytes is 1.0 GB with one.
				Assert.Equal("512 MB", new UsbDriveInfo { sizeInBytes = 512000000 }.formattedSize);
				Assert.Equal("1.0 GB", new UsbDriveInfo { sizeInBytes = 1000000000 }.formattedSize);
			}
			finally
			{
				Thread.CurrentThread.CurrentCulture = previousCulture;
			}
		}
	}
}
