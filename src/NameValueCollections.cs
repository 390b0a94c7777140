/*
 * Holds request parameters as an ordered list of name and value pairs whose values are stored as
 * text. NameValuePair turns each value into a string as it is built. Tables and byte arrays become
 * base64, numbers and dates use en-US formatting, and Booleans become "1" or "0". The pair also
 * records the value's short type name and whether it was null or a table. NameValueCollection
 * fills itself from string or object dictionaries, or from an object's public properties. Its
 * lookup by name never returns null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Data;

namespace WebService
{
    public class NameValueCollection : IEnumerable<NameValuePair>
    {
        List<NameValuePair> items = new List<NameValuePair>();

        /// <summary>
        /// Lookup is a linear scan that returns the first match. A missing name returns a new empty
        /// pair with IsNull true, which is not added to the list.
        /// </summary>
        public NameValuePair this[string name] {
            get
            {
                foreach (NameValuePair item in items)
                {
                    if (item.Name == name) return item;
                }

                return new NameValuePair();
            }
        }

        public void Add(NameValuePair item)
        {
            items.Add(item);
        }

        public void AddRange(IEnumerable<NameValuePair> items)
        {
            foreach (NameValuePair item in items)
            {
                Add(item);
            }
        }

        public void Add(string name, object value)
        {
            Add(new NameValuePair(name, value));
        }

        /// <summary>
        /// String dictionaries are checked before object dictionaries. Anything else, such as an
        /// anonymous object new { a = 1 }, is read through its public properties.
        /// </summary>
        public void Add(object obj)
        {
            if (obj is IDictionary<string, string>)
            {
                var dic = obj as IDictionary<string, string>;

                foreach (var pair in dic)
                {
                    Add(pair.Key, pair.Value);
                }
            }
            else if (obj is IDictionary<string, object>)
            {
                var dic = obj as IDictionary<string, object>;

                foreach (var pair in dic)
                {
                    Add(pair.Key, pair.Value);
                }
            }
            else
            {
                AddRange(GetObjectProperties(obj));
            }
        }

        /// <summary>
        /// The properties are read lazily, so each getter runs only as AddRange enumerates the
        /// sequence.
        /// </summary>
        IEnumerable<NameValuePair> GetObjectProperties(object obj)
        {
            var type = obj.GetType();
            var properties = type.GetProperties();

            foreach (PropertyInfo property in properties)
            {
                string name = property.Name;
                object value = property.GetValue(obj, null);
                yield return new NameValuePair(name, value);
            }
        }

        bool IsAnonymousType(Type type)
        {
          bool hasCompilerGeneratedAttribute = type.GetCustomAttributes(typeof(System.Runtime.CompilerServices.CompilerGeneratedAttribute), false).Length > 0;
          bool nameContainsAnonymousType = type.FullName.Contains("AnonymousType");
          bool isAnonymousType = hasCompilerGeneratedAttribute && nameContainsAnonymousType;

          return isAnonymousType;
        } 

        public IEnumerator<NameValuePair> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return items.GetEnumerator();
        }
    }

    public class NameValuePair
    {
        public bool IsTable { get; set; }
        public bool IsNull { get;  set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string Value { get; set; }

        public NameValuePair()
        {
            IsTable = false;
            IsNull = true;
            Name = "";
            Value = "";
            Type = "";
        }

        /// <summary>
        /// Type records the runtime short name, such as "Int32", "DataTable" or "Byte[]". A null
        /// value is typed "String" with an empty Value. DataTables are serialized with
        /// Serializer.ToBinary and base64-encoded.
        /// </summary>
        public NameValuePair(string name, object value)
        {
            Name = name;
            IsNull = false;

            if (value == null)
            {
                IsNull = true;
                Value = "";
                Type = typeof(string).Name;
                return;
            }

            Type = value.GetType().Name;

            if (value is DataTable)
            {
                IsTable = true;
                Value = Convert.ToBase64String(Serializer.ToBinary<DataTable>(value as DataTable));
                return;
            }

            if (value is byte[])
            {
                Value = Convert.ToBase64String(value as byte[]);
                return;
            }

            Value = ConvertToString(value);
        }

        /// <summary>
        /// Types not listed here fall through to their own ToString in the current culture.
        /// </summary>
        string ConvertToString(object value)
        {
            // Convert using en-US culture, ex: 12.45 instead of 12,45
            var info = new CultureInfo("en-US");

            if (value is DateTime) return ((DateTime)value).ToString(info);
            if (value is Decimal) return ((Decimal)value).ToString(info);
            if (value is Double) return ((Double)value).ToString(info);

            if (value is Int16) return ((Int16)value).ToString(info);
            if (value is Int32) return ((Int32)value).ToString(info);
            if (value is Int64) return ((Int64)value).ToString(info);
            if (value is UInt16) return ((UInt16)value).ToString(info);
            if (value is UInt32) return ((UInt32)value).ToString(info);
            if (value is UInt64) return ((UInt64)value).ToString(info);

            if (value is Single) return ((Single)value).ToString(info);

            // Booleans become "1" or "0" rather than "True" or "False".
            if (value is Boolean) return ((Boolean)value) ? "1" : "0";

            return value?.ToString() ?? "";
        }

        /// <summary>
        /// Gives name = null or name = 'value', with no escaping of quotes.
        /// </summary>
        public override string ToString()
        {
            if (IsNull)
            {
                return Name + " = null";
            }
            else
            {
                return Name + " = '" + Value + "'";
            }
        }
    }
}
