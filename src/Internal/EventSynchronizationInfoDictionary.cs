/*
 * A dictionary from event id to eTag that XmlSerializer writes as one EventInfo element per entry,
 * with Id and eTag attributes.
 */
using System;
using System.Collections.Generic;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace DevExpress.XtraScheduler.GoogleCalendar.Internal {
	public class EventSynchronizationInfoDictionary : Dictionary<String, String>, IXmlSerializable {

		System.Xml.Schema.XmlSchema IXmlSerializable.GetSchema() {
			return null;
		}

		/// <summary>
		/// An empty element is consumed and leaves the dictionary unchanged. Otherwise child
		/// elements are read until the end tag. A repeated Id makes Add throw.
		/// </summary>
		void IXmlSerializable.ReadXml(System.Xml.XmlReader reader) {
			if (reader.IsEmptyElement) {
				reader.Read();
				return;
			}
			reader.Read();
			while (reader.NodeType != System.Xml.XmlNodeType.EndElement) {
				String id = reader.GetAttribute("Id");
				String eTag = reader.GetAttribute("eTag");
				this.Add(id, eTag);
				reader.Read();
			}
			reader.ReadEndElement();
		}

		/// <summary>
		/// Only child elements are written; the serializer writes the enclosing element itself.
		/// </summary>
		void IXmlSerializable.WriteXml(System.Xml.XmlWriter writer) {

			foreach (var syncInfo in this) {
				writer.WriteStartElement("EventInfo");
				writer.WriteAttributeString("Id", syncInfo.Key);
				writer.WriteAttributeString("eTag", syncInfo.Value);
				writer.WriteEndElement();
			}
		}
	}
}
