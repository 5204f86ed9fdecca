using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Fish
{
	/// <summary>
	/// One command for the backend: {"command": ..., "arguments": {...}, "metadata": {...}}.
	/// </summary>
	public class FSCommand
	{
		protected JToken _arguments = new JObject();

		public string Command { get; set; }

		public Dictionary<string, object> metadata = new Dictionary<string, object>();

		public FSCommand()
		{
		}

		/// <summary>
		/// Takes the arguments as JSON text. Text that is no JSON is kept as a plain string.
		/// </summary>
		public void Arguments(string json)
		{
			try
			{
				_arguments = JToken.Parse(json);
			}
			catch (JsonException)
			{
				_arguments = new JValue(json);
			}
		}

		public string toJSON()
		{
			JObject cmd = new JObject();
			cmd["command"] = Command;
			cmd["arguments"] = _arguments;
			cmd["metadata"] = metadata != null ? JObject.FromObject(metadata) : new JObject();
			return cmd.ToString(Formatting.None);
		}
	}
}
