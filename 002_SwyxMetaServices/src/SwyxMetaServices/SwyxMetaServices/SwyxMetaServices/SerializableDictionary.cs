/*
 * A dictionary that XmlSerializer can write and read, used to post search parameters as XML. Each
 * pair becomes an item element holding key and value elements, and inside those the key and value
 * serializers write their own element for the type.
 */
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace SwyxMetaServices.AddIn {
	/// <summary>
	/// Root element name used when the dictionary itself is serialized, giving
	/// &lt;dictionary&gt;&lt;item&gt;...&lt;/item&gt;&lt;/dictionary&gt;.
	/// </summary>
	[XmlRoot("dictionary")]
	public class SerializableDictionary<TKey, TValue>
		: Dictionary<TKey, TValue>, IXmlSerializable
	{
		#region Constructors

		public SerializableDictionary()
		{ }

		public SerializableDictionary(IDictionary<TKey, TValue> dictionary)
			: base(dictionary)
		{ }

		public SerializableDictionary(IDictionary<TKey, TValue> dictionary, IEqualityComparer<TKey> comparer)
			: base(dictionary, comparer)
		{ }

		public SerializableDictionary(IEqualityComparer<TKey> comparer)
			: base(comparer)
		{ }

		public SerializableDictionary(int capacity)
			: base(capacity)
		{ }

		public SerializableDictionary(int capacity, IEqualityComparer<TKey> comparer)
			: base(capacity, comparer)
		{ }
		#endregion

		public XmlSchema GetSchema() { return null; }

		public void ReadXml(XmlReader XmlReader)
		{
			XmlSerializer keySerializer = new XmlSerializer(typeof(TKey));
			XmlSerializer valueSerializer = new XmlSerializer(typeof(TValue));

			// An empty <dictionary/> has no end tag, so after stepping past it there is nothing
			// more to read.
			bool wasEmpty = XmlReader.IsEmptyElement;
			XmlReader.Read();

			if(wasEmpty)
				return;

			// Reads item elements until the dictionary's end tag; Add throws on a repeated key.
			while (XmlReader.NodeType != System.Xml.XmlNodeType.EndElement)
			{
				XmlReader.ReadStartElement("item");

				XmlReader.ReadStartElement("key");
				TKey key = (TKey)keySerializer.Deserialize(XmlReader);
				XmlReader.ReadEndElement();

				XmlReader.ReadStartElement("value");
				TValue value = (TValue)valueSerializer.Deserialize(XmlReader);
				XmlReader.ReadEndElement();

				this.Add(key, value);

				XmlReader.ReadEndElement();
				// Skips whitespace between items so that the end-element check sees the next real
				// node.
				XmlReader.MoveToContent();
			}
			XmlReader.ReadEndElement();
		}

		public void WriteXml(XmlWriter XmlWriter)
		{
			XmlSerializer keySerializer = new XmlSerializer(typeof(TKey));
			XmlSerializer valueSerializer = new XmlSerializer(typeof(TValue));

			foreach (TKey key in this.Keys)
			{
				XmlWriter.WriteStartElement("item");

				XmlWriter.WriteStartElement("key");
				keySerializer.Serialize(XmlWriter, key);
				XmlWriter.WriteEndElement();

				XmlWriter.WriteStartElement("value");
				TValue value = this[key];
				valueSerializer.Serialize(XmlWriter, value);
				XmlWriter.WriteEndElement();

				XmlWriter.WriteEndElement();
			}
		}
	}
}
