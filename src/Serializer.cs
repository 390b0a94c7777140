using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization.Formatters.Binary;

namespace WebService {
    public static class Serializer {

        public static T Decompress<T>(byte[] compressedData) where T: class
        {
            using (var inputStream = new MemoryStream(compressedData))
            using (var zipStream = new GZipStream(inputStream, CompressionMode.Decompress))
            {
                BinaryFormatter formatter = new BinaryFormatter();
                return formatter.Deserialize(zipStream) as T;
            }
        }

        public static byte[] Compress<T>(T data)
        {
            using (var result = new MemoryStream())
            {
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
                BinaryFormatter bf = new BinaryFormatter();
                return bf.Deserialize(ms) as T;
            }
        }
    }
}
