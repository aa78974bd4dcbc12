/*
 * Generic base that reads a T from DataContract XML, either from a stream or from a string first
 * encoded as UTF-8 into a memory stream.
 */
using System.IO;
using System.Runtime.Serialization;
using System.Text;

namespace PriviTo.Abstractions.Core
{
    internal abstract class Serializer<T>
    {
        public T Deserialize(Stream resource)
        {
            DataContractSerializer dataContractSer = new DataContractSerializer(typeof(T));
            return (T)dataContractSer.ReadObject(resource);
        }

        public T Deserialize(string resource)
        {
            using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(resource)))
            {
                return Deserialize(stream);
            }
        }
    }
}
