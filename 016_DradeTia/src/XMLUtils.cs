/*
 * Extension methods turn an object into DataContract XML text and back, using one cached
 * DataContractSerializer per type. Both directions get their serializer from a lock-guarded
 * dictionary, so each type's serializer is built once and then reused by every thread. Output is
 * UTF-8 without a byte-order mark, written into memory and then decoded to a string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.Runtime.Serialization;

namespace DradeTia
{
	public static class XMLUtils
	{
		private static readonly object _lock = new object();
		private static Dictionary<Type, DataContractSerializer> dataContractTypeDic = new Dictionary<Type, DataContractSerializer>();

		public static string DataContractSerialize<T>(this T objectToSerialize, bool Indent = false)
		{
			string result = null;
			// The serializer is chosen by the compile-time type T, not by the object's runtime
			// type.
			DataContractSerializer serializer = XMLUtils.GetFlyweightDataContractSerializer(typeof(T));
			XmlWriterSettings settings = new XmlWriterSettings()
			{
				Indent = Indent,
				Encoding = new UTF8Encoding(false)
			};
			using (MemoryStream memoryStream = new MemoryStream())
			{
				// The writer is disposed before ToArray so its buffered output is flushed into the
				// stream.
				using (XmlWriter xmlWriter = XmlWriter.Create(memoryStream, settings))
				{
					serializer.WriteObject(xmlWriter, objectToSerialize);
				}
				result = Encoding.UTF8.GetString(memoryStream.ToArray());
			}
			return result;
		}

		public static T DataContractDeserializeObject<T>(this string stringToDeserialize)
		{
			T result = default(T);
			DataContractSerializer serializer = XMLUtils.GetFlyweightDataContractSerializer(typeof(T));
			using (StringReader stringReader = new StringReader(stringToDeserialize))
			{
				using (XmlReader xmlReader = XmlReader.Create(stringReader))
				{
					result = (T)serializer.ReadObject(xmlReader);
				}
			}
			return result;
		}

		private static DataContractSerializer GetFlyweightDataContractSerializer(Type type)
		{
			lock (_lock)
			{
				// The check and the insert sit under one lock because Dictionary does not support
				// concurrent writes.
				if (!dataContractTypeDic.ContainsKey(type))
				{
					dataContractTypeDic[type] = new DataContractSerializer(type);
				}
				return dataContractTypeDic[type];
			}
		}
	}
}
