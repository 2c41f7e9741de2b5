/*
 * XmlSerializer shapes for the tagging response: a Tagging root in the S3 namespace holding Key
 * and Value pairs. A root in another namespace makes Deserialize throw.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Updater;

[XmlRoot("Tagging", Namespace = "http://s3.amazonaws.com/doc/2006-03-01/")]
public class TaggingResult
{
    [XmlArray("TagSet")]
    [XmlArrayItem("Tag")]
    public required List<Tag> TagSet { get; set; }
}

public class Tag
{
    [XmlElement("Key")] public required string Key { get; set; }

    [XmlElement("Value")] public required string Value { get; set; }
}
