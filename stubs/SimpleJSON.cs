// Stand-in for the SimpleJSON library, which no registry here serves: only the members that the launcher calls,
// the parsing handed on to System.Text.Json.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace SimpleJSON
{
    public static class JSON
    {
        public static JSONNode Parse(string aJSON)
        {
            return new JSONNode(JsonDocument.Parse(aJSON).RootElement);
        }
    }

    public class JSONNode : IEnumerable<KeyValuePair<string, JSONNode>>
    {
        private JsonElement element;
        public JSONNode(JsonElement element) { this.element = element; }

        public JSONNode AsArray { get { return element.ValueKind == JsonValueKind.Array ? this : null; } }
        public int Count { get { return Enumerable.Count(this); } }
        public bool HasKey(string aKey) { return element.ValueKind == JsonValueKind.Object && element.TryGetProperty(aKey, out _); }
        public JSONNode this[string aKey] { get { return new JSONNode(HasKey(aKey) ? element.GetProperty(aKey) : default(JsonElement)); } }
        public string Value
        {
            get
            {
                switch (element.ValueKind)
                {
                    case JsonValueKind.String: return element.GetString();
                    case JsonValueKind.Undefined: case JsonValueKind.Null: return "";
                    default: return element.GetRawText();
                }
            }
        }
        public bool AsBool { get { return bool.TryParse(Value, out bool value) && value; } }

        /// <summary>
        /// Only arrays are enumerated here, so an object yields nothing and its Count is 0. This is
        /// unlike SimpleJSON, where an object gives its key-value pairs.
        /// </summary>
        public IEnumerator<KeyValuePair<string, JSONNode>> GetEnumerator()
        {
            if (element.ValueKind == JsonValueKind.Array)
                return element.EnumerateArray().Select(e => new KeyValuePair<string, JSONNode>("", new JSONNode(e))).GetEnumerator();
            return Enumerable.Empty<KeyValuePair<string, JSONNode>>().GetEnumerator();
        }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        public static implicit operator JSONNode(KeyValuePair<string, JSONNode> aKeyValue) { return aKeyValue.Value; }
    }
}
