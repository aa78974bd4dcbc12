/*
 * Deserializes EhxData through the shared DataContract-based Serializer base.
 */
using PriviTo.Abstractions.Core;

namespace PriviTo.Abstractions.Ehx
{
    internal class EhxDataSerializer : Serializer<EhxData>
    {
    }
}
