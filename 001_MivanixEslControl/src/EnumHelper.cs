/*
 * Provides reflection helpers over an enum type T: listing its members, parsing names, and mapping
 * members to display text. That text comes from each member's DisplayAttribute and is translated
 * through the Strings resources. GetDisplayValues and GetEnumFromDisplayValue both go through
 * GetDisplayValue, so the reverse lookup matches only the translated text for the current UI
 * culture. T is not constrained to an enum, so any other type fails at runtime inside Enum.Parse
 * or Enum.GetValues.
 */
using Mivanix.EslControl.Languages;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;
using System.Resources;

namespace Mivanix.EslControl
{
    public static class EnumHelper<T>
    {
        internal static ResourceManager ResourceManager = new ResourceManager(typeof(Strings));

        public static IList<T> GetValues()
        {
            List<T> list = new List<T>();
            Type enumType = typeof(T);
            // Public static fields are the enum's named members; the instance backing field is
            // excluded.
            FieldInfo[] fis = enumType.GetFields(BindingFlags.Static | BindingFlags.Public);

            foreach (var fi in fis)
            {
                list.Add((T)Enum.Parse(enumType, fi.Name, false));
            }

            return list;
        }

        public static T Parse(string value)
        {
            // Matching ignores case; a name that is no member throws.
            return (T)Enum.Parse(typeof(T), value, true);
        }

        static IList<string> GetNames()
        {
            return typeof(T).GetFields(BindingFlags.Static | BindingFlags.Public).Select(fi => fi.Name).ToList();
        }

        public static IList<string> GetDisplayValues()
        {
            return GetNames().Select(obj => GetDisplayValue(Parse(obj))).ToList();
        }



        /// <summary>
        /// Lookup a resource from the resource manager.
        /// </summary>
        /// <param name="resourceManagerProvider">resource manager provider</param>
        /// <param name="resourceKey">resource key</param>
        /// <returns>string</returns>
        private static string lookupResource(Type resourceManagerProvider, string resourceKey)
        {
            foreach (PropertyInfo staticProperty in resourceManagerProvider.GetProperties(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (staticProperty.PropertyType == typeof(System.Resources.ResourceManager))
                {
                    System.Resources.ResourceManager resourceManager = (System.Resources.ResourceManager)staticProperty.GetValue(null, null);
                    return resourceManager.GetString(resourceKey);
                }
            }
            return resourceKey; // Fallback with the key name
        }

        /// <summary>
        /// property names the DisplayAttribute property to read, such as "Name" or "Description",
        /// and must be a string property of it. With translation on, that value is used as a
        /// resource key, and the raw value is the fallback when no resource exists.
        /// </summary>
        public static string GetDisplayValue(T value, string property = "Name", bool translateDisplayValue = true)
        {
            // A value that is no named member, e.g. (T)99, gives "99", finds no field, and is
            // returned as that text.
            var fieldInfo = value.GetType().GetField(value.ToString());

            if (fieldInfo == null) return value.ToString();

            var descriptionAttributes = fieldInfo.GetCustomAttributes(
                typeof(DisplayAttribute), false) as DisplayAttribute[];

            if (descriptionAttributes == null || descriptionAttributes.Length == 0) return value.ToString();

            var descriptionAttribute = descriptionAttributes[0];
            var type = typeof(DisplayAttribute);
            var descriptionValue = type.GetProperty(property);
            var translationKey = (string)descriptionValue.GetValue(descriptionAttribute);
            // An attribute without the requested property set yields "".
            if (translationKey is null)
                return "";

            if(translateDisplayValue)
            {
                return ResourceManager.GetString(translationKey) ?? (string)descriptionValue.GetValue(descriptionAttribute);
            }
            else
            {
                return (string)descriptionValue.GetValue(descriptionAttribute);
            }
        }

        public static T GetEnumFromDisplayValue(string displayValue)
        {
            // Returns the first member whose translated display text equals the argument exactly,
            // and throws KeyNotFoundException when none does.
            foreach ( T enumValue in Enum.GetValues(typeof(T)))
            {
                if (GetDisplayValue(enumValue) == displayValue)
                {
                    return enumValue;
                }
            }
            throw new KeyNotFoundException();
        }
        public static SortedList<string, string> GetSortedEnumNames()
        {
            Array enumValues = Enum.GetValues(typeof(T));

            SortedList<string, string> types = new SortedList<string, string>();

            foreach (object val in enumValues)
            {
                // The key is the member name and the value a readable label: e.g. "HM_A_B" becomes
                // "HM-A / B".
                types.Add(val.ToString(), val.ToString().Replace("HM_", "HM-").Replace("_", " / "));
            }
            return types;
        }
    }
}
