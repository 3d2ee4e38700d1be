using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace NorteNor.Modules.LicenseMVC
{
    public class XmlFormat
    {
        /// <summary>
        /// ToItem and ToList read this document, so load it before calling them.
        /// </summary>
        public XmlDocument XmlDoc = new XmlDocument();

        /// <summary>
        /// 序列化对象,失败返回空字符串
        /// </summary>
        public string ToXml<T>(T item)
        {
            // An object of a derived type passed as its base T fails to serialize and yields
            // empty.
            return Serialize(typeof(T), item);
        }

        /// <summary>
        /// 序列化列表,失败返回空字符串
        /// </summary>
        public string ToXml<T>(List<T> list)
        {
            return Serialize(typeof(List<T>), list);
        }

        /// <summary>
        /// 从XmlDoc读取对象
        /// </summary>
        public T ToItem<T>()
        {
            // This is not caught: an empty document or a root element not matching T throws
            // InvalidOperationException.
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            using (XmlNodeReader reader = new XmlNodeReader(XmlDoc))
            {
                return (T)serializer.Deserialize(reader);
            }
        }

        /// <summary>
        /// 从XmlDoc读取列表
        /// </summary>
        public List<T> ToList<T>()
        {
            XmlSerializer serializer = new XmlSerializer(typeof(List<T>));
            using (XmlNodeReader reader = new XmlNodeReader(XmlDoc))
            {
                return (List<T>)serializer.Deserialize(reader);
            }
        }

        private string Serialize(Type type, object value)
        {
            try
            {
                XmlSerializer serializer = new XmlSerializer(type);
                using (StringWriter sw = new StringWriter())
                {
                    serializer.Serialize(sw, value);
                    // StringWriter is UTF-16, so the XML declaration says encoding="utf-16".
                    return sw.ToString();
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }
}
