/*
 * Holds named values of any type. Setting a name adds it or overwrites it, and reading a name
 * never set throws KeyNotFoundException, so callers store a key before casting its value back.
 */
using System;
using System.Collections.Generic;

namespace TAG_Tool
{
    class Params
    {
        Dictionary<string, object> Items = new Dictionary<string, object>();
        public Object this[string ParamName]
        {
            set
            {
                if (Items.ContainsKey(ParamName))
                {
                    Items[ParamName] = value;
                }
                else
                {
                    Items.Add(ParamName, value);
                }
            }
            get
            {
                return Items[ParamName];
            }
        }
    }
}
