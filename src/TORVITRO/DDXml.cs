using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

/// <summary>
/// A parsed XML document or element: its name (without namespace), attributes and child elements
/// </summary>
public class DDXml
{
	readonly XContainer node;

	DDXml(XContainer node)
	{
		this.node = node;
	}

	public static DDXml DecodeXml(string xml)
	{
		return new DDXml(XDocument.Parse(xml));
	}

	public string Name => (node as XElement)?.Name.LocalName;

	public IEnumerable<DDXml> ChildNodes => node.Elements().Select(it => new DDXml(it));

	/// <summary>
	/// null when the attribute is absent
	/// </summary>
	public string GetAttribute(string name)
	{
		return (string)(node as XElement)?.Attribute(name);
	}
}
