// Stand-in for fastJSON (not served here): JSON.Instance.Parse and ToJSON, handed on to Newtonsoft.Json.
// Parse gives objects as Dictionary<string, object>, arrays as List<object>, strings as strings and
// numbers as long or double, as fastJSON does.
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace fastJSON
{
	public class JSON
	{
		public static readonly JSON Instance = new JSON();

		public object Parse(string json)
		{
			using (var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Double })
				return ToObject(JToken.ReadFrom(reader));
		}

		static object ToObject(JToken t)
		{
			switch (t.Type) {
			case JTokenType.Object:
				var d = new Dictionary<string, object>();
				foreach (var p in (JObject)t)
					d[p.Key] = ToObject(p.Value);
				return d;
			case JTokenType.Array:
				var l = new List<object>();
				foreach (var v in (JArray)t)
					l.Add(ToObject(v));
				return l;
			case JTokenType.Null:
			case JTokenType.Undefined:
				return null;
			default:
				return ((JValue)t).Value;
			}
		}

		public string ToJSON(object obj)
		{
			return JsonConvert.SerializeObject(obj, Formatting.None);
		}

		public string ToJSON(object obj, bool enableSerializerExtensions)
		{
			return ToJSON(obj);
		}
	}
}
