using System;
using System.Collections.Generic;
using System.Management;
using System.Text;

namespace Dorneria.StablUsbId
{
	/// <summary>Reads the attached USB mass-storage devices, with their hardware serial numbers, from Windows.</summary>
	public class UsbDriveReader
	{
		/// <summary>Lists every USB mass-storage device currently plugged in to this computer.</summary>
		public List<UsbDriveInfo> readAttachedUsbDrives()
		{
			List<UsbDriveInfo> drivesFound = new List<UsbDriveInfo>();

			// Only disks that Windows reports on the USB interface are listed.
			using (ManagementObjectSearcher diskDriveSearch = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive WHERE InterfaceType='USB'"))
			using (ManagementObjectCollection diskDrives = diskDriveSearch.Get())
			{
				foreach (ManagementObject diskDrive in diskDrives)
				{
					UsbDriveInfo driveInfo = new UsbDriveInfo();
					driveInfo.model = readString(diskDrive, "Model");
					driveInfo.pnpDeviceId = readString(diskDrive, "PNPDeviceID");
					driveInfo.sizeInBytes = readSize(diskDrive, "Size");
					// The serial is taken from the Plug and Play device id, not from a serial
					// property of the disk.
					driveInfo.serialNumber = parseSerialFromDeviceId(driveInfo.pnpDeviceId);
					driveInfo.hasUsableSerialNumber = isUsableSerialNumber(driveInfo.pnpDeviceId, driveInfo.serialNumber);
					driveInfo.statusText = driveInfo.hasUsableSerialNumber
						? "Can be used as a STABL WV license dongle"
						: "No serial number of its own - cannot be used";

					fillInDriveLettersAndLabel(diskDrive, driveInfo);

					drivesFound.Add(driveInfo);
					diskDrive.Dispose();
				}
			}

			return drivesFound;
		}

		/// <summary>Pulls the hardware serial number out of a Windows device id: the last backslash-separated part, up to its first '&amp;'. Returns "" if there is no device id.</summary>
		public static string parseSerialFromDeviceId(string deviceId)
		{
			if (string.IsNullOrEmpty(deviceId))
			{
				return string.Empty;
			}

			// For example, "USBSTOR\DISK&VEN_A&PROD_B\AA01234567&0" gives "AA01234567". Split
			// always returns at least one part, so an id without '\' or '&' is returned whole.
			string[] deviceIdParts = deviceId.Split('\\');
			string instancePart = deviceIdParts[deviceIdParts.Length - 1];
			string[] instanceParts = instancePart.Split('&');
			return instanceParts[0];
		}

		/// <summary>An instance id with '&amp;' as its second character was made up by Windows and is not tied to the drive, and a very short serial is not trusted either, so neither may be used to license a drive.</summary>
		public static bool isUsableSerialNumber(string deviceId, string serialNumber)
		{
			if (string.IsNullOrEmpty(deviceId) || string.IsNullOrEmpty(serialNumber))
			{
				return false;
			}

			string[] deviceIdParts = deviceId.Split('\\');
			string instancePart = deviceIdParts[deviceIdParts.Length - 1];
			// For example, an instance part "7&2A1B3C&0" is rejected here.
			if (instancePart.Length > 1 && instancePart[1] == '&')
			{
				return false;
			}

			// For example, "1234" is rejected and "12345" accepted.
			if (serialNumber.Length < 5)
			{
				return false;
			}

			return true;
		}

		/// <summary>Finds the drive letter(s) and volume label, if the drive is currently mounted.</summary>
		private void fillInDriveLettersAndLabel(ManagementObject disk, UsbDriveInfo driveInfo)
		{
			List<string> driveLetters = new List<string>();
			string volumeLabel = string.Empty;
			// Backslashes are doubled because WQL string literals use '\' as an escape, so
			// "\\.\PHYSICALDRIVE1" becomes "\\\\.\\PHYSICALDRIVE1".
			string diskDeviceId = readString(disk, "DeviceID").Replace("\\", "\\\\");

			try
			{
				// A disk reaches its drive letters in two hops: disk to partitions, then each
				// partition to its logical disks.
				string partitionQuery = "ASSOCIATORS OF {Win32_DiskDrive.DeviceID=\"" + diskDeviceId + "\"} WHERE AssocClass=Win32_DiskDriveToDiskPartition";
				using (ManagementObjectSearcher partitionSearch = new ManagementObjectSearcher(partitionQuery))
				using (ManagementObjectCollection partitions = partitionSearch.Get())
				{
					foreach (ManagementObject partition in partitions)
					{
						string volumeQuery = "ASSOCIATORS OF {Win32_DiskPartition.DeviceID=\"" + readString(partition, "DeviceID") + "\"} WHERE AssocClass=Win32_LogicalDiskToPartition";
						using (ManagementObjectSearcher volumeSearch = new ManagementObjectSearcher(volumeQuery))
						using (ManagementObjectCollection volumes = volumeSearch.Get())
						{
							foreach (ManagementObject volume in volumes)
							{
								driveLetters.Add(readString(volume, "DeviceID"));
								// The label is the first non-blank one found; later volumes only
								// add letters.
								if (volumeLabel.Length == 0)
								{
									volumeLabel = readString(volume, "VolumeName");
								}

								volume.Dispose();
							}
						}

						partition.Dispose();
					}
				}
			}
			catch (ManagementException)
			{
				// The drive is then shown without drive letters or label.
			}

			// Several letters are joined by spaces, e.g. "E: F:".
			driveInfo.driveLetters = driveLetters.Count == 0 ? "(not mounted)" : string.Join(" ", driveLetters.ToArray());
			driveInfo.volumeLabel = volumeLabel;
		}

		private static string readString(ManagementObject managementObject, string propertyName)
		{
			// A missing property reads as "", never null, and values are trimmed.
			object propertyValue = managementObject[propertyName];
			if (propertyValue == null)
			{
				return string.Empty;
			}

			return propertyValue.ToString().Trim();
		}

		private static ulong readSize(ManagementObject managementObject, string propertyName)
		{
			object propertyValue = managementObject[propertyName];
			if (propertyValue == null)
			{
				return 0;
			}

			ulong sizeInBytes;
			// A size that is not a whole number becomes 0, which is shown as "unknown".
			if (!ulong.TryParse(propertyValue.ToString(), out sizeInBytes))
			{
				return 0;
			}

			return sizeInBytes;
		}
	}

	/// <summary>Keeps the list of drives shown on screen and builds the texts shown and copied for them.</summary>
	public class UsbIdController
	{
		private readonly UsbDriveReader usbDriveReader = new UsbDriveReader();
		private List<UsbDriveInfo> drivesListed = new List<UsbDriveInfo>();

		/// <summary>Reads the attached USB drives again, for when the user plugs in or unplugs a drive.</summary>
		public List<UsbDriveInfo> refreshDrives()
		{
			// The list is replaced only when the read succeeds. driveAt then refers to the new
			// list, which the form shows in the same order.
			this.drivesListed = this.usbDriveReader.readAttachedUsbDrives();
			return this.drivesListed;
		}

		/// <summary>The USB drives found by the most recent refreshDrives().</summary>
		public List<UsbDriveInfo> drives
		{
			get { return this.drivesListed; }
		}

		/// <summary>The drive at the given position in the list, or null if there isn't one.</summary>
		public UsbDriveInfo driveAt(int index)
		{
			// Out of range gives null, which the form treats as no selection.
			if (index < 0 || index >= this.drivesListed.Count)
			{
				return null;
			}

			return this.drivesListed[index];
		}

		/// <summary>A line for the status bar, e.g. "2 USB drives found, 1 usable for licensing."</summary>
		public string summaryForStatusBar()
		{
			if (this.drivesListed.Count == 0)
			{
				return "No USB drive found. Plug one in and choose Refresh.";
			}

			int usableDriveCount = 0;
			foreach (UsbDriveInfo driveInfo in this.drivesListed)
			{
				if (driveInfo.hasUsableSerialNumber)
				{
					usableDriveCount++;
				}
			}

			// For example, "1 USB drive found, 0 usable for licensing."
			string drivesWord = this.drivesListed.Count == 1 ? "USB drive" : "USB drives";
			return this.drivesListed.Count + " " + drivesWord + " found, " + usableDriveCount + " usable for licensing.";
		}

		/// <summary>Everything needed to build the drive's serial number into a license, gathered into one block of text for an email.</summary>
		public string reportForEmail(UsbDriveInfo selectedDrive)
		{
			StringBuilder reportText = new StringBuilder();
			// Local time to the minute. The version is major.minor only, e.g. "2.3" for version
			// 2.3.1.0.
			reportText.AppendLine("STABL USB ID " + versionText() + " - " + DateTime.Now.ToString("d MMM yyyy HH:mm"));
			reportText.AppendLine();

			// A null drive still yields a report with its heading line.
			if (selectedDrive == null)
			{
				reportText.AppendLine("No USB drive was selected.");
				return reportText.ToString();
			}

			reportText.AppendLine(selectedDrive.describedForEmail);
			reportText.AppendLine();
			reportText.AppendLine("Device id: " + selectedDrive.pnpDeviceId);
			return reportText.ToString();
		}

		public static string versionText()
		{
			Version applicationVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
			return applicationVersion.Major + "." + applicationVersion.Minor;
		}
	}
}
