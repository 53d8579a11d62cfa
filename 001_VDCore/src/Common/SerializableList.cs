using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace VD.Core.Common
{
  /// <summary>
  /// Defines the serializable list that can be serialized to XML and vice versa
  /// </summary>
  /// <typeparam name="T">Type of the list items</typeparam>
  public class SerializableList<T> : ObservableCollection<T>, IXmlSerializable
  {
    #region Constructors
    /// <summary>
    /// Default initializer
    /// </summary>
    public SerializableList()
      : base()
    {
    }

    /// <summary>
    /// Initializer with items
    /// </summary>
    /// <param name="iList">Initial items of the list</param>
    public SerializableList(IList<T> iList)
      : base(iList)
    {
    }
    #endregion

    #region IXmlSerializable Members

    /// <summary>
    /// Returning null is allowed here; no schema is offered for this type.
    /// </summary>
    public XmlSchema GetSchema()
    {
      return null;
    }

    public void ReadXml(XmlReader reader)
    {
      // The wrapper element's name marks where the item list ends. An item whose element has the
      // same name would stop reading early.
      string startElementName = reader.Name;
      XmlSerializer elementSerializer = new XmlSerializer(typeof(T));

      // detecting of end of list element

      bool isEmpty = reader.IsEmptyElement;

      // An empty wrapper element has no end tag, so a single Read consumes it completely.
      reader.Read();

      if (!isEmpty)
      {
        while (startElementName != reader.Name)
        {
          Add((T)elementSerializer.Deserialize(reader));
        }

        // Consumes the wrapper's end tag, leaving the reader on the following node.
        reader.ReadEndElement();
      }
    }

    /// <summary>
    /// Only the items are written, each as a root element of T's serializer. The wrapper element
    /// comes from the caller.
    /// </summary>
    public void WriteXml(XmlWriter writer)
    {
      XmlSerializer serializer = new XmlSerializer(typeof(T));

      foreach (T item in this.Items)
      {
        serializer.Serialize(writer, item);
      }
    }
    #endregion
  }
}
