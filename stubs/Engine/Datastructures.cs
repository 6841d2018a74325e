// Stand-in for the game engine's API, namespace Vintagestory.API.Datastructures: only the members the mod calls; the host (stubs/Host) gives them their behaviour.
using Newtonsoft.Json.Linq;

namespace Vintagestory.API.Datastructures
{
	public partial class BoolRef
	{
		public bool value { get; set; }
	}

	/// <summary>A read-only view of a piece of JSON (an item's or entity's attributes); a missing key gives an object that does not exist.</summary>
	public partial class JsonObject
	{
		readonly JToken token;

		/// <summary>Wraps a JSON token (null for a missing one); the host builds collectibles' Attributes with it.</summary>
		public JsonObject(JToken token) { this.token = token; }

		public JsonObject[] AsArray() => token is JArray arr ? arr.Select(t => new JsonObject(t)).ToArray() : null;

		public T[] AsArray<T>(T[] defaultValue, string defaultDomain)
		{
			if (token is not JArray arr) return defaultValue;
			try
			{
				if (typeof(T) == typeof(AssetLocation))
					return arr.Select(t => (T)(object)AssetLocation.Create((string)t, defaultDomain)).ToArray();
				return arr.Select(t => t.ToObject<T>()).ToArray();
			}
			catch (Exception) { return defaultValue; }
		}

		public bool AsBool(bool defaultValue)
		{
			if (token is not JValue v) return defaultValue;
			if (v.Type == JTokenType.Boolean) return (bool)v;
			return v.Type == JTokenType.String && bool.TryParse((string)v, out bool b) ? b : defaultValue;
		}

		public double AsDouble(double defaultValue) => Number(defaultValue);
		public float AsFloat(float defaultValue) => (float)Number(defaultValue);
		public int AsInt(int defaultValue) => (int)Number(defaultValue);

		double Number(double defaultValue)
		{
			if (token is not JValue v) return defaultValue;
			if (v.Type is JTokenType.Integer or JTokenType.Float) return (double)v;
			return v.Type == JTokenType.String && double.TryParse((string)v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double d) ? d : defaultValue;
		}

		public string AsString(string defaultValue = default)
		{
			if (token is not JValue v || v.Type == JTokenType.Null) return defaultValue;
			return v.Type == JTokenType.String ? (string)v : v.ToString(Newtonsoft.Json.Formatting.None);
		}

		public bool Exists => token != null && token.Type != JTokenType.Null;

		public JsonObject this[string key]
		{
			get => new JsonObject((token as JObject)?[key]);
			set
			{
				if (token is not JObject o) throw new InvalidOperationException("only a JSON object takes keys");
				o[key] = value?.token;
			}
		}

		public override string ToString() => token?.ToString() ?? "";
	}

	/// <summary>A tree of typed values (string, int, long, float, double, bool, bytes, item stack, nested tree) under string keys.</summary>
	public partial class TreeAttribute : ITreeAttribute
	{
		readonly Dictionary<string, IAttribute> values = new();

		/// <summary>Raised by MarkPathDirty with the path, for the host's sync of watched attributes.</summary>
		public event Action<string> PathDirtied;

		T Get<T>(string key, T defaultValue)
		{
			if (!values.TryGetValue(key, out var a) || a is not ValueAttribute v) return defaultValue;
			if (v.Value is T t) return t;
			// Numbers read as any numeric type, as they do in the engine's attributes.
			if (v.Value is int or long or float or double && typeof(T) != typeof(bool) && Type.GetTypeCode(typeof(T)) is TypeCode.Int32 or TypeCode.Int64 or TypeCode.Single or TypeCode.Double)
				return (T)Convert.ChangeType(v.Value, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
			return defaultValue;
		}

		void Set(string key, object value)
		{
			if (value == null) values.Remove(key);
			else values[key] = new ValueAttribute(value);
		}

		public bool GetBool(string key, bool defaultValue = default) => Get(key, defaultValue);
		public byte[] GetBytes(string key, byte[] defaultValue = default) => Get(key, defaultValue);
		public ItemStack GetItemstack(string key, ItemStack defaultValue = default) => Get(key, defaultValue);
		public double GetDouble(string key, double defaultValue) => Get(key, defaultValue);
		public float GetFloat(string key, float defaultValue = default) => Get(key, defaultValue);
		public int GetInt(string key, int defaultValue = default) => Get(key, defaultValue);
		public long GetLong(string key, long defaultValue = default) => Get(key, defaultValue);
		public string GetString(string key, string defaultValue = default) => Get(key, defaultValue);
		public ITreeAttribute GetTreeAttribute(string key) => values.TryGetValue(key, out var a) ? a as ITreeAttribute : null;
		public bool HasAttribute(string key) => values.ContainsKey(key);
		public void MarkPathDirty(string path) => PathDirtied?.Invoke(path);
		public void RemoveAttribute(string key) => values.Remove(key);
		public void SetBool(string key, bool value) => Set(key, value);
		public void SetBytes(string key, byte[] value) => Set(key, value);
		public void SetDouble(string key, double value) => Set(key, value);
		public void SetFloat(string key, float value) => Set(key, value);
		public void SetInt(string key, int value) => Set(key, value);
		public void SetItemstack(string key, ItemStack itemstack) => Set(key, itemstack);
		public void SetLong(string key, long value) => Set(key, value);
		public void SetString(string key, string value) => Set(key, value);

		public IAttribute this[string key]
		{
			get => values.TryGetValue(key, out var a) ? a : null;
			set
			{
				if (value == null) values.Remove(key);
				else values[key] = value;
			}
		}

		/// <summary>A deep copy: nested trees, byte arrays and item stacks are copied too (the host copies watched attributes to clients with it).</summary>
		public TreeAttribute Clone()
		{
			var copy = new TreeAttribute();
			foreach (var (key, a) in values)
				copy.values[key] = a switch
				{
					TreeAttribute t => t.Clone(),
					ValueAttribute { Value: byte[] b } => new ValueAttribute(b.Clone()),
					ValueAttribute { Value: ItemStack s } => new ValueAttribute(s.Clone()),
					_ => a,
				};
			return copy;
		}

		/// <summary>The tree as bytes, keys in order, so equal trees give equal bytes; item stacks are written by code and come back unresolved.</summary>
		public byte[] ToBytes()
		{
			using var ms = new MemoryStream();
			using (var w = new BinaryWriter(ms)) Write(w);
			return ms.ToArray();
		}

		internal void Write(BinaryWriter w)
		{
			w.Write(values.Count);
			foreach (var key in values.Keys.OrderBy(k => k, StringComparer.Ordinal))
			{
				w.Write(key);
				switch (values[key])
				{
					case TreeAttribute t: w.Write((byte)0); t.Write(w); break;
					case ValueAttribute { Value: string s }: w.Write((byte)1); w.Write(s); break;
					case ValueAttribute { Value: int i }: w.Write((byte)2); w.Write(i); break;
					case ValueAttribute { Value: long l }: w.Write((byte)3); w.Write(l); break;
					case ValueAttribute { Value: float f }: w.Write((byte)4); w.Write(f); break;
					case ValueAttribute { Value: double d }: w.Write((byte)5); w.Write(d); break;
					case ValueAttribute { Value: bool b }: w.Write((byte)6); w.Write(b); break;
					case ValueAttribute { Value: byte[] b }: w.Write((byte)7); w.Write(b.Length); w.Write(b); break;
					case ValueAttribute { Value: ItemStack st }: w.Write((byte)8); st.Write(w); break;
					case var other: throw new InvalidOperationException("attribute " + key + " of type " + other.GetType().Name + " cannot be written");
				}
			}
		}

		internal static TreeAttribute Read(BinaryReader r)
		{
			var tree = new TreeAttribute();
			for (int n = r.ReadInt32(); n > 0; n--)
			{
				string key = r.ReadString();
				tree.values[key] = r.ReadByte() switch
				{
					0 => Read(r),
					1 => new ValueAttribute(r.ReadString()),
					2 => new ValueAttribute(r.ReadInt32()),
					3 => new ValueAttribute(r.ReadInt64()),
					4 => new ValueAttribute(r.ReadSingle()),
					5 => new ValueAttribute(r.ReadDouble()),
					6 => new ValueAttribute(r.ReadBoolean()),
					7 => new ValueAttribute(r.ReadBytes(r.ReadInt32())),
					8 => new ValueAttribute(ItemStack.Read(r)),
					var t => throw new InvalidDataException("unknown attribute type " + t),
				};
			}
			return tree;
		}

		/// <summary>One leaf value of a tree.</summary>
		sealed class ValueAttribute : IAttribute
		{
			public readonly object Value;
			public ValueAttribute(object value) { Value = value; }
		}
	}

}
