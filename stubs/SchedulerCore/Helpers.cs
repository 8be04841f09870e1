// Stand-in for the scheduler core's serializing helpers and design-time names (the library is not
// served here). The designer and toolbox that read the design-time names are a host, not rebuilt.
using System;
using System.ComponentModel;
using System.Linq;
using System.Xml.Linq;
using DevExpress.Utils.Serializing.Helpers;

namespace DevExpress.Utils.Serializing.Helpers {
	/// <summary>
	/// Culture-invariant text for a value, and back.
	/// </summary>
	public static class ObjectConverter {
		public static string ObjectToString(object value) {
			return value == null ? null : TypeDescriptor.GetConverter(value).ConvertToInvariantString(value);
		}
		public static object StringToObject(string text, Type type) {
			return TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text);
		}
	}
}

namespace DevExpress.XtraScheduler.Xml {
	/// <summary>
	/// Writes resource ids as XML with each id's type, and reads them back into the collection.
	/// </summary>
	public class AppointmentResourceIdCollectionXmlPersistenceHelper {
		readonly ResourceIdCollection resourceIds;

		public AppointmentResourceIdCollectionXmlPersistenceHelper(ResourceIdCollection resourceIds) {
			this.resourceIds = resourceIds;
		}

		public string ToXml() {
			return new XElement("ResourceIds", resourceIds.Select(id =>
				new XElement("ResourceId", new XAttribute("Type", id.GetType().FullName), ObjectConverter.ObjectToString(id)))).ToString(SaveOptions.DisableFormatting);
		}
		public void FromXml(string xml) {
			resourceIds.Clear();
			foreach(XElement element in XElement.Parse(xml).Elements("ResourceId"))
				resourceIds.Add(ObjectConverter.StringToObject(element.Value, Type.GetType((string)element.Attribute("Type"))));
		}
	}
}

namespace DevExpress.XtraScheduler {
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class DXToolboxItemAttribute : Attribute {
		public DXToolboxItemAttribute(bool showInToolbox) {
		}
	}
}

namespace DevExpress.Utils {
	public static class ControlConstants {
		public const string BitmapPath = "Images.";
	}
}

public static class AssemblyInfo {
	public const string SRAssemblySchedulerDesign = " SchedulerDesign";
}
