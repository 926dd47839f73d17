/*
 * Converts objects to BinaryFormatter byte arrays and back. Deserialization returns default(T) for
 * null or empty input, and otherwise binds only T's full type name.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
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
                // BinaryFormatter records the runtime type, so a subclass passed as T is stored
                // under its own name and DeSerializeImpl<T> later rejects it.
                new BinaryFormatter().Serialize(ms, value);
                return ms.ToArray();
            }
        }

        /// <summary>反序列化: 只建立 T, 內容指名其他型別時拒絕 (SerializationException)</summary>
        public static T DeSerializeImpl<T>(byte[] stream)
        {
            if (stream == null || stream.Length == 0)
                return default(T);
            using (MemoryStream ms = new MemoryStream(stream))
            {
                BinaryFormatter formatter = new BinaryFormatter();
                formatter.Binder = new OnlyTypeBinder(typeof(T));
                return (T)formatter.Deserialize(ms);
            }
        }

        sealed class OnlyTypeBinder : SerializationBinder
        {
            readonly Type Type_;

            public OnlyTypeBinder(Type type)
            {
                Type_ = type;
            }

            public override Type BindToType(string assemblyName, string typeName)
            {
                // assemblyName is not compared, so only the full type name has to match.
                if (typeName != Type_.FullName)
                    throw new SerializationException("不允許的型別: " + typeName);
                return Type_;
            }
        }
    }
}
