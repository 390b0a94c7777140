/*
 * Converts objects to bytes and back with BinaryFormatter. Compress and Decompress add GZip around
 * the data, while ToBinary and FromBinary do not. FromBinary limits deserialization to a fixed set
 * of types through OnlyTypesBinder.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace WebService {
    public static class Serializer {

        public static T Decompress<T>(byte[] compressedData) where T: class
        {
            using (var inputStream = new MemoryStream(compressedData))
            using (var zipStream = new GZipStream(inputStream, CompressionMode.Decompress))
            {
                BinaryFormatter formatter = new BinaryFormatter();
                // Returns null when the stream holds an object that is not a T.
                return formatter.Deserialize(zipStream) as T;
            }
        }

        public static byte[] Compress<T>(T data)
        {
            using (var result = new MemoryStream())
            {
                // The inner using must close the GZip stream before ToArray, because closing
                // writes the final compressed data.
                using (var compressionStream = new GZipStream(result, CompressionMode.Compress))
                {
                    BinaryFormatter formatter = new BinaryFormatter();
                    formatter.Serialize(compressionStream, data);
                }

                return result.ToArray();
            }
        }

        public static byte[] ToBinary<T>(T data)
        {
            using (var ms = new MemoryStream())
            {
                BinaryFormatter bf = new BinaryFormatter();
                bf.Serialize(ms, data);
                return ms.ToArray();
            }
        }

        public static T FromBinary<T>(byte[] binary) where T : class
        {
            using (var ms = new MemoryStream(binary))
            {
                // Table values come from clients: only a T, and the Version that a DataTable writes
                // beside itself, are read, and any other type in the data is refused.
                BinaryFormatter bf = new BinaryFormatter { Binder = new OnlyTypesBinder(typeof(T), typeof(Version)) };
                // Returns null when the deserialized object is not a T.
                return bf.Deserialize(ms) as T;
            }
        }

        /// <summary>
        /// Resolves a serialized type name only when it is one of the listed types.
        /// </summary>
        private class OnlyTypesBinder : SerializationBinder
        {
            private readonly Type[] types;

            public OnlyTypesBinder(params Type[] types)
            {
                this.types = types;
            }

            public override Type BindToType(string assemblyName, string typeName)
            {
                foreach (Type type in types)
                {
                    // Only the full type name is compared and the assembly name is ignored. For
                    // example, "System.Data.DataTable" binds to DataTable, and any other name
                    // throws SerializationException.
                    if (type.FullName == typeName) return type;
                }

                throw new SerializationException("Type " + typeName + " is not read here.");
            }
        }
    }
}
