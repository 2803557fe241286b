using System.Collections.Generic;

namespace QuaneVex.DataTypes {
    /// <summary>
    /// A dictionary whose every call is made under one lock; Values is a copy.
    /// </summary>
    public class ThreadSafeDictionary<TKey, TValue> {
        private readonly Dictionary<TKey, TValue> items = new Dictionary<TKey, TValue>();

        public TValue this[TKey key] {
            get { lock (items) { return items[key]; } }
            set { lock (items) { items[key] = value; } }
        }

        public void Add(TKey key, TValue value) {
            lock (items) { items.Add(key, value); }
        }

        public bool ContainsKey(TKey key) {
            lock (items) { return items.ContainsKey(key); }
        }

        public bool Remove(TKey key) {
            lock (items) { return items.Remove(key); }
        }

        public List<TValue> Values {
            get { lock (items) { return new List<TValue>(items.Values); } }
        }
    }
}
