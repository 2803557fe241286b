// Stands in for the Nancy 1.x library (a replacement written for this project): the dynamic
// dictionaries behind route captures (parameters.containerId, parameters["containerId"]) and
// Request.Query, whose values convert to string, int, ... as the callers cast them.
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;

namespace Nancy
{
    public class DynamicDictionary : DynamicObject
    {
        private readonly Dictionary<string, DynamicDictionaryValue> values =
            new Dictionary<string, DynamicDictionaryValue>(StringComparer.OrdinalIgnoreCase);

        public dynamic this[string name] {
            get => values.TryGetValue(name, out var v) ? v : new DynamicDictionaryValue(null);
            set => values[name] = value as DynamicDictionaryValue ?? new DynamicDictionaryValue(value);
        }

        public IEnumerable<string> Keys => values.Keys;

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            result = this[binder.Name];
            return true;
        }

        public override IEnumerable<string> GetDynamicMemberNames() => values.Keys;
    }

    public class DynamicDictionaryValue
    {
        public DynamicDictionaryValue(object value) { Value = value; }

        public object Value { get; }
        public bool HasValue => Value != null;
        public override string ToString() => Value?.ToString();

        private T As<T>()
        {
            if (Value is T t) return t;
            if (Value == null) {
                if (default(T) == null) return default(T);
                throw new InvalidCastException("no value to convert to " + typeof(T).Name);
            }
            Type target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            if (target == typeof(Guid)) return (T)(object)Guid.Parse(Value.ToString());
            return (T)Convert.ChangeType(Value, target, CultureInfo.InvariantCulture);
        }

        public static implicit operator string(DynamicDictionaryValue v) => v?.Value?.ToString();
        public static implicit operator int(DynamicDictionaryValue v) => v.As<int>();
        public static implicit operator long(DynamicDictionaryValue v) => v.As<long>();
        public static implicit operator bool(DynamicDictionaryValue v) => v.As<bool>();
        public static implicit operator double(DynamicDictionaryValue v) => v.As<double>();
        public static implicit operator Guid(DynamicDictionaryValue v) => v.As<Guid>();
        public static implicit operator int?(DynamicDictionaryValue v) => v.As<int?>();
    }
}
