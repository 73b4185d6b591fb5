/*
 * Adds to XML serialization the element name and a check that the reader is at it.
 */
using System.Xml.Serialization;
using System.Xml;

namespace GARRILIX.SimPanel.GUI.Controls.Base
{
    internal interface IControlSerializable : IXmlSerializable
    {
        string XmlNodeName { get; }
        bool IsStartElementOfType(XmlReader reader);
    }
}
