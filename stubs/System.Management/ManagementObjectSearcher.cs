// A stand-in for WMI, which this machine lacks: it answers the two forms of WQL query that the
// reader sends from the XML file named by the environment variable WMI_DEVICES_FILE.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace System.Management
{
	/// <summary>Runs one WQL query against the devices file, read anew at each Get() so an edited file is seen as a drive plugged in or out.</summary>
	public class ManagementObjectSearcher : IDisposable
	{
		/// <summary>For example "SELECT * FROM Win32_DiskDrive WHERE InterfaceType='USB'".</summary>
		private static readonly Regex selectQueryPattern = new Regex(@"^\s*SELECT\s+\*\s+FROM\s+(\w+)\s+WHERE\s+(\w+)\s*=\s*'((?:[^'\\]|\\.)*)'\s*$", RegexOptions.IgnoreCase);

		/// <summary>For example "ASSOCIATORS OF {Win32_DiskDrive.DeviceID="\\\\.\\PHYSICALDRIVE1"} WHERE AssocClass=Win32_DiskDriveToDiskPartition".</summary>
		private static readonly Regex associatorsQueryPattern = new Regex(@"^\s*ASSOCIATORS\s+OF\s+\{(\w+)\.(\w+)=""((?:[^""\\]|\\.)*)""\}\s+WHERE\s+AssocClass\s*=\s*\w+\s*$", RegexOptions.IgnoreCase);

		private readonly string query;

		public ManagementObjectSearcher(string query)
		{
			this.query = query;
		}

		/// <summary>The objects of a class whose property has the value, or the objects nested in the one object named.</summary>
		public ManagementObjectCollection Get()
		{
			XDocument devices = loadDevicesFile();
			Match selectQuery = selectQueryPattern.Match(this.query);
			if (selectQuery.Success)
			{
				return new ManagementObjectCollection(objectsWhere(devices, selectQuery));
			}

			Match associatorsQuery = associatorsQueryPattern.Match(this.query);
			if (!associatorsQuery.Success)
			{
				throw new ManagementException("The WMI stand-in does not answer the query: " + this.query);
			}

			XElement source = objectsWhere(devices, associatorsQuery).FirstOrDefault();
			if (source == null)
			{
				throw new ManagementException("Not found: " + associatorsQuery.Groups[1].Value + " " + readWqlString(associatorsQuery.Groups[3].Value));
			}

			return new ManagementObjectCollection(source.Elements());
		}

		public void Dispose()
		{
		}

		/// <summary>The elements of the matched class whose property equals the matched string, compared without case as WQL does.</summary>
		private static IEnumerable<XElement> objectsWhere(XDocument devices, Match query)
		{
			string value = readWqlString(query.Groups[3].Value);
			return devices.Descendants(query.Groups[1].Value).Where(element => string.Equals((string)element.Attribute(query.Groups[2].Value), value, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>A backslash in a WQL string literal escapes the next character, so "\\\\.\\PHYSICALDRIVE1" names \\.\PHYSICALDRIVE1.</summary>
		private static string readWqlString(string literal)
		{
			return Regex.Replace(literal, @"\\(.)", "$1");
		}

		private static XDocument loadDevicesFile()
		{
			string devicesFilePath = Environment.GetEnvironmentVariable("WMI_DEVICES_FILE");
			if (string.IsNullOrEmpty(devicesFilePath))
			{
				throw new ManagementException("WMI_DEVICES_FILE is not set, so the WMI stand-in has no devices file to read.");
			}

			try
			{
				return XDocument.Load(devicesFilePath);
			}
			catch (Exception problem) when (problem is IOException || problem is UnauthorizedAccessException || problem is XmlException)
			{
				throw new ManagementException("The devices file " + devicesFilePath + " could not be read: " + problem.Message);
			}
		}
	}
}
