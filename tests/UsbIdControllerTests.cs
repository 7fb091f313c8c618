/*
 * Runs UsbIdController against drives described in an XML file. describeDrives writes
 * Win32_DiskDrive elements, with their partitions and logical disks nested inside, under one root
 * and points WMI_DEVICES_FILE at the file. Each test then calls refreshDrives and checks the list,
 * the status-bar summary, the email report or a failed read. xUnit builds a new instance for each
 * test, so each test gets its own temp file and controller, and Dispose deletes the file and
 * clears the variable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using Xunit;

namespace Dorneria.StablUsbId.Tests
{
	/// <summary>The jobs of the window, through the controller it keeps, on drives described to the WMI stand-in in a file of each test's own.</summary>
	public class UsbIdControllerTests : IDisposable
	{
		/// <summary>
		/// After C# and XML unescaping, DeviceID reads \\.\PHYSICALDRIVE1 and PNPDeviceID reads
		/// USBSTOR\DISK&amp;VEN_A&amp;PROD_B\AA01234567&amp;0. The two partitions give the letters
		/// E: F: and the label LICENSE of the first.
		/// </summary>
		private const string usableStick = "<Win32_DiskDrive DeviceID='\\\\.\\PHYSICALDRIVE1' InterfaceType='USB' Model='Flash Disk' PNPDeviceID='USBSTOR\\DISK&amp;VEN_A&amp;PROD_B\\AA01234567&amp;0' Size='512000000'>"
			+ "<Win32_DiskPartition DeviceID='Disk #1, Partition #0'><Win32_LogicalDisk DeviceID='E:' VolumeName='LICENSE' /></Win32_DiskPartition>"
			+ "<Win32_DiskPartition DeviceID='Disk #1, Partition #1'><Win32_LogicalDisk DeviceID='F:' VolumeName='Photos' /></Win32_DiskPartition>"
			+ "</Win32_DiskDrive>";

		/// <summary>
		/// It has no partitions and no Size, so the tests expect it to be shown as not mounted and
		/// without a usable serial.
		/// </summary>
		private const string madeUpIdDrive = "<Win32_DiskDrive DeviceID='\\\\.\\PHYSICALDRIVE2' InterfaceType='USB' Model='Mass Storage' PNPDeviceID='USBSTOR\\DISK&amp;VEN_C&amp;PROD_D\\7&amp;2A1B3C&amp;0' />";

		private readonly string devicesFilePath = Path.GetTempFileName();
		private readonly UsbIdController usbIdController = new UsbIdController();

		public void Dispose()
		{
			File.Delete(this.devicesFilePath);
			Environment.SetEnvironmentVariable("WMI_DEVICES_FILE", null);
		}

		private void describeDrives(params string[] diskDrives)
		{
			File.WriteAllText(this.devicesFilePath, "<Devices>" + string.Concat(diskDrives) + "</Devices>");
			Environment.SetEnvironmentVariable("WMI_DEVICES_FILE", this.devicesFilePath);
		}

		[Fact]
		public void refreshDrivesListsOnlyUsbDisksInTheOrderRead()
		{
			// The SCSI disk comes first in the file and is expected to be left out, while the
			// other two keep their file order.
			this.describeDrives("<Win32_DiskDrive DeviceID='\\\\.\\PHYSICALDRIVE0' InterfaceType='SCSI' Model='Internal' PNPDeviceID='SCSI\\DISK\\ABCDEFGH&amp;0' />", usableStick, madeUpIdDrive);

			List<UsbDriveInfo> drives = this.usbIdController.refreshDrives();

			Assert.Equal(2, drives.Count);
			Assert.Equal("E: F:", drives[0].driveLetters);
			Assert.Equal("LICENSE", drives[0].volumeLabel);
			Assert.Equal("AA01234567", drives[0].serialNumber);
			Assert.True(drives[0].hasUsableSerialNumber);
			Assert.Equal("Can be used as a STABL WV license dongle", drives[0].statusText);
			Assert.Equal("(not mounted)", drives[1].driveLetters);
			Assert.Equal("Mass Storage", drives[1].model);
			Assert.False(drives[1].hasUsableSerialNumber);
			Assert.Equal("No serial number of its own - cannot be used", drives[1].statusText);
		}

		[Fact]
		public void summaryForStatusBarCountsTheDrivesOfEachRefresh()
		{
			this.describeDrives();
			this.usbIdController.refreshDrives();
			Assert.Equal("No USB drive found. Plug one in and choose Refresh.", this.usbIdController.summaryForStatusBar());

			this.describeDrives(madeUpIdDrive);
			this.usbIdController.refreshDrives();
			Assert.Equal("1 USB drive found, 0 usable for licensing.", this.usbIdController.summaryForStatusBar());

			this.describeDrives(usableStick, madeUpIdDrive);
			this.usbIdController.refreshDrives();
			Assert.Equal("2 USB drives found, 1 usable for licensing.", this.usbIdController.summaryForStatusBar());
		}

		[Fact]
		public void reportForEmailDescribesTheSelectedDrive()
		{
			this.describeDrives(usableStick);
			this.usbIdController.refreshDrives();

			// StringSplitOptions.None keeps the blank lines, including the empty string after the
			// final newline that the expected array ends with.
			string[] reportLines = this.usbIdController.reportForEmail(this.usbIdController.driveAt(0)).Split(new[] { Environment.NewLine }, StringSplitOptions.None);

			Assert.StartsWith("STABL USB ID " + UsbIdController.versionText() + " - ", reportLines[0]);
			Assert.Equal(new[] { "", "Drive:  E: F:   LICENSE", "Model:  Flash Disk  (512 MB)", "Serial: AA01234567", "Status: Can be used as a STABL WV license dongle", "", "Device id: USBSTOR\\DISK&VEN_A&PROD_B\\AA01234567&0", "" }, reportLines.Skip(1));
			Assert.Null(this.usbIdController.driveAt(-1));
			// With one drive, index 1 is past the end, and the report for what driveAt returns
			// there ends with the no-selection line.
			Assert.EndsWith("No USB drive was selected." + Environment.NewLine, this.usbIdController.reportForEmail(this.usbIdController.driveAt(1)));
		}

		[Fact]
		public void aFailedReadThrowsAndKeepsThePreviousDrives()
		{
			this.describeDrives(usableStick);
			this.usbIdController.refreshDrives();
			// Without the file, XDocument.Load throws an IOException that loadDevicesFile turns
			// into ManagementException, and File.Delete in Dispose does not throw for a missing
			// file.
			File.Delete(this.devicesFilePath);

			Assert.Throws<ManagementException>(() => this.usbIdController.refreshDrives());
			Assert.Equal("AA01234567", Assert.Single(this.usbIdController.drives).serialNumber);
		}
	}
}
