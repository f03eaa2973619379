/*
 * Fills the properties of a TsvConvertable subclass from one row of column-name/value pairs.
 * TsvRowMap holds the row. The TsvConvertable(TsvRowMap) constructor reflects over the runtime
 * type's public properties, and each property marked with TsvColumnName takes the cell of that
 * name, converted by the TypeConverter for the property's type.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;

namespace ZallaNix
{
    public class TsvRowMap
    {
        private IDictionary<string, string> _mapValue = null;

        public IDictionary<string, string> MapValue
        {
            get
            {
                // The dictionary is created on first read, so a row never exposes null, even after
                // the setter is given null; the next read swaps in a new empty dictionary.
                if (_mapValue == null)
                    _mapValue = new Dictionary<string, string>();

                return _mapValue;
            }
            set
            {
                this._mapValue = value;
            }
        }



        /// <summary>
        /// Get value by its key
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public bool GetValue(string key, out string value)
        {
            return this.MapValue.TryGetValue(key, out value);
        }


        /// <summary>
        /// Add key value pair if not exist
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        public void Add(string key, string value)
        {
            string dummyValue;
            // When a key repeats, the first value stays and later values for the same column are
            // dropped without notice.
            if (!this.GetValue(key, out dummyValue))
            {
                this.MapValue.Add(key, value);
            }
        }

        public int GetCount()
        {
            return this.MapValue.Count;
        }

    }


    /// <summary>
    /// Expose a function - convert to model from excel row data
    /// </summary>
    public class TsvConvertable
    {
        /// <summary>
        /// TsvConvertable
        /// </summary>
        public TsvConvertable()
        {

        }

        public TsvConvertable(TsvRowMap row)
        {
            if (row.GetCount() > 0)
            {
                // GetType() returns the runtime type, so a subclass that passes the row to this
                // constructor gets its own properties filled. An empty row leaves every property
                // at its default.
                PropertyInfo[] propertyInfos = this.GetType().GetProperties();

                foreach (PropertyInfo info in propertyInfos)
                {
                    Attribute attribute = Attribute.GetCustomAttribute(info, typeof(TsvColumnName));

                    if (attribute != null)
                    {
                        TsvColumnName colName = (TsvColumnName)attribute;
                        if (!String.IsNullOrEmpty(colName.colName))
                        {
                            string worksheetValue;
                            if (row.MapValue.TryGetValue(colName.colName, out worksheetValue))
                            {
                                // An empty cell is skipped for non-string properties, so they keep
                                // their default and the converter never sees it; string properties
                                // take the empty text.
                                if (String.IsNullOrEmpty(worksheetValue) && info.PropertyType != typeof(string))
                                    continue;
                                TypeConverter convert = TypeDescriptor.GetConverter(info.PropertyType);
                                info.SetValue(this, convert.ConvertFromString(worksheetValue));
                            }
                        }
                    }
                }
            }
        }

        public static implicit operator TsvConvertable(TsvRowMap rowMap)
        {
            // This always builds a plain TsvConvertable, never a subclass, so the conversion fills
            // only properties declared on the base type.
            return new TsvConvertable(rowMap);
        }
    }
}
