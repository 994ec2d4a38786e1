using System;
using System.Reflection;
using System.Runtime.Serialization;

namespace elnoTo.Tagging
{
    /// <summary>One search result of a tag service; its fields can also be read and set by name.</summary>
    [DataContract]
    [KnownType(typeof(MovieMetadata))]
    [KnownType(typeof(TVSeriesMetadata))]
    class TrackMetadata
    {
        public TrackMetadata()
        {
            // Both start as "" so ToString and comparisons never meet null.
            Title = "";
            Source = "";
        }

        [DataMember]
        public string Title { get; set; }

        /// <summary>The service that found it (the file's TaggedBy).</summary>
        [DataMember]
        public string Source { get; set; }

        /// <summary>The value of the named field (a property of this kind of metadata), or null.</summary>
        public object Get(string field)
        {
            // Lookup is on the runtime type and ignores case, so "genre" finds a subclass's Genre
            // property.
            PropertyInfo property = Property(field);
            return property == null ? null : property.GetValue(this, null);
        }

        /// <summary>Sets the named field, converting text to the field's type; an unknown field is ignored.</summary>
        public void Set(string field, object value)
        {
            PropertyInfo property = Property(field);
            if (property == null || !property.CanWrite)
                return;
            // A value already of the property's type is stored as it is. Any other value is
            // converted from its trimmed invariant-culture text.
            if (value != null && !property.PropertyType.IsInstanceOfType(value))
            {
                Type target = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                string text = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture).Trim();
                if (target == typeof(DateTime))
                {
                    DateTime date;
                    // A date that cannot be parsed is stored as DateTime.MinValue rather than
                    // failing.
                    value = DateTime.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out date) ? date : DateTime.MinValue;
                }
                else if (text == "" && target != typeof(string))
                {
                    // Empty text leaves a non-string field unchanged.
                    return;
                }
                else
                {
                    // Text that cannot be converted to the target type makes ChangeType throw out
                    // of Set.
                    value = Convert.ChangeType(text, target, System.Globalization.CultureInfo.InvariantCulture);
                }
            }
            // A null value is stored as "" in a string field.
            property.SetValue(this, value ?? (property.PropertyType == typeof(string) ? "" : null), null);
        }

        private PropertyInfo Property(string field)
        {
            return GetType().GetProperty(field, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
        }

        public override string ToString()
        {
            return Title + " (" + Source + ")";
        }
    }
}
