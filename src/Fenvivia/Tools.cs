using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace Fenvivia
{
    public static class Tools
    {
        /// <summary>序列化 (保留物件實際的型別)</summary>
        public static byte[] SerializeImpl<T>(T value)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                new BinaryFormatter().Serialize(ms, value);
                return ms.ToArray();
            }
        }

        public static T DeSerializeImpl<T>(byte[] stream)
        {
            if (stream == null || stream.Length == 0)
                return default(T);
            using (MemoryStream ms = new MemoryStream(stream))
            {
                return (T)new BinaryFormatter().Deserialize(ms);
            }
        }
    }
}
