/*
 * Turns objects into plugin metadata by reflection. It reads each public property and any
 * PluginExport attribute on it to skip the property, rename it, drop nulls, or flatten nested
 * objects into prefixed entries. SplitOnUpper turns property names into spaced labels.
 * EqualsIgnoreCase gives the ordinal case-insensitive match used throughout parsing and checks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using PluginHelper;

namespace DellRAID
{
    public static class DELLRaidExtensions
    {
        /// <summary>
        /// Recurses for flattened properties, passing a prefix that is joined to each child name
        /// before splitting.
        /// </summary>
        public static List<Plugin.Metadata> ToMetadataList(this object thing, string prefix = "")
        {
            List<Plugin.Metadata> result = new List<Plugin.Metadata>();

            foreach (PropertyInfo propertyInfo in thing.GetType().GetProperties())
            {
                var attribute = propertyInfo.GetCustomAttributes(false).OfType<PluginExportAttribute>().FirstOrDefault();

                object value = propertyInfo.GetValue(thing, null);

                // A property without the attribute is always exported, labelled by its split name.
                if (attribute == null)
                    result.Add(new Plugin.Metadata {name = SplitOnUpper(prefix + propertyInfo.Name), value = value.ToSafeString()});
                else
                {
                    // Ignore is checked first, so an ignored property is skipped whatever its
                    // other flags say.
                    if (attribute.Ignore)
                        continue;

                    // The parameterless attribute constructor leaves DisplayName empty, so the
                    // property name is used instead.
                    string key = String.IsNullOrEmpty(attribute.DisplayName) ? propertyInfo.Name : attribute.DisplayName;

                    if (attribute.IgnoreWhenNull && value == null)
                        continue;

                    if (attribute.FlattenObject)
                            if (propertyInfo.PropertyType.GetInterfaces().Any(a => a.IsGenericType && a.GetGenericTypeDefinition() == typeof (IList<>)))
                            {
                                // it's a collection! We need to flatten the collection, prefixed with the attribute key
                                var dataCollection = (IList) value;

                                // Each element gets a prefix such as "Disks-0-", so a SerialNumber
                                // property becomes "Disks-0-Serial Number".
                                for (int i = 0; i < dataCollection.Count; i++)
                                {
                                    result.AddRange(dataCollection[i].ToMetadataList($"{key}-{i}-"));
                                }
                            }
                            else
                            {
                                // If it's a flatten attribute and not a collection we will flatten it!
                                result.AddRange(value.ToMetadataList(key));
                            }
                    else
                        result.Add(new Plugin.Metadata { name = SplitOnUpper(prefix + key), value = value.ToSafeString() });
                }
            }

            return result;
        }

        public static bool EqualsIgnoreCase(this string instance, string value)
        {
            return instance.Equals(value, StringComparison.OrdinalIgnoreCase);
        }

        public static string SplitOnUpper(this string value)
        {
            var result = new StringBuilder();
            // Starts as a space so the first character never gets a space before it. A space is
            // added only where a lowercase letter is followed by an uppercase one. So
            // "BatteryStatus" gives "Battery Status", but "UsedRAIDSpace" gives "Used RAIDSpace",
            // which is why some properties carry display names.
            var lastUpper = ' ';

            foreach (var currentChar in value)
            {
                if(Char.IsLower(lastUpper) && Char.IsUpper(currentChar))
                    result.Append(" ");

                result.Append(currentChar);
                lastUpper = currentChar;
            }

            return result.ToString();
        }
    }
}
