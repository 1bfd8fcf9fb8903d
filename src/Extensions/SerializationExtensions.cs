using Newtonsoft.Json;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Plugin.Sdk.Extensions
{
    /// <summary>
    /// Содержит расширения для сериализации в JSON и XML
    /// </summary>
    public static class SerializationExtensions
    {
        /// <summary>
        /// Сериализовать объект в JSON
        /// </summary>
        public static string ToJson(this object value) => JsonConvert.SerializeObject(value);

        /// <summary>
        /// Десериализовать объект из JSON
        /// </summary>
        public static T GetObjectFromJson<T>(this string json) => JsonConvert.DeserializeObject<T>(json)!;

        /// <summary>
        /// Сериализовать объект в XML с объявлением кодировки UTF-8
        /// </summary>
        public static string ToXml<T>(this T value)
        {
            using var stream = new MemoryStream();
            using (var writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true }))
                new XmlSerializer(typeof(T)).Serialize(writer, value);

            return Encoding.UTF8.GetString(stream.ToArray());
        }
    }
}
