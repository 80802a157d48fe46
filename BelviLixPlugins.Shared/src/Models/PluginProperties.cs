using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace BelviLix.Plugins.Models
{
    /// <summary>
    /// The named values of a unit or connection. A list rather than a dictionary, so that the
    /// project XML can hold it.
    /// </summary>
    [CollectionDataContract]
    public class PluginProperties : List<PluginProperty>
    {
        /// <summary>
        /// The value converted to T with the invariant culture, so a double read as string is
        /// e.g. "120.5". A missing key gives default(T).
        /// </summary>
        public T GetPropertyValue<T>(string key)
        {
            PluginProperty property = Find(p => p.Key == key);
            if (property == null || property.Value == null)
            {
                return default(T);
            }
            return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(property.Value);
        }

        /// <summary>
        /// Adds the property or updates its value. Description, unit and editable flag are
        /// changed only when given.
        /// </summary>
        public void SetPropertyValue<T>(string key, T value, string description = null, string unit = null, string editable = null)
        {
            PluginProperty property = Find(p => p.Key == key);
            if (property == null)
            {
                property = new PluginProperty { Key = key };
                Add(property);
            }
            property.Value = TypeDescriptor.GetConverter(typeof(T)).ConvertToInvariantString(value);
            if (description != null)
            {
                property.Description = description;
            }
            if (unit != null)
            {
                property.Unit = unit;
            }
            if (editable != null)
            {
                property.Editable = editable;
            }
        }
    }
}
