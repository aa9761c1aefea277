/*
 * Looks up values and types by name on EslImageInfo, sending any name that contains "Esl." to the
 * EslLabel stored in its Esl field. GetPropertyValue tries a public field first and then a
 * property, and returns null when the name matches neither or when Esl is null. GetPropertyType
 * looks only at properties. EnumExtensions returns an enum value's Description attribute text, or
 * the value's name when it has none.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices.ComTypes;

namespace Mivanix.EslControl
{
    public static class ReflectionHelper
    {
        public static object GetPropertyValue(object obj, string propertyName)
        {
            // obj must be an EslImageInfo for either branch, because both read its members through
            // reflection.
            if (propertyName.IndexOf("Esl.")>=0)
            {
                var smallImageBaseField = typeof(EslImageInfo).GetField("Esl");
                if(smallImageBaseField.GetValue(obj) == null)
                {
                    return null;
                }
                // Substring(4) drops the first four characters, so "Esl.Price" looks up Price on
                // EslLabel.
                var eslbaseInfo = typeof(EslLabel).GetProperty(propertyName.Substring(4));
                if (eslbaseInfo != null)
                {
                    return eslbaseInfo.GetValue(((EslImageInfo)obj).Esl);
                }
                
            }
            else
            {
                var imageInfo = typeof(EslImageInfo).GetField(propertyName);
                if (imageInfo != null)
                {
                    return imageInfo.GetValue(obj);
                }
                var info = typeof(EslImageInfo).GetProperty(propertyName);
                if (info != null)
                {
                    return info.GetValue(obj);
                }
            }

            return null;

        }
        /// <summary>
        /// An unknown name, or a name that only matches a field, makes GetProperty return null, and
        /// reading PropertyType then throws.
        /// </summary>
        public static Type GetPropertyType(string propertyName)
        {
            if (propertyName.IndexOf("Esl.") >= 0)
            {

                return typeof(EslLabel).GetProperty(propertyName.Substring(4)).PropertyType;

            }
            else
            {
                return typeof(EslImageInfo).GetProperty(propertyName).PropertyType;
            }

        }
    }
    public static class EnumExtensions
    {
        /// <summary>
        /// Example: a value marked [Description("Red light")] returns "Red light", and an unmarked
        /// value returns its name.
        /// </summary>
        public static string GetDescription(this Enum value)
        {
            return
                value.GetType()
                    .GetField(value.ToString())
                    .GetCustomAttribute(typeof(System.ComponentModel.DescriptionAttribute), false) is System.ComponentModel.DescriptionAttribute attribute ? attribute.Description : value.ToString();
        }
    }
}
