using System;

namespace Dorneria.StablUsbId
{
	/// <summary>The serial number and capacity of one attached USB mass-storage device.</summary>
	public class UsbDriveInfo
	{
		/// <summary>The drive letters of the mounted volumes on the drive, e.g. "E:", or "(not mounted)".</summary>
		public string driveLetters { get; set; }

		/// <summary>The volume label, or blank if there is none.</summary>
		public string volumeLabel { get; set; }

		/// <summary>The manufacturer's model string reported by the drive itself.</summary>
		public string model { get; set; }

		/// <summary>Capacity of the drive; 0 if Windows did not report it.</summary>
		public ulong sizeInBytes { get; set; }

		/// <summary>The Plug and Play device id Windows reports for the drive.</summary>
		public string pnpDeviceId { get; set; }

		/// <summary>The hardware serial number of the device itself.</summary>
		public string serialNumber { get; set; }

		/// <summary>True when the drive reports a serial number of its own that can be used as a license dongle.</summary>
		public bool hasUsableSerialNumber { get; set; }

		/// <summary>A short line describing what to do with this drive, e.g. "Can be used as a STABL WV license dongle".</summary>
		public string statusText { get; set; }

		/// <summary>Capacity in decimal units, e.g. "7.4 GB" or "512 MB".</summary>
		public string formattedSize
		{
			get
			{
				// 0 means Windows gave no size, not an empty drive.
				if (this.sizeInBytes == 0)
				{
					return "unknown";
				}

				// Decimal units: 7,400,000,000 bytes gives "7.4 GB" and 512,000,000 gives "512
				// MB".
				double capacityInGigabytes = this.sizeInBytes / 1000.0 / 1000.0 / 1000.0;
				if (capacityInGigabytes < 1.0)
				{
					// Just under 1 GB rounds up in the text, so 999,600,000 bytes shows as "1,000
					// MB". Separators follow the current culture.
					return (this.sizeInBytes / 1000.0 / 1000.0).ToString("N0") + " MB";
				}

				return capacityInGigabytes.ToString("N1") + " GB";
			}
		}

		/// <summary>Everything a manager needs to know about this drive, ready to paste into an email.</summary>
		public string describedForEmail
		{
			get
			{
				// Blank parts still keep their captions, so every report has the same four lines.
				return "Drive:  " + this.driveLetters + "   " + this.volumeLabel + Environment.NewLine
					+ "Model:  " + this.model + "  (" + this.formattedSize + ")" + Environment.NewLine
					+ "Serial: " + this.serialNumber + Environment.NewLine
					+ "Status: " + this.statusText;
			}
		}
	}
}
