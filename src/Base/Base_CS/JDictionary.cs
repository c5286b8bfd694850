/*
 * A string-keyed dictionary that serializes itself to compact one-line JSON with System.Text.Json.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace Base
{
	// a JSON object
	public class JDictionary : Dictionary<string, object>
	{
		public string ToOneLine()
		{
			return JsonSerializer.Serialize<Dictionary<string, object>>(this);
		}
	}
}
