/*
 * Reads the outer EhxEntity file record through the DataContract-based Serializer base.
 */
using PriviTo.Abstractions.Core;

namespace PriviTo.Abstractions.Ehx
{
    internal class EhxSerializer : Serializer<EhxEntity>
    {
    }
}
