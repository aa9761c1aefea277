/*
 * Reads, writes and builds a web-service message holding an action name, a MAC, up to five string
 * parameters, a result and an API key. A settings flag chooses XML or JSON when an instance is
 * read from a file or stream. Reading parses into a temporary instance and copies its serialized
 * fields onto this one. Parse failures of the caught kinds, and in XML mode any unknown node or
 * attribute, go into a private error field instead of being thrown. Each instance creates its own
 * XML and JSON serializers.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Xml;
using System.Xml.Serialization;
using EBSfinder;

namespace Mivanix.EslControl
{
    [XmlRoot("EslServerApiObject", IsNullable = false)]
    [DataContract]
    public class EslServerApiObject
    {
        public EslServerApiObject()
        {
            if (Properties.Settings.Default.WebServiceProtocolXml == true)
            {
                // The handlers are attached only in XML mode, and each one overwrites
                // ParsingError, so only the last unknown item is kept.
                XmlEslSerializer.UnknownNode += new XmlNodeEventHandler(OnEslServerApiObject_UnknownNode);
                XmlEslSerializer.UnknownAttribute += new XmlAttributeEventHandler(OnEslServerApiObject_UnknownAttribute);
            }
        }

        /// <summary>
        /// The enum is stored as its member name, and array elements past the fifth are ignored.
        /// </summary>
        public EslServerApiObject(ESL_ACTION Action, string MAC, string Result = null, object[] Params = null)
        {
            this.Action = Action.ToString();
            this.MAC = MAC;
            if (Params != null)
            {
                // A slot becomes null when the array is too short or the element is null or
                // DBNull; for example, Params {5, DBNull.Value} gives Param1 "5" and Param2 to
                // Param5 null.
                this.Param1 = (Params.Length >= 1) && (Params[0] != null) && (!Convert.IsDBNull(Params[0])) ? Params[0].ToString() : null;
                this.Param2 = (Params.Length >= 2) && (Params[1] != null) && (!Convert.IsDBNull(Params[1])) ? Params[1].ToString() : null;
                this.Param3 = (Params.Length >= 3) && (Params[2] != null) && (!Convert.IsDBNull(Params[2])) ? Params[2].ToString() : null;
                this.Param4 = (Params.Length >= 4) && (Params[3] != null) && (!Convert.IsDBNull(Params[3])) ? Params[3].ToString() : null;
                this.Param5 = (Params.Length >= 5) && (Params[4] != null) && (!Convert.IsDBNull(Params[4])) ? Params[4].ToString() : null;
            }
            // This is assigned even when null, which replaces the "Unknown" default.
            this.Result = Result;
        }

        public EslServerApiObject(string filename)
        {
            // Only the underlying stream is passed on, and disposing the reader closes the file
            // once parsing ends.
            using (StreamReader reader = new StreamReader(filename))
            {
                if (Properties.Settings.Default.WebServiceProtocolXml == true)
                {
                    // Handlers must be attached before parsing so that unknown content met during
                    // this read is recorded.
                    XmlEslSerializer.UnknownNode += new XmlNodeEventHandler(OnEslServerApiObject_UnknownNode);
                    XmlEslSerializer.UnknownAttribute += new XmlAttributeEventHandler(OnEslServerApiObject_UnknownAttribute);
                    DeserializeFromXml(reader.BaseStream);
                }
                else DeserializeFromJson(reader.BaseStream);
            }
        }

        public EslServerApiObject(Stream stream)
        {
            if (Properties.Settings.Default.WebServiceProtocolXml == true)
            {
                XmlEslSerializer.UnknownNode += new XmlNodeEventHandler(OnEslServerApiObject_UnknownNode);
                XmlEslSerializer.UnknownAttribute += new XmlAttributeEventHandler(OnEslServerApiObject_UnknownAttribute);
                DeserializeFromXml(stream);
            }
            else DeserializeFromJson(stream);
        }

        /// <summary>
        /// This field has no DataMember and is XmlIgnore, so neither format reads or writes it.
        /// </summary>
        [XmlIgnore]
        public List<EBSboardInfo> BaseStations = new List<EBSboardInfo>();
        
        [DataMember(EmitDefaultValue = true)]
        [XmlElement(IsNullable = true)]
        public string Action = "";

        /// <summary>
        /// This is set by the unknown-content handlers and the catch blocks, and it is never thrown
        /// here.
        /// </summary>
        private volatile ArgumentException ParsingError;

        internal Dictionary<UInt64, EslImageInfo> Esls;

        [DataMember]
        [DefaultValue(null)]
        public string MAC;

        [DataMember]
        [DefaultValue(null)]
        public string Param1;

        [DataMember]
        [DefaultValue(null)]
        public string Param2;

        [DataMember]
        [DefaultValue(null)]
        public string Param3;

        [DataMember]
        [DefaultValue(null)]
        public string Param4;

        [DataMember]
        [DefaultValue(null)]
        public string Param5;

        [DataMember]
        public string Result = "Unknown";

        [DataMember]
        [DefaultValue(null)]
        public string XApiKey;

        /// <summary>
        /// Field initializers run before constructor bodies, so these serializers already exist
        /// when the constructors attach handlers.
        /// </summary>
        XmlSerializer XmlEslSerializer = new XmlSerializer(typeof(EslServerApiObject));
        DataContractJsonSerializer JsonEslSerializer = new DataContractJsonSerializer(typeof(EslServerApiObject));
        
        protected void OnEslServerApiObject_UnknownNode(object sender, XmlNodeEventArgs e)
        {
            string s = "Unknown Node: " + "'" + e.Name + "'" + " in XML document" + " (" + e.LineNumber.ToString() + ", " + e.LinePosition.ToString() + ").";
            this.ParsingError = new ArgumentException(s);
        }

        protected void OnEslServerApiObject_UnknownAttribute(object sender, XmlAttributeEventArgs e)
        {
            XmlAttribute a = e.Attr;
            string s = "Unknown Attribute " + a.Name + "='" + a.Value + "'" + " in XML document" + " (" + e.LineNumber.ToString() + ", " + e.LinePosition.ToString() + ").";
            this.ParsingError = new ArgumentException(s);
        }

        public void SerializeToXML(string filename)
        {
            TextWriter writer = new StreamWriter(filename);
            writer.NewLine = Environment.NewLine;
            XmlEslSerializer.Serialize(writer, this);
		    writer.Close();
        }

        public void DeserializeFromXml(Stream stream)
        {
            try
            {
                XmlTextReader reader = new XmlTextReader(stream);
                // With DTDs prohibited and no resolver, a document with a DTD fails to read, and
                // Deserialize reports that as the InvalidOperationException caught below.
                reader.Namespaces = false;
                reader.DtdProcessing = DtdProcessing.Prohibit;
                reader.XmlResolver = null;
                // Only the listed fields are copied, so a new serialized field must be added here
                // and in the JSON method, while BaseStations and Esls stay untouched.
                EslServerApiObject o = ((EslServerApiObject)XmlEslSerializer.Deserialize(reader));
                Action = o.Action;
                MAC = o.MAC;
                Result = o.Result;
                XApiKey = o.XApiKey;
                Param1 = o.Param1;
                Param2 = o.Param2;
                Param3 = o.Param3;
                Param4 = o.Param4;
                Param5 = o.Param5;
            }
            catch (InvalidOperationException ex)
            {
                // On failure the object keeps the field values it had before, and the message is
                // stored and logged.
                ParsingError = new ArgumentException(ex.Message);
                EslController.LogMessage(ParsingError.Message);
            }
        }


        public void DeserializeFromJson(Stream stream)
        {
            try
            {
                // The data-contract reader does not run constructors or field initializers, so a
                // member missing from the JSON ends up null, including Result.
                EslServerApiObject o = JsonEslSerializer.ReadObject(stream) as EslServerApiObject;
                Action = o.Action;
                MAC = o.MAC;
                XApiKey = o.XApiKey;
                Param1 = o.Param1;
                Param2 = o.Param2;
                Param3 = o.Param3;
                Param4 = o.Param4;
                Param5 = o.Param5;
                Result = o.Result;
            }
            catch (Exception ex)
            {
                // Only these three exception types are stored and logged, and all others propagate
                // to the caller.
                if (!(ex is InvalidOperationException || ex is SerializationException || ex is XmlException)) throw;
                ParsingError = new ArgumentException(ex.Message);
                EslController.LogMessage(ParsingError.Message);
            }
        }
    }
}
