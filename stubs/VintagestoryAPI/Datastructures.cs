// Stand-in for the game: JSON and tree attributes, with only the members the mod and the stand-in call.
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;

namespace Vintagestory.API.Datastructures
{
    /// <summary>Reads a JSON value; a missing key gives an object that does not exist.</summary>
    public class JsonObject
    {
        public JToken Token;
        public JsonObject(JToken token) { Token = token; }
        public JsonObject this[string key] => new JsonObject((Token as JObject)?[key]);
        public bool Exists => Token != null && Token.Type != JTokenType.Null;
        public int AsInt(int defaultValue = 0) => As(defaultValue);
        public float AsFloat(float defaultValue = 0) => As(defaultValue);
        public string AsString(string defaultValue = null) => As(defaultValue);
        public T AsObject<T>() => Exists ? Token.ToObject<T>() : default;
        T As<T>(T defaultValue) => Exists && Token is JValue ? Token.ToObject<T>() : defaultValue;
    }

    public interface IAttribute
    {
        IAttribute Clone();
    }

    public class ScalarAttribute<T> : IAttribute
    {
        public T value;
        public ScalarAttribute(T value) { this.value = value; }
        public virtual IAttribute Clone() => (IAttribute)MemberwiseClone();
        public override string ToString() => value?.ToString();
    }

    public class LongAttribute : ScalarAttribute<long>
    {
        public LongAttribute(long value) : base(value) { }
    }

    public class IntArrayAttribute : ScalarAttribute<int[]>
    {
        public IntArrayAttribute(int[] value) : base(value) { }
        public override IAttribute Clone() => new IntArrayAttribute((int[])value.Clone());
    }

    public class ItemstackAttribute : ScalarAttribute<ItemStack>
    {
        public ItemstackAttribute(ItemStack value) : base(value) { }
        public override IAttribute Clone() => new ItemstackAttribute(value?.Clone());
    }

    public interface ITreeAttribute : IAttribute
    {
        IAttribute this[string key] { get; set; }
        int GetInt(string key, int defaultValue = 0);
        void SetInt(string key, int value);
        bool GetBool(string key, bool defaultValue = false);
        void SetBool(string key, bool value);
        /// <summary>
        /// SetInt, SetBool and SetFloat store a plain ScalarAttribute, where the game stores an
        /// IntAttribute, a BoolAttribute and a FloatAttribute; SetLong alone uses the named
        /// LongAttribute, as the game does.
        /// </summary>
        float GetFloat(string key, float defaultValue = 0);
        void SetFloat(string key, float value);
        long GetLong(string key, long defaultValue = 0);
        void SetLong(string key, long value);
    }

    public class TreeAttribute : ITreeAttribute
    {
        readonly Dictionary<string, IAttribute> attributes = new Dictionary<string, IAttribute>();

        public IAttribute this[string key]
        {
            get => attributes.TryGetValue(key, out IAttribute value) ? value : null;
            set => attributes[key] = value;
        }

        public int GetInt(string key, int defaultValue = 0) => Get(key, defaultValue);
        public void SetInt(string key, int value) => this[key] = new ScalarAttribute<int>(value);
        public bool GetBool(string key, bool defaultValue = false) => Get(key, defaultValue);
        public void SetBool(string key, bool value) => this[key] = new ScalarAttribute<bool>(value);
        public float GetFloat(string key, float defaultValue = 0) => Get(key, defaultValue);
        public void SetFloat(string key, float value) => this[key] = new ScalarAttribute<float>(value);
        public long GetLong(string key, long defaultValue = 0) => Get(key, defaultValue);
        public void SetLong(string key, long value) => this[key] = new LongAttribute(value);
        T Get<T>(string key, T defaultValue) => this[key] is ScalarAttribute<T> attribute ? attribute.value : defaultValue;

        public IAttribute Clone()
        {
            TreeAttribute copy = new TreeAttribute();
            foreach (var pair in attributes) copy[pair.Key] = pair.Value?.Clone();
            return copy;
        }

        public override string ToString() => string.Join(" ", attributes.Select(pair => pair.Key + "=" + pair.Value));
    }
}
