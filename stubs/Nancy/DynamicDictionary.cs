// Stand-in for the Nancy 1.x web framework (not served here): only the members VirtFsService calls.
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;

namespace Nancy
{
    /// <summary>
    /// Route parameters and query values, read as members (parameters.name), case-insensitively.
    /// A missing name reads as a value holding null.
    /// </summary>
    public class DynamicDictionary : DynamicObject
    {
        private readonly Dictionary<string, string> _values =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public void Add(string name, string value)
        {
            string existing;
            _values[name] = _values.TryGetValue(name, out existing) ? existing + "," + value : value;
        }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            string value;
            _values.TryGetValue(binder.Name, out value);
            result = new DynamicDictionaryValue(value);
            return true;
        }

        public override IEnumerable<string> GetDynamicMemberNames()
        {
            return _values.Keys;
        }
    }

    /// <summary>
    /// One route parameter or query value; converts to the type the caller asks for.
    /// </summary>
    public class DynamicDictionaryValue
    {
        private readonly string _value;

        public DynamicDictionaryValue(string value)
        {
            _value = value;
        }

        public static implicit operator string(DynamicDictionaryValue dynamicValue)
        {
            return dynamicValue._value;
        }

        public static implicit operator int(DynamicDictionaryValue dynamicValue)
        {
            return dynamicValue._value == null ? 0 : int.Parse(dynamicValue._value, CultureInfo.InvariantCulture);
        }

        public static implicit operator uint(DynamicDictionaryValue dynamicValue)
        {
            return dynamicValue._value == null ? 0 : uint.Parse(dynamicValue._value, CultureInfo.InvariantCulture);
        }

        public static implicit operator bool(DynamicDictionaryValue dynamicValue)
        {
            return dynamicValue._value != null && bool.Parse(dynamicValue._value);
        }

        public static implicit operator Guid(DynamicDictionaryValue dynamicValue)
        {
            return dynamicValue._value == null ? Guid.Empty : Guid.Parse(dynamicValue._value);
        }

        public override string ToString()
        {
            return _value ?? string.Empty;
        }
    }
}
