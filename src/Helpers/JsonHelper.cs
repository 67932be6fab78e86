/*
 * Wraps one shared Newtonsoft JsonSerializer, set up once in the static constructor, for every
 * conversion here. Output uses camelCase property names, indented layout and enum names as
 * strings, and leaves out null properties; reading uses the same settings, so text written by
 * ToJson reads back through FromJson or Populate.
 */
using DeviceDataProvider;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System;
using System.IO;
using System.Text;

namespace SetupTool.Helpers
{
	public class JsonHelper
	{
		//To save time (and memory) over creating a new JsonSerializer 
		//every time we use it, we just create one JsonSerializer 
		//and use it globally.
		private static JsonSerializer serializer;
		static JsonHelper()
		{
			serializer = new JsonSerializer();
			serializer.Converters.Add(new StringEnumConverter());
			serializer.NullValueHandling = NullValueHandling.Ignore;
			serializer.Formatting = Formatting.Indented;
			serializer.ContractResolver = new CamelCasePropertyNamesContractResolver();
		}

		public static T FromJson<T>(string json)
			where T : class
		{
			using (var jsonTextReader = new JsonTextReader(new StringReader(json)))
			{
				return serializer.Deserialize<T>(jsonTextReader);
			}
		}

		/// <summary>
		/// Reads stream until end
		/// </summary>
		/// <param name="jsonStream"></param>
		/// <returns></returns>
		public static T FromJson<T>(Stream jsonStream)
			where T : class
		{
			using (var jsonTextReader = new JsonTextReader(new StreamReader(jsonStream)))
			{
				return serializer.Deserialize<T>(jsonTextReader);
			}
		}

		public static string ToJson(Object value)
		{
			string json;
			using (MemoryStream ms = new MemoryStream())
			{
				using (StreamWriter sw = new StreamWriter(ms))
				{
					serializer.Serialize(sw, value);
				}
				// The StreamWriter is disposed first so its buffer reaches the MemoryStream; it
				// writes UTF-8 by default, which matches the decoding here.
				json = Encoding.UTF8.GetString(ms.ToArray());
			}

			return json;
		}

		public static void Populate(string json, Object target)
		{
			using (var jsonTextReader = new JsonTextReader(new StringReader(json)))
			{
				// Fills the members of the existing object from the JSON instead of creating a new
				// one.
				serializer.Populate(jsonTextReader, target);
			}
		}

		public static String Prettify(String json)
		{
			// Reformats any JSON text without using the shared serializer's settings.
			return JToken.Parse(json).ToString(Formatting.Indented);
		}
	}
}
