// Stand-in for SimpleJSON (not on NuGet): a small JSON node tree read with System.Text.Json.
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace SimpleJSON
{
    public static class JSON
    {
        // Text that is not JSON gives a null node, so callers see an empty tree rather than an exception
        public static JSONNode Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return new JSONNull();
            try
            {
                JsonDocumentOptions options = new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip };
                using (JsonDocument document = JsonDocument.Parse(text, options))
                    return FromElement(document.RootElement);
            }
            catch (JsonException)
            {
                return new JSONNull();
            }
        }

        static JSONNode FromElement(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    JSONObject obj = new JSONObject();
                    foreach (JsonProperty property in element.EnumerateObject())
                        obj.Add(property.Name, FromElement(property.Value));
                    return obj;
                case JsonValueKind.Array:
                    JSONArray array = new JSONArray();
                    foreach (JsonElement item in element.EnumerateArray())
                        array.Add(FromElement(item));
                    return array;
                case JsonValueKind.String:
                    return new JSONString(element.GetString());
                case JsonValueKind.Number:
                    return new JSONNumber(element.GetRawText());
                case JsonValueKind.True:
                    return new JSONBool(true);
                case JsonValueKind.False:
                    return new JSONBool(false);
                default:
                    return new JSONNull();
            }
        }
    }

    /// <summary>
    /// Unlike SimpleJSON, whose == operator counts a JSONNull and a missing key's node as null, no
    /// equality operator is defined here, so node == null is false for them and IsNull is the test
    /// that works.
    /// </summary>
    public abstract class JSONNode
    {
        // A missing key gives a null node rather than throwing
        public virtual JSONNode this[string key] { get { return new JSONNull(); } }

        // A node that is not an array reads as an empty array
        public virtual JSONArray AsArray { get { return new JSONArray(); } }

        public virtual int Count { get { return 0; } }
        public virtual string Value { get { return ""; } }
        public virtual bool IsNull { get { return false; } }
        public virtual bool IsArray { get { return false; } }
        public virtual bool IsString { get { return false; } }

        public virtual bool HasKey(string key)
        {
            return false;
        }

        // Children as key/value pairs (the key is "" for array items)
        protected virtual IEnumerable<KeyValuePair<string, JSONNode>> Children
        {
            get { return Enumerable.Empty<KeyValuePair<string, JSONNode>>(); }
        }

        public IEnumerator<KeyValuePair<string, JSONNode>> GetEnumerator()
        {
            return Children.GetEnumerator();
        }

        /// <summary>
        /// Gives the bare value, e.g. abc for a string and an empty string for an object;
        /// SimpleJSON's ToString writes the node out as JSON text, with quotes and children.
        /// </summary>
        public override string ToString()
        {
            return Value;
        }

        public static implicit operator JSONNode(KeyValuePair<string, JSONNode> pair)
        {
            return pair.Value;
        }

        // A null node reads as a null string
        public static implicit operator string(JSONNode node)
        {
            return node is null || node.IsNull ? null : node.Value;
        }
    }

    public class JSONObject : JSONNode
    {
        readonly List<KeyValuePair<string, JSONNode>> items = new List<KeyValuePair<string, JSONNode>>();

        public override JSONNode this[string key]
        {
            get
            {
                // The last one wins when a key is repeated
                for (int i = items.Count - 1; i >= 0; i--)
                    if (items[i].Key == key)
                        return items[i].Value;
                return new JSONNull();
            }
        }

        public override int Count { get { return items.Count; } }

        public override bool HasKey(string key)
        {
            return items.Any(item => item.Key == key);
        }

        /// <summary>
        /// A repeated key adds a second entry, which Count includes; SimpleJSON's object keeps one
        /// entry per key and replaces its value.
        /// </summary>
        public void Add(string key, JSONNode value)
        {
            items.Add(new KeyValuePair<string, JSONNode>(key, value));
        }

        protected override IEnumerable<KeyValuePair<string, JSONNode>> Children { get { return items; } }
    }

    public class JSONArray : JSONNode
    {
        readonly List<JSONNode> items = new List<JSONNode>();

        public override JSONArray AsArray { get { return this; } }
        public override int Count { get { return items.Count; } }
        public override bool IsArray { get { return true; } }

        public void Add(JSONNode value)
        {
            items.Add(value);
        }

        protected override IEnumerable<KeyValuePair<string, JSONNode>> Children
        {
            get { return items.Select(item => new KeyValuePair<string, JSONNode>("", item)); }
        }
    }

    public class JSONString : JSONNode
    {
        readonly string value;

        public JSONString(string value)
        {
            this.value = value ?? "";
        }

        public override string Value { get { return value; } }
        public override bool IsString { get { return true; } }
    }

    public class JSONNumber : JSONNode
    {
        // Kept as written in the text, so "1.10" stays "1.10"
        readonly string text;

        public JSONNumber(string text)
        {
            this.text = text;
        }

        public override string Value { get { return text; } }
    }

    public class JSONBool : JSONNode
    {
        readonly bool value;

        public JSONBool(bool value)
        {
            this.value = value;
        }

        public override string Value { get { return value ? "true" : "false"; } }
    }

    /// <summary>
    /// Value here is the inherited empty string; SimpleJSON's JSONNull gives "null".
    /// </summary>
    public class JSONNull : JSONNode
    {
        public override bool IsNull { get { return true; } }
    }
}
