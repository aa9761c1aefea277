/*
 * Models electronic shelf label (ESL) page templates as XML-serializable objects and renders a
 * chosen template into an SKBitmap for one tag. ParseTemplateFile deserializes the root
 * EslLayoutInfo element into EslTemplate entries, SortTemplates orders them, and FilterTemplates
 * narrows them to the tag's page, display type, condition and calendar setting, following FileName
 * references into further template files. CreateBitmap then walks a template's EslObject list,
 * evaluates each object's Condition with ParseCondition, and hands every drawable to its Draw
 * method; LED, NFC and button objects also produce device settings stored on the EslImage. Text
 * fields such as %1% or %MAC% are expanded by ParseString through ReplaceField, from reserved tag
 * properties, calendar data or row indices. The static ParsingError is shared by parsing,
 * filtering, saving and the serializer's unknown-node handlers: those calls reset it at their
 * start and throw it at their end.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;
using System.Reflection;
using SkiaSharp;
using Ical.Net.DataTypes;
using Ical.Net.CalendarComponents;
using Mivanix.EslControl.Properties;
using System.Diagnostics;
using Mivanix.EslControl.Barcode;
using System.Linq;
using ImageManipulation;

namespace Mivanix.EslControl
{
    /// <summary>
    /// EslImgLayout facilitates the parsing, serialization, and visual preview of ESL page data.
    /// <br>It can also be used to parse and deserialize image templates for validation before saved to a file. </br>
    /// </summary>
    [XmlRoot("EslLayoutInfo", IsNullable = false)]
    public class EslImgLayout
    {
        /// <summary>
        /// Base of every drawable element: position and size in template pixels, held as signed
        /// 16-bit values. EslObject's facade properties read and write these through whichever
        /// drawable the object holds, and EslObject.Border accepts negative widths and heights and
        /// normalises them.
        /// </summary>
        public class EslDrawingObject
        {
            public Int16 X { get; set; }
            public Int16 Y { get; set; }
            public Int16 Width { get; set; }
            public Int16 Height { get; set; }

            /// <summary>
            /// Copies only the four geometry values from obj into this instance; each subclass's
            /// parameterless Clone creates a fresh object, calls this first and then copies its own
            /// members. obj must not be null.
            /// </summary>
            public void Clone(EslDrawingObject obj)
            {
                this.X = obj.X;
                this.Y = obj.Y;
                this.Width = obj.Width;
                this.Height = obj.Height;
            }
        }

        public class EslRectangle : EslDrawingObject
        {
            /// <summary>
            /// Stroke width in pixels. DrawRectangle and DrawEllipse fill the shape when it is 0
            /// and stroke its outline otherwise, insetting the box by half the stroke so the line
            /// stays within the object's bounds.
            /// </summary>
            public UInt16 Size { get; set; }

            /// <summary>
            /// Color as text: either an index into the variant's color lookup table, such as the
            /// default "0", or an HTML value like #RGB or #RRGGBB, possibly containing %fields%.
            /// ParseColor resolves it at draw time.
            /// </summary>
            public string Color { get; set; } = "0";

            /// <summary>
            /// Alpha from 0 to 255, applied only in opaque renders; non-opaque renders use a fixed
            /// alpha of 75 instead. The DefaultValue of 255 lets XmlSerializer leave the element
            /// out of saved files when it is unchanged.
            /// </summary>
            [System.ComponentModel.DefaultValue(255)]
            public UInt16 Opacity { get; set; } = 255;

            public EslRectangle()
            {
            }

            /// <summary>
            /// Returns an independent copy with geometry, stroke size, color and opacity.
            /// Color.ToString returns the same immutable string, so sharing it between the two
            /// objects is harmless, and a null color stays null.
            /// </summary>
            public EslRectangle Clone()
            {
                EslRectangle p = new EslRectangle();
                p.Clone(this);
                p.Size = this.Size;
                p.Color = this.Color?.ToString();
                p.Opacity = this.Opacity;
                return p;
            }
        }

        public class EslSection : EslDrawingObject
        {
            /// <summary>
            /// Section identifier as text. AddSectionInfo records the section only when this parses
            /// as a UInt16, and DrawSection prints it as a label in previews.
            /// </summary>
            public string Content { get; set; }

            public EslSection()
            {
            }

            /// <summary>
            /// Copies the geometry and the identifier; a null Content stays null because the
            /// conditional returns the null field unchanged.
            /// </summary>
            public EslSection Clone()
            {
                EslSection t = new EslSection();
                t.Clone(this);
                t.Content = this.Content != null ? this.Content.ToString() : Content;
                return t;
            }
        }

        public class EslLeds : EslDrawingObject
        {
            /// <summary>
            /// Symbol color: 0=red, 1=green, 2=blue, 3=orange, 4=magenta, 5=cyan, 6=white, 7=off
            /// </summary>
            public string Color { get; set; } = "1";

            /// <summary>
            /// Indicate mode: 0=Off, 1=On, 2=Flash
            /// </summary>
            public Int16 Mode { get; set; } = 1;
            /// <summary>
            /// Period, DutyCycle, FlashCount and Brightness are handed to EslLedSettings by
            /// DrawLeds in a real render. DutyCycle and Brightness are cast to byte there, so
            /// values above 255 keep only their low eight bits.
            /// </summary>
            public UInt16 Period { get; set; } = 1000;
            public UInt16 DutyCycle { get; set; } = 50;
            public UInt16 FlashCount { get; set; }
            public UInt16 Brightness { get; set; }

            public EslLeds()
            {
            }

            /// <summary>
            /// Returns a copy carrying geometry, color, mode and all timing values, so changing the
            /// copy never alters the template's LED object.
            /// </summary>
            public EslLeds Clone()
            {
                EslLeds p = new EslLeds();
                p.Clone(this);
                p.Color = this.Color;
                p.Mode = this.Mode;
                p.Period = this.Period;
                p.DutyCycle = this.DutyCycle;
                p.FlashCount = this.FlashCount;
                p.Brightness = this.Brightness;
                return p;
            }
        }

        /// <summary>
        /// NFC record placed on the page. Content is a URL template whose {name} placeholders
        /// ParseUrlString expands in DrawNfc; ToNfcSettings then turns the record into the settings
        /// sent to the tag.
        /// </summary>
        public class EslNfcRecord : EslDrawingObject
        {
            /// <summary>
            /// The default URL ends in a {mac} placeholder; ReplaceField upper-cases it to MAC,
            /// which the ReservedWords table maps to the Label8 property of the tag info.
            /// </summary>
            public string Content { get; set; } = "https://nfc.vendor.example/?M={mac}";
            /// <summary>
            /// Chooses the protection in ToNfcSettings: 1 adds NfcRecordIsEncrypted, 2 adds
            /// NfcRecordIsProtectedByHmac, and any other value leaves the record without protection
            /// flags. The value is also copied to the settings as is.
            /// </summary>
            public decimal ProtectionMode { get; set; }
            /// <summary>
            /// A value of 1 adds ReaderMustProvidePassword, but only together with ProtectionMode 1
            /// or 2; with ProtectionMode 0 it has no effect on the flags.
            /// </summary>
            public decimal PasswordType { get; set; }
            public decimal AllowedFailedAttempts { get; set; }
            public bool UsePassphrase { get; set; } = true;
            public string Passphrase { get; set; } = "";
            /// <summary>
            /// When false, ToNfcSettings hands a null salt to the settings even if Salt holds text.
            /// </summary>
            public bool AddSalt { get; set; }
            public string Salt { get; set; } = "";
            public string Key { get; set; } = "";

            public EslNfcRecord()
            {
            }

            /// <summary>
            /// Copies every NFC member. DrawNfc calls this before expanding Content, so the
            /// template's record keeps its unexpanded URL for the next render.
            /// </summary>
            public EslNfcRecord Clone()
            {
                EslNfcRecord p = new EslNfcRecord();
                p.Clone(this);
                p.Content = this.Content?.ToString();
                p.ProtectionMode = ProtectionMode;
                p.PasswordType = PasswordType;
                p.AllowedFailedAttempts = AllowedFailedAttempts;
                p.UsePassphrase = UsePassphrase;
                p.Passphrase = Passphrase;
                p.AddSalt = AddSalt;
                p.Salt = Salt;
                p.Key = Key;
                return p;
            }

            /// <summary>
            /// Builds the device-side NFC settings. Security flags are OR-ed together from the
            /// protection and password choices; for example ProtectionMode 2 with PasswordType 1
            /// gives NfcRecordIsProtectedByHmac combined with ReaderMustProvidePassword. Content
            /// goes both to the constructor and to URL, with a null URL written as an empty string.
            /// </summary>
            public EslNfcSettings ToNfcSettings()
            {
                NfcSecurityOptions security_option = NfcSecurityOptions.NfcRecordDoesNotUseProtection;
                switch (ProtectionMode)
                {
                    case 1:
                        security_option |= NfcSecurityOptions.NfcRecordIsEncrypted;
                        // The conditional yields 0 when no password is required, so OR-ing it
                        // leaves the flags unchanged.
                        security_option |= PasswordType == 1 ? NfcSecurityOptions.ReaderMustProvidePassword : 0;
                        break;

                    case 2:
                        security_option |= NfcSecurityOptions.NfcRecordIsProtectedByHmac;
                        security_option |= PasswordType == 1 ? NfcSecurityOptions.ReaderMustProvidePassword : 0;
                        break;
                }

                EslNfcSettings nfcSettings = new EslNfcSettings(Content)
                {
                    URL = Content ?? "",
                    PasswordType = PasswordType,
                    ProtectionMode = ProtectionMode,
                    Key = Key,
                    Salt = AddSalt ? Salt : null,
                    AllowedFailedAttempts = AllowedFailedAttempts
                };

                return nfcSettings;
            }
        }

        /// <summary>
        /// Button behaviour for the tag: an event code and a target page per press type, plus a
        /// timeout and indication options. Pages are stored 1-based as authored and
        /// ToButtonSettings converts them to 0-based bytes.
        /// </summary>
        public class EslButton : EslDrawingObject
        {
            [System.Xml.Serialization.XmlElement("ShortPressEvent")]
            public int ShortPressEvent { get; set; }
            [System.Xml.Serialization.XmlElement("LongPressEvent")]
            public int LongPressEvent { get; set; } = 9;
            [System.Xml.Serialization.XmlElement("VeryLongPressEvent")]
            public int VeryLongPressEvent { get; set; } = 9;
            [System.Xml.Serialization.XmlElement("DoubleClickEvent")]
            public int DoubleClickEvent { get; set; } = 9;
            [System.Xml.Serialization.XmlElement("TimeoutEvent")]
            [System.ComponentModel.DefaultValue(9)]
            public int TimeoutEvent { get; set; } = 9;

            /// <summary>
            /// Converted with an explicit ushort cast in ToButtonSettings; a decimal outside 0 to
            /// 65535 makes that cast throw OverflowException. The DefaultValue keeps the element
            /// out of saved XML when it is 120.
            /// </summary>
            [System.ComponentModel.DefaultValue(120)]
            public Decimal Timeout { get; set; } = 120;
            /// <summary>
            /// Page numbers are 1-based: ToButtonSettings subtracts one before the byte cast, so
            /// page 1 becomes byte 0. A page of 0 yields -1, and the decimal-to-byte conversion
            /// then throws OverflowException.
            /// </summary>
            [System.Xml.Serialization.XmlElement("ShortPage")]
            [System.ComponentModel.DefaultValue(1)]
            public Decimal ShortPage { get; set; } = 1;
            [System.Xml.Serialization.XmlElement("LongPage")]
            [System.ComponentModel.DefaultValue(1)]
            public Decimal LongPage { get; set; } = 1;
            [System.Xml.Serialization.XmlElement("VLongPage")]
            [System.ComponentModel.DefaultValue(1)]
            public Decimal VLongPage { get; set; } = 1;
            [System.Xml.Serialization.XmlElement("DoubleClickPage")]
            [System.ComponentModel.DefaultValue(1)]
            public Decimal DoubleClickPage { get; set; } = 1;

            [System.Xml.Serialization.XmlElement("TimeoutPage")]
            [System.ComponentModel.DefaultValue(1)]
            public Decimal TimeoutPage { get; set; } = 1;

            /// <summary>
            /// Threshold passed to the settings as ushort; the DefaultValue omits it from saved XML
            /// at 2000.
            /// </summary>
            [System.Xml.Serialization.XmlElement("LongPressTime")]
            [System.ComponentModel.DefaultValue(2000)]
            public Decimal LongPressTime { get; set; } = 2000;

            /// <summary>
            /// Besides being passed to the settings, this selects the icon color in DrawButton: 0
            /// shows LED color 7, 3 shows 3, 4 shows 2, and any other value n shows n minus 1.
            /// </summary>
            [System.Xml.Serialization.XmlElement("IndicateOkOptions")]
            public int IndicateOkOptions { get; set; }
            [System.Xml.Serialization.XmlElement("IndicateFailOptions")]
            public int IndicateFailOptions { get; set; }
            [System.Xml.Serialization.XmlElement("ExecuteOnSuccess")]
            public bool ExecuteOnSuccess { get; set; } = true;
            [System.Xml.Serialization.XmlElement("ExecuteOnFailure")]
            public bool ExecuteOnFailure { get; set; }

            public EslButton()
            {
            }

            /// <summary>
            /// Copies geometry and all event, page, timing and indication values. DrawButton
            /// converts such a copy, leaving the template object untouched.
            /// </summary>
            public EslButton Clone()
            {
                EslButton p = new EslButton();
                p.Clone(this);
                p.ShortPressEvent = this.ShortPressEvent;
                p.LongPressEvent = this.LongPressEvent;
                p.VeryLongPressEvent = this.VeryLongPressEvent;
                p.DoubleClickEvent = this.DoubleClickEvent;
                p.TimeoutEvent = this.TimeoutEvent;
                p.Timeout = this.Timeout;
                p.ShortPage = this.ShortPage;
                p.LongPage = this.LongPage;
                p.VLongPage = this.VLongPage;
                p.DoubleClickPage = this.DoubleClickPage;
                p.TimeoutPage = this.TimeoutPage;
                p.LongPressTime = this.LongPressTime;
                p.IndicateOkOptions = this.IndicateOkOptions;
                p.IndicateFailOptions = this.IndicateFailOptions;
                p.ExecuteOnSuccess = this.ExecuteOnSuccess;
                p.ExecuteOnFailure = this.ExecuteOnFailure;
                return p;
            }

            /// <summary>
            /// Maps the decimal fields with explicit casts, which throw OverflowException outside
            /// the target ranges. Pages drop by one, so ShortPage 3 becomes byte 2; event codes and
            /// options pass through unchanged.
            /// </summary>
            public EslButtonSettings ToButtonSettings()
            {
                EslButtonSettings buttonSettings = new EslButtonSettings
                {
                    ShortPressEvent = ShortPressEvent,
                    LongPressEvent = LongPressEvent,
                    VeryLongPressEvent = VeryLongPressEvent,
                    DoubleClickEvent = DoubleClickEvent,
                    TimeoutEvent = TimeoutEvent,
                    Timeout = (ushort)Timeout,
                    ShortPage = (byte)(ShortPage - 1),
                    LongPage = (byte)(LongPage - 1),
                    DoubleClickPage = (byte)(DoubleClickPage - 1),
                    VLongPage = (byte)(VLongPage - 1),
                    TimeoutPage = (byte)(TimeoutPage - 1),
                    LongPressTime = (ushort)LongPressTime,
                    IndicateOkOptions = IndicateOkOptions,
                    IndicateFailOptions = IndicateFailOptions,
                    ExecuteOnSuccess = ExecuteOnSuccess,
                    ExecuteOnFailure = ExecuteOnFailure
                };
                return buttonSettings;
            }
        }

        /// <summary>
        /// An ellipse uses exactly the rectangle's fields; DrawEllipse draws it with DrawOval
        /// inside the box inset by half the stroke width.
        /// </summary>
        public class EslEllipse : EslRectangle
        {
            public EslEllipse()
            {
            }

            /// <summary>
            /// Declared with new so the copy keeps the EslEllipse type, which EslObject.Clone needs
            /// when assigning to its Ellipse field.
            /// </summary>
            public new EslEllipse Clone()
            {
                EslEllipse p = new EslEllipse();
                p.Clone(this);
                p.Size = this.Size;
                p.Color = this.Color?.ToString();
                p.Opacity = this.Opacity;
                return p;
            }
        }

        /// <summary>
        /// A straight line stored as its bounding box plus Rotation. The write-only X1, Y1, X2 and
        /// Y2 properties take endpoint coordinates as text and derive X, Y, Width, Height and
        /// Rotation from them; DrawLine later draws one diagonal of the box.
        /// </summary>
        public class EslLine : EslDrawingObject
        {
            /// <summary>
            /// Last endpoint values received. Each setter recomputes the box from all four, so once
            /// every endpoint has been set the result does not depend on the order they arrived in.
            /// </summary>
            private Int16 _X1;
            private Int16 _Y1;
            private Int16 _X2;
            private Int16 _Y2;

            public string X1
            {
                set
                {
                    // Null or empty text leaves the line unchanged; text that is not a 16-bit
                    // integer makes Int16.Parse throw FormatException or OverflowException.
                    if (string.IsNullOrEmpty(value))
                    {
                        return;
                    }

                    _X1 = Int16.Parse(value);
                    // Example: X2=10 set before X1=50 gives X=10 and Width=40; since X2 is less
                    // than X1 and the Y values are equal, Rotation becomes 90, which DrawLine
                    // draws from the top-right to the bottom-left corner.
                    X = _X2 < _X1 ? _X2 : _X1;
                    Width = (Int16)Math.Abs(_X2 - _X1);
                    Rotation = (UInt16)((_X2 < _X1 ? 90 : 0) + (_Y2 < _Y1 ? 90 : 0));
                }
            }

            public string Y1
            {
                set
                {
                    if (string.IsNullOrEmpty(value))
                    {
                        return;
                    }

                    _Y1 = Int16.Parse(value);
                    // Same derivation on the vertical axis. Rotation reads both axes, so a line
                    // reversed in both directions gets 180 and is drawn on the same diagonal as an
                    // unreversed one.
                    Y = _Y2 < _Y1 ? _Y2 : _Y1;
                    Height = (Int16)Math.Abs(_Y2 - _Y1);
                    Rotation = (UInt16)((_X2 < _X1 ? 90 : 0) + (_Y2 < _Y1 ? 90 : 0));
                }
            }

            public string X2
            {
                set
                {
                    if (string.IsNullOrEmpty(value))
                    {
                        return;
                    }

                    // Mirrors the X1 setter; Width is the absolute difference, so swapping the two
                    // X values yields the same box.
                    _X2 = Int16.Parse(value);
                    X = _X2 < _X1 ? _X2 : _X1;
                    Width = (Int16)Math.Abs(_X2 - _X1);
                    Rotation = (UInt16)((_X2 < _X1 ? 90 : 0) + (_Y2 < _Y1 ? 90 : 0));
                }
            }

            public string Y2
            {
                set
                {
                    if (string.IsNullOrEmpty(value))
                    {
                        return;
                    }

                    // Mirrors the Y1 setter; Height is the absolute difference of the two Y
                    // values.
                    _Y2 = Int16.Parse(value);
                    Y = _Y2 < _Y1 ? _Y2 : _Y1;
                    Height = (Int16)Math.Abs(_Y2 - _Y1);
                    Rotation = (UInt16)((_X2 < _X1 ? 90 : 0) + (_Y2 < _Y1 ? 90 : 0));
                }
            }

            /// <summary>
            /// Stroke width handed to SKPaint.StrokeWidth; in Skia a width of 0 draws a one-pixel
            /// hairline.
            /// </summary>
            public UInt16 Size { get; set; }
            /// <summary>
            /// DrawLine only distinguishes 0 or 180 from other values, choosing which diagonal of
            /// the box is drawn.
            /// </summary>
            public UInt16 Rotation { get; set; }

            public string Color { get; set; } = "0";

            [System.ComponentModel.DefaultValue(255)]
            public UInt16 Opacity { get; set; } = 255;

            public EslLine()
            {
            }

            /// <summary>
            /// Copies box, size, color, rotation and opacity. The private endpoint fields of the
            /// copy start at 0, so its geometry comes only from the copied box and Rotation.
            /// </summary>
            public new EslLine Clone()
            {
                EslLine p = new EslLine();
                p.Clone(this);
                p.Size = this.Size;
                p.Color = this.Color?.ToString();
                p.Rotation = this.Rotation;
                p.Opacity = this.Opacity;
                return p;
            }
        }

        /// <summary>
        /// A value type: because EslText holds it in a public field, members such as Font.Type can
        /// be assigned in place, and assigning the whole Font to another object copies the values.
        /// </summary>
        public struct EslFont
        {
            /// <summary>
            /// Family name, optionally followed by space-separated style words such as "Arial Bold
            /// Condensed"; DrawText reads the words after the first space as weight, width or slant
            /// names.
            /// </summary>
            public string Type { get; set; }
            /// <summary>
            /// Point size; DrawText starts from Size + 3 and lets FindFont shrink or keep it.
            /// </summary>
            public UInt16 Size { get; set; }
            /// <summary>
            /// Italic and Bold use 0 for off and any other value for on when the font style is
            /// built; the font-file lookup in DrawText treats only exactly 1 as on.
            /// </summary>
            public UInt16 Italic { get; set; }
            public UInt16 Bold { get; set; }
        };

        /// <summary>
        /// Text box drawn by DrawText: content with %fields%, font, color, alignment, rotation,
        /// line limit and shrink option.
        /// </summary>
        public class EslText : EslDrawingObject
        {
            /// <summary>
            /// A field rather than a property so that the struct's members can be assigned in
            /// place, as the constructors do.
            /// </summary>
            public EslFont Font;

            public string Content { get; set; }

            public string Color { get; set; } = "0";

            /// <summary>
            /// Maximum number of wrapped lines FindFont may use; 0 is treated as 100, and 1 draws
            /// the content as a single line.
            /// </summary>
            public UInt16 Lines { get; set; } = 1;

            [System.ComponentModel.DefaultValue(255)]
            public UInt16 Opacity { get; set; } = 255;

            /// <summary>
            /// Checked case-insensitively. DrawText only looks for the substrings center or right,
            /// while CalculateAlignedTextCoordinates needs exactly left, center or right, otherwise
            /// the anchor x stays 0. A null value makes that method throw, which DrawText catches
            /// and logs.
            /// </summary>
            public string HAlignment { get; set; }
            public string VAlignment { get; set; }
            /// <summary>
            /// Expected to be 0, 90, 180 or 270; DrawText writes 0 back to the object for any other
            /// value.
            /// </summary>
            public UInt16 Rotation { get; set; }

            /// <summary>
            /// Non-zero makes FindFont start from an estimate based on the box area and the text
            /// length instead of the preferred size.
            /// </summary>
            [System.ComponentModel.DefaultValue(0)]
            public UInt16 ShrinkToFit { get; set; } = 0;

            /// <summary>
            /// Sets the font defaults; without them Font.Type would be null, making Clone throw on
            /// Font.Type.ToString and DrawText throw on IndexOf.
            /// </summary>
            public EslText()
            {
                Font.Type = "Arial";
                Font.Size = 10;
            }

            /// <summary>
            /// Copies every text member, including each font member; throws NullReferenceException
            /// if Font.Type is null.
            /// </summary>
            public EslText Clone()
            {
                EslText p = new EslText();
                p.Clone(this);
                p.Content = this.Content != null ? this.Content.ToString() : Content;
                p.Color = this.Color?.ToString();
                p.Font.Type = this.Font.Type.ToString();
                p.Font.Size = this.Font.Size;
                p.Font.Italic = this.Font.Italic;
                p.Font.Bold = this.Font.Bold;
                p.Lines = this.Lines;
                p.HAlignment = this.HAlignment?.ToString();
                p.VAlignment = this.VAlignment?.ToString();
                p.Rotation = this.Rotation;
                p.ShrinkToFit = this.ShrinkToFit;
                p.Opacity = this.Opacity;
                return p;
            }
        }

        /// <summary>
        /// Text object that prints a timestamp: in DrawText, Content is a .NET date format applied
        /// to the date parsed from the object's Comment, or to the current time.
        /// </summary>
        public class EslLastUpdate : EslText
        {
            public EslLastUpdate()
            {
                // Default format string; the base constructor has already set the same font.
                Content = "yyyy-MM-dd HH:mm";
                Font.Type = "Arial";
                Font.Size = 10;
            }

            /// <summary>
            /// Declared with new so EslObject.Clone gets an EslLastUpdate back; copies the same
            /// members as EslText.Clone.
            /// </summary>
            public new EslLastUpdate Clone()
            {
                EslLastUpdate p = new EslLastUpdate();
                p.Clone(this);
                p.Content = this.Content != null ? this.Content.ToString() : Content;
                p.Color = this.Color?.ToString();
                p.Font.Type = this.Font.Type.ToString();
                p.Font.Size = this.Font.Size;
                p.Font.Italic = this.Font.Italic;
                p.Font.Bold = this.Font.Bold;
                p.Lines = this.Lines;
                p.HAlignment = this.HAlignment?.ToString();
                p.VAlignment = this.VAlignment?.ToString();
                p.Rotation = this.Rotation;
                p.ShrinkToFit = this.ShrinkToFit;
                p.Opacity = this.Opacity;
                return p;
            }
        }

        /// <summary>
        /// Bitmap placed on the page. File is a path relative to the template folder and may
        /// contain %fields%; a file containing %BATTERY% is replaced by a built-in battery icon
        /// chosen from the tag's battery status.
        /// </summary>
        [XmlRoot("EslImage")]
        public class EslImageObject : EslDrawingObject
        {
            public string File { get; set; }
            public string HAlignment { get; set; }
            public string VAlignment { get; set; }

            [System.ComponentModel.DefaultValue(0)]
            public int ActiveFrame { get; set; }

            public UInt16 Rotation { get; set; }

            [System.ComponentModel.DefaultValue(255)]
            public UInt16 Opacity { get; set; } = 255;

            /// <summary>
            /// Cast to SizeMode in DrawImage to choose Fit, Normal or Crop; a value matching none
            /// of those cases draws the whole bitmap stretched into the box.
            /// </summary>
            [System.ComponentModel.DefaultValue(0)]
            public UInt16 Mode { get; set; }

            public EslImageObject()
            {
            }

            /// <summary>
            /// Copies file, alignment, rotation, frame, opacity and mode together with the
            /// geometry.
            /// </summary>
            public EslImageObject Clone()
            {
                EslImageObject p = new EslImageObject();
                p.Clone(this);
                p.File = this.File?.ToString();
                p.HAlignment = this.HAlignment?.ToString();
                p.VAlignment = this.VAlignment?.ToString();
                p.Rotation = this.Rotation;
                p.ActiveFrame = this.ActiveFrame;
                p.Opacity = this.Opacity;
                p.Mode = this.Mode;
                return p;
            }
        }

        /// <summary>
        /// Barcode derived from EslText, which lets DrawBarcode fall back to drawing the content as
        /// plain text in previews when no symbology fits.
        /// </summary>
        public class EslBarcode : EslText
        {
            /// <summary>
            /// Cast to BarcodeType in DrawBarcode; EAN_UPC picks a concrete symbology from the
            /// content length.
            /// </summary>
            public UInt16 Type { get; set; }

            public EslBarcode()
            {
            }

            /// <summary>
            /// Copies geometry, content, type, color, alignment, rotation and opacity; font, line
            /// count and shrink setting keep the defaults of a new object.
            /// </summary>
            public new EslBarcode Clone()
            {
                EslBarcode p = new EslBarcode();
                p.Clone(this);
                p.Content = this.Content != null ? this.Content.ToString() : Content;
                p.Type = this.Type;
                p.Color = this.Color?.ToString();
                p.HAlignment = this.HAlignment?.ToString();
                p.VAlignment = this.VAlignment?.ToString();
                p.Rotation = this.Rotation;
                p.Opacity = this.Opacity;
                return p;
            }
        }

        /// <summary>
        /// One entry of a template's object list. Its element children select the drawable it
        /// holds, with an optional Condition and Comment. The XmlIgnore facade properties forward
        /// to the first non-null drawable in a fixed order and fall back to the private fields when
        /// none is set.
        /// </summary>
        public class EslObject
        {
            /// <summary>
            /// Geometry kept only while the object holds no drawable, so the facade still stores
            /// values set on an empty object.
            /// </summary>
            Int16 _X;
            Int16 _Y;
            Int16 _Width;
            Int16 _Height;
            /// <summary>
            /// Expression evaluated by ParseCondition for this object in CreateBitmap; a null
            /// Condition always matches.
            /// </summary>
            public string Condition;
            public EslRectangle Rectangle;
            public EslLine Line;
            public EslImageObject Image;
            public EslText Text;
            public EslBarcode Barcode;
            public EslEllipse Ellipse;
            public EslLastUpdate LastUpdate;
            public EslSection Section;
            public EslLeds Leds;
            public EslNfcRecord Nfc;
            public EslButton Button;
            /// <summary>
            /// For LastUpdate it is the date text to format, for calendar text the date format, and
            /// when it starts with '@' it is a list of regex filters applied in DrawText and
            /// DrawBarcode. ToString prefers it as the display name.
            /// </summary>
            public string Comment;

            public EslObject()
            {
            }

            /// <summary>
            /// Deep-copies each non-null drawable through its own Clone, so editing the copy never
            /// reaches the original's objects; string.Clone returns the same immutable string.
            /// </summary>
            public EslObject Clone()
            {
                EslObject p = new EslObject();
#region Clone
                if (this.Condition != null)
                {
                    p.Condition = (string)this.Condition.Clone();
                }

                if (this.Comment != null)
                {
                    p.Comment = (string)this.Comment.Clone();
                }

                if (this.Rectangle != null)
                {
                    p.Rectangle = this.Rectangle.Clone();
                }

                if (this.Ellipse != null)
                {
                    p.Ellipse = this.Ellipse.Clone();
                }

                if (this.Barcode != null)
                {
                    p.Barcode = this.Barcode.Clone();
                }

                if (this.Line != null)
                {
                    p.Line = this.Line.Clone();
                }

                if (this.Image != null)
                {
                    p.Image = this.Image.Clone();
                }

                if (this.Text != null)
                {
                    p.Text = this.Text.Clone();
                }

                if (this.LastUpdate != null)
                {
                    p.LastUpdate = this.LastUpdate.Clone();
                }

                if (this.Section != null)
                {
                    p.Section = this.Section.Clone();
                }

                if (this.Leds != null)
                {
                    p.Leds = this.Leds.Clone();
                }

                if (this.Nfc != null)
                {
                    p.Nfc = this.Nfc.Clone();
                }

                if (this.Button != null)
                {
                    p.Button = this.Button.Clone();
                }
#endregion
                return p;
            }

            /// <summary>
            /// Picks the drawable the geometry facade targets. The order Image, Text, Rectangle,
            /// Ellipse, Line, Barcode, LastUpdate, Section, Leds, Nfc, Button decides which wins
            /// when several are set, and null is returned when none is.
            /// </summary>
            private EslDrawingObject DrawingObject()
            {
                EslDrawingObject p = null;
                if (Image != null)
                {
                    p = Image;
                }
                else if (Text != null)
                {
                    p = Text;
                }
                else if (Rectangle != null)
                {
                    p = Rectangle;
                }
                else if (Ellipse != null)
                {
                    p = Ellipse;
                }
                else if (Line != null)
                {
                    p = Line;
                }
                else if (Barcode != null)
                {
                    p = Barcode;
                }
                else if (LastUpdate != null)
                {
                    p = LastUpdate;
                }
                else if (Section != null)
                {
                    p = Section;
                }
                else if (Leds != null)
                {
                    p = Leds;
                }
                else if (Nfc != null)
                {
                    p = Nfc;
                }
                else if (Button != null)
                {
                    p = Button;
                }

                return p;
            }


            [XmlIgnore]
            public SKRect Border
            {
                get
                {
                    EslDrawingObject p = DrawingObject();
                    if (p == null)
                    {
                        return new SKRect(_X, _Y, _Width, _Height);
                    }

                    SKRect r = new SKRect(
                        p.X,
                        p.Y,
                        p.X + p.Width,
                        p.Y + p.Height);
                    // Normalises negative sizes: X=30 with Width=-20 first gives Left 30 and Right
                    // 10, then Left 10 and Right 30, and finally Right 29 after the inclusive step
                    // below.
                    if (p.Width < 0)
                    {
                        r.Left += p.Width;
                        r.Right -= p.Width;
                    }

                    if (p.Height < 0)
                    {
                        r.Top += p.Height;
                        r.Bottom -= p.Height;
                    }

                    // Makes the right and bottom edges the last pixel inside the object rather
                    // than the first pixel past it.
                    r.Right -= 1;
                    r.Bottom -= 1;
                    return r;
                }
            }

            [XmlIgnore]
            public Int16 X
            {
                get
                {
                    EslDrawingObject p = DrawingObject();
                    if (p == null)
                    {
                        return _X;
                    }

                    return p.X;
                }
                set
                {
                    EslDrawingObject p = DrawingObject();
                    if (p == null)
                    {
                        _X = value;
                        return;
                    }

                    p.X = value;
                }
            }

            [XmlIgnore]
            public Int16 Y
            {
                get
                {
                    EslDrawingObject p = DrawingObject();
                    if (p == null)
                    {
                        return _Y;
                    }

                    return p.Y;
                }
                set
                {
                    EslDrawingObject p = DrawingObject();
                    if (p == null)
                    {
                        _Y = value;
                        return;
                    }

                    p.Y = value;
                }
            }

            [XmlIgnore]
            public Int16 Width
            {
                get
                {
                    EslDrawingObject p = DrawingObject();
                    if (p == null)
                    {
                        return _Width;
                    }

                    return p.Width;
                }
                set
                {
                    EslDrawingObject p = DrawingObject();
                    if (p == null)
                    {
                        _Width = value;
                        return;
                    }

                    p.Width = value;
                }
            }

            [XmlIgnore]
            public Int16 Height
            {
                get
                {
                    EslDrawingObject p = DrawingObject();
                    if (p == null)
                    {
                        return _Height;
                    }

                    return p.Height;
                }
                set
                {
                    EslDrawingObject p = DrawingObject();
                    if (p == null)
                    {
                        _Height = value;
                        return;
                    }

                    p.Height = value;
                }
            }

            [XmlIgnore]
            public SKColor Color
            {
                get
                {
                    string s;

                    if (Text != null)
                    {
                        s = Text.Color;
                    }
                    else if (Rectangle != null)
                    {
                        s = Rectangle.Color;
                    }
                    else if (Ellipse != null)
                    {
                        s = Ellipse.Color;
                    }
                    else if (Line != null)
                    {
                        s = Line.Color;
                    }
                    else if (Barcode != null)
                    {
                        s = Barcode.Color;
                    }
                    else if (LastUpdate != null)
                    {
                        s = LastUpdate.Color;
                    }
                    else if (Leds != null)
                    {
                        s = Leds.Color;
                    }
                    else
                    {
                        s = "0";
                    }

                    return StringToColor(s, Leds != null);
                }

                set
                {
                    string s = ColorToString(value, Leds != null);
                    if (Text != null)
                    {
                        Text.Color = s;
                        return;
                    }
                    if (Rectangle != null)
                    {
                        Rectangle.Color = s;
                        return;
                    }
                    if (Ellipse != null)
                    {
                        Ellipse.Color = s;
                        return;
                    }
                    if (Line != null)
                    {
                        Line.Color = s;
                        return;
                    }
                    if (Barcode != null)
                    {
                        Barcode.Color = s;
                        return;
                    }
                    if (LastUpdate != null)
                    {
                        LastUpdate.Color = s;
                        return;
                    }
                    if (Leds != null)
                    {
                        Leds.Color = s;
                        return;
                    }
                }
            }

            /// <summary>
            /// Resolves a color string for display. Empty text gives black; a number indexes the
            /// 7-color palette, or for LEDs one of the eight LED colors; anything else is expanded
            /// without row data, parsed as HTML and quantized against the 7-color palette. Any
            /// exception on that path yields white.
            /// </summary>
            public static SKColor StringToColor(string sColor, bool Leds)
            {
                if (string.IsNullOrEmpty(sColor))
                {
                    return SKColors.Black;
                }

                sColor = sColor.Trim();

                Int16 color;
                if (Int16.TryParse(sColor, out color))
                {
                    if (!Leds)
                    {
                        // Only numbers below the palette size index it; larger numbers go on to
                        // the HTML path.
                        if (color < ColorVariant.EPD_7C.Palette.Count)
                        {
                            return ColorVariant.EPD_7C.Palette[color];
                        }
                    }
                    else
                    {
                        // LED numbers 0 to 7 map to display colors, with 7 shown as LightGray;
                        // other numbers go on to the HTML path.
                        switch (color)
                        {
                            case 0:
                                return SKColors.Red;
                            case 1:
                                return SKColors.LightGreen;
                            case 2:
                                return SKColors.DeepSkyBlue;
                            case 3:
                                return SKColors.Orange;
                            case 4:
                                return SKColors.Magenta;
                            case 5:
                                return SKColors.Cyan;
                            case 6:
                                return SKColors.White;
                            case 7:
                                return SKColors.LightGray;
                        }
                    }
                }

                try
                {
                    sColor = EslImgLayout.ParseString(sColor, null, null, null, null);
                    return ImageManipulation.MonoQuantizer.QuantizeColor(EslImgLayout.FromHtml(sColor), ColorVariant.EPD_7C.Palette);
                }
                catch
                {
                    return SKColors.White;
                }
            }

            /// <summary>
            /// Inverse of StringToColor for exact matches. For the page, Black, White, Red, Gold,
            /// Orange, Blue and Green give "0" to "6", so Gold becomes "3"; other colors become
            /// #RRGGBB. For LEDs the seven LED colors give "0" to "6" and anything else, including
            /// LightGray shown for 7, becomes "0".
            /// </summary>
            public static string ColorToString(SKColor value, bool Leds)
            {
                // Quantize palettized color back to number
                string s;
                if (Leds == false)
                {
                    // Compares packed ARGB values, so a color that differs from a named color only
                    // in alpha does not match it and is written as #RRGGBB, without its alpha.
                    uint col = (uint)value;
                    if (col == (uint)SKColors.Black)
                    {
                        s = "0";
                    }
                    else if (col == (uint)SKColors.White)
                    {
                        s = "1";
                    }
                    else if (col == (uint)SKColors.Red)
                    {
                        s = "2";
                    }
                    else if (col == (uint)SKColors.Gold)
                    {
                        s = "3";
                    }
                    else if (col == (uint)SKColors.Orange)
                    {
                        s = "4";
                    }
                    else if (col == (uint)SKColors.Blue)
                    {
                        s = "5";
                    }
                    else if (col == (uint)SKColors.Green)
                    {
                        s = "6";
                    }
                    else
                    {
                        // Example: red 0x12, green 0xAB, blue 0x05 gives "#12AB05".
                        s = string.Format("#{0:X02}{1:X02}{2:X02}", value.Red, value.Green, value.Blue);
                    }
                }
                else
                {
                    uint col = (uint)value;
                    if (col == (uint)SKColors.Red)
                    {
                        s = "0";
                    }
                    else if (col == (uint)SKColors.LightGreen)
                    {
                        s = "1";
                    }
                    else if (col == (uint)SKColors.DeepSkyBlue)
                    {
                        s = "2";
                    }
                    else if (col == (uint)SKColors.Orange)
                    {
                        s = "3";
                    }
                    else if (col == (uint)SKColors.Magenta)
                    {
                        s = "4";
                    }
                    else if (col == (uint)SKColors.Cyan)
                    {
                        s = "5";
                    }
                    else if (col == (uint)SKColors.White)
                    {
                        s = "6";
                    }
                    else
                    {
                        s = "0";
                    }
                }

                return s;
            }

            /// <summary>
            /// Forwards to Text, Image, Barcode or LastUpdate in that order; other drawables return
            /// null and ignore writes. VAlignment below behaves the same.
            /// </summary>
            [XmlIgnore]
            public string HAlignment
            {
                get
                {
                    if (Text != null)
                    {
                        return Text.HAlignment;
                    }
                    if (Image != null)
                    {
                        return Image.HAlignment;
                    }
                    if (Barcode != null)
                    {
                        return Barcode.HAlignment;
                    }
                    if (LastUpdate != null)
                    {
                        return LastUpdate.HAlignment;
                    }

                    return null;
                }
                set
                {
                    if (Text != null)
                    {
                        Text.HAlignment = value;
                        return;
                    }
                    if (Image != null)
                    {
                        Image.HAlignment = value;
                        return;
                    }
                    if (Barcode != null)
                    {
                        Barcode.HAlignment = value;
                        return;
                    }
                    if (LastUpdate != null)
                    {
                        LastUpdate.HAlignment = value;
                    }
                }
            }

            [XmlIgnore]
            public string VAlignment
            {
                get
                {
                    if (Text != null)
                    {
                        return Text.VAlignment;
                    }
                    if (Image != null)
                    {
                        return Image.VAlignment;
                    }
                    if (Barcode != null)
                    {
                        return Barcode.VAlignment;
                    }
                    if (LastUpdate != null)
                    {
                        return LastUpdate.VAlignment;
                    }

                    return null;
                }
                set
                {
                    if (Text != null)
                    {
                        Text.VAlignment = value;
                        return;
                    }
                    if (Image != null)
                    {
                        Image.VAlignment = value;
                        return;
                    }
                    if (Barcode != null)
                    {
                        Barcode.VAlignment = value;
                        return;
                    }
                    if (LastUpdate != null)
                    {
                        LastUpdate.VAlignment = value;
                    }
                }
            }

            /// <summary>
            /// Also covers Line, so changing it through the facade switches which diagonal DrawLine
            /// draws; drawables without rotation return 0 and ignore writes.
            /// </summary>
            [XmlIgnore]
            public UInt16 Rotation
            {
                get
                {
                    if (Text != null)
                    {
                        return Text.Rotation;
                    }
                    if (Image != null)
                    {
                        return Image.Rotation;
                    }
                    if (Barcode != null)
                    {
                        return Barcode.Rotation;
                    }
                    if (Line != null)
                    {
                        return Line.Rotation;
                    }
                    if (LastUpdate != null)
                    {
                        return LastUpdate.Rotation;
                    }

                    return 0;
                }
                set
                {
                    if (Text != null)
                    {
                        Text.Rotation = value;
                        return;
                    }
                    if (Image != null)
                    {
                        Image.Rotation = value;
                        return;
                    }
                    if (Barcode != null)
                    {
                        Barcode.Rotation = value;
                        return;
                    }
                    if (Line != null)
                    {
                        Line.Rotation = value;
                        return;
                    }
                    if (LastUpdate != null)
                    {
                        LastUpdate.Rotation = value;
                    }
                }
            }

            /// <summary>
            /// Stroke width for Line, Rectangle and Ellipse only; other drawables return 0 and
            /// ignore writes.
            /// </summary>
            [XmlIgnore]
            public UInt16 Size
            {
                get
                {
                    if (Line != null)
                    {
                        return Line.Size;
                    }
                    if (Rectangle != null)
                    {
                        return Rectangle.Size;
                    }
                    if (Ellipse != null)
                    {
                        return Ellipse.Size;
                    }

                    return 0;
                }
                set
                {
                    if (Line != null)
                    {
                        Line.Size = value;
                        return;
                    }
                    if (Rectangle != null)
                    {
                        Rectangle.Size = value;
                        return;
                    }
                    if (Ellipse != null)
                    {
                        Ellipse.Size = value;
                        return;
                    }
                }
            }

            /// <summary>
            /// Returns 255 when no drawable carries an opacity, matching the members' default
            /// alpha.
            /// </summary>
            [XmlIgnore]
            public UInt16 Opacity
            {
                get
                {
                    if (Text != null)
                    {
                        return Text.Opacity;
                    }
                    if (Rectangle != null)
                    {
                        return Rectangle.Opacity;
                    }
                    if (Ellipse != null)
                    {
                        return Ellipse.Opacity;
                    }
                    if (Line != null)
                    {
                        return Line.Opacity;
                    }
                    if (Barcode != null)
                    {
                        return Barcode.Opacity;
                    }
                    if (LastUpdate != null)
                    {
                        return LastUpdate.Opacity;
                    }
                    if (Image != null)
                    {
                        return Image.Opacity;
                    }

                    return 255;
                }
                set
                {
                    if (Text != null)
                    {
                        Text.Opacity = value;
                        return;
                    }
                    if (Rectangle != null)
                    {
                        Rectangle.Opacity = value;
                        return;
                    }
                    if (Ellipse != null)
                    {
                        Ellipse.Opacity = value;
                        return;
                    }
                    if (Line != null)
                    {
                        Line.Opacity = value;
                        return;
                    }
                    if (Barcode != null)
                    {
                        Barcode.Opacity = value;
                        return;
                    }
                    if (LastUpdate != null)
                    {
                        LastUpdate.Opacity = value;
                        return;
                    }
                    if (Image != null)
                    {
                        Image.Opacity = value;
                        return;
                    }
                }
            }

            /// <summary>
            /// For images the content is the file path; Leds, Rectangle, Ellipse, Line and Button
            /// return null and ignore writes.
            /// </summary>
            [XmlIgnore]
            public string Content
            {
                get
                {
                    if (Text != null)
                    {
                        return Text.Content;
                    }
                    if (Image != null)
                    {
                        return Image.File;
                    }
                    if (Barcode != null)
                    {
                        return Barcode.Content;
                    }
                    if (LastUpdate != null)
                    {
                        return LastUpdate.Content;
                    }
                    if (Section != null)
                    {
                        return Section.Content;
                    }
                    if (Nfc != null)
                    {
                        return Nfc.Content;
                    }

                    return null;
                }
                set
                {
                    if (Text != null)
                    {
                        Text.Content = value;
                        return;
                    }
                    if (Image != null)
                    {
                        Image.File = value;
                        return;
                    }
                    if (Barcode != null)
                    {
                        Barcode.Content = value;
                        return;
                    }
                    if (LastUpdate != null)
                    {
                        LastUpdate.Content = value;
                        return;
                    }
                    if (Section != null)
                    {
                        Section.Content = value;
                        return;
                    }
                    if (Nfc != null)
                    {
                        Nfc.Content = value;
                        return;
                    }
                }
            }

            /// <summary>
            /// Name for lists: Comment first, then Content, then a type name, and an empty string
            /// when nothing is set; a text object therefore shows its text rather than "Text".
            /// </summary>
            public override string ToString()
            {
                if (!string.IsNullOrEmpty(Comment))
                {
                    return Comment.ToString();
                }
                if (!string.IsNullOrEmpty(Content))
                {
                    return Content.ToString();
                }
                if (Rectangle != null)
                {
                    return "Rectangle";
                }
                if (Ellipse != null)
                {
                    return "Ellipse";
                }
                if (Barcode != null)
                {
                    return "Barcode";
                }
                if (Line != null)
                {
                    return "Line";
                }
                if (Image != null)
                {
                    return "Image";
                }
                if (Text != null)
                {
                    return "Text";
                }
                if (LastUpdate != null)
                {
                    return "LastUpdate";
                }
                if (Section != null)
                {
                    return "Section";
                }
                if (Leds != null)
                {
                    return "Leds";
                }
                if (Nfc != null)
                {
                    return "NfcRecord";
                }
                if (Button != null)
                {
                    return "Button";
                }

                return "";
            }
        }

        /// <summary>
        /// Extended <seealso cref="SKFontStyleWeight"/> enum with additional common weight names
        /// </summary>
        public enum SKFontStyleWeightExt
        {
            /// <summary>
            /// Numeric values equal SkiaSharp's weight numbers so DrawText can cast them to
            /// SKFontStyleWeight; aliases such as SemiBold, DemiBold and Demi share 600, and
            /// Enum.TryParse accepts each name.
            /// </summary>
            Invisible = 0,
            Thin = 100,
            ExtraLight = 200,
            Light = 300,
            Semilight = 350,
            Normal = 400,
            Medium = 500,
            Regular = 500,
            SemiBold = 600,
            DemiBold = 600,
            Demi = 600,
            Bold = 700,
            ExtraBold = 800,
            Black = 900,
            ExtraBlack = 1000
        }

        /// <summary>
        /// Extended <seealso cref="SKFontStyleWidth"/> enum with additional common width names
        /// </summary>
        public enum SKFontStyleWidthExt
        {
            /// <summary>
            /// Numeric values are cast to SKFontStyleWidth in DrawText; Narrow is an alias of
            /// Condensed.
            /// </summary>
            UltraCondensed = 1,
            ExtraCondensed = 2,
            Condensed = 3,
            Narrow = 3,
            SemiCondensed = 4,
            Normal = 5,
            SemiExpanded = 6,
            Expanded = 7,
            ExtraExpanded = 8,
            UltraExpanded = 9
        }

        /// <summary>
        /// Line spacing (multiplicative, default 0.4)
        /// </summary>
        public static float LineSpacing { get; set; } = 0.4f;
        /// <summary>
        /// Shared by every call: the XmlSerializer unknown-node and unknown-attribute handlers and
        /// SaveTemplates store errors here, and the parsing, filtering and saving methods reset it
        /// at their start and throw it at their end.
        /// </summary>
        private static volatile ArgumentException ParsingError = null;

        /// <summary>
        /// Flat pairs: each even entry is an upper-case tag name and the following entry names the
        /// EslImageInfo property ReplaceField reads by reflection, so %mac% reads Label8. Several
        /// tags share a property, such as BATTERY and BATTERY_VOLTAGE, and the search stops at the
        /// first matching name.
        /// </summary>
        public static string[] ReservedWords { get; } = new string[]
        {
            "L", "Layer",
            "P", "Page",
            "M", "Label",
            "UMAC", "Label8",
            "MAC", "Label8",
            "ID", "Id",
            "GROUP", "Group",
            "DESCRIPTION", "Note",
            "IMAGE_FILE", "Content",
            "POLL_INTERVAL", "PollInterval",
            "POLL_TIMEOUT", "PollTimeout",
            "SCAN_INTERVAL", "AssociateInterval",
            "CHANNEL", "Channel",
            "BATTERY_STATUS", "BatteryStatus",
            "BATTERY", "BatteryVoltage",
            "BATTERY_VOLTAGE", "BatteryVoltage",
            "VARIANT", "Variant",
            "VERSION", "Version",
            "FIRMWARE_VERSION", "Version",
            "FIRMWARE_SUBVERSION", "SubVersion",
            "IMAGE_ID", "ImageId_ESL",
            "IMAGE_ID_LOCAL", "ImageId_Local",
            "BACKLIGHT", "BackLight",
            "DISPLAY_OPTIONS", "DisplayOptions",
            "LQI", "Lqi",
            "LQI_RX", "Lqi_Rx",
            "BASE_STATION", "BaseStation",
            "BOOT_COUNT", "BootCounter",
            "LANID", "LanId",
            "PANID", "PanId",
            "WIDTH", "Width",
            "HEIGHT", "Height",
            "TEMPERATURE", "Temperature",
            "IMAGE_STATUS", "ImageStatus",
            };

        /// <summary>
        /// Same pair layout for calendar fields, naming event properties that CalendarHelper reads;
        /// ReplaceField resolves CAL_NAME from row[3] instead of the event.
        /// </summary>
        public static string[] CalendarWords { get; } = new string[]
        {
            "CAL_NAME", "Name",
            "CAL_UID", "Uid",
            "CAL_CLASS", "Class",
            "CAL_DESCR", "Description",
            "CAL_LOCATION", "Location",
            "CAL_STATUS", "Status",
            "CAL_SUMMARY", "Summary",
            "CAL_URL", "Url",
            "CAL_DTSTART", "DtStart",
            "CAL_DTEND", "DtEnd",
            "CAL_CREATED", "Created",
            "CAL_LASTMOD", "LastModified",
            "CAL_DURATION", "Duration",
            "CAL_ORGANIZER", "Organizer",
            "CAL_SEQ", "Sequence",
            };


        /// <summary>
        /// The only serialized content of the root element; each EslTemplate child element becomes
        /// one entry.
        /// </summary>
        [XmlElement("EslTemplate")]
        public List<EslTemplate> Templates = new List<EslTemplate>();
        [XmlIgnore]
        private List<EslTemplate> SubTemplates = new List<EslTemplate>();

        /// <summary>
        /// Parameterless constructor that XmlSerializer needs to create the root object before
        /// filling Templates.
        /// </summary>
        public EslImgLayout()
        {
        }

        /// <summary>
        /// Constructor to create an ESL image object from the list of prepared templates
        /// </summary>
        /// <param name="templates">List of the <see cref="EslTemplate"/> elements</param>
        public EslImgLayout(List<EslTemplate> templates)
        {
            // Stores the caller's list by reference; later changes to it show up in this layout.
            Templates = templates;
        }

        /// <summary>
        /// Parses a XML template to a List of <see cref="EslTemplate"/>s that can be used to 
        /// create an image for the ESL
        /// </summary>
        /// <param name="filename">Path to the XML file to be parsed</param>
        public EslImgLayout(string filename)
        {
            // Clears the shared error before parsing, and any error the serializer handlers
            // recorded is thrown to the caller.
            ParsingError = null;
            Templates = ParseTemplateFile(filename);
            if (ParsingError != null)
            {
                throw ParsingError;
            }
        }

        public static List<EslTemplate> ParseTemplateFile(string filename, object[] row, EslLink Link, int page = 0)
        {
            // Full selection for one tag: read the file, sort the entries, then filter them using
            // the file's folder to resolve any referenced template files.
            return FilterTemplates(SortTemplates(ParseTemplateFile(filename)), Path.GetDirectoryName(filename), row, Link, page);
        }

        /// <summary>
        /// Narrows a template list to what applies to one tag and page. It tries candidates with
        /// conditions before unconditioned ones and follows the first matching template's FileName:
        /// a non-XML target becomes a single template naming that file, an XML target is parsed
        /// into its own list. The loop repeats while the chosen list itself still names files.
        /// </summary>
        public static List<EslTemplate> FilterTemplates(List<EslTemplate> templates, string TemplateFolder, object[] row, EslLink Link, int page = 0)
        {
            ParsingError = null;
            // Without a row and without a known variant there is nothing to match against, so the
            // list is returned unchanged. A null Link with a row makes the variant test below fail
            // for every template, which also leaves the list unchanged.
            if (templates == null || (row == null && (Link == null || Link.eVariant == EslVariant.UNKNOWN)))
            {
                return templates;
            }

            try
            {
                bool subTemplateFileUnlinkedCheck = true;
                // Each pass replaces templates with the list reached through one file reference;
                // the flag is set again only when that list still names files, holds more than one
                // entry and its file exists, so nested references are resolved one level per pass.
                while (subTemplateFileUnlinkedCheck)
                {
                    subTemplateFileUnlinkedCheck = false; // assume we're done
                    // Keeps templates that name a file, belong to the requested page and whose
                    // first Variant character gives the tag's display type; any exception while
                    // building the variant rejects the template.
                    List<EslTemplate> eslTemplates = templates.Where(template =>
                    {
                        if (template.FileName == null)
                            return false;

                        if (page != template.Page) // test for correct page
                            return false;

                        try 
                        {
                            if (string.IsNullOrEmpty(template.Variant)) // test for correct variant
                                return false;

                            EslVariant variant = new EslVariant(template.Variant[0]);
                            if (variant == EslVariant.UNKNOWN)
                                return false;

                            if (variant.DisplayType != Link.eVariant.DisplayType)
                                return false;

                        }
                        catch 
                        {
                            return false;
                        }

                        return true;
                    }).ToList();
                    // When the tag's id is the configured unlinked id, the template whose
                    // condition is exactly %ID%=%UNLINKED% is tried first, then the other
                    // conditioned templates, then the unconditioned ones; the loop below takes the
                    // first that matches, so this order sets the priority.
                    bool configuredUnlinked = EslImageInfo.IsConfiguredUnlinkedId(Link?.UniqueId);
                    Func<EslTemplate, bool> isUnlinkedTemplate = template => string.Equals(template.Condition, "%ID%=%UNLINKED%", StringComparison.Ordinal);
                    IEnumerable<EslTemplate> conditionedTemplates = configuredUnlinked
                        ? eslTemplates.Where(isUnlinkedTemplate)
                            .Concat(eslTemplates.Where(template => !isUnlinkedTemplate(template) && !string.IsNullOrEmpty(template.Condition)))
                        : eslTemplates.Where(template => !string.IsNullOrEmpty(template.Condition));
                    eslTemplates = conditionedTemplates
                        .Concat(eslTemplates.Where(template => string.IsNullOrEmpty(template.Condition))).ToList();
                    
                    foreach (EslTemplate template in eslTemplates)
                    {
                        bool templateForUnlinked = configuredUnlinked && isUnlinkedTemplate(template);
                        // Both the condition and the calendar flag must match, so a calendar
                        // template is skipped for a tag whose id is not a calendar link.
                        if (ParseCondition(template.Condition, row, Link) && CalendarMatch(template, Link))
                        {     
                            // Together with the next test: with a row, any template passes except
                            // one whose Condition is exactly the empty string; without a row, only
                            // the unlinked template or a template with an empty-string Condition
                            // passes. Null and empty conditions are thus treated differently.
                            if (row != null || templateForUnlinked || template.Condition != null && template.Condition.Equals(""))
                            {
                                if (row == null || template.Condition == null || !template.Condition.Equals(""))
                                {
                                    string TemplateCondition = template.Condition;
                                    // FileName may hold %fields% filled from the row, so one
                                    // template can point at a different file per data row; a null
                                    // result skips the template.
                                    string fn = ParseString(template.FileName, row, null, null, null);
                                    if (fn != null)
                                    {
                                        string TemplateFn = Path.Combine(TemplateFolder, fn);
                                        // A non-XML target, such as an image, ends the search: the
                                        // result becomes one template naming that file. When that
                                        // file is missing the next candidate template is tried
                                        // instead.
                                        if (!Path.GetExtension(fn).ToLower().Equals(".xml"))
                                        {
                                            if (!File.Exists(TemplateFn)) 
                                            {
                                                continue; 
                                            }

                                            templates = new List<EslTemplate>
                                            {
                                                new EslTemplate
                                                {
                                                    FileName = TemplateFn
                                                }
                                            };
                                            break;
                                        }
                                        else if (fn.Equals(template.FileName) && template.SubTemplates != null)
                                        {
                                            templates = template.SubTemplates;
                                        }
                                        else
                                        {
                                            templates = ParseTemplateFile(TemplateFn);
                                        }

                                        bool next = false;
                                        // A null list ends the search and the method returns null.
                                        if (templates == null) 
                                        {
                                            break;
                                        }

                                        foreach (EslTemplate eslTemplate in templates)
                                        {
                                            if (!string.IsNullOrEmpty(eslTemplate.FileName))
                                            {
                                                next = true;
                                                break;
                                            }
                                        }

                                        // A file without further references, reached through an
                                        // unconditioned template, gets an empty Condition on its
                                        // first entry; an empty list at this point makes the
                                        // indexer throw ArgumentOutOfRangeException.
                                        if (string.IsNullOrEmpty(TemplateCondition) && !next)
                                        {
                                            templates[0].Condition = "";
                                        } 
                                        else if (next && templates.Count > 1 && File.Exists(TemplateFn))
                                        {
                                            subTemplateFileUnlinkedCheck = true;
                                        }

                                        // Caches the resolved list on the template for later
                                        // calls; the break stops at the first matching candidate.
                                        template.SubTemplates = templates;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                // Throws an error recorded by the serializer handlers during nested parsing; if
                // another exception is already propagating, this throw replaces it.
                if (ParsingError != null)
                {
                    throw ParsingError;
                }
            }

            return templates;
        }

        /// <summary>
        /// Sort the <see cref="EslTemplate"/> list in ascending variant, template with no condition and then with nullish condition
        /// </summary>
        private static List<EslTemplate> SortTemplates(List<EslTemplate> eslTemplates)
        {
            // OrderBy on a bool puts false first: within each variant, templates with a real
            // condition come first, then null conditions, then empty-string conditions, so
            // conditions "A", null and "" sort in that order.
            return eslTemplates
                .OrderBy(p => p.Variant)
                .ThenBy(p => p.Condition == "")
                .ThenBy(p => p.Condition == null).ToList();
        }

        /// <summary>
        /// Parses a XML template to a List of <see cref="EslTemplate"/>s that can be used to create an image for the ESL
        /// </summary>
        /// <param name="filename">Path to the XML file to be parsed</param>
        public static List<EslTemplate> ParseTemplateFile(string filename)
        {
            ParsingError = null;
            List<EslTemplate> eslTemplates = null;
            TextReader reader = null;
            // A missing file throws ArgumentException naming the path before any reader is opened.
            if (!File.Exists(filename))
            {
                throw new ArgumentException("File not found: " + filename);
            }

            // The root type is EslImgLayout, so the file's root element must be EslLayoutInfo with
            // EslTemplate children.
            XmlSerializer serializer = new XmlSerializer(typeof(EslImgLayout));
            try
            {
                // Handle some exceptions
                serializer.UnknownNode += new XmlNodeEventHandler(OnImageTemplate_UnknownNode);
                // Unknown elements or attributes do not stop deserialization; the handlers only
                // record the last one in ParsingError, which is thrown after the reader has been
                // closed.
                serializer.UnknownAttribute += new XmlAttributeEventHandler(OnImageTemplate_UnknownAttribute);
                reader = new StreamReader(filename, System.Text.Encoding.UTF8);
                try
                {
                    eslTemplates = ((EslImgLayout)serializer.Deserialize(reader)).Templates;

                    // Rewrites each Variant whose first character names a known variant into
                    // EslVariant's short form; variants that fail to parse are left as written.
                    foreach (EslTemplate td in eslTemplates)
                    {
                        if (!string.IsNullOrEmpty(td.Variant))
                        {
                            try
                            {
                                EslVariant variant = new EslVariant(td.Variant.ToCharArray()[0]);
                                if (variant != EslVariant.UNKNOWN)
                                {
                                    td.Variant = variant.ToShortString();
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                catch (InvalidOperationException e)
                {
                    // Serializer failures arrive as InvalidOperationException and are rewrapped;
                    // the outer catch rewraps every exception once more, so callers always get an
                    // ArgumentException carrying only the message.
                    throw new ArgumentException(e.Message);
                }
            }
            catch (System.Exception e)
            {
                throw new ArgumentException(e.Message);
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
            }

            if (ParsingError != null)
            {
                throw ParsingError;
            }

            return eslTemplates;
        }

        /// <summary>
        /// Serializes the ESL image information to a XML file
        /// </summary>
        /// <param name="filename">The filename to serialize to</param>
        public static void SaveTemplates(string filename, List<EslTemplate> Templates)
        {
            ParsingError = null;
            TextWriter xmlWriter = null;
            try
            {
                // Both watchers stay paused while the file is written and are resumed in finally
                // even when serialization fails.
                EslFileWatcher.Pause();
                EslDatabaseWatcher.Pause();

                // Overwrites the target file; StreamWriter writes UTF-8 without a byte order mark
                // by default.
                xmlWriter = new StreamWriter(filename)
                {
                    NewLine = Environment.NewLine
                };
                XmlSerializer serializer = new XmlSerializer(typeof(EslImgLayout));
                serializer.UnknownNode += new XmlNodeEventHandler(OnImageTemplate_UnknownNode);
                serializer.UnknownAttribute += new XmlAttributeEventHandler(OnImageTemplate_UnknownAttribute);
                try
                {
                    EslImgLayout imgLayout = new EslImgLayout(Templates);
                    serializer.Serialize(xmlWriter, imgLayout);
                    // When saving under a real name, a leftover sibling .tmp file is deleted, and
                    // outside designer mode the file watcher is told a template file may have
                    // changed.
                    if (!filename.EndsWith(".tmp"))
                    {
                        if (File.Exists(filename + ".tmp"))
                        {
                            File.Delete(filename + ".tmp");
                        }

                        if (!EslController.Designer_Mode)
                        {
                            EslFileWatcher.PossibleTemplateFileChanged = true;
                        }
                    }
                }
                catch (InvalidOperationException e)
                {
                    // Errors are stored rather than thrown, so the watchers resume and the writer
                    // closes in finally before the error is thrown.
                    ParsingError = new ArgumentException(e.Message);
                }
            }
            catch (System.Exception e)
            {
                ParsingError = new ArgumentException(e.Message);
            }
            finally
            {
                EslFileWatcher.Resume();
                EslDatabaseWatcher.Resume(false);

                if (xmlWriter != null)
                {
                    xmlWriter.Close();
                }

                if (ParsingError != null)
                {
                    throw ParsingError;
                }
            }
        }

        /// <summary>
        /// Returns the active templates needed: (background) and (layers)
        /// </summary>
        /// <param name="Link"></param>
        /// <param name="Templates"></param>
        public static List<EslTemplate> ActiveTemplates(EslLink Link, List<EslTemplate> Templates)
        {
            // Get background image and currently active layer
            string active = null;
            // A null or whitespace-only layer name counts as no active layer.
            if (!string.IsNullOrWhiteSpace(Link.Layer))
            {
                active = Link.Layer;
            }

            List<EslTemplate> list = new List<EslTemplate>();

            // Any template named background, compared without case, goes first in the result.
            EslTemplate background = Templates.Find(
                delegate(EslTemplate template) { return template?.Name?.Equals("background", StringComparison.OrdinalIgnoreCase) == true; }
            );

            if (background != null)
            {
                list.Add(background);
            }

            // A layer qualifies only if its variant matches the tag's display type, it has
            // non-zero width and height, and it is not the background already added.
            foreach (EslTemplate layer in Templates)
            {
                try
                {
                    if (string.IsNullOrEmpty(layer.Variant))
                        continue;

                    EslVariant variant = new EslVariant(layer.Variant[0]);
                    if (variant == EslVariant.UNKNOWN || Link.eVariant == EslVariant.UNKNOWN)
                        continue;

                    if (variant.DisplayType != Link.eVariant.DisplayType)
                        continue;
                }
                catch
                {
                    continue;
                }

                if (layer.Width == 0)
                    continue;

                if (layer.Height == 0)
                    continue;

                if (layer.Name?.Equals("background", StringComparison.OrdinalIgnoreCase) == true)
                    continue;

                // A layer is taken when it is the only non-background template, when no layer is
                // active, or when its name equals the active layer, where the loop stops. Example:
                // with background, base and promo and active layer promo, the result is background
                // then promo.
                if (Templates.Count == 1 + (background != null ? 1 : 0) || active == null || active == layer.Name)
                {
                    list.Add(layer);
                    if (active == layer.Name)
                        break;
                }
            }

            // Returns null rather than an empty list when nothing applies.
            if (list.Count == 0)
            {
                return null;
            }

            return list;
        }

        /// <summary>
        /// Returns all templates matching the given variant
        /// </summary>
        /// <param name="variant">Variant for the template file to find</param>
        public Dictionary<string, string> GetTemplatesForVariant(EslVariant variant)
        {
            // Matches on exact equality with variant.ToString(); a second template with the same
            // Name makes Dictionary.Add throw ArgumentException.
            Dictionary<string, string> templates = new Dictionary<string, string>();
            foreach (var template in Templates)
            {
                if (template.Variant == variant.ToString())
                {
                    templates.Add(template.Name, template.FileName);
                }
            }

            return templates;
        }

        /// <summary>
        /// Copies the geometry of each Section object whose Content parses as UInt16 into
        /// EslInfo.Sections; other section ids are skipped. Does nothing when the info, template or
        /// its object list is null.
        /// </summary>
        public void AddSectionInfo(EslImageInfo EslInfo, EslTemplate eslTemplate, object[] row, bool forced, EslLink link)
        {
            if (EslInfo == null || eslTemplate == null || eslTemplate.Objects == null)
            {
                return;
            }

            foreach (EslObject o in eslTemplate.Objects)
            {
                EslSection s = o.Section;
                if (s != null)
                {
                    EslImageSection eslSection = new EslImageSection();
                    if (UInt16.TryParse(s.Content, out UInt16 id))
                    {
                        eslSection.ID = id;
                        eslSection.X = s.X;
                        eslSection.Y = s.Y;
                        eslSection.Width = s.Width;
                        eslSection.Height = s.Height;
                        EslInfo.Sections.Add(eslSection);
                    }

                }
            }
        }           

        /// <summary>
        /// Searches for the largest font size, not above the preferred one, at which every wrapped
        /// line fits the box, adding lines up to max_lines before shrinking. Returns that font,
        /// sets text_height to the measured glyph height DrawText uses as line advance, and sets
        /// split_length to the character width WordWrap should use.
        /// </summary>
        private static SKFont FindFont(string content, SKRect rect, int max_lines, bool shrink_to_fit, SKFont PreferredFont, SKPaint sKPaint, ref int text_height, out int split_length)
        {
            int lines = 1;
            // Zero means no explicit limit and is capped at 100 lines.
            max_lines = max_lines == 0 ? 100 : max_lines;
            split_length = content.Length;
            int PreferredSize = (int)PreferredFont.Size;
            int fontSize = PreferredSize;

            if (shrink_to_fit)
            {
                const float dpi = 96f / 72f;
                const float kLetterSpace = 1f;
                // Estimates the size from box area per character: a 200 by 50 box with 20
                // characters gives sqrt(10000 / (20 × 1.78)), about 16, which is then capped at
                // the preferred size.
                fontSize = (int)Math.Sqrt(rect.Width * rect.Height / (split_length * kLetterSpace * dpi * dpi));
                if (fontSize > (int)PreferredFont.Size)
                {
                    fontSize = (int)PreferredFont.Size;
                }
            }

            if (max_lines == 0 && !shrink_to_fit)
            {
                return PreferredFont;
            }



            SKRect text_size;
            do
            {
                text_size = new SKRect(rect.Left, rect.Top, rect.Right, rect.Bottom);
                IEnumerable<string> lines_of_text;
                // Finds the smallest wrap width, starting at 3 characters, that needs no more
                // lines than allowed so far; with 2 lines "big red apples" ends at width 8, giving
                // "big red" and "apples".
                if (max_lines > 1)
                {
                    split_length = 3;
                    do
                    {
                        lines_of_text = WordWrap(content, split_length++);
                    }
                    while (lines_of_text.Count() > lines && split_length <= content.Length);
                    split_length = split_length - 1;
                    // If even the widest split needs more lines than max_lines, the size is raised
                    // by one and this pass ends at the loop condition.
                    if (lines_of_text.Count() > max_lines)
                    {
                        fontSize++;
                        continue;
                    }
                }
                else
                {
                    lines_of_text = new List<string> { content };
                }

                foreach (string split_text in lines_of_text)
                {
                    using (SKFont newFont = new SKFont(PreferredFont.Typeface, fontSize, 1, 0))
                    {
                        var newFontWidth = newFont.MeasureText(split_text, out text_size);
                        // A line fits when its width leaves a 2-pixel margin and the stacked
                        // height of all current lines, height × ((1 + LineSpacing) × lines −
                        // LineSpacing), is below the box height; with spacing 0.4 and 2 lines that
                        // is 2.4 line heights.
                        if (newFontWidth < rect.Width - 2 && text_size.Height * ((1 + LineSpacing) * lines - LineSpacing) < rect.Height)
                        {
                            continue;
                        }

                        // On overflow the size drops by one; if one more line would still fit
                        // vertically, the line count grows instead, and the increment after the
                        // loop restores the size for the next pass.
                        fontSize--;
                        if (lines < max_lines && text_size.Height * ((1 + LineSpacing) * (lines + 1) - LineSpacing) < rect.Height)
                        {
                            lines++;
                            break;
                        }

                        // The returned font is not disposed here; DrawText keeps it as the font to
                        // draw with.
                        SKFont tempFont = new SKFont(PreferredFont.Typeface, fontSize, 1, 0);
                        tempFont.MeasureText(split_text, out text_size);
                        text_height = (int)text_size.Height;
                        return tempFont;
                    }
                }

                // Every line fit, so the next pass tries one point larger; once the preferred size
                // is exceeded, the last fitting size, fontSize − 1, is returned.
                fontSize++;
            }
            while (fontSize <= PreferredSize);

            text_height = (int)text_size.Height;
            return new SKFont(PreferredFont.Typeface, fontSize - 1, 1, 0);
        }

        /// <summary>
        /// Returns the lines in the given string. Supports word wrapping at word boundaries for a given maximum line length
        /// </summary>
        /// <param name="source">String to seperate into lines</param>
        /// <param name="lineLength">Maximum length allowed for the line</param>
        /// <returns></returns>
        public static IEnumerable<string> WordWrap(string source, int lineLength)
        {
            // Null or empty text, or a non-positive width, yields no lines at all.
            if (String.IsNullOrEmpty(source) || lineLength <= 0)
            {
                yield break;
            }

            // Process each line in the input string (if multi-lined)
            var input_lines = source.Split('\n');
            foreach (var li in input_lines)
            {
                // Drops a trailing carriage return so CRLF input splits like LF input.
                var line = li.TrimEnd('\r');

                // Blank lines are kept as empty strings so paragraph breaks survive wrapping.
                if (string.IsNullOrWhiteSpace(line))
                {
                    yield return string.Empty;
                    continue;
                }

                // Leading whitespace is skipped before wrapping starts.
                int pos = 0;
                while (pos < line.Length && char.IsWhiteSpace(line[pos]))
                    pos++;

                // A line within the limit is returned whole, trimmed on both sides.
                if (line.Length <= lineLength)
                {
                    yield return line.Trim();
                    continue;
                }

                while (pos < line.Length)
                {
                    // Takes the remaining width and breaks at the last whitespace inside it;
                    // without whitespace the break falls mid-word at full width, so "abcdefgh"
                    // with width 3 yields "abc", "def" and "gh".
                    var lineLengthLeft = Math.Min(lineLength, (line.Length - pos));

                    // Determine how far we can break the line
                    var wrapPos = lineLengthLeft;
                    // We can not break more far than the end is away
                    // and we can not break the line more then we have
                    for (int i = (pos + lineLengthLeft) - 1; (i > pos); i--)
                    {
                        if (char.IsWhiteSpace(line[i]))
                        {
                            wrapPos = i - pos;
                            break;
                        }
                    }

                    if (wrapPos == 0)
                    {
                        wrapPos = lineLengthLeft;
                    }

                    // Split the line
                    string toYield = line.Substring(pos, wrapPos).Trim();

                    // Pieces that are only whitespace after trimming are not returned.
                    if (toYield.Length > 0)
                    {
                        yield return toYield;
                    }

                    // Move to the next pos, and skip the whitespaces
                    pos += wrapPos;

                    while (pos < line.Length && char.IsWhiteSpace(line[pos]))
                        pos++;
                }
            }
        }

        /// <summary>
        /// Dynamically renders a bitmap image for an ESL tag
        /// </summary>
        /// <param name="Bitmap">Reference to a SKBitmap in which to render the image (remember to call dispose when done). This must start at null to be created.</param>
        /// <param name="eslTemplate">An ESL image template to use to draw with</param>
        /// <param name="row">Array of content parameters to inject into the image template where referenced</param>
        /// <param name="forced">If this image is being forced down to an ESL tag, for rendering purposes if ESL tag does not exist</param>
        /// <param name="preview_rectangles">If the image is being rendered as a temporary preview on the screen, non-zero draws boxes of this width around the objects</param>
        /// <param name="link">The ESL tag the image is being rendered for</param>
        /// <returns></returns>
        public static int CreateBitmap(ref SKBitmap Bitmap, EslTemplate eslTemplate, object[] row, bool forced, int preview_rectangles, EslLink link, bool Opaque)
        {
            // Builds tag info from the link for field expansion and condition checks; link must
            // not be null here.
            EslImage eslImage = new EslImage();
            EslImageInfo EslInfo = new EslImageInfo
            {
                MAC64 = link.MAC.Int64,
                Id = link.UniqueId,
                Variant = link.eVariant
            };

            return CreateBitmap(ref Bitmap, ref eslImage, eslTemplate, row, forced, preview_rectangles, link, Opaque, ref EslInfo);
        }

        /// <summary>
        /// Dynamically renders a bitmap image for an ESL tag
        /// </summary>
        /// <param name="Bitmap">Reference to a SKBitmap in which to render the image (remember to call dispose when done). This must start at null to be created.</param>
        /// <param name="eslTemplate">An ESL image template to use to draw with</param>
        /// <param name="row">Array of content parameters to inject into the image template where referenced</param>
        /// <param name="forced">If this image is being forced down to an ESL tag, for rendering purposes if ESL does not exist</param>
        /// <param name="preview_rectangles">If the image is being rendered as a temporary preview on the screen, non-zero draws boxes of this width around the objects</param>
        /// <param name="link">The ESL tag the image is being rendered for, or null for preview</param>
        /// <param name="EslInfo">Container object providing ESL info for text parameters and dynamic information to render the image with</param>
        /// <returns></returns>
        public static int CreateBitmap(ref SKBitmap Bitmap, ref EslImage eslImage, EslTemplate eslTemplate,
            object[] row, bool forced, int preview_rectangles, EslLink link, bool Opaque, ref EslImageInfo EslInfo)
        {
            // Returns 0 on every path, including when the template or its objects are missing and
            // nothing is drawn.
            if (eslTemplate == null || eslTemplate.Objects == null)
            {
                return 0;
            }

            bool preview = preview_rectangles != 0;

            // A white index comes back from ParseColor as Empty when no opacity is given, so a
            // white background and an unset one both clear the page to white.
            var background_color = ParseColor(eslTemplate.BackGroundColor, row, link);
            if (background_color == SKColors.Empty)
            {
                background_color = SKColors.White;
            }

            EslVariant eslVariant = link?.eVariant ?? EslVariant.UNKNOWN;
            SKCanvas gImage;
            // A caller-supplied bitmap is drawn over without clearing, so successive calls can
            // stack templates into one image; a new bitmap takes the template's size and is
            // cleared to the background.
            if (Bitmap == null)
            {
                // first draw, need to create a canvas first with desired Width and Height as template page size
                Bitmap = new SKBitmap(eslTemplate.Width, eslTemplate.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
                gImage = new SKCanvas(Bitmap);
                gImage.Clear(background_color);
            }
            else
            {
                gImage = new SKCanvas(Bitmap);
            }
 
            bool renderImgObj = false;
            // Objects are drawn in list order, later ones over earlier ones. The condition result
            // is passed to the Draw methods as render, and in previews non-matching objects are
            // still drawn, in gray.
            foreach (EslObject obj in eslTemplate.Objects)
            {
                bool match = ParseCondition(obj.Condition, row, EslInfo);
                if (obj.Image != null)
                {
                    renderImgObj = true;
                    DrawImage(obj.Image, preview, match, row, link, Opaque, background_color, EslInfo, ref gImage);
                }

                if (obj.Text != null)
                {
                    DrawText(obj.Text, false, obj.Comment, preview, match, row, link, Opaque, background_color, EslInfo, ref gImage);
                }

                if (obj.LastUpdate != null)
                {
                    DrawText(obj.LastUpdate, true, obj.Comment, preview, match, row, link, Opaque, background_color, EslInfo, ref gImage);
                }

                if (obj.Rectangle != null)
                {
                    DrawRectangle(obj.Rectangle, preview, match, row, link, Opaque, background_color, ref gImage);
                }

                if (obj.Section != null)
                {
                    DrawSection(obj.Section, preview, Opaque, background_color, ref gImage);
                }

                if (obj.Leds != null)
                {
                    // LEDs in mode 3 are shown in LightGray; others use the object's color from
                    // the LED color table.
                    if (DrawLeds(obj.Leds, (obj.Leds.Mode == 3) ? SKColors.LightGray : obj.Color, preview, match, EslInfo, out var ledSettings, ref gImage))
                    {
                        // Only settings from the last LED object that produced them are kept on
                        // the image; NFC and button settings below behave the same.
                        eslImage.LedSettings = ledSettings;
                    }
                }

                if (obj.Nfc != null)
                {
                    if (DrawNfc(obj.Nfc, preview, match, row, EslInfo, out var nfcSettings, ref gImage))
                    {
                        eslImage.NfcSettings = nfcSettings;
                    }
                }

                if (obj.Button != null)
                {
                    if (DrawButton(obj.Button, preview, match, row, EslInfo, out var buttonSettings, ref gImage))
                    {
                        eslImage.ButtonSettings = buttonSettings;
                    }
                }

                if (obj.Ellipse != null)
                {
                    DrawEllipse(obj.Ellipse, preview, match, row, link, Opaque, background_color, ref gImage);
                }

                if (obj.Line != null)
                {
                    DrawLine(obj.Line, preview, match, row, link, Opaque, background_color, ref gImage);
                }

                if (obj.Barcode != null)
                {
                    DrawBarcode(obj.Barcode, obj.Comment, preview, match, row, link, Opaque, background_color, EslInfo, ref gImage);
                }
            }

            // The whole bitmap is reduced to the variant's palette by BitmapToMonoChrome only for
            // a real render of a known variant that contains at least one image object.
            if (!preview && (eslVariant.ColorInfo != ColorVariant.UNKNOWN) && renderImgObj)
            {
                MonoQuantizer.BitmapToMonoChrome(ref Bitmap, eslVariant.ColorInfo.Palette);
            }

            // Preview outlines are drawn after all content so they sit on top; sections are
            // skipped because DrawSection already framed them.
            if (preview)
            {
                foreach (EslObject obj in eslTemplate.Objects)
                {
                    if (obj.Section != null)
                    {
                        continue;
                    }

                    using (SKPaint paint = new SKPaint()
                    {
                        Style = SKPaintStyle.Stroke,
                        StrokeWidth = preview_rectangles,
                        Color = SKColors.LightBlue.WithAlpha(128),
                    })
                        gImage.DrawRect(obj.Border, paint);
                }
            }

            return 0;
        }

        private static void DrawRectangle(EslRectangle eslRectangle, bool preview, bool render, object[] row, EslLink link, bool Opaque, SKColor BackGroundBrush, ref SKCanvas gImage)
        {
            // Insets the box by half the stroke on each side so the stroke stays inside the
            // bounds: X=0, Width=20, Size=3 gives left 1 and right 18, since the far side
            // subtracts (Size + 1) / 2.
            if (eslRectangle != null && (preview || render))
            {
                SKRect r = new SKRect(
                        eslRectangle.X + eslRectangle.Size / 2,
                        eslRectangle.Y + eslRectangle.Size / 2,
                        eslRectangle.X + eslRectangle.Width - (eslRectangle.Size + 1) / 2,
                        eslRectangle.Y + eslRectangle.Height - (eslRectangle.Size + 1) / 2);

                using (SKPaint paint = new SKPaint()
                {
                    Style = eslRectangle.Size == 0 ? SKPaintStyle.Fill : SKPaintStyle.Stroke,
                    StrokeWidth = eslRectangle.Size
                })
                {
                    if (preview && !render)
                    {
                        paint.Color = SKColors.Gray;
                    }
                    else
                    {
                        // Non-opaque renders use alpha 75 for every shape; an Empty color from
                        // ParseColor falls back to the page background.
                        SKColor color = ParseColor(eslRectangle.Color, row, link, Opaque ? eslRectangle.Opacity : 75);

                        if (color != SKColors.Empty)
                        {
                            paint.Color = color;
                        }
                        else
                        {
                            paint.Color = BackGroundBrush;
                        }
                    }

                    gImage.DrawRect(r, paint);
                }
            }
        }

        private static void DrawEllipse(EslEllipse eslEllipse, bool preview, bool render, object[] row, EslLink link, bool Opaque, SKColor BackGroundBrush, ref SKCanvas gImage)
        {
            if (eslEllipse != null && (preview || render))
            {
                // Same inset as DrawRectangle, but the far side subtracts Size / 2 + 1 so the
                // oval's bounds end on the last pixel of the box.
                SKRect r = new SKRect(
                        eslEllipse.X + eslEllipse.Size / 2,
                        eslEllipse.Y + eslEllipse.Size / 2,
                        eslEllipse.X + eslEllipse.Width - eslEllipse.Size / 2 - 1,
                        eslEllipse.Y + eslEllipse.Height - eslEllipse.Size / 2 - 1);


                using (SKPaint paint = new SKPaint()
                {
                    Style = eslEllipse.Size == 0 ? SKPaintStyle.Fill : SKPaintStyle.Stroke,
                    StrokeWidth = eslEllipse.Size
                })
                {
                    if (preview && !render)
                    {
                        paint.Color = SKColors.Gray;
                    }
                    else
                    {
                        SKColor color = ParseColor(eslEllipse.Color, row, link, Opaque ? eslEllipse.Opacity : 75);

                        if (color != SKColors.Empty)
                        {
                            paint.Color = color;
                        }
                        else
                        {
                            paint.Color = BackGroundBrush;
                        }
                    }

                    gImage.DrawOval(r, paint);
                }
            }
        }

        private static void DrawLine(EslLine eslLine, bool preview, bool render, object[] row, EslLink link, bool Opaque, SKColor BackGroundBrush, ref SKCanvas gImage)
        {
            if (eslLine != null && (preview || render))
            {
                // Failures are logged instead of thrown, so the remaining objects of the page are
                // still drawn.
                try
                {
                    SKColor color = ParseColor(eslLine.Color, row, link, Opaque ? eslLine.Opacity : 75);

                    using (SKPaint paint = new SKPaint()
                    {
                        Style = SKPaintStyle.Stroke,
                        StrokeWidth = eslLine.Size
                    })
                    {
                        if (preview && !render)
                        {
                            paint.Color = SKColors.Gray;
                        }
                        else
                        {
                            paint.Color = color;
                        }

                        // Rotation 0 or 180 draws the top-left to bottom-right diagonal; other
                        // values draw top-right to bottom-left. The minus one makes both endpoints
                        // the last pixels inside the box.
                        if (eslLine.Rotation == 0 || eslLine.Rotation == 180)
                        {
                            gImage.DrawLine(eslLine.X, eslLine.Y, eslLine.X + eslLine.Width - 1, eslLine.Y + eslLine.Height - 1, paint);
                        }
                        else
                        {
                            gImage.DrawLine(eslLine.X + eslLine.Width - 1, eslLine.Y, eslLine.X, eslLine.Y + eslLine.Height - 1, paint);
                        }
                    }
                }
                catch (Exception e)
                {
                    EslController.LogException(e.Message);
                }
            }
        }

        private static void DrawImage(EslImageObject eslImage, bool preview, bool render, object[] row, EslLink link, bool Opaque, SKColor BackGroundBrush
            , EslImageInfo EslInfo, ref SKCanvas gImage)
        {
            if (eslImage != null && eslImage.File != null)
            {
                try
                {
                    if (preview || render)
                    {
                        // Expands fields from the link when there is one, otherwise from EslInfo,
                        // then turns backslashes into forward slashes before joining with the
                        // template folder.
                        string cell_content = link != null ? ParseString(eslImage.File, row, link) : ParseString(eslImage.File, row, EslInfo);
                        cell_content = cell_content.Replace('\\', '/');
                        
                        string fullPath;

                        // Following Path.Combine, an absolute path in the template replaces the
                        // template folder.
                        fullPath = Path.Combine(Settings.Default.NormalizedTemplateFolder, cell_content);

                        bool notOnTheDisk = false;
                        // A missing file counts as missing unless the name uses %BATTERY%; then it
                        // does so only for a real render of a tag with a valid MAC that has
                        // neither battery voltage nor battery status.
                        if (!File.Exists(fullPath))
                        {
                            if (!eslImage.File.Contains("%BATTERY%"))
                            {
                                notOnTheDisk = true;
                            }
                            else
                            {
                                bool hasBatteryInfo = EslInfo.BatteryVoltage >= 0f || EslInfo.BatteryStatus != null;
                                if (!(hasBatteryInfo || preview) && link != null && link.MAC.IsValid)
                                {
                                    notOnTheDisk = true;
                                }
                            }
                        }

                        if (notOnTheDisk)
                        {
                            // Previews show the file name as shrink-to-fit text inside the box,
                            // giving an unsized box 32 by 32 pixels; real renders draw nothing for
                            // a missing file.
                            if (preview)
                            {
                                if (eslImage.Width == 0 || eslImage.Height == 0)
                                {
                                    eslImage.Width = 32;
                                    eslImage.Height = 32;
                                }

                                DrawText(new EslText()
                                {
                                    X = eslImage.X,
                                    Y = eslImage.Y,
                                    Width = eslImage.Width,
                                    Height = eslImage.Height,
                                    Color = "0",
                                    ShrinkToFit = 1,
                                    Content = Path.GetFileName(fullPath),
                                    HAlignment = eslImage.HAlignment,
                                    VAlignment = eslImage.VAlignment,
                                    Rotation = eslImage.Rotation,
                                    Lines = 1,
                                    Opacity = eslImage.Opacity,
                                    Font = new EslFont { Size = 20, Type = "Arial" }
                                }, false, null, false, true, row, link, Opaque, BackGroundBrush, EslInfo, ref gImage);
                            }

                            return;
                        }

                        SKBitmap bitmap = null;
                        try
                        {
                            // A %BATTERY% name draws the built-in icon for the tag's battery
                            // status, whether or not the named file exists.
                            if (eslImage.File.Contains("%BATTERY%"))
                            {
                                bitmap = GetBatteryImage(EslInfo.BatteryStatus);
                            }
                            else
                            {
                                bitmap = LoadImageFromFile(fullPath);
                            }
                        }
                        catch (Exception ex)
                        {
                            EslController.LogException("Could not open image: " + ex.Message);
                            return;
                        }

                        int X = eslImage.X;
                        int Y = eslImage.Y;
                        int targetWidth = eslImage.Width;
                        int targetHeight = eslImage.Height;
                        int bmpWidth = bitmap.Width;
                        int bmpHeight = bitmap.Height;

                        // Fit keeps the aspect ratio inside the box: a 100 by 50 box with a 200 by
                        // 200 bitmap becomes 50 by 50. For 90 and 270 the bitmap's width is
                        // compared with the box height because it will be turned.
                        switch ((SizeMode)eslImage.Mode)
                        {
                            case SizeMode.Fit:
                                if ((eslImage.Rotation == 0 || eslImage.Rotation == 180))
                                {
                                    if (((float)targetWidth) / bmpWidth > ((float)targetHeight) / bmpHeight)
                                    {
                                        targetWidth = (int)(((float)bmpWidth) * targetHeight / bmpHeight);

                                    }
                                    else
                                    {
                                        targetHeight = (int)(((float)bmpHeight) * targetWidth / bmpWidth);
                                    }
                                }
                                else
                                {
                                    if (((float)targetHeight) / bmpWidth > ((float)targetWidth) / bmpHeight)
                                    {
                                        targetHeight = (int)(((float)bmpWidth) * targetWidth / bmpHeight);
                                    }
                                    else
                                    {
                                        targetWidth = (int)(((float)bmpHeight) * targetHeight / bmpWidth);
                                    }
                                }
                                break;

                            // Normal draws at native size, with width and height swapped for
                            // quarter turns.
                            case SizeMode.Normal:
                                if (eslImage.Rotation == 0 || eslImage.Rotation == 180)
                                {
                                    targetWidth = bmpWidth;
                                    targetHeight = bmpHeight;
                                }
                                else
                                {
                                    targetWidth = bmpHeight;
                                    targetHeight = bmpWidth;
                                }
                                break;

                            // Crop clips source and destination to the smaller of bitmap and box
                            // on each axis, so nothing is scaled; bmpWidth and bmpHeight become
                            // the crop size later handed to ChangeOrientation.
                            case SizeMode.Crop:
                                if (eslImage.Rotation == 0 || eslImage.Rotation == 180)
                                {
                                    if (bmpWidth < targetWidth)
                                    {
                                        // we need to crop the target rectangle so as not to draw outside the bmp
                                        targetWidth = bmpWidth;
                                    }
                                    else
                                    {
                                        bmpWidth = targetWidth;
                                    }

                                    if (bmpHeight < targetHeight)
                                    {
                                        // we need to crop the target rectangle so as not to draw outside the bmp
                                        targetHeight = bmpHeight;
                                    }
                                    else
                                    {
                                        bmpHeight = targetHeight;
                                    }
                                }
                                else
                                {
                                    if (bmpWidth < targetHeight)
                                    {
                                        // we need to crop the target rectangle so as not to draw outside the bmp
                                        targetHeight = bmpWidth;
                                    }
                                    else
                                    {
                                        bmpWidth = targetHeight;
                                    }

                                    if (bmpHeight < targetWidth)
                                    {
                                        // we need to crop the target rectangle so as not to draw outside the bmp
                                        targetWidth = bmpHeight;
                                    }
                                    else
                                    {
                                        bmpHeight = targetWidth;
                                    }
                                }
                                break;

                        }

                        // Vertical placement depends on the mode. Normal moves by half or all of
                        // the spare height, so a 100-high box with a 60-high bitmap centered moves
                        // down 20. Crop moves only when the bitmap is shorter than the box and the
                        // alignment is not top. Fit moves only when the scaled height is less than
                        // the box.
                        string valignment = eslImage.VAlignment;
                        if (eslImage.Height != 0)
                        {
                            if (!string.IsNullOrEmpty(valignment))
                            {
                                valignment = valignment.ToLower();
                                if ((SizeMode)eslImage.Mode == SizeMode.Normal)
                                {
                                    int actualHeight = (eslImage.Rotation == 0 || eslImage.Rotation == 180) ? bitmap.Height : bitmap.Width;
                                    if (valignment.Contains("center"))
                                    {
                                        Y += (eslImage.Height - actualHeight) / 2;
                                    }
                                    else if (valignment.Contains("bottom"))
                                    {
                                        Y += eslImage.Height - actualHeight;
                                    }
                                }
                                else if ((SizeMode)eslImage.Mode == SizeMode.Crop)
                                {
                                    int actualHeight = 0;
                                    int height = (eslImage.Rotation == 0 || eslImage.Rotation == 180) ? bitmap.Height : bitmap.Width;
                                    if (valignment.Contains("center"))
                                    {
                                        actualHeight = (height - eslImage.Height) / 2;
                                    }
                                    else
                                    {
                                        actualHeight = (height - eslImage.Height);
                                    }

                                    // Adjust draw start Y coordinate (If not Top)
                                    if (height < eslImage.Height && !valignment.Contains("top"))
                                    {
                                        Y -= actualHeight;
                                    }
                                }
                                else if ((SizeMode)eslImage.Mode == SizeMode.Fit)
                                {
                                    if (targetHeight < eslImage.Height)
                                    {
                                        if (valignment.Contains("center"))
                                        {
                                            Y += (eslImage.Height - targetHeight) / 2;
                                        }
                                        else if (valignment.Contains("bottom"))
                                        {
                                            Y += eslImage.Height - targetHeight;
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // A zero box height is replaced on the template object by the bitmap's
                            // native height, so preview outlines then match the image.
                            eslImage.Height = (short) bitmap.Height;
                        }

                        // Horizontal placement follows the same rules as the vertical one, using
                        // left, center and right.
                        string halignment = eslImage.HAlignment;
                        if (eslImage.Width != 0)
                        {
                            if (!string.IsNullOrEmpty(halignment))
                            {
                                halignment = halignment.ToLower();
                                if ((SizeMode)eslImage.Mode == SizeMode.Normal)
                                {
                                    int actualWidth = (eslImage.Rotation == 0 || eslImage.Rotation == 180) ? bitmap.Width : bitmap.Height;
                                    if (halignment.Contains("center"))
                                    {
                                        X += (eslImage.Width - actualWidth) / 2;
                                    }
                                    else if (halignment.Contains("right"))
                                    {
                                        X += eslImage.Width - actualWidth;
                                    }
                                }
                                else if ((SizeMode)eslImage.Mode == SizeMode.Crop)
                                {
                                    int actualWidth = (eslImage.Rotation == 0 || eslImage.Rotation == 180) ? bitmap.Width : bitmap.Height;
                                    int widthImage = 0;
                                    if (halignment.Contains("center"))
                                    {
                                        widthImage = (actualWidth - eslImage.Width) / 2;
                                    }
                                    else
                                    {
                                        widthImage = (actualWidth - eslImage.Width);
                                    }

                                    // Adjust draw start X coordinate (If not Left)
                                    if (actualWidth < eslImage.Width && !halignment.Contains("left"))
                                    {
                                        X -= widthImage;
                                    }
                                }
                                else if ((SizeMode)eslImage.Mode == SizeMode.Fit)
                                {
                                    if (targetWidth < eslImage.Width)
                                    {
                                        if (halignment.Contains("center"))
                                        {
                                            X += (eslImage.Width - targetWidth) / 2;
                                        }
                                        else if (halignment.Contains("right"))
                                        {
                                            X += eslImage.Width - targetWidth;
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            eslImage.Width = (short) bitmap.Width;
                        }

                        using (SKPaint imagePaint = new SKPaint())
                        {
                            // Opaque renders apply the object's opacity only when it is below 255;
                            // non-opaque renders use alpha 80. Skia uses the paint's alpha when
                            // drawing a bitmap.
                            if (Opaque && eslImage.Opacity != 255)
                            {
                                imagePaint.Color = SKColors.Black.WithAlpha((byte)eslImage.Opacity);
                            }
                            else if (!Opaque)
                            {
                                imagePaint.Color = SKColors.Black.WithAlpha(80);
                            }

                            SKRect destinationRect = new SKRect(X, Y, X + targetWidth, Y + targetHeight);
                            SKSize bmpSize = new SKSize(bmpWidth, bmpHeight);
                            // Maps the rotation to an encoded origin that ChangeOrientation
                            // applies; values other than 90, 180 and 270 draw unrotated.
                            SKEncodedOrigin origin = eslImage.Rotation switch
                            {
                                90 => SKEncodedOrigin.RightTop,
                                180 => SKEncodedOrigin.BottomRight,
                                270 => SKEncodedOrigin.LeftBottom,
                                _ => SKEncodedOrigin.LeftTop,
                            };                            

                            // Returns a new bitmap of the crop size, swapped for quarter turns,
                            // and disposes the loaded one.
                            bitmap = ChangeOrientation(bitmap, origin, bmpSize);

                            gImage.DrawBitmap(bitmap,
                                new SKRect(0, 0, bitmap.Width, bitmap.Height),
                                destinationRect, imagePaint);

                        }

                        bitmap.Dispose();
                    }
                }
                catch (Exception e)
                {
                    EslController.LogException(e.Message);
                }
            }
        }

        /// <summary>
        /// Reads the whole file into memory, decodes it through an SKCodec and then applies the
        /// encoded orientation read from a second copy of the bytes. Any failure is rethrown as an
        /// Exception whose message names the path.
        /// </summary>
        public static SKBitmap LoadImageFromFile(string path)
        {
            SKBitmap bitmap = null;

            try
            {
                using (MemoryStream memStream = new MemoryStream())
                {
                    using (FileStream fStream = File.OpenRead(path))
                    {
                        fStream.CopyTo(memStream);
                    }

                    // SKData.Create reads memStream, so the orientation is read from a separate
                    // stream over the same bytes.
                    MemoryStream memOriginStream = new MemoryStream(memStream.ToArray());

                    memStream.Seek(0, SeekOrigin.Begin);
                    using (var managedStream = new SKManagedStream(memStream))
                    using (var data = SKData.Create(memStream))
                    using (var codec = SKCodec.Create(data))
                    bitmap = SKBitmap.Decode(codec);

                    HandleOrientation(ref bitmap, memOriginStream);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error loading image: " + path + " (" + ex.Message + ")");
            }

            return bitmap;
        }

        /// <summary>
        /// Reads only the encoded origin from the stream and turns the bitmap to match; both the
        /// return value and the ref parameter hold the result, and the original is disposed when a
        /// new bitmap replaces it.
        /// </summary>
        public static SKBitmap HandleOrientation(ref SKBitmap bitmap, MemoryStream originStream)
        {
            SKEncodedOrigin origin = SKEncodedOrigin.TopLeft;

            using (SKCodec codec = SKCodec.Create(originStream))
                origin = codec.EncodedOrigin;
            
            bitmap = ChangeOrientation(bitmap, origin);
            return bitmap;
        }

        /// <summary>
        /// Handles three turns: BottomRight rotates 180 degrees, RightTop 90 degrees clockwise and
        /// LeftBottom 90 degrees counter-clockwise. Quarter turns swap the dimensions, and a
        /// positive cropSize sets the result size before that swap. The input is disposed whenever
        /// a new bitmap is returned; other origins, including mirrored ones, leave the pixels as
        /// they are.
        /// </summary>
        public static SKBitmap ChangeOrientation(SKBitmap bitmap, SKEncodedOrigin orientation, SKSize cropSize = default(SKSize))
        {
            SKBitmap rotatedBitmap;
            switch (orientation)
            {
                case SKEncodedOrigin.BottomRight:
                    rotatedBitmap = new SKBitmap(cropSize.Width > 0 ? (int) cropSize.Width : bitmap.Width, cropSize.Height > 0 ? (int) cropSize.Height : bitmap.Height);
                    using (var surface = new SKCanvas(rotatedBitmap))
                    {
                        surface.RotateDegrees(180, rotatedBitmap.Width / 2, rotatedBitmap.Height / 2);
                        surface.DrawBitmap(bitmap.Copy(), 0, 0);
                    }

                    bitmap.Dispose();
                    return rotatedBitmap;
                case SKEncodedOrigin.RightTop:
                    rotatedBitmap = new SKBitmap(cropSize.Width > 0 ? (int) cropSize.Height : bitmap.Height, cropSize.Height > 0 ? (int) cropSize.Width : bitmap.Width);
                    using (var surface = new SKCanvas(rotatedBitmap))
                    {
                        surface.Translate(rotatedBitmap.Width, 0);
                        surface.RotateDegrees(90);
                        surface.DrawBitmap(bitmap, 0, 0);
                    }

                    bitmap.Dispose();
                    return rotatedBitmap;
                case SKEncodedOrigin.LeftBottom:
                    rotatedBitmap = new SKBitmap(cropSize.Width > 0 ? (int) cropSize.Height : bitmap.Height, cropSize.Height > 0 ? (int) cropSize.Width : bitmap.Width);
                    using (var surface = new SKCanvas(rotatedBitmap))
                    {
                        surface.Translate(0, rotatedBitmap.Height);
                        surface.RotateDegrees(-90);
                        surface.DrawBitmap(bitmap, 0, 0);
                    }

                    bitmap.Dispose();
                    return rotatedBitmap;
            }

            // Unrotated case: a positive crop size copies the top-left region into a new bitmap of
            // exactly that size.
            if (cropSize.Width > 0 && cropSize.Height > 0)
            {
                SKBitmap newBitmap = new SKBitmap((int) cropSize.Width, (int) cropSize.Height);
                using (var surface = new SKCanvas(newBitmap))
                {
                    surface.DrawBitmap(bitmap, 0, 0);
                }

                bitmap.Dispose();
                return newBitmap;
            }

            return bitmap;
        }

        /// <summary>
        /// Picks an embedded PNG by battery range; null, Undefined and any range without its own
        /// case use the undefined icon. The caller owns the returned bitmap, and DrawImage disposes
        /// it after drawing.
        /// </summary>
        public static SKBitmap GetBatteryImage(BatteryLevels? BatteryStatus)
        {
            var assembly = typeof(EslController).GetTypeInfo().Assembly;
            Stream stream;
            if (BatteryStatus != null)
            {
                switch (BatteryStatus)
                {
                    case BatteryLevels.Undefined:
                        stream = assembly.GetManifestResourceStream("Mivanix.EslControl.Resources.battery-undef.png");
                        break;
                    case BatteryLevels.Range_80_100:
                        stream = assembly.GetManifestResourceStream("Mivanix.EslControl.Resources.battery-5.png");
                        break;
                    case BatteryLevels.Range_60_79:
                        stream = assembly.GetManifestResourceStream("Mivanix.EslControl.Resources.battery-4.png");
                        break;
                    case BatteryLevels.Range_40_59:
                        stream = assembly.GetManifestResourceStream("Mivanix.EslControl.Resources.battery-2.png");
                        break;
                    case BatteryLevels.Range_20_39:
                        stream = assembly.GetManifestResourceStream("Mivanix.EslControl.Resources.battery-1.png");
                        break;
                    case BatteryLevels.Range_0_9:
                        stream = assembly.GetManifestResourceStream("Mivanix.EslControl.Resources.battery-0.png");
                        break;
                    default:
                        stream = assembly.GetManifestResourceStream("Mivanix.EslControl.Resources.battery-undef.png");
                        break;
                }
            }
            else
            {
                stream = assembly.GetManifestResourceStream("Mivanix.EslControl.Resources.battery-undef.png");
            }

            return SKBitmap.Decode(stream);
        }

        /// <summary>
        /// Calculates the aligned text coordinates given coordinates, orientation and alignment
        /// </summary>
        /// <remarks>Aligned coordinates position the cursor in the upper left corner of the bounding rectangle,
        /// so take this into account</remarks>
        /// <returns>
        /// Corrected text coordinates, where x,y is the upper left corner of the rectangle
        /// </returns>
        /// <param name="eslText">the eslText meta-information</param>
        /// <param name="bmpWidth">width of the bitmap</param>
        /// <param name="bmpHeight">height of the bitmap</param>
        /// <param name="sKFont">font of the text</param>
        private static SKPoint CalculateAlignedTextCoordinates(EslImgLayout.EslText eslText, int bmpWidth, int bmpHeight, SKFont sKFont)
        {
            // Both alignments must be non-null; values other than left, center and right, or top,
            // center and bottom, leave that coordinate at 0.
            string halignment = eslText.HAlignment.ToLower();
            string valignment = eslText.VAlignment.ToLower();

            // for unrotated box and orientation
            float rectLeft = eslText.X;
            // The box edges are taken before any rotation; each rotation case maps them into the
            // frame DrawText sets up by translating and rotating the canvas.
            float rectRight = eslText.X + eslText.Width;
            float xCenter = eslText.X + Convert.ToSingle(eslText.Width) / 2;

            SKFontMetrics metrics;
            sKFont.GetFontMetrics(out metrics);
            // Distance from the baseline to the middle of the glyph box; ascent is negative in
            // Skia. With ascent -12 and descent 4 it is (12 + 4) / 2 − 4 = 4, so adding it to a
            // center line puts the text's middle on that line.
            float offsetForFont = (-metrics.Ascent + metrics.Descent) / 2 - (metrics.Descent);

            float rectTop = eslText.Y;
            float rectBottom = eslText.Y + eslText.Height - 1;
            float yCenter = eslText.Y + Convert.ToSingle(eslText.Height) / 2;

            float xCoord = 0;
            float yCoord = 0;
            switch (eslText.Rotation) // corrections apply to left adjusted
            {
                case 0:
                    switch (halignment)
                    {
                        case "center":
                            xCoord = xCenter;
                            break;
                        case "left":
                            xCoord = rectLeft;
                            break;
                        case "right":
                            xCoord = rectRight;
                            break;
                    }
                    switch (valignment)
                    {
                        case "center":
                            yCoord = yCenter + offsetForFont;
                            break;
                        case "top":
                            // Top places the baseline twice the offset plus one pixel below the
                            // top edge, so an offset of 4 puts it 9 pixels down.
                            yCoord = rectTop + offsetForFont * 2 + 1;
                            break;
                        case "bottom":
                            yCoord = rectBottom;
                            break;
                    }
                    break;
                // After the 90-degree turn the box's vertical range becomes x and its horizontal
                // range, measured from the right edge, becomes y, hence bmpWidth − 1 − xCenter for
                // a vertical center.
                case 90:
                    switch (halignment)
                    {
                        case "center":
                            xCoord = yCenter;
                            break;
                        case "left":
                            xCoord = rectTop;
                            break;
                        case "right":
                            xCoord = rectBottom;
                            break;
                    }
                    switch (valignment)
                    {
                        case "center":
                            yCoord = bmpWidth - 1 - xCenter + offsetForFont + 1;
                            break;
                        case "top":
                            yCoord = bmpWidth - 1 - rectRight + offsetForFont * 2 + 2;
                            break;
                        case "bottom":
                            yCoord = bmpWidth - 1 - rectLeft;
                            break;
                    }
                    break;
                case 180:
                    switch (halignment)
                    {
                        case "center":
                            // At 180 degrees both axes are mirrored: on a 296-wide bitmap a box
                            // with X=10 and Width=100 centered gives x = 295 − 60 = 235.
                            xCoord = bmpWidth - 1 - (xCenter);
                            break;
                        case "left":
                            xCoord = bmpWidth - 1 - (rectRight);
                            break;
                        case "right":
                            xCoord = bmpWidth - 1 - (rectLeft);
                            break;
                    }
                    switch (valignment)
                    {
                        case "center":
                            yCoord = bmpHeight - 1 - (yCenter) + offsetForFont + 1;
                            break;
                        case "top":
                            yCoord = bmpHeight - 1 - (rectBottom) + offsetForFont * 2 + 1;
                            break;
                        case "bottom":
                            yCoord = bmpHeight - 1 - (rectTop);
                            break;
                    }
                    break;
                case 270:
                    // At 270 degrees x runs up from the bottom edge and y follows the box's
                    // horizontal range directly.
                    switch (halignment)
                    {
                        case "center":
                            xCoord = bmpHeight - 1 - (yCenter);
                            break;
                        case "left":
                            xCoord = bmpHeight - 1 - (rectBottom);
                            break;
                        case "right":
                            xCoord = bmpHeight - 1 - (rectTop);
                            break;
                    }
                    switch (valignment)
                    {
                        case "center":
                            yCoord = xCenter + offsetForFont;
                            break;
                        case "top":
                            yCoord = rectLeft + offsetForFont * 2 + 1;
                            break;
                        case "bottom":
                            yCoord = rectRight;
                            break;
                    }
                    break;
            }

            return new SKPoint(xCoord, yCoord);
        }

        /// <summary>
        /// Draws and renders a single text object within a template
        /// </summary>
        private static void DrawText(EslText eslText, bool isTimeStamp, string Comment, bool preview, bool render, object[] row, EslLink link, bool Opaque, SKColor BackGroundBrush, EslImageInfo EslInfo, ref SKCanvas gImage)
        {
            if (eslText != null)
            {
                // The canvas clip bounds give the bitmap size that the rotation steps pivot
                // around.
                int bmpWidth = (int) gImage.LocalClipBounds.Width;
                int bmpHeight = (int) gImage.LocalClipBounds.Height;

                string cell_content = null;


                if (isTimeStamp)
                {
                    // For LastUpdate, Content is a date format and Comment an optional date text
                    // with fields; a comment that does not parse as a date falls back to now.
                    cell_content = ParseString(eslText.Content, row, EslInfo);
                    DateTime dateTime = DateTime.Now;
                    try
                    {
                        if (!string.IsNullOrEmpty(Comment) && !DateTime.TryParse(ParseString(Comment, row, EslInfo), out dateTime))
                        {
                            dateTime = DateTime.Now;
                        }
                    }
                    catch
                    {
                    }

                    if (string.IsNullOrEmpty(cell_content))
                    {
                        // An empty format uses "yyyy-MM-dd hh:mm", where hh is the 12-hour clock;
                        // an invalid format falls back to the same string.
                        cell_content = dateTime.ToString(@"yyyy-MM-dd hh:mm");
                    }
                    else
                    {
                        try
                        {
                            cell_content = dateTime.ToString(cell_content);
                        }
                        catch
                        {
                            cell_content = dateTime.ToString(@"yyyy-MM-dd hh:mm");
                        }
                    }
                }
                else
                {
                    if (preview || render)
                    {
                        // Calendar rows carry the event at index 2 and the calendar name at index
                        // 3; a CAL_NAME content comes straight from row[3], other content is
                        // expanded with Comment as the date format.
                        if (row != null && row.Length >= 3 && row[2] is CalendarEvent)
                        {
                            if (eslText.Content.ToUpper().Equals("CAL_NAME"))
                            {
                                cell_content = row[3].ToString();
                            }
                            else
                            {
                                cell_content = ParseCalendarString(eslText.Content, Comment, (CalendarEvent) row[2], EslInfo);
                            }
                        }
                        else
                        {
                            cell_content = ParseString(eslText.Content, row, EslInfo);
                        }
                    }

                    try
                    {
                        // A Comment starting with '@' lists regex pairs as
                        // @pattern@replacement@...; each pattern is applied in turn, and an
                        // unpaired last pattern deletes its matches. "@,@." turns "1,50" into
                        // "1.50". Replacements are unescaped, so "\n" inserts a line break; an
                        // invalid pattern stops the filtering.
                        if (cell_content != null && !string.IsNullOrEmpty(Comment) && Comment.StartsWith("@"))
                        {
                            // This is a post processing filter
                            Comment = ParseString(Comment, row, EslInfo);
                            string[] filter = Comment.Substring(1).Split('@');
                            for (int i = 0; i < filter.Length; i += 2)
                            {
                                if (i + 1 == filter.Length)
                                {
                                    cell_content = Regex.Replace(cell_content, filter[i], "");
                                }
                                else
                                {
                                    cell_content = Regex.Replace(cell_content, filter[i], Regex.Unescape(filter[i + 1]));
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                }

                // An empty preview text becomes "|" so the box still shows a mark.
                if (preview && string.IsNullOrEmpty(cell_content))
                {
                    cell_content = "|";
                }

                try
                {
                    // Style words after the first space in Font.Type override Bold and Italic, so
                    // "Arial Black Italic" sets weight Black and slant Italic. Numeric words are
                    // skipped because Enum.TryParse would accept them as raw values.
                    SKFontStyleWeightExt fontWeight = eslText.Font.Bold == 0 ? SKFontStyleWeightExt.Normal : SKFontStyleWeightExt.Bold;
                    SKFontStyleWidthExt fontWidth = SKFontStyleWidthExt.Normal;
                    SKFontStyleSlant fontStyle = eslText.Font.Italic == 0 ? SKFontStyleSlant.Upright : SKFontStyleSlant.Italic;

                    if (eslText.Font.Type.IndexOf(' ') > 0)
                    {
                        string[] parameters = eslText.Font.Type.Substring(eslText.Font.Type.IndexOf(' ') + 1).Split(' ');
                        foreach (string p in parameters)
                        {
                            if (!int.TryParse(p, out _))
                            {
                                if (Enum.TryParse(p, out SKFontStyleWeightExt w))
                                {
                                    fontWeight = w;
                                }

                                if (Enum.TryParse(p, out SKFontStyleWidthExt wd))
                                {
                                    fontWidth = wd;
                                }

                                if (Enum.TryParse(p, out SKFontStyleSlant s))
                                {
                                    fontStyle = s;
                                }
                            }
                        }
                    }

                    SKFontStyle fontStyleSKFontStyle = new SKFontStyle((SKFontStyleWeight) fontWeight, (SKFontStyleWidth) fontWidth, fontStyle);
                    
                    // Try and load our custom typeface
                    SKTypeface typeface = null;

                    try
                    {
                        string fontName = eslText.Font.Type;
                        string fontStyleName = "";

                        // Falls back in steps: the exact family, then a substitute family from
                        // SystemHelper, then a font file. Skia returns a default typeface for a
                        // missing family, which the FamilyName comparisons detect.
                        typeface = SKTypeface.FromFamilyName(eslText.Font.Type, fontStyleSKFontStyle);
                        if (!typeface.FamilyName.Equals(eslText.Font.Type))
                        {
                            // Find a substitute, but share the style
                            fontName = SystemHelper.GetFontFamily(eslText.Font.Type, out fontStyleName);
                            typeface = SKTypeface.FromFamilyName(fontName, fontStyleSKFontStyle);
                        }

                        if (!typeface.FamilyName.Equals(fontName))
                        {
                            // Try and load the font from the file
                            string file = SystemHelper.GetFontFile(eslText.Font.Type, eslText.Font.Bold == 1, eslText.Font.Italic == 1);
                            if (file != null)
                            {
                                typeface = SKTypeface.FromFile(file);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine("Error loading font: " + ex.Message);
                        typeface = SKTypeface.FromFamilyName(eslText.Font.Type, fontStyleSKFontStyle);
                    }

                    // Text is sized three points above Font.Size before fitting.
                    SKFont rFont = new SKFont(typeface, eslText.Font.Size + 3, 1, 0);

                    using (SKPaint rBrush = new SKPaint()
                    {
                        IsAntialias = false
                    })
                    {
                        SKColor tgtColor = ParseColor(eslText.Color, row, link, Opaque ? eslText.Opacity : 75);

                        if (preview && !render)
                        {
                            rBrush.Color = SKColors.Gray;
                        }
                        else
                        {
                            rBrush.Color = tgtColor;
                        }

                        // Receives the measured line height from FindFont and becomes the line
                        // advance; until then it holds the box height.
                        int heigth = eslText.Height;

                        if (!string.IsNullOrWhiteSpace(cell_content))
                        {
                            int length = cell_content.Length;

                            using (SKFont tempFont = new SKFont(typeface, eslText.Font.Size + 3, 1, 0))
                            {
                                // The fitting box is the object box with width and height swapped
                                // for 90 and 270, so it matches the turned text direction.
                                SKRect rect = new SKRect(0, 0, (eslText.Rotation % 180) == 0 ? eslText.Width : eslText.Height, (eslText.Rotation % 180) == 0 ? eslText.Height : eslText.Width);
                                rFont = FindFont(cell_content, rect, eslText.Lines, eslText.ShrinkToFit > 0, tempFont, rBrush, ref heigth, out length);
                            }

                            rFont.Typeface = typeface;

                            EslVariant eslVariant = link?.eVariant ?? EslVariant.UNKNOWN;
                            // Panels with fewer than 8 bits per pixel get aliased glyph edges, so
                            // no intermediate gray pixels are produced.
                            if (eslVariant.Bpp < 8)
                            {
                                rFont.Edging = SKFontEdging.Alias;
                            }

                            // Turns the shared canvas for this object; the matching switch after
                            // drawing applies the inverse transform so later objects draw
                            // unrotated.
                            switch (eslText.Rotation)
                            {
                                case 90:
                                    gImage.Translate(bmpWidth, 0);
                                    gImage.RotateDegrees(90);
                                    break;
                                case 180:
                                    gImage.RotateDegrees(180, bmpWidth / 2, bmpHeight / 2);
                                    break;
                                case 270:
                                    gImage.Translate(0, bmpHeight);
                                    gImage.RotateDegrees(270);
                                    break;
                                default:
                                    // Any other rotation is written back to the object as 0.
                                    eslText.Rotation = 0;
                                    break;
                            }

                            // Proper text positioning
                            SKPoint newCoordinates = CalculateAlignedTextCoordinates(eslText, bmpWidth, bmpHeight, rFont);
                            string halignment = eslText.HAlignment;
                            SKTextAlign textHAlign = SKTextAlign.Left;
                            if (!string.IsNullOrEmpty(halignment))
                            {
                                halignment = halignment.ToLower();
                                if (halignment.Contains("center"))
                                {
                                    textHAlign = SKTextAlign.Center;
                                }
                                else if (halignment.Contains("right"))
                                {
                                    textHAlign = SKTextAlign.Right;
                                }
                            }

                            // Apply our vertical alignment modifiers
                            halignment = eslText.VAlignment;
                            // Wraps at the character width chosen by FindFont; WordWrap also
                            // splits at newlines already in the text.
                            var lines_of_text = WordWrap(cell_content, length);
                            int textorigin = 0;
                            if (!string.IsNullOrEmpty(halignment))
                            {
                                halignment = halignment.ToLower();
                                if (halignment.Contains("center"))
                                {
                                    // Center and bottom move the first baseline up by half or all
                                    // of the extra lines' height: 3 lines of height 10 with
                                    // spacing 0.4 move up 14 for center and 28 for bottom.
                                    textorigin -= (int)(((lines_of_text.Count() - 1) * heigth) * (1+ LineSpacing)) /2;
                                }
                                else if (halignment.Contains("bottom"))
                                {
                                    textorigin -= (int)(((lines_of_text.Count() - 1) * heigth) * (1 + LineSpacing));
                                }
                            }

                            // Display each line/row of text
                            foreach (var text in lines_of_text)
                            {
                                gImage.DrawText(text, newCoordinates.X, newCoordinates.Y + textorigin, textHAlign, rFont, rBrush);
                                // Each line advances by the height times 1 + LineSpacing, 14
                                // pixels for height 10.
                                textorigin += (int)(heigth * (1 + LineSpacing));
                            }

                            switch (eslText.Rotation)
                            {
                                case 90:
                                    gImage.Translate(0, bmpWidth);
                                    gImage.RotateDegrees(270);
                                    break;
                                case 180:
                                    gImage.RotateDegrees(180, bmpWidth / 2, bmpHeight / 2);
                                    break;
                                case 270:
                                    gImage.Translate(bmpHeight, 0);
                                    gImage.RotateDegrees(90);
                                    break;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    EslController.LogException(e.Message);
                }
            }
        }

        /// <summary>
        /// Draws a one or two-dimensional barcode as part of a template
        /// </summary>
        private static void DrawBarcode(EslBarcode eslBarcode, string Comment, bool preview, bool render, object[] row, EslLink link, bool Opaque, SKColor BackGroundColor, EslImageInfo EslInfo, ref SKCanvas gImage)
        {
            if (eslBarcode != null && eslBarcode.Content != null)
            {
                string tgtStr = ParseString(eslBarcode.Content, row, EslInfo);
                // If the content is still the literal %MAC% or %UMAC% tag after expansion, a fixed
                // literal is encoded instead.
                if (tgtStr?.ToUpper().Equals("%MAC%") == true || tgtStr?.ToUpper().Equals("%UMAC%") == true)
                {
                    tgtStr = "B2401234";
                }

                try
                {
                    // Same '@' regex filter list as in DrawText, except that replacements are used
                    // without unescaping.
                    if (tgtStr != null && !string.IsNullOrEmpty(Comment) && Comment.StartsWith("@"))
                    {
                        // This is a post processing filter
                        Comment = ParseString(Comment, row, EslInfo);
                        string[] filter = Comment.Substring(1).Split('@');
                        for (int i = 0; i < filter.Length; i += 2)
                        {
                            if (i + 1 == filter.Length)
                            {
                                tgtStr = Regex.Replace(tgtStr, filter[i], "");
                            }
                            else
                            {
                                tgtStr = Regex.Replace(tgtStr, filter[i], filter[i + 1]);
                            }
                        }
                    }
                }
                catch
                {
                }

                try
                {
                    if (preview || render)
                    {
                        // Holds the symbology to encode, or null when none fits the content.
                        BarcodeType? color = (BarcodeType) eslBarcode.Type;

                        // automatically parse input data to fit best barcode type, if default EAN_UPC is chosen
                        if (tgtStr == null)
                        {
                            // Null content jumps to the catch below, which draws it as text in
                            // previews or logs the failure.
                            throw new FormatException();
                        }

                        switch ((BarcodeType) eslBarcode.Type)
                        {
                            // EAN_UPC chooses by length: 2 and 5 digits become UPC supplements, 7
                            // or 8 EAN8, 9 to 12 UPCA padded with leading zeros to 12, and 13
                            // EAN13, so "12345678901" becomes UPCA "012345678901". Other lengths
                            // leave no symbology.
                            case BarcodeType.EAN_UPC:
                                switch (tgtStr?.Length)
                                {
                                    case 2:
                                        color = BarcodeType.UPC_SUPPLEMENTAL_2DIGIT;
                                        break;
                                    case 5:
                                        color = BarcodeType.UPC_SUPPLEMENTAL_5DIGIT;
                                        break;
                                    case 7:
                                    case 8:
                                        color = BarcodeType.EAN8;
                                        break;
                                    case 9:
                                    case 10:
                                    case 11:
                                    case 12:
                                        color = BarcodeType.UPCA;
                                        tgtStr = tgtStr.PadLeft(12, '0');
                                        break;
                                    case 13:
                                        color = BarcodeType.EAN13;
                                        break;
                                    default:
                                        color = null;
                                        break;
                                }
                                break;
                            // Explicit types pad short numbers with leading zeros within a length
                            // window; EAN13 accepts 8 to 12 digits and pads "123456789" to
                            // "0000123456789".
                            case BarcodeType.UPCA:
                                if (tgtStr.Length >= 8 && tgtStr.Length < 12)
                                {
                                    tgtStr = tgtStr.PadLeft(12, '0');
                                }
                                break;
                            case BarcodeType.UPCE:
                                if (tgtStr.Length >= 4 && tgtStr.Length < 7)
                                {
                                    tgtStr = tgtStr.PadLeft(7, '0');
                                }
                                break;
                            case BarcodeType.EAN13:
                                if (tgtStr.Length >= 8 && tgtStr.Length < 13)
                                {
                                    tgtStr = tgtStr.PadLeft(13, '0');
                                }
                                break;
                            case BarcodeType.EAN8:
                                if (tgtStr.Length >= 6 && tgtStr.Length < 8)
                                {
                                    tgtStr = tgtStr.PadLeft(8, '0');
                                }
                                break;
                        }

                        // set initial canvas width and height
                        int width = eslBarcode.Width;
                        int height = eslBarcode.Height;
                        SKEncodedOrigin origin = SKEncodedOrigin.LeftTop;
                        // Quarter turns encode the barcode into a swapped box and rotate it
                        // afterwards, so it fills the object box once turned.
                        switch (eslBarcode.Rotation)
                        {
                            case 90:
                                width = eslBarcode.Height;
                                height = eslBarcode.Width;
                                origin = SKEncodedOrigin.RightTop;
                                break;
                            case 180:
                                origin = SKEncodedOrigin.BottomRight;
                                break;
                            case 270:
                                width = eslBarcode.Height;
                                height = eslBarcode.Width;
                                origin = SKEncodedOrigin.LeftBottom;
                                break;
                        }

                        // With no color (Empty, as for the white index) bars are black on the page
                        // background; with a color the color fills the background and the bars
                        // take the page background color.
                        var tgtColor = ParseColor(eslBarcode.Color, row, link);
                        SKColor background = tgtColor == SKColors.Empty ? BackGroundColor : tgtColor;
                        SKColor foreground = tgtColor == SKColors.Empty ? SKColors.Black : BackGroundColor;

                        // Non-opaque renders fade only the part that differs from the page: the
                        // colored background, or the black bars.
                        if (!Opaque)
                        {
                            if (tgtColor != SKColors.Empty)
                            {
                                background = background.WithAlpha(80);
                            }

                            if (tgtColor == SKColors.Empty)
                            {
                                foreground = foreground.WithAlpha(80);
                            }
                        }

                        if (color != null)
                        {
                            SKBitmap barcodeBitmap = BarcodeFactory.Encode((BarcodeType) color, tgtStr, background, foreground, width, height);

                            // Rotates the encoded bitmap by the origin chosen above;
                            // ChangeOrientation disposes the unrotated one.
                            barcodeBitmap = ChangeOrientation(barcodeBitmap, origin);

                            using (SKPaint drawPaint = new SKPaint())
                            {
                                gImage.DrawBitmap(barcodeBitmap, new SKPoint(eslBarcode.X, eslBarcode.Y), drawPaint);
                            }

                            barcodeBitmap.Dispose();
                        }
                        else if (preview)
                        {
                            DrawText(eslBarcode, false, "", true, render, row, link, Opaque, BackGroundColor, EslInfo, ref gImage);
                        }
                    }
                }
                catch (Exception e)
                {
                    if (preview)
                    {
                        DrawText(eslBarcode, false, "", true, render, row, link, Opaque, BackGroundColor, EslInfo, ref gImage);
                    }
                    else
                    {
                        // Real renders log and skip the barcode instead of failing the whole page.
                        EslController.LogMessage("Barcode rendering failed: " + e.Message);
                    }
                }
            }
        }

        private static void DrawSection(EslSection eslSection, bool preview, bool Opaque, SKColor BackGroundColor, ref SKCanvas gImage)
        {
            if (eslSection != null)
            {
                // sections are only drawn for previews
                if (preview)
                {
                    // Previews only: a purple frame across the full canvas width over the
                    // section's vertical range, regardless of X and Width, with the section id
                    // printed near its top-left.
                    SKRect r = new SKRect(0,
                            eslSection.Y,
                            (float)(gImage.LocalClipBounds.Width - 3),
                            eslSection.Y + eslSection.Height - 1);

                    using (SKPaint paint = new SKPaint()
                    {
                        Style = SKPaintStyle.Stroke,
                        StrokeWidth = 1,
                        Color = SKColors.Purple
                    })
                    {
                        gImage.DrawRect(r, paint);
                    }

                    EslText text = new EslText()
                    {
                        X = 3,
                        Y = (short)(eslSection.Y + 3),
                        Width = (short)(gImage.LocalClipBounds.Width - 1),
                        Height = (eslSection.Height),
                        Color = "#800080",
                        Content = eslSection.Content,
                        HAlignment = @"left",
                        VAlignment = @"top",
                        Font = new EslFont
                        {
                            Size = 13,
                            Type = "Arial",
                            Bold = 1
                        }
                    };

                    DrawText(text, false, null, false, true, null, null, Opaque, BackGroundColor, null, ref gImage);
                }
            }
        }

        /// <summary>
        /// Recolors the yellow pixels of an embedded LED icon to the given color and draws it.
        /// Previews size the object to the icon; real renders draw it at alpha 60 and build LED
        /// settings. Returns true only when settings were produced.
        /// </summary>
        private static bool DrawLeds(EslLeds eslLeds, SKColor color, bool preview, bool render, EslImageInfo EslInfo, out EslLedSettings ledSettings, ref SKCanvas gImage)
        {
            ledSettings = null;
            if (eslLeds == null)
            {
                return false;
            }

            Assembly myAssembly = typeof(EslController).GetTypeInfo().Assembly;
            using (SKBitmap ledBitmap = SKBitmap.Decode(myAssembly.GetManifestResourceStream("Mivanix.EslControl.Resources.led_20X19.gif")))
            {
                // Only pixels that are exactly yellow are replaced.
                for (int i = 0; i < ledBitmap.Width; i++)
                {
                    for (int j = 0; j < ledBitmap.Height; j++)
                    {
                        if (ledBitmap.GetPixel(i, j) == SKColors.Yellow)
                        {
                            ledBitmap.SetPixel(i, j, color);
                        }
                    }
                }

                if (preview)
                {
                    // set size according the bitmap
                    eslLeds.Width = (Int16) ledBitmap.Width;
                    eslLeds.Height = (Int16) ledBitmap.Height;

                    gImage.DrawBitmap(ledBitmap,
                        new SKRect(
                            eslLeds.X,
                            eslLeds.Y,
                            eslLeds.X + eslLeds.Width,
                            eslLeds.Y + eslLeds.Height));
                }
                else if (render)
                {
                    using (SKPaint paint = new SKPaint())
                    {
                        paint.Color = SKColors.Black.WithAlpha(60);

                        gImage.DrawBitmap(ledBitmap,
                            new SKRect(
                                eslLeds.X,
                                eslLeds.Y,
                                eslLeds.X + eslLeds.Width,
                                eslLeds.Y + eslLeds.Height), paint);

                    }

                    // Mode 1 gives On, 2 Flash and 3 SOS; other modes leave no mode flags.
                    EslLedMode mode = 0;
                    EslLedColor ledColor = 0;
                    switch (eslLeds.Mode)
                    {
                        case 1:
                            mode |= EslLedMode.NLed1On;
                            break;
                        case 2:
                            mode |= EslLedMode.NLed1Flash;
                            break;
                        case 3:
                            mode = EslLedMode.NLed1Sos;
                            break;
                    }

                    // Channel flags follow the display color: Orange sets Red and Green, White
                    // sets all three, and LightGray, used for mode 3, sets none.
                    if (color == SKColors.Red || color == SKColors.Orange || color == SKColors.Magenta || color == SKColors.White)
                    {
                        ledColor |= EslLedColor.Red;
                    }

                    if (color == SKColors.LightGreen || color == SKColors.Orange || color == SKColors.Cyan || color == SKColors.White)
                    {
                        ledColor |= EslLedColor.Green;
                    }

                    if (color == SKColors.DeepSkyBlue || color == SKColors.Magenta || color == SKColors.Cyan || color == SKColors.White)
                    {
                        ledColor |= EslLedColor.Blue;
                    }

                    ledSettings = new EslLedSettings
                    {
                        Mode = mode,
                        Color = ledColor,
                        Period = eslLeds.Period,
                        FlashCount = eslLeds.FlashCount,
                        DutyCycle = (byte) eslLeds.DutyCycle,
                        Brightness = (byte) eslLeds.Brightness
                    };

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Draws the embedded NFC icon and sizes the object to it in every mode. Settings come only
        /// from a real render on a variant that has NFC and whose range is not NrfSingleProtocol,
        /// using a clone whose Content has its {fields} expanded.
        /// </summary>
        private static bool DrawNfc(EslNfcRecord eslNfc, bool preview, bool render, object[] row, EslImageInfo EslInfo, out EslNfcSettings nfcSettings, ref SKCanvas gImage)
        {
            nfcSettings = null;
            if (eslNfc == null)
            {
                return false;
            }

            Assembly myAssembly = typeof(EslController).GetTypeInfo().Assembly;
            using (SKBitmap ledBitmap = SKBitmap.Decode(myAssembly.GetManifestResourceStream("Mivanix.EslControl.Resources.nfc_20X19.png")))
            {
                // set size according the bitmap
                eslNfc.Width = (Int16) ledBitmap.Width;
                eslNfc.Height = (Int16) ledBitmap.Height;

                if (preview)
                {
                    gImage.DrawBitmap(ledBitmap,
                        new SKRect(
                            eslNfc.X,
                            eslNfc.Y,
                            eslNfc.X + eslNfc.Width,
                            eslNfc.Y + eslNfc.Height));
                }
                else if (render)
                {
                    using (SKPaint paint = new SKPaint())
                    {
                        // Alpha 60 for an unknown variant or a variant with usable NFC, 10
                        // otherwise, so unsupported records look faint.
                        paint.Color = SKColors.Black.WithAlpha((EslInfo?.Variant ?? EslVariant.UNKNOWN) == EslVariant.UNKNOWN || EslInfo.Variant.HasNfc && EslInfo.Variant.Range != RangeVariant.NrfSingleProtocol ? (byte) 60 : (byte) 10);

                        gImage.DrawBitmap(ledBitmap,
                            new SKRect(
                                eslNfc.X,
                                eslNfc.Y,
                                eslNfc.X + eslNfc.Width,
                                eslNfc.Y + eslNfc.Height), paint);
                    }

                    if ((EslInfo?.Variant ?? EslVariant.UNKNOWN).HasNfc && (EslInfo?.Variant ?? EslVariant.UNKNOWN).Range != RangeVariant.NrfSingleProtocol)
                    {
                        EslNfcRecord cloned = eslNfc.Clone();
                        cloned.Content = ParseUrlString(eslNfc.Content, row, EslInfo);
                        nfcSettings = cloned.ToNfcSettings();
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Draws the embedded button icon, recolored from IndicateOkOptions through the LED color
        /// table, so option 2 becomes LED color 1, LightGreen. The object is sized to the icon in
        /// every mode; settings come only from a real render on a variant that has a button.
        /// </summary>
        private static bool DrawButton(EslButton eslButton, bool preview, bool render, object[] row, EslImageInfo EslInfo, out EslButtonSettings buttonSettings, ref SKCanvas gImage)
        {
            buttonSettings = null;
            if (eslButton == null)
            {
                return false;
            }

            Assembly myAssembly = typeof(EslController).GetTypeInfo().Assembly;
            using (SKBitmap buttonBitmap = SKBitmap.Decode(myAssembly.GetManifestResourceStream("Mivanix.EslControl.Resources.button_20x20.gif")))
            {
                //Work around to set the static button color for display. Has no bearing on anything else as the indicates are rendered onto the ESLs RTOS 
                int indicateColor = eslButton.IndicateOkOptions == 0 ? 7 
                                            : eslButton.IndicateOkOptions == 3 ? 3 
                                            : eslButton.IndicateOkOptions == 4 ? 2
                                            : eslButton.IndicateOkOptions -1;
                SKColor tgtColor = EslImgLayout.EslObject.StringToColor(indicateColor.ToString(), true);
                for (int i = 0; i < buttonBitmap.Width; i++)
                {
                    for (int j = 0; j < buttonBitmap.Height; j++)
                    {
                        if (buttonBitmap.GetPixel(i, j) == SKColors.Yellow)
                        {
                            buttonBitmap.SetPixel(i, j, tgtColor);
                        }
                    }
                }

                // set size according the bitmap
                eslButton.Width = (Int16)buttonBitmap.Width;
                eslButton.Height = (Int16)buttonBitmap.Height;
                if (preview)
                {
                    gImage.DrawBitmap(buttonBitmap,
                        new SKRect(
                            eslButton.X,
                            eslButton.Y,
                            eslButton.X + eslButton.Width,
                            eslButton.Y + eslButton.Height));
                }
                else if (render)
                {
                    using (SKPaint paint = new SKPaint())
                    {
                        // Alpha 60 for an unknown variant or one with a button, 20 otherwise.
                        paint.Color = SKColors.Black.WithAlpha((EslInfo?.Variant ?? EslVariant.UNKNOWN) == EslVariant.UNKNOWN || EslInfo.Variant.HasButton ? (byte) 60 : (byte) 20);

                        gImage.DrawBitmap(buttonBitmap,
                            new SKRect(
                                eslButton.X,
                                eslButton.Y,
                                eslButton.X + eslButton.Width,
                                eslButton.Y + eslButton.Height), paint);
                    }

                    if ((EslInfo?.Variant ?? EslVariant.UNKNOWN).HasButton)
                    {
                        EslButton cloaned = eslButton.Clone();
                        buttonSettings = cloaned.ToButtonSettings();
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Checks whether the calendar setting of the template matches the link
        /// </summary>
        public static bool CalendarMatch(EslTemplate Template, EslLink link)
        {
            // True when the tag's calendar-link status equals the template's IsCalendar flag, so
            // calendar templates apply only to calendar-linked tags and other templates only to
            // other tags.
            return CalendarHelper.IsValidICalendarLink(link?.UniqueId, false) == Template.IsCalendar;
        }

        /// <summary>
        /// Utility method to check condition using a string like
        /// "param1Value&gt;5 and param1Value&lt;10" to evaluate the condition<br/>
        /// where "param1" is the name of the parameter in the current row of the Database with name specified
        /// with Key parameter on the xml template file.
        /// </summary>
        public static bool ParseCondition(string Condition, object[] row, EslLink link)
        {
            // A null link evaluates the condition without any tag data.
            if (link == null)
            {
                return ParseCondition(Condition, row, null, null, null);
            }

            return ParseCondition(Condition, row, link.MAC, link.UniqueId, link.Layer);
        }

        /// <summary>
        /// Utility method to check condition using a string like
        /// "param1Value&gt;5 and param1Value&lt;10" to evaluate the condition<br/>
        /// where "param1" is the name of the parameter in the current row of the Database with name specified
        /// with Key parameter on the xml template file.
        /// </summary>
        public static bool ParseCondition(string Condition, object[] row, MAC_Address mac_address, string id, string layer)
        {
            // Wraps the tag data into an EslImageInfo so tag fields such as %ID% and %L% resolve
            // in the condition.
            EslImageInfo EslInfo;
            EslInfo = new EslImageInfo
            {
                Id = id,
                Layer = layer
            };
            if (mac_address != null)
            {
                EslInfo.MAC64 = mac_address.Int64;
            }
            return ParseCondition(Condition, row, EslInfo);
        }


        /// <summary>
        /// Utility method to check condition using a string like
        /// "param1Value&gt;5 and param1Value&lt;10" to evaluate the condition<br/>
        /// where "param1" is the name of the parameter in the current row of the Database with name specified
        /// with Key parameter on the xml template file.
        /// </summary>
        public static bool ParseCondition(string Condition, object[] row, EslImageInfo EslInfo)
        {
            // A null condition always matches; an empty one matches only without a row, and with a
            // row it reaches the empty-part check below and fails.
            if (string.IsNullOrEmpty(Condition))
            {
                if (Condition == null)
                {
                    return true;
                }

                if (row == null)
                {
                    return true;
                }
            }

            // Fields are expanded first, so "%1%>5 AND %1%<10" with row[1] of 7 is evaluated as
            // "7>5 AND 7<10", which is true.
            Condition = ParseString(Condition, row, EslInfo);

            // support combined conditions and, or
            string[] comps = new string[1];
            bool and = true;
            if (!string.IsNullOrEmpty(Condition))
            {
                comps = Condition.Split(new string[] { " AND " }, StringSplitOptions.None);
                string[] orcomps = Condition.Split(new string[] { " OR " }, StringSplitOptions.None);
                // Splits on " AND " and " OR " and keeps the split with more parts, so the two
                // cannot be mixed: "A AND B OR C" is read as AND of "A" and "B OR C".
                if (comps.Length < orcomps.Length) // see which one has more elements
                {
                    and = false;
                    comps = orcomps;
                }
            }

            foreach (string c in comps)
            {
                if (c != null)
                {
                    char[] search = new char[3] { '<', '>', '=' };
                    int index;
                    if ((index = c.IndexOfAny(search)) >= 0)
                    {
                        // A part with its operator first, or last after two or more characters, is
                        // malformed: it fails an AND chain and is skipped in an OR chain.
                        if (index == 0 && c.Length > 1 || index > 1 && index == c.Length - 1)
                        {
                            if (!and)
                            {
                                continue;
                            }

                            return false;
                        }

                        string LParameter = c.Substring(0, index);
                        string RParameter = c.Substring(index + 1);

                        bool and_equal = false;
                        // A '=' right after '<' or '>' makes that comparison inclusive; a lone '='
                        // tests equality.
                        if (c[index] == '=')
                        {
                            and_equal = true;
                        }
                        else if (!string.IsNullOrEmpty(RParameter) && RParameter[0] == '=')
                        {
                            RParameter = RParameter.Substring(1);
                            and_equal = true;
                        }

                        // Numbers are parsed with the current culture, so where comma is the
                        // decimal separator "1.5" may not parse and the part falls back to string
                        // comparison.
                        if (!float.TryParse(LParameter, out float Parameter1) || !float.TryParse(RParameter, out float Parameter2))
                        {
                            if (int.TryParse(LParameter, out int Param1) && int.TryParse(RParameter, out int Param2))
                            {
                                Parameter1 = Param1;
                                Parameter2 = Param2;
                            }
                            else
                            {
                                // Strings compare with culture-sensitive CompareTo for '<' and
                                // '>'; for '=' they must be equal or match a '*' wildcard, so
                                // "ABC*" matches "ABCDEF".
                                int compare = LParameter.CompareTo(RParameter);

                                if (c[index] == '<' || c[index] == '>')
                                {
                                    bool result = false;
                                    if (c[index] == '<')
                                    {
                                        result = and_equal ? compare <= 0 : compare < 0;
                                    }
                                    else
                                    {
                                        result = and_equal ? compare >= 0 : compare > 0;
                                    }

                                    if (result)
                                    {
                                        if (and)
                                        {
                                            continue;
                                        }

                                        return true;
                                    }

                                    if (!and)
                                    {
                                        continue;
                                    }

                                    return false;
                                }

                                if (compare == 0 && !and)
                                {
                                    return true;
                                }

                                // Under OR any equal or wildcard match returns true; under AND a
                                // mismatch fails unless both sides are empty.
                                bool found = (compare == 0) || Regex.IsMatch(LParameter, WildCardToRegular(RParameter));
                                // string comparison only works if its the only condition
                                if (found && !and)
                                {
                                    return true;
                                }

                                if ((string.IsNullOrEmpty(LParameter) && string.IsNullOrEmpty(RParameter)) || found || !and)
                                {
                                    continue;
                                }

                                return false;
                            }
                        }

                        bool result2 = false;
                        switch (c[index])
                        {
                            case '<':
                                result2 = and_equal ? Parameter1 <= Parameter2 : Parameter1 < Parameter2;
                                break;
                            case '>':
                                result2 = and_equal ? Parameter1 >= Parameter2 : Parameter1 > Parameter2;
                                break;
                            case '=':
                            default:
                                result2 = Parameter1 == Parameter2;
                                break;
                        }

                        if (result2)
                        {
                            if (and)
                            {
                                continue;
                            }

                            return true;
                        }

                        if (!and)
                        {
                            continue;
                        }

                        return false;
                    }
                }

                // An empty part makes the whole condition false; a non-empty part without an
                // operator is ignored.
                if (c == null || c.Length == 0)
                {
                    return false;
                }
            }

            // True when every AND part passed, false when no OR part matched.
            return and;
        }

        /// <summary>
        /// Convert wildcard string to regex as needed
        /// </summary>
        private static string WildCardToRegular(string value)
        {
            // Escapes the pattern, turns '*' into ".*" and anchors it, so "AB*" becomes "^AB.*$";
            // other characters, including '?', match literally.
            return "^" + Regex.Escape(value).Replace("\\*", ".*") + "$";
        }

        /// <summary>
        /// Parses a color field from an image template and returns an SKColor for rendering
        /// </summary>
        /// <param name="sColor">The color string parameter</param>
        /// <param name="row">The data parameters to inject</param>
        /// <returns></returns>
        public static SKColor ParseColor(string sColor, object[] row)
        {
            // Convenience overload without tag or opacity, so the colors of the 7-color table are
            // used.
            return ParseColor(sColor, row, null);
        }

        /// <summary>
        /// Parses a color field from an image template and returns an SKColor for rendering
        /// </summary>
        /// <param name="sColor">The color string parameter</param>
        /// <param name="row">The data parameters to inject</param>
        /// <param name="Link">The ESL tag containing static image parameters, null for preview.</param>
        public static SKColor ParseColor(string sColor, object[] row, EslLink Link, int? opacity = null)
        {
            // Numbers index the variant's lookup table, or the 7-color table for an unknown
            // variant. Without opacity a white entry returns Empty, which callers treat as the
            // background; with opacity the entry takes that alpha, so "2" with 75 gives entry 2 at
            // alpha 75. Other text is expanded, parsed as HTML and quantized to the table.
            EslVariant eslVariant = Link?.eVariant ?? EslVariant.UNKNOWN;

            // Color string should always exist
            if (String.IsNullOrEmpty(sColor))
            {
                // An empty color is treated as index 1.
                sColor = "1";
            }

            // Trim spaces
            sColor = sColor.Trim();

            // Is the color string a valid number like "2"?
            var colorlist = (eslVariant != EslVariant.UNKNOWN ? eslVariant.ColorInfo : ColorVariant.EPD_7C).ColorLookupTable;
            if (Int32.TryParse(sColor, out int color) && color < colorlist.Count)
            {
                SKColor returnable = colorlist[color];
                if (returnable == SKColors.White && !opacity.HasValue)
                {
                    return SKColors.Empty;
                }

                if (!opacity.HasValue)
                {
                    return returnable;
                }

                return returnable.WithAlpha((byte)opacity.Value);
            }

            // Well, it's not a number, try and incorporate a variable field
            if (sColor != "1") 
            {
                // Any exception while expanding, parsing or quantizing falls through to the white
                // result below.
                try
                {

                    sColor = ParseString(sColor, row, null, null, null);
                    SKColor parsedColor = MonoQuantizer.QuantizeColor(FromHtml(sColor), colorlist);

                    // Opacity
                    return opacity is null ? parsedColor : parsedColor.WithAlpha((byte) opacity.Value);
                }
                catch
                {
                }
            }

            // Special case for white
            if (opacity.GetValueOrDefault(255) != 255)
            {
                // Fallback for unparsable text: light gray with the requested alpha when opacity
                // is below 255, otherwise opaque white.
                return new SKColor(233, 233, 233, (byte) (opacity.GetValueOrDefault(255)));
            }

            return SKColors.White; // an opaque white
        }

        /// <summary>
        /// Converts HTML color string (#RGB, #RRGGBB) to readable SKColor struct
        /// </summary>
        /// <param name="htmlColor">HTML color to be converted (html formatted color string)</param>
        /// <returns>SKColor structure containing the color information passed</returns>
        public static SKColor FromHtml(string htmlColor)
        {
            // Only "#RGB" and "#RRGGBB" are parsed, and alpha is always 255; "#F80" doubles each
            // digit to (255, 136, 0). Other text returns SKColor.Empty, and invalid hex digits
            // make Convert.ToByte throw FormatException.
            SKColor color = SKColor.Empty;
            if (htmlColor == null || htmlColor.Length == 0)
            {
                return color;
            }

            if (htmlColor[0] == '#')
            {
                if (htmlColor.Length == 7 || htmlColor.Length == 4)
                {
                    if (htmlColor.Length == 7)
                    {
                        color = new SKColor(
                            Convert.ToByte(htmlColor.Substring(1, 2), 16),
                            Convert.ToByte(htmlColor.Substring(3, 2), 16),
                            Convert.ToByte(htmlColor.Substring(5, 2), 16));
                    }
                    else
                    {
                        string r = Char.ToString(htmlColor[1]);
                        string g = Char.ToString(htmlColor[2]);
                        string b = Char.ToString(htmlColor[3]);
                        color = new SKColor(
                            Convert.ToByte(r + r, 16),
                            Convert.ToByte(g + g, 16),
                            Convert.ToByte(b + b, 16));
                    }
                }
            }

            return color;
        }

        /// <summary>
        /// Parses a string for known tags
        /// </summary>
        /// <param name="content">The string to search for tags </param>
        /// <param name="row">An array of data parameters used to populate the tags</param>
        /// <param name="mac_address">The mac_address of the current ESL tag used for populating tags</param>
        /// <param name="id">The unique id of the current ESL tag</param>
        /// <param name="layer">The active layer of the template image</param>
        /// <returns>A new string with known tags anyway replaced with their actuals value</returns>
        public static string ParseString(string content, object[] row, string mac_address, string id, string layer)
        {
            // mac_address is stored as Label, which the %M% tag reads.
            EslImageInfo EslInfo = new EslImageInfo
            {
                Label = mac_address,
                Variant = new EslVariant(EslVariant.UNKNOWN),
                Id = id,
                Layer = layer
            };

            return ParseString(content, row, EslInfo);
        }

        /// <summary>
        /// Parses a string for known tags
        /// </summary>
        /// <param name="content">The string to search for tags</param>
        /// <param name="row">An array of data parameters used to populate the tags</param>
        /// <param name="Link">The ESL tag using this template</param>
        /// <returns>A new string with known tags anyway replaced with their actuals value</returns>
        public static string ParseString(string content, object[] row, EslLink Link)
        {
            // Link must not be null; its MAC, variant, id and layer feed the tag fields.
            EslImageInfo EslInfo = new EslImageInfo
            {
                MAC = Link.MAC,
                Variant = Link.eVariant,
                Id = Link.UniqueId,
                Layer = Link.Layer
            };

            return ParseString(content, row, EslInfo);
        }

        /// <summary>
        /// Parses a string for known tags
        /// </summary>
        /// <param name="content">The string to search for tags</param>
        /// <param name="row">An array of data parameters used to populate the tags</param>
        /// <param name="EslInfo">ESL data information about the current tag, used for populating tags</param>
        /// <returns>A new string with known tags anyway replaced with their actuals value</returns>
        public static string ParseString(string content, object[] row, EslImageInfo EslInfo)
        {
            // Scans for %name% pairs left to right, replacing known names through ReplaceField and
            // keeping unknown ones with their percent signs. With row {"A", "7"}, "Price %1%%c%"
            // gives "Price 7" followed by the currency symbol. content must not be null.
            string rstring = "";
            int search_idx = 0;
            while (true)
            {
                int field_start_idx = content.IndexOf('%', search_idx);
                // A '%' in the last position, or with no closing '%', is copied as is.
                if (field_start_idx < 0 || field_start_idx >= content.Length - 1)
                {
                    rstring += content.Substring(search_idx);
                    break;
                }

                rstring += content.Substring(search_idx, field_start_idx - search_idx);

                int field_end_idx = content.IndexOf('%', field_start_idx + 1);
                if (field_end_idx < 0)
                {
                    rstring += content.Substring(field_start_idx);
                    break;
                }

                string field_name = content.Substring(field_start_idx + 1, field_end_idx - 1 - field_start_idx);
                if (!ReplaceField(field_name, row, EslInfo, ref rstring))
                {
                    rstring += "%" + field_name + "%";
                }

                search_idx = field_end_idx + 1;
            }

            return rstring;
        }

        /// <summary>
        /// Same scan as ParseString with {name} delimiters; "{mac}" resolves through the MAC
        /// reserved word and unknown names keep their braces.
        /// </summary>
        public static string ParseUrlString(string content, object[] row, EslImageInfo EslInfo)
        {
            string rstring = "";
            int search_idx = 0;
            while (true)
            {
                int field_start_idx = content.IndexOf('{', search_idx);
                if (field_start_idx < 0 || field_start_idx >= content.Length - 1)
                {
                    rstring += content.Substring(search_idx);
                    break;
                }

                rstring += content.Substring(search_idx, field_start_idx - search_idx);

                int field_end_idx = content.IndexOf('}', field_start_idx + 1);
                if (field_end_idx < 0)
                {
                    rstring += content.Substring(field_start_idx);
                    break;
                }

                string field_name = content.Substring(field_start_idx + 1, field_end_idx - 1 - field_start_idx);
                if (!ReplaceField(field_name, row, EslInfo, ref rstring))
                {
                    rstring += "{" + field_name + "}";
                }

                search_idx = field_end_idx + 1;
            }

            return rstring;
        }

        /// <summary>
        /// Parses a string for known calendar tags
        /// </summary>
        /// <param name="content">The string to search for tags</param>
        /// <param name="comment">Format string used for date and time values</param>
        /// <param name="calendarEvent">The calendar event used for populating tags</param>
        /// <param name="EslInfo">ESL data information about the current tag</param>
        /// <returns>A new string with known tags anyway replaced with their actuals value</returns>
        public static string ParseCalendarString(string content, string comment, CalendarEvent calendarEvent, EslImageInfo EslInfo)
        {
            // Same scan as ParseString, but names resolve only through CalendarWords in
            // ReplaceCalendarField, with comment as the format for dates, durations and times.
            string rstring = "";
            int search_idx = 0;
            while (true)
            {
                int field_start_idx = content.IndexOf('%', search_idx);
                if (field_start_idx < 0 || field_start_idx >= content.Length - 1)
                {
                    rstring += content.Substring(search_idx);
                    break;
                }

                rstring += content.Substring(search_idx, field_start_idx - search_idx);

                int field_end_idx = content.IndexOf('%', field_start_idx + 1);
                if (field_end_idx < 0)
                {
                    rstring += content.Substring(field_start_idx);
                    break;
                }

                string field_name = content.Substring(field_start_idx + 1, field_end_idx - 1 - field_start_idx);
                if (!ReplaceCalendarField(field_name, comment, calendarEvent, EslInfo, ref rstring))
                {
                    rstring += "%" + field_name + "%";
                }

                search_idx = field_end_idx + 1;
            }

            return rstring;
        }

        /// <summary>
        /// Lookup order: reserved words from EslInfo by reflection, calendar words when row[2] is a
        /// CalendarEvent, then %c% for the currency symbol, %unlinked% for the unlinked id, and
        /// finally a row index. Names are matched without case. Without EslInfo the first two steps
        /// are skipped.
        /// </summary>
        private static bool ReplaceField(string field, object[] row, EslImageInfo EslInfo, ref string rstring)
        {
            object value = null;
            bool found = false;

            if (EslInfo != null)
            {
                for (int i = 0; i < ReservedWords.Length; i = i + 2)
                {
                    if (ReservedWords[i].Equals(field.ToUpper()))
                    {
                        found = true;
                        value = ReflectionHelper.GetPropertyValue(EslInfo, ReservedWords[i + 1]);
                        break;
                    }
                }

                if (!found && row != null && row.Length >= 3 && row[2] is CalendarEvent)
                {
                    for (int i = 0; i < CalendarWords.Length; i = i + 2)
                    {
                        if (CalendarWords[i].Equals(field.ToUpper()))
                        {
                            if (field.ToUpper().Equals("CAL_NAME"))
                            {
                                value = row[3].ToString();
                                found = true;
                                break;
                            }
                            found = true;
                            value = CalendarHelper.GetCalendarPropertyValue((CalendarEvent) row[2], CalendarWords[i + 1]);
                            break;
                        }
                    }
                }
            }

            // A reserved or calendar name whose value is null counts as not found without trying
            // the later cases, so the caller keeps it as %name%. Floats print with two decimals in
            // invariant culture, 3.1 as "3.10".
            if (found)
            {
                if (value != null)
                {
                    if (value.GetType() == typeof(float))
                    {
                        rstring += ((float) value).ToString(@"0.00", CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        rstring += value.ToString();
                    }
                }
                else
                {
                    found = false;
                }
            }
            else if (field.ToLower().Equals("c"))
            {
                rstring += Settings.Default.CurrencySymbol;
                found = true;
            }
            else if (field.ToLower().Equals("unlinked"))
            {
                rstring += Settings.Default.UnlinkedId;
                found = true;
            }
            else if (int.TryParse(field, out int index) && row != null && index >= 0 && index < row.Length && row[index] != null)
            {
                if (row[index].GetType() == typeof(decimal))
                {
                    rstring += ((decimal) row[index]).ToString(CultureInfo.InvariantCulture);
                }
                else
                {
                    rstring += row[index].ToString();
                }

                found = true;
            }

            return found;
        }

        private static bool ReplaceCalendarField(string field, string comment, CalendarEvent calendarEvent, EslImageInfo EslInfo, ref string rstring)
        {
            object value = null;
            bool found = false;

            if (EslInfo != null)
            {
                // Matches CalendarWords without case; the loop runs on after a match, and the last
                // matching name sets the value.
                for (int i = 0; i < CalendarWords.Length; i = i + 2)
                {
                    if (CalendarWords[i].Equals(field, StringComparison.CurrentCultureIgnoreCase))
                    {
                        found = true;
                        value = CalendarHelper.GetCalendarPropertyValue(calendarEvent, CalendarWords[i + 1]);
                    }
                }
            }

            if (found)
            {
                if (value != null)
                {
                    // A blank format becomes null, giving each type's default ToString format.
                    if (string.IsNullOrWhiteSpace(comment))
                    {
                        comment = null;
                    }
                    if (value.GetType() == typeof(CalDateTime))
                    {
                        // Date-times are converted to system local time before formatting;
                        // durations become a TimeSpan measured from the event's start, and
                        // organizers print their common name.
                        rstring += CalendarHelper.ToSystemLocal((CalDateTime) value).ToString(comment);
                    }
                    else if (value.GetType() == typeof(Duration))
                    {
                        rstring += ((Duration) value).ToTimeSpan(calendarEvent.DtStart).ToString(comment);
                    }
                    else if (value.GetType() == typeof(TimeSpan))
                    {
                        rstring += ((TimeSpan) value).ToString(comment);
                    }
                    else if (value.GetType() == typeof(Organizer))
                    {
                        rstring += ((Organizer) value).CommonName;
                    }
                    else
                    {
                        rstring += value.ToString();
                    }
                }
                else
                {
                    found = false;
                }
            }

            return found;
        }

        /// <summary>
        /// Handles on unknown node error
        /// </summary>
        protected static void OnImageTemplate_UnknownNode(object sender, XmlNodeEventArgs e)
        {
            // Records rather than throws, so deserialization continues; only the last unknown node
            // survives, and its position comes from the serializer's line information.
            ParsingError = new ArgumentException("Unknown Node: '" + e.Name + "' in XML document ("
                                                 + e.LineNumber + ", " + e.LinePosition + ").");
        }

        /// <summary>
        /// Handles an unknown attribute error
        /// </summary>
        protected static void OnImageTemplate_UnknownAttribute(object sender, XmlAttributeEventArgs e)
        {
            XmlAttribute attr = e.Attr;
            // Same as the unknown-node handler, naming the attribute and its value in the message.
            ParsingError = new ArgumentException("Unknown Attribute " + attr.Name + "='" + attr.Value + "' in XML document ("
                + e.LineNumber + ", " + e.LinePosition + ").");
        }
    }
}
