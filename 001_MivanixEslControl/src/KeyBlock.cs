/*
 * Loads a password-protected key container from an XML file and unpacks its decrypted bytes into
 * individual key fields. The constructor deserializes into a temporary KeyBlock and copies over
 * the three serialized members: the encrypted payload, the password hash and the block type. It
 * then hands this instance to Cryptography.DecryptKeyBlock and passes the plaintext to
 * ImportFromBytes. ImportFromBytes picks an importer from the low type bits. CopyFromBlock walks
 * one shared offset through the buffer, so the order and sizes of the copies define the byte
 * layout. Every key field is XmlIgnore, so only the encrypted form reaches the XML.
 */
using System;
using System.Xml.Serialization;
using System.IO;

namespace Mivanix.EslControl
{
    public class KeyBlock
    {
        /// <summary>
        /// Not independent flags. The low three bits (typeMask) hold a type number from 0 to 7, and
        /// bit 16 marks version 2. Example: licensev2 = 16 | 3 = 19, and 19 &amp; typeMask = 3 =
        /// license.
        /// </summary>
        [Flags]
        public enum KeyBlockByteTypes
        {
            unknown = 0,
            v1 = unknown,   // no type set (version 1 has no v2Mask bit)
            esl = 1,
            keygen = 2,
            license = 3,
            backend = 4,
            typeMask = 7,   // bit mask for type
            v2Mask = 16,      // bit flag to determine if version 2

            //Combinations
            eslv2 = v2Mask | esl,
            keygenv2 = v2Mask | keygen,
            licensev2 = v2Mask | license,
            backendv2 = v2Mask | backend,
        }

        /// <summary>
        /// These names match, one to one and in the same order, the 21 key properties declared
        /// below.
        /// </summary>
        public enum KeyBlockItems
        {
            key1_block,  // hidden
            key3_block,  // hidden
            key0,
            key1,
            key2seed,
            key3,
            key4,
            key5,
            key6,
            key7,
            key9,
            key11,
            key_options,    // hidden
            android_aid,
            desfire_fid,
            desfire_aid,
            enabled_cards,  // hidden
            read_any_card,
            read_payment_cards,
            disable_nfc,
            read_only_felica
        }

        /// <summary>
        /// One bit per card type in the low ten bits. All sets all 16 bits, the full width of the
        /// ushort enabled_cards.
        /// </summary>
        [Flags]
        public enum NfcCardTypes
        {
            MfrClassic_4b = 0x0001,
            MfrClassic_7b = 0x0002,
            MfrUltraLight = 0x0004,
            MfrDESFire = 0x0008,
            NTAG203 = 0x0010,
            NTAG210 = 0x0020,
            NTAG212 = 0x0040,
            NTAG213 = 0x0080,
            NTAG215 = 0x0100,
            NTAG216 = 0x0200,
            All = 0xffff
        }

        /// <summary>
        /// A serialized public field that ImportFromBytes uses to choose the importer. After a
        /// license import it is overwritten with licensev2.
        /// </summary>
        public KeyBlockByteTypes Blocktype;

        /// <summary>
        /// Holds the payload exactly as read from the XML. The decrypted bytes are never stored
        /// here.
        /// </summary>
        public byte[] KeyBlockAsBytes { get; set; }
        public string PasswordHash { get; set; }

        /// <summary>
        /// Hide all fields that should not XML serialize,
        /// Some fields are combined together and should not be revealed as is
        /// </summary>
        #region Hidden Fields
        [XmlIgnore()]
        public byte key1_block { get; set; }
        [XmlIgnore()]
        public byte key3_block { get; set; }
        [XmlIgnore()]
        public byte[] key0 { get; set; }
        [XmlIgnore()]
        public byte[] key1 { get; set; }
        [XmlIgnore()]
        public byte[] key2seed { get; set; }
        [XmlIgnore()]
        public byte[] key3 { get; set; }
        [XmlIgnore()]
        public byte[] key4 { get; set; }
        [XmlIgnore()]
        public byte[] key5 { get; set; }
        [XmlIgnore()]
        public byte[] key6 { get; set; }
        [XmlIgnore()]
        public byte[] key7 { get; set; }
        [XmlIgnore()]
        public byte[] key9 { get; set; }
        [XmlIgnore()]
        public byte[] key11 { get; set; }
        [XmlIgnore()]
        public byte key_options { get; set; }
        [XmlIgnore()]
        public byte[] android_aid { get; set; }
        [XmlIgnore()]
        public byte? desfire_fid { get; set; }
        [XmlIgnore()]
        public byte[] desfire_aid { get; set; }
        [XmlIgnore()]
        public ushort enabled_cards { get; set; }
        [XmlIgnore()]
        public bool read_any_card { get; set; }
        [XmlIgnore()]
        public bool read_payment_cards { get; set; }
        [XmlIgnore()]
        public bool disable_nfc { get; set; }
        [XmlIgnore()]
        public bool read_only_felica { get; set; }
        #endregion

        /// <summary>
        /// Deserialization builds a fresh KeyBlock through the parameterless constructor. Only the
        /// public members without XmlIgnore take part: Blocktype, KeyBlockAsBytes and PasswordHash.
        /// </summary>
        XmlSerializer serializer = new XmlSerializer(typeof(KeyBlock));
        public KeyBlock() { }

        /// <summary>
        /// A missing file throws at once. Any later failure (bad XML, decryption, a short buffer
        /// during import) is rethrown as "Error opening file: " followed by the inner message only.
        /// </summary>
        public KeyBlock(string filePath, string password)
        {
            if (!File.Exists(filePath))
            {
                throw new Exception("File not found: " + filePath);
            }

            try
            {
                byte[] tmp;
                using (FileStream fileStream = new FileStream(filePath, FileMode.Open))
                {
                    // The key fields on keysInFile are never filled from the XML, so only the
                    // three serialized members are worth copying.
                    KeyBlock keysInFile = (KeyBlock)serializer.Deserialize(fileStream);
                    this.KeyBlockAsBytes = keysInFile.KeyBlockAsBytes;
                    this.PasswordHash = keysInFile.PasswordHash;
                    this.Blocktype = keysInFile.Blocktype;
                }

                // Decryption receives this instance only after the payload, hash and type have
                // been copied onto it. Its plaintext result is what gets unpacked.
                tmp = Cryptography.DecryptKeyBlock(this, password);
                this.ImportFromBytes(tmp);
            }
            catch (Exception ex)
            {
                throw new Exception("Error opening file: " + ex.Message);
            }
        }

        /// <summary>
        /// The dispatch masks with typeMask, so license (3) and licensev2 (19) both reach the
        /// license importer. For any other type only a console message is written, and the key
        /// fields stay null.
        /// </summary>
        private void ImportFromBytes(byte[] KeyBlockAsBytes)
        {
            if ((this.Blocktype & KeyBlockByteTypes.typeMask) == KeyBlockByteTypes.license)
            {
                this.ImportFromLicenseBytes(KeyBlockAsBytes);
                return;
            }

            Console.WriteLine("There is no method to deserialize the type: {0}. Did you add a new type to the code?", this.Blocktype);
        }

        /// <summary>
        /// Layout: key0 takes 16 bytes, key1 6, key2seed 16, key3 16, key4 16 and desfire_aid 3,
        /// for 73 bytes. desfire_fid sits at index 73 and key_options at 74, so at least 75 bytes
        /// are needed. A shorter buffer throws, and bytes past index 74 are ignored.
        /// </summary>
        private void ImportFromLicenseBytes(byte[] KeyBlockAsLincenseBytes)
        {
            // current conversion reference
            int offset = 0;

            // set types (keyblock v1 are hard coded)
            key0 = new byte[16];
            key1 = new byte[6];
            key2seed = new byte[16];
            key3 = new byte[16];
            key4 = new byte[16];
            desfire_aid = new byte[3];

            // convert byte array to corresponding byte/array type
            CopyFromBlock(KeyBlockAsLincenseBytes, ref offset, this.key0);
            CopyFromBlock(KeyBlockAsLincenseBytes, ref offset, this.key1);
            CopyFromBlock(KeyBlockAsLincenseBytes, ref offset, this.key2seed);
            CopyFromBlock(KeyBlockAsLincenseBytes, ref offset, this.key3);
            CopyFromBlock(KeyBlockAsLincenseBytes, ref offset, this.key4);
            CopyFromBlock(KeyBlockAsLincenseBytes, ref offset, this.desfire_aid);
            
            // The post-increment reads the byte and then advances the offset, keeping it in step
            // for the next read.
            desfire_fid = KeyBlockAsLincenseBytes[offset++];
            key_options = KeyBlockAsLincenseBytes[offset++];
            // Set regardless of whether the stored type was the v1 or the v2 license value.
            Blocktype = KeyBlockByteTypes.licensev2;    // this is a v2 license type
            // Single-bit tests on key_options. Example: 0x98 (8 | 16 | 128) sets read_any_card,
            // read_payment_cards and disable_nfc.
            read_any_card = (key_options & 8) != 0;
            read_payment_cards = (key_options & 16) != 0;
            // 62 = 0b111110 selects bits 1 to 5, and 38 = 0b100110 requires bits 1, 2 and 5 set
            // with bits 3 and 4 clear. So when this is true, read_any_card and read_payment_cards
            // are both false.
            read_only_felica = (key_options & 62) == 38;
            disable_nfc = (key_options & 128) != 0;
        }

        /// <summary>
        /// Copies dst.Length bytes from src at srcOffset, then advances the caller's offset by the
        /// same amount. Buffer.BlockCopy counts bytes, which equals the element count for the byte
        /// arrays used here.
        /// </summary>
        private void CopyFromBlock(Array src, ref int srcOffset, Array dst)
        {
            int blocksize = dst.Length;
            Buffer.BlockCopy(src, srcOffset, dst, 0, blocksize);
            srcOffset += blocksize;
        }
    }
}
