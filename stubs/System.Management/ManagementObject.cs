// A stand-in for WMI, which this machine lacks: one object of the devices file, with its properties.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace System.Management
{
	/// <summary>One element of the devices file: its class is the element's name and its properties are its attributes.</summary>
	public class ManagementObject : IDisposable
	{
		private readonly XElement element;

		internal ManagementObject(XElement element)
		{
			this.element = element;
		}

		/// <summary>The property's value, or null if the object lacks it.</summary>
		public object this[string propertyName]
		{
			get
			{
				XAttribute property = this.element.Attribute(propertyName);
				return property == null ? null : property.Value;
			}
		}

		public void Dispose()
		{
		}
	}

	/// <summary>The objects a query found, in the order of the devices file.</summary>
	public class ManagementObjectCollection : IEnumerable<ManagementObject>, IDisposable
	{
		private readonly List<ManagementObject> objectsFound;

		internal ManagementObjectCollection(IEnumerable<XElement> elementsFound)
		{
			this.objectsFound = elementsFound.Select(element => new ManagementObject(element)).ToList();
		}

		public IEnumerator<ManagementObject> GetEnumerator()
		{
			return this.objectsFound.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return this.GetEnumerator();
		}

		public void Dispose()
		{
		}
	}

	/// <summary>A query that could not be answered: no devices file, a query of another form, or an object that is not there.</summary>
	public class ManagementException : Exception
	{
		internal ManagementException(string message)
			: base(message)
		{
		}
	}
}
