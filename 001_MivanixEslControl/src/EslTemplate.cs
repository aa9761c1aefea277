/*
 * Models a template for an electronic shelf label as XML-serializable data: a list of drawable
 * objects plus size, page, timing, backlight and background settings. Background converts between
 * the stored color string and an SKColor through EslObject helpers. EslVariant and DisplayType are
 * computed on each read from the first character of Variant. Clone builds a partial copy with
 * cloned objects, and SetUniqueName renames the template so that no other template in a group has
 * the same name.
 */
using static Mivanix.EslControl.EslImgLayout;
using SkiaSharp;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace Mivanix.EslControl
{
    public class EslTemplate
    {
        /// <summary>
        /// Each list item is written as an Object element, so the objects appear inline in the
        /// template XML.
        /// </summary>
        [System.Xml.Serialization.XmlElement("Object")]
        public List<EslObject> Objects;
        public string Variant { get; set; }
        public string Condition { get; set; }
        public string FileName { get; set; }
        public string BackGroundColor { get; set; }
        [DefaultValue(0)]
        public int Duration { get; set; }

        [DefaultValue(0)]
        public int Page { get; set; }

        [DefaultValue(null)]
        public string Name { get; set; }

        [DefaultValue(0)]
        public ushort Width { get; set; }

        [DefaultValue(0)]
        public ushort Height { get; set; }

        [DefaultValue(0)]
        public ushort BackLight { get; set; }

        [DefaultValue(false)]
        public bool IsCalendar { get; set; }

        /// <summary>
        /// Kept out of XML; nothing in this class fills or copies it.
        /// </summary>
        [XmlIgnore]
        public List<EslTemplate> SubTemplates { get; set; }

        [XmlIgnore]
        public SKColor Background
        {
            // Reads and writes go through BackGroundColor, so the string form is what is
            // serialized.
            get { return EslObject.StringToColor(BackGroundColor,false);}

            set { BackGroundColor = EslObject.ColorToString(value,false);}
        }

        /// <summary>
        /// Copies only Variant, Name, Width, Height, Duration, BackGroundColor and IsCalendar;
        /// Page, Condition, FileName, BackLight and SubTemplates keep their defaults in the copy.
        /// </summary>
        public EslTemplate Clone()
        {
            var newTemplate = new EslTemplate()
            {
                Variant = Variant,
                Name = Name,
                Width = Width,
                Height = Height,
                Duration = Duration,
                BackGroundColor = BackGroundColor,
                IsCalendar = IsCalendar,
                Objects = new List<EslObject>()
            };

            foreach (var o in Objects)
            {
                // An object whose Clone throws is left out, so the copy can hold fewer objects
                // than the source.
                try
                {
                    newTemplate.Objects.Add(o.Clone());
                }
                catch
                {

                }

            }

            return newTemplate;
        }

        [XmlIgnore]
        public EslVariant EslVariant 
        {
            get
            {
                // A null or empty Variant gives an UNKNOWN variant; otherwise only its first
                // character counts, so "Bx" and "B" give the same variant.
                if(string.IsNullOrEmpty(Variant))
                {
                    return new EslVariant(EslVariant.UNKNOWN);
                }
                return new EslVariant(Variant[0]);
            }
        }

        [XmlIgnore]
        public DisplayVariant DisplayType
        {
            get
            {
                return this.EslVariant.DisplayType;
            }
        }
        /// <summary>
        /// Example: suggesting "Label7" when another template is named "label7" finds digits "7",
        /// bumps to 8 and tries "Label8"; suggesting "Price" when "Price" is taken tries "Price-2",
        /// then "Price-3", and so on.
        /// </summary>
        public void SetUniqueName(string suggestedName, List<EslTemplate> templateGroup)
        {
            try
            {
                var numberCount = Regex.Match(suggestedName, @"\d+$").Value;
                int suffixNumber = 1;
                bool result = false;
                if (!string.IsNullOrEmpty(numberCount))
                {
                    int.TryParse(numberCount, out suffixNumber);
                    result = true;
                }
                string newName = suggestedName;

                // The match ignores case and skips templates with a null Name; the loop also stops
                // when the only match is this template itself.
                while (templateGroup.Find(e => e.Name?.Equals(newName, System.StringComparison.InvariantCultureIgnoreCase) ?? false) is EslTemplate et && this != et)
                {
                    suffixNumber++;
                    if (result)
                    {
                        // The prefix is cut at the last occurrence of the digit text, and the
                        // number is reparsed, so "A007" is followed by "A8".
                        newName = suggestedName.Substring(0, suggestedName.LastIndexOf(numberCount)) + suffixNumber;
                    }
                    else
                    {
                        newName = suggestedName.Trim() + "-" + suffixNumber;
                    }
                }

                // Any exception, such as a null suggestedName or group, is swallowed and leaves
                // Name unchanged.
                Name = newName;
            }
            catch
            {

            }
        }
    }

}
