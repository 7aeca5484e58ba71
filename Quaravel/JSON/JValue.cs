using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Quaravel.JSON
{
    /// <summary>
    /// One JSON value: an object, array, string, number, boolean or null. Reading a missing key
    /// gives a null value, whose typed accessors all return null, so lookups can be chained.
    /// Text is read and written by Garravel.JSON.
    /// </summary>
    public class JValue : IEnumerable<JValue>
    {
        public enum FormatMode
        {
            Compact,
            Verbose
        }

        /// <summary>
        /// Held as Garravel.JSON decodes it: Dictionary&lt;string, object&gt;, List&lt;object&gt;,
        /// string, bool, int, long, double or null.
        /// </summary>
        private readonly object _value;

        public JValue(string pValue) { _value = pValue; }

        public JValue(long pValue) { _value = pValue; }

        public JValue(IEnumerable<long> pValues) { _value = pValues.Cast<object>().ToList(); }

        public JValue(IEnumerable<KeyValuePair<string, JValue>> pProperties)
        {
            _value = pProperties.ToDictionary(p => p.Key, p => p.Value == null ? null : p.Value._value);
        }

        private JValue(object pValue, bool pDecoded) { _value = pValue; }

        /// <summary>
        /// Returns null when the text is not valid JSON (or is the literal null).
        /// </summary>
        public static JValue Parse(string pText)
        {
            object decoded = Garravel.JSON.Decode(pText);
            return decoded == null ? null : new JValue(decoded, true);
        }

        public JValue this[string pKey]
        {
            get
            {
                object child;
                var dictionary = _value as Dictionary<string, object>;
                return new JValue(dictionary != null && dictionary.TryGetValue(pKey, out child) ? child : null, true);
            }
        }

        public bool ContainsKey(string pKey)
        {
            var dictionary = _value as Dictionary<string, object>;
            return dictionary != null && dictionary.ContainsKey(pKey);
        }

        public string StringValue { get { return _value as string; } }

        public long? LongValue { get { return _value is int || _value is long ? Convert.ToInt64(_value) : (long?)null; } }

        public int? IntValue { get { return _value is int ? (int)_value : (int?)null; } }

        public float? FloatValue { get { return _value is int || _value is long || _value is double ? Convert.ToSingle(_value) : (float?)null; } }

        public bool? BoolValue { get { return _value as bool?; } }

        public string Format(FormatMode pMode)
        {
            return Garravel.JSON.Encode(_value, pMode == FormatMode.Verbose);
        }

        /// <summary>
        /// The elements of an array; any other value has none.
        /// </summary>
        public IEnumerator<JValue> GetEnumerator()
        {
            var list = _value as List<object> ?? new List<object>();
            return list.Select(v => new JValue(v, true)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
