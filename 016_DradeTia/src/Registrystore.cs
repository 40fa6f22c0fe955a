/*
 * Reads and writes typed settings in the Windows registry through Registry.GetValue and
 * Registry.SetValue, where subKey is a full key path starting with a root hive name. Numeric and
 * bool reads cast the value directly when the registry already holds that type, and otherwise pass
 * it to Deserialize. Writes pass the value through Serialize, and generic values go through JSON
 * text. Byte arrays are refused in both directions. Subclasses get helpers that write a value with
 * an explicit registry kind.
 */
using System;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace DradeTia
{
    public abstract class Registrystore : Store
    {

        public Registrystore() : base()
        {}

        protected override bool? Get(string subKey, string key, bool? defaultValue)
        {
            var value = GetRegValue(subKey, key, defaultValue);
            if (value == null) return defaultValue;

            // GetRegValue returns the boxed default when the name is absent, so a non-null bool
            // default arrives here as a bool and is cast straight back.
            if (value.GetType() == typeof(bool))
                return (bool)value;
            else
                return Deserialize(value, defaultValue);
        }

        protected override int? Get(string subKey, string key, int? defaultValue)
        {
            var value = GetRegValue(subKey, key, defaultValue);
            if (value == null) return defaultValue;

            // A DWORD value comes back from the registry as int and is cast directly; any other
            // type, such as the text "5", goes to Deserialize.
            if (value.GetType() == typeof(int))
                return (int)value;
            else
                return Deserialize(value, defaultValue);
        }

        protected override long? Get(string subKey, string key, long? defaultValue)
        {
            var value = GetRegValue(subKey, key, defaultValue);
            if (value == null) return defaultValue;

            // A QWORD value comes back as long and is cast directly; anything else is converted.
            if (value.GetType() == typeof(long))
                return (long)value;
            else
                return Deserialize(value, defaultValue);
        }

        protected override double? Get(string subKey, string key, double? defaultValue)
        {
            var value = GetRegValue(subKey, key, defaultValue);
            if (value == null) return defaultValue;

            return Deserialize(value, defaultValue);
        }

        protected override string Get(string subKey, string key, string defaultValue)
        {
            var value = GetRegValue(subKey, key, defaultValue);
            if (value == null) return defaultValue;

            // The stored value must be a string kind; a DWORD under this name would make the cast
            // throw InvalidCastException.
            return (string)value;
        }

        protected override byte[] Get(string assemblyName, string resourceName, byte[] defaultValue)
        {
            throw new NotImplementedException("This is a read only store.");
        }

        protected override DateTime? Get(string subKey, string key, DateTime? defaultValue)
        {
            var value = GetRegValue(subKey, key, defaultValue);
            if (value == null) return defaultValue;

            return Deserialize(value, defaultValue);
        }

        protected override Version Get(string subKey, string key, Version defaultValue)
        {
            var value = GetRegValue(subKey, key, defaultValue);
            if (value == null) return defaultValue;

            return Deserialize(value, defaultValue);
        }

        protected override T Get<T>(string subKey, string key, T defaultValue)
        {
            // Passing null as the lookup default means an absent value returns defaultValue
            // unchanged; a present value must be JSON text.
            var value = GetRegValue(subKey, key, null);
            if (value == null) return defaultValue;

            return JsonConvert.DeserializeObject<T>((string)value);
        }

        protected override void Set(string subKey, string key, bool? value)
        {
            SetRegValue(subKey, key, Serialize(value));
        }

        protected override void Set(string subKey, string key, int? value)
        {
            SetRegValue(subKey, key, Serialize(value));
        }

        protected override void Set(string subKey, string key, long? value)
        {
            SetRegValue(subKey, key, Serialize(value));
        }

        protected override void Set(string subKey, string key, double? value)
        {
            SetRegValue(subKey, key, Serialize(value));
        }

        protected override void Set(string subKey, string key, string value)
        {
            SetRegValue(subKey, key, value);
        }

        protected override void Set(string assemblyName, string resourceName, byte[] value)
        {
            throw new NotImplementedException("This is a read only store.");
        }

        protected override void Set(string subKey, string key, DateTime? value)
        {
            SetRegValue(subKey, key, Serialize(value));
        }

        protected override void Set(string subKey, string key, Version value)
        {
            SetRegValue(subKey, key, Serialize(value));
        }

        protected override void Set<T>(string subKey, string key, T value)
        {
            // The JSON text is written as a string, and Get<T> reads it back with the same
            // serializer.
            SetRegValue(subKey, key, JsonConvert.SerializeObject(value));
        }

        protected void SetRegDWord(string subKey, string name, object value)
        {
            // The value is first converted with Deserialize, with NullInt as the default, and then
            // written as a DWORD.
            SetRegValue(subKey, name, Deserialize(value, NullInt), RegistryValueKind.DWord);
        }

        protected void SetRegQWord(string subKey, string name, object value)
        {
            SetRegValue(subKey, name, Deserialize(value, NullDouble), RegistryValueKind.QWord);
        }

        protected void SetRegStringArray(string subKey, string name, string[] value)
        {
            // Written as a multi-string value, one registry entry holding the whole array.
            SetRegValue(subKey, name, value, RegistryValueKind.MultiString);
        }

        protected object GetRegValue(string key, string name, object defaultValue)
        {
            // Registry.GetValue returns null when the key itself does not exist, and returns
            // defaultValue when only the name is missing, so both cases end in defaultValue.
            object obj = Registry.GetValue(key, name, defaultValue);
            return (obj == null) ? defaultValue : obj;
        }

        protected void SetRegValue(string key, string name, object value)
        {
            // Without an explicit kind, Registry.SetValue picks the registry type from the runtime
            // type of value and creates the key if it is missing.
            Registry.SetValue(key, name, value);
        }

        protected void SetRegValue(string key, string name, object value, RegistryValueKind kind)
        {
            Registry.SetValue(key, name, value, kind);
        }
    }
}
