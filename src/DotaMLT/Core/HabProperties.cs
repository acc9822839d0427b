namespace DotaMLT.Core
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Text;

    /// <summary>
    /// The fields of one object, by name, ignoring case. Values are strings, or the
    /// HabPropertiesCollection of an ability's levels under "hpcLevels".
    /// </summary>
    public class HabProperties : Dictionary<string, object>
    {
        public HabProperties()
            : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        public HabProperties(int capacity)
            : base(capacity, StringComparer.OrdinalIgnoreCase)
        {
        }

        /// <summary>
        /// Adds the value only when the key is absent.
        /// </summary>
        public void AddEx(string key, object value)
        {
            if (!this.ContainsKey(key))
            {
                this.Add(key, value);
            }
        }

        /// <summary>
        /// "" when the key is absent; surrounding quotes are dropped.
        /// </summary>
        public string GetStringValue(string key)
        {
            object value;
            return this.TryGetValue(key, out value) && value != null ? Unquote(value.ToString()) : "";
        }

        /// <summary>
        /// The value split at commas outside quotes, each item trimmed and unquoted.
        /// </summary>
        public List<string> GetStringListValue(string key)
        {
            var list = new List<string>();
            object value;
            if (!this.TryGetValue(key, out value) || value == null || value.ToString().Length == 0)
            {
                return list;
            }

            var item = new StringBuilder();
            bool quoted = false;
            foreach (char c in value.ToString() + ",")
            {
                if (c == ',' && !quoted)
                {
                    list.Add(Unquote(item.ToString().Trim()));
                    item.Length = 0;
                    continue;
                }
                quoted ^= c == '"';
                item.Append(c);
            }
            return list;
        }

        public int GetIntValue(string key)
        {
            return GetIntValue(key, 0);
        }

        public int GetIntValue(string key, int fallback)
        {
            int value;
            return Int32.TryParse(GetStringValue(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : fallback;
        }

        /// <summary>
        /// The collection stored under the key, else an empty one.
        /// </summary>
        public HabPropertiesCollection GetHpcValue(string key)
        {
            object value;
            return this.TryGetValue(key, out value) && value is HabPropertiesCollection ? (HabPropertiesCollection)value : new HabPropertiesCollection();
        }

        /// <summary>
        /// A copy whose nested collections (hpcLevels) are copied too.
        /// </summary>
        internal HabProperties Copy()
        {
            var copy = new HabProperties(this.Count);
            foreach (var kv in this)
            {
                var hpc = kv.Value as HabPropertiesCollection;
                copy.Add(kv.Key, hpc == null ? kv.Value : hpc.Copy());
            }
            return copy;
        }

        internal static string Unquote(string s)
        {
            return s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"' ? s.Substring(1, s.Length - 2) : s;
        }
    }

    /// <summary>
    /// Objects by ID, ignoring case.
    /// </summary>
    public class HabPropertiesCollection : Dictionary<string, HabProperties>
    {
        public HabPropertiesCollection()
            : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        public HabPropertiesCollection(int capacity)
            : base(capacity, StringComparer.OrdinalIgnoreCase)
        {
        }

        /// <summary>
        /// Gets null for an absent ID.
        /// </summary>
        public new HabProperties this[string id]
        {
            get
            {
                HabProperties hps;
                this.TryGetValue(id, out hps);
                return hps;
            }
            set
            {
                base[id] = value;
            }
        }

        /// <summary>
        /// An ID not yet here is added as a copy; an ID already here gains only the keys it lacks, so
        /// what was merged first wins. other is not changed.
        /// </summary>
        public void Merge(HabPropertiesCollection other)
        {
            foreach (var kv in other)
            {
                HabProperties hps;
                if (!this.TryGetValue(kv.Key, out hps))
                {
                    this.Add(kv.Key, kv.Value.Copy());
                    continue;
                }
                foreach (var field in kv.Value)
                {
                    hps.AddEx(field.Key, field.Value);
                }
            }
        }

        internal HabPropertiesCollection Copy()
        {
            var copy = new HabPropertiesCollection(this.Count);
            foreach (var kv in this)
            {
                copy.Add(kv.Key, kv.Value.Copy());
            }
            return copy;
        }
    }
}
