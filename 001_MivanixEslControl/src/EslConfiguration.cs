/*
 * Holds a label's settings and round-trips them through an XML file with XmlSerializer. Each
 * integer timing setting uses -1 for "not set". The int property is ignored by the serializer, and
 * a string companion is what appears in the XML: -1 maps to a missing element, and a missing or
 * empty element maps back to -1. Values start from Init's defaults and are then filled from a
 * file, where a second deserialized instance is copied over, or from an EslLabel's current values;
 * SerializeToXML writes them back. File problems and unknown XML nodes or attributes are collected
 * in ParsingError and thrown from the file constructor after loading finishes.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Mivanix.EslControl
{
    [XmlRoot("EslConfiguration", IsNullable = false)]
    public class EslConfiguration
    {
            [XmlIgnore]
        public int AssociateInterval { get; set; }

        [XmlElement("AssociateInterval")]
        public string AssociateIntervalAsText
        {
            // Returning null for -1 makes XmlSerializer omit the element on save. For example, 120
            // is written as <AssociateInterval>120</AssociateInterval>, while -1 writes nothing.
            get
            {
                if (-1 == this.AssociateInterval)
                {
                    return null;
                }
                else
                {
                    return this.AssociateInterval.ToString();
                }
            }

            set
            {
                // A missing element leaves Init's -1, and an empty element also becomes -1. Any
                // other text goes through int.Parse, and a FormatException raised during
                // deserialization reaches Load wrapped in an InvalidOperationException.
                AssociateInterval = (string.IsNullOrEmpty(value) == false) ? int.Parse(value) : -1;
            }
        }

        /// <summary>
        /// PollInterval, PollTimeout and PollInfoRatio follow the same -1 and null mapping as
        /// AssociateInterval.
        /// </summary>
        [XmlIgnore]
        public int PollInterval { get; set; }

        [XmlElement("PollInterval")]
        public string PollIntervalAsText
        {
            get
            {
                if (-1 == this.PollInterval)
                {
                    return null;
                }
                else
                {
                    return this.PollInterval.ToString();
                }
            }

            set
            {
                this.PollInterval = (string.IsNullOrEmpty(value) == false) ? int.Parse(value) : -1;
            }
        }

        [XmlIgnore]
        public int PollTimeout { get; set; }

        [XmlElement("PollTimeout")]
        public string PollTimeoutAsText
        {
            get
            {
                if (-1 == this.PollTimeout)
                {
                    return null;
                }
                else
                {
                    return this.PollTimeout.ToString();
                }
            }

            set
            {
                this.PollTimeout = (string.IsNullOrEmpty(value) == false) ? int.Parse(value) : -1;
            }
        }

        [XmlIgnore]
        public int PollInfoRatio { get; set; }

        [XmlElement("PollInfoRatio")]
        public string PollInfoRatioAsText
        {
            get
            {
                if (-1 == this.PollInfoRatio)
                {
                    return null;
                }
                else
                {
                    return this.PollInfoRatio.ToString();
                }
            }

            set
            {
                this.PollInfoRatio = (string.IsNullOrEmpty(value) == false) ? int.Parse(value) : -1;
            }
        }

        public string Variant;
        public string Version;

        public string Group;
        public string Label;

        /// <summary>
        /// Init does not set this field, so a file without this element leaves it at 0.
        /// </summary>
        public uint ScanChannels;

        public EslDisplayOptionType DisplayOptions;
        public EslLedOptionType? LedOptions;
        public EslNfcOptionType? NfcOptions;
        public byte  TemperatureSetting;

        public EslConfiguration() { Init(); }
        /// <summary>
        /// Loads at once; a null or empty FileName skips loading and leaves the Init defaults
        /// without error.
        /// </summary>
        public EslConfiguration( string FileName )
        {
            // Reset before loading because Load and the unknown-node handlers only ever set it.
            // Any error found is thrown at the end of this constructor, so the caller never
            // receives a half-loaded object.
            ParsingError = null;

            Init();

            if ( !String.IsNullOrEmpty( FileName ) )
                Load( FileName );

            // Check for a file parsing error
            if ( ParsingError != null )
                throw ParsingError;
        }
        /// <summary>
        /// Copies the label's current values; a missing ScanChannels value gives 0. Group (""),
        /// PollInfoRatio (-1) and TemperatureSetting (0) keep their defaults.
        /// </summary>
        public EslConfiguration( EslLabel Esl )
        {
            Init();

            this.Label = Esl.MAC.ToString();
            this.PollInterval = (int)Esl.PollInterval;
            this.PollTimeout = (int)Esl.PollTimeout;
            this.ScanChannels = (uint)Esl.ScanChannels.GetValueOrDefault();
            this.AssociateInterval = (int)Esl.AssociateInterval;
            this.DisplayOptions = Esl.DisplayOptions.Value;
            this.LedOptions = Esl.LedOptions;
            this.NfcOptions = Esl.NfcOptions;
            this.Version = Esl.Version;
            this.Variant = Esl.Variant.ToString();
        }

        /// <summary>
        /// Sets the -1 "not set" markers and the empty defaults. XmlSerializer also calls the
        /// parameterless constructor, so elements absent from a file keep these values in the
        /// deserialized copy.
        /// </summary>
        private void Init()
        {
            AssociateInterval = -1;
            PollInfoRatio = -1;
            PollInterval = -1;
            PollTimeout = -1;
            DisplayOptions = EslDisplayOptionType.DISPLAY_OPTION_NONE;
            LedOptions = null;
            NfcOptions = null;
            Variant = "";
            Group = "";
        }

        private void Load( string FileName )
        {
            try
            {
                // A missing file is recorded in ParsingError rather than thrown here, so the
                // constructor throws it as an ArgumentException.
                if ( File.Exists( FileName ) )
                {
                    using ( TextReader reader = new StreamReader( FileName, Encoding.UTF8 ) )
                    {
                        // Each unknown node or attribute overwrites ParsingError, so afterwards it
                        // holds the last one found. Deserialization itself continues, and the
                        // known fields are still copied.
                        XmlEslSerializer.UnknownNode += new XmlNodeEventHandler( OnEslConfiguration_UnknownNode );
                        XmlEslSerializer.UnknownAttribute += new XmlAttributeEventHandler( OnEslConfiguration_UnknownAttribute );

                        try
                        {

                            // Deserialization builds a separate instance whose fields are then
                            // copied one by one onto this object, so a new field must be added to
                            // this list to be loaded.
                            EslConfiguration AssociateEslConfig = (EslConfiguration)XmlEslSerializer.Deserialize( reader );

                            this.AssociateInterval = AssociateEslConfig.AssociateInterval;
                            this.PollInfoRatio = AssociateEslConfig.PollInfoRatio;
                            this.PollInterval = AssociateEslConfig.PollInterval;
                            this.PollTimeout = AssociateEslConfig.PollTimeout;
                            this.Variant = AssociateEslConfig.Variant;
                            this.Group = AssociateEslConfig.Group;
                            this.Version = AssociateEslConfig.Version;
                            this.Label = AssociateEslConfig.Label;
                            this.ScanChannels = AssociateEslConfig.ScanChannels;
                            this.DisplayOptions = AssociateEslConfig.DisplayOptions;
                            this.LedOptions = AssociateEslConfig.LedOptions;
                            this.NfcOptions = AssociateEslConfig.NfcOptions;
                            this.TemperatureSetting = AssociateEslConfig.TemperatureSetting;
                        }
                        catch ( InvalidOperationException ex )
                        {
                            // XmlSerializer reports format errors, such as non-numeric interval
                            // text, as InvalidOperationException. Here it becomes an
                            // ArgumentException that is logged and left for the constructor to
                            // throw.
                            ParsingError = new ArgumentException( ex.Message );
                            EslController.LogException( ParsingError.Message );
                        }
                    }
                }
                else
                {
                    ParsingError = new ArgumentException( string.Format( "File {0} not available", FileName ) );
                    EslController.LogException( ParsingError.Message );
                }
            }
            catch ( FileNotFoundException fnfe )
            {
                // Covers the file disappearing between File.Exists and opening it; other I/O
                // errors are not caught and propagate out of the constructor.
                ParsingError = new ArgumentException( fnfe.Message );
                EslController.LogException( ParsingError.Message );
            }
        }

        /// <summary>
        /// StreamWriter writes UTF-8 and replaces any existing file. Intervals of -1 are left out
        /// of the output, so loading the file back restores them as -1.
        /// </summary>
        public void SerializeToXML( string filename )
        {
            TextWriter writer = new StreamWriter( filename ) { NewLine = Environment.NewLine };

            XmlEslSerializer.Serialize( writer, this );

            writer.Close();
        }

        /// <summary>
        /// The last error found by Load or the unknown-node handlers; null means the file loaded
        /// without problems.
        /// </summary>
        volatile ArgumentException ParsingError = null;
        protected void OnEslConfiguration_UnknownNode( object sender, XmlNodeEventArgs e )
        {
            string ErrorMsg = "Unknown Node: '" + e.Name + "' in XML document (" + e.LineNumber + ", " + e.LinePosition + ").";

            ParsingError = new ArgumentException( ErrorMsg );
        }
        protected void OnEslConfiguration_UnknownAttribute( object sender, XmlAttributeEventArgs e )
        {
            System.Xml.XmlAttribute attr = e.Attr;

            string ErrorMsg = "Unknown Attribute " + attr.Name + "='" + attr.Value + "' in XML document (" + e.LineNumber + ", " + e.LinePosition + ").";

            ParsingError = new ArgumentException( ErrorMsg );
        }

        /// <summary>
        /// Each instance, including every one created during deserialization, builds its own
        /// XmlSerializer for this type.
        /// </summary>
        XmlSerializer XmlEslSerializer = new XmlSerializer( typeof( EslConfiguration ) );
    }
}
