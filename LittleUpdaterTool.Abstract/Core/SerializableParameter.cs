using System.Xml.Serialization;

namespace LittleUpdaterTool.Abstract.Core;

/// <summary>
/// One register value. The list is what XmlSerializer reads from a parameter file, whose root
/// element is ArrayOfSerializableParameters.
/// </summary>
public class SerializableParameter
{
    public ushort Address { get; set; }
    public short Value { get; set; }
}

[XmlRoot("ArrayOfSerializableParameters")]
public class ArrayOfSerializableParameters : List<SerializableParameter> { }
