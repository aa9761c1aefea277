/*
 * Models one link between an id and a shelf-label MAC, with its variant and an optional layer,
 * readable from delimited text, data contracts and database rows. The static LinkEsls resolves
 * ids, then stages inserts, updates or deletions in an empty copy of the link staging table while
 * holding the link-table lock, and passes only the changed rows to
 * EslDatabaseWatcher.ProcessLinkTable. UnlinkEsls picks between deleting rows and relinking to a
 * configured placeholder id, and can ask for default images on labels it really unlinks. The
 * Layering setting decides whether the layer is part of row keys, matching and CSV output.
 */
using FileHelpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.Xml;
using System.Xml.Schema;
using System.Data;
using System.Runtime.Serialization;

namespace Mivanix.EslControl
{
    /// <summary>
    /// These attributes let FileHelpers read and write records as ';'-separated lines, skipping
    /// empty lines on read.
    /// </summary>
    [DelimitedRecord(";")]
    [IgnoreEmptyLines]
    [DataContract]
    public class EslLink
    {
        [DataMember] public string UniqueId = null;
        /// <summary>
        /// Computed from eVariant; the setter ignores whatever is assigned.
        /// </summary>
        [DataMember] public string Variant { get { return eVariant.ToString(); } set { } }
        [DataMember(EmitDefaultValue = false, IsRequired = false)] public string Layer = null;
        /// <summary>
        /// Reading gives the MAC's string form, and writing parses a new MAC_Address from the
        /// string.
        /// </summary>
        [DataMember] public string MacAddress { get { return MAC.ToString(); } set { MAC = new MAC_Address(value); } }
        [XmlIgnore] public EslVariant eVariant = new EslVariant(EslVariant.UNKNOWN);
        [XmlIgnore] public MAC_Address MAC = new MAC_Address();

        public EslLink()
        {
        }

        public EslLink(EslVariant variant)
        {
            eVariant = variant;
        }

        /// <summary>
        /// A one-character string goes to the EslVariant char constructor and a longer one to the
        /// string constructor; a null or a constructor exception leaves the variant UNKNOWN.
        /// </summary>
        public EslLink(string variant)
        {
            try
            {
                if (variant != null)
                {
                    if (variant.Length == 1)
                    {
                        eVariant = new EslVariant(variant[0]);
                    }

                    else
                    {
                        eVariant = new EslVariant(variant);
                    }
                }

            }
            catch (Exception ex) { }

        }

        /// <summary>
        /// Expects id, variant, MAC and an optional layer at offset through offset+3. A row with
        /// fewer than three items leaves every field at its default, including a null UniqueId.
        /// </summary>
        public EslLink(Object[] Items, int offset = 0)
        {
            eVariant = new EslVariant(EslVariant.UNKNOWN);
            MAC = new MAC_Address();
            int ID = offset;
            int VARIANT = offset + 1;
            int MAC_ADDRESS = offset + 2;
            // The layer index is used only when the row has at least four items and Layering is
            // on; otherwise it is -1.
            int LAYER = (Items.Length >= 4) && Properties.Settings.Default.Layering ? offset + 3 : -1;

            if (Items.Length >= 3)
            {
                // A null or DBNull id becomes an empty string.
                UniqueId = ((Items[ID] != null) && (!Convert.IsDBNull(Items[ID]))) ? Items[ID].ToString() : "";

                string MacAddress = ((Items[MAC_ADDRESS] != null) && !Convert.IsDBNull(Items[MAC_ADDRESS]) ? Items[MAC_ADDRESS].ToString() : "");
                MAC = new MAC_Address(MacAddress);

                // For a valid MAC, the variant the network reports comes first; the row's variant
                // column is used only when the MAC is invalid or the network lookup returns false.
                if (!MAC.IsValid || !EslNetworkController.EslVariantByAddress(MAC, ref eVariant)) // Try getting info from physical network
                {
                    if ((Items[VARIANT] != null) && !Convert.IsDBNull(Items[VARIANT]))
                    {
                        var variantStr = (Items[VARIANT] != null) ? Items[VARIANT].ToString() : "";

                        // try getting the variant from the links table in the database
                        if (!String.IsNullOrEmpty(variantStr))
                        {
                            if (variantStr.Length == 1)
                            {
                                eVariant = new EslVariant(variantStr[0]);
                            }
                            else
                            {
                                eVariant = new EslVariant(variantStr);
                            }
                        }
                    }
                }

                // With layering off, or a row too short for it, Layer is "" rather than null,
                // which matters to Equals and Match.
                if (LAYER == -1)
                {
                    Layer = "";
                }

                if ((LAYER != -1) && (Items.Length > LAYER))
                {
                    Layer = ((Items[LAYER] != null) && (!Convert.IsDBNull(Items[LAYER]))) ? Items[LAYER].ToString() : "";
                }
            }
        } //  constructor

        /// <summary>
        /// Copies the caller's MAC value into this link's own MAC object instead of keeping a
        /// reference to it.
        /// </summary>
        public EslLink(string ID, EslVariant Variant, MAC_Address MAC, string Layer = null)
        {
            UniqueId = ID;
            eVariant = Variant;
            this.MAC.Int64 = MAC.Int64;
            this.Layer = Layer;
        }

        /// <summary>
        /// Strict comparison on id, variant, valid MAC and layer. Links with a null id never
        /// compare equal, and a null layer equals only another null layer.
        /// </summary>
        public bool Equals(EslLink Link)
        {
            if (Link.UniqueId == null || UniqueId == null) { return false;}
            if (!Link.UniqueId.Equals(UniqueId)) { return false; }
            if (Link.eVariant != eVariant) { return false;}
            if (!Link.MAC.IsValid || !MAC.IsValid || (!Link.MAC.Equals(MAC))) { return false;}

            if (Link.Layer != null || Layer != null)
            {
                if (Link.Layer == null || Layer == null) { return false;}
                if (!Link.Layer.Equals(Layer))  { return false;}
            }

            return true;
        }

        /// <summary>
        /// A looser test than Equals that compares only the MAC, plus the layer when Layering is
        /// on; object.Equals makes null match null but not "".
        /// </summary>
        public bool Match(EslLink Link)
        {
            if (!Link.MAC.IsValid || !MAC.IsValid || !Link.MAC.Equals(MAC)) { return false;}

            if (Properties.Settings.Default.Layering)
            {
                return object.Equals(Link.Layer, Layer);
            }

            return true;
        }

        /// <summary>
        /// Returns how many rows were newly added to the staging copy, or 0 when resolving or
        /// staging throws.
        /// </summary>
        public static int LinkEsls(List<EslLink> Links, bool unlink = false, IReadOnlyCollection<ulong> explicitDefaultImageOnUnlinkMacs = null)
        {
            if (!unlink)
            {
                try
                {
                    foreach (EslLink link in Links)
                    {
                        // Every id except the configured placeholder for unlinked labels is
                        // replaced by ProductTableHelper.GetRealID, which changes the caller's
                        // link objects; any exception drops the whole request.
                        if (String.IsNullOrEmpty(Properties.Settings.Default.UnlinkedId) || !String.Equals(link.UniqueId, Properties.Settings.Default.UnlinkedId, StringComparison.Ordinal))
                        {
                            link.UniqueId = ProductTableHelper.GetRealID(link.UniqueId);
                        }
                    }
                }
                catch (Exception ex)
                {
                    EslController.LogException("Resolving link request failed: " + ex);
                    return 0;
                }
            }

            // All table reads and staging happen under the shared link-table lock.
            lock (LinkTableHelper.LinkTableLockObject)
            {
                try
                {
                    DataTable LINKS = TableHelper.Links;
                    DataTable LinkStagingTable = LinkTableHelper.LinkStagingTable;

                    if (LinkStagingTable == null)
                    {
                        throw new Exception("Error loading link staging table");
                    }


                    // If the links table has no primary key, its third column, where the MAC is
                    // written, becomes the key.
                    if (LINKS.PrimaryKey == null || LINKS.PrimaryKey.Length == 0)
                    {
                        String ColumnName = LINKS.Columns[2].ColumnName;
                        DataColumn[] Keys = { LINKS.Columns[ColumnName] };

                        LINKS.PrimaryKey = Keys;
                    }

                // Clone copies the staging table's schema and key but no rows, so the rows staged
                // here are exactly this call's changes.
                DataTable links = LinkStagingTable.Clone();

                int changed = 0;

                // The explicit MAC set is copied; the found set later collects those MACs that
                // really produced a staged unlink row.
                HashSet<ulong> defaultImageOnUnlinkPrimaryKeys = explicitDefaultImageOnUnlinkMacs != null
                    ? new HashSet<ulong>(explicitDefaultImageOnUnlinkMacs)
                    : null;
                HashSet<ulong> defaultImageOnUnlinkFound = defaultImageOnUnlinkPrimaryKeys != null
                    ? new HashSet<ulong>()
                    : null;

                    foreach (EslLink link in Links)
                    {
                        DataRow lr = null;

                        object[] primaryKey;

                        // The key is the MAC string alone or, with Layering, the MAC plus the
                        // layer ("" for null).
                        if (!Properties.Settings.Default.Layering)
                        {
                            primaryKey = new object[1] { link.MAC.ToString() };
                        }

                        else
                        {
                            primaryKey = new object[2] { link.MAC.ToString(), (link.Layer != null) ? link.Layer : "" };
                        }

                        // Rows staged earlier in this call are checked first, so a MAC repeated in
                        // Links reuses its staged row before an existing link row is looked up.
                        lr = links.Rows.Find(primaryKey);

                        if (lr == null)
                        {
                            lr = LinkTableHelper.FindLinkRow(link);
                        }

                        DataRow n = null;

                        bool added = false;

                        if (lr == null)
                        {
                            // A MAC with no existing row gets a new row only when linking;
                            // unlinking it does nothing.
                            if (!unlink && link.Variant != null)
                            {
                                n = links.NewRow();
                                added = true;
                                n[0] = link.UniqueId;

                                // A variant column limited to one character stores the short
                                // variant code.
                                if (links.Columns[1].MaxLength == 1)
                                {
                                    n[1] = link.eVariant.ToShortString();
                                }

                                else
                                {
                                    n[1] = link.eVariant.ToString();
                                }
                                n[2] = link.MAC.ToString();

                                if (LINKS.Columns.Count > 4)
                                {
                                    n[3] = (link.Layer != null) ? link.Layer : "";
                                }
                                changed++;
                            }
                        }
                        else
                        {
                            if (!unlink && link.Variant != null)
                            {
                                // A possible template file change counts as modified, so an
                                // otherwise identical link is still sent again.
                                bool modified = EslFileWatcher.PossibleTemplateFileChanged;

                                // An existing row from outside the staging copy has all but its
                                // last column copied into a new staged row; a row already staged
                                // in this call is reused and always treated as modified.
                                if (lr.Table != links)
                                {
                                    n = links.NewRow();
                                    n.ItemArray = lr.ItemArray.Take(lr.ItemArray.Length - 1).ToArray().Clone() as object[];
                                    added = true;
                                }
                                else
                                {
                                    n = lr;
                                    modified = true;
                                }

                                if (!n[0].Equals(link.UniqueId))
                                {
                                    n[0] = link.UniqueId;
                                    modified = true;
                                }

                                if (LINKS.Columns[1].MaxLength == 1)
                                {
                                    if (!n[1].Equals(link.eVariant.ToShortString()))
                                    {
                                        n[1] = link.eVariant.ToShortString();
                                        modified = true;
                                    }
                                }
                                else
                                {
                                    if (!n[1].Equals(link.Variant))
                                    {
                                        n[1] = link.Variant;
                                        modified = true;
                                    }
                                }

                                // The layer is compared and updated only with Layering on and at
                                // least four columns.
                                if ((LINKS.Columns.Count >= 4) && Properties.Settings.Default.Layering && !n[3].Equals((link.Layer != null) ? link.Layer : ""))
                                {
                                    n[3] = (link.Layer != null) ? link.Layer : "";
                                    modified = true;
                                }

                                // As a last check, LinkTableHelper may still report a change for a
                                // link whose row values are unchanged.
                                if (!modified)
                                {
                                    modified = LinkTableHelper.CheckForUndetectedLinkChanges(link);
                                }

                                // An unchanged row is dropped here and, since it is never added,
                                // sends nothing.
                                if (!modified)
                                {
                                    n = null;
                                }

                                else
                                {
                                    // Changes to a row already staged in this call are sent but
                                    // not counted again.
                                    if (added) { changed++; }
                                }

                            }

                            else
                            {
                                // Unlinking copies the existing row into the staging copy; if that
                                // MAC is already staged in this call, n stays null and the row is
                                // not deleted a second time.
                                if (lr.Table != links)
                                {
                                    n = links.NewRow();
                                    n.ItemArray = lr.ItemArray.Take(lr.ItemArray.Length - 1).ToArray().Clone() as object[];
                                    added = true;
                                    changed++;
                                }
                            }
                        }

                        if (n != null)
                        {
                            // Only MACs that actually reach a staged unlink are forwarded for the
                            // default image.
                            if (unlink && (defaultImageOnUnlinkPrimaryKeys?.Contains(link.MAC.Int64) == true))
                            {
                                defaultImageOnUnlinkFound.Add(link.MAC.Int64);
                            }

                            if (added)
                            {
                                links.Rows.Add(n);
                            }

                            // Calling AcceptChanges first makes Delete mark the row Deleted
                            // instead of detaching a freshly added row, so GetChanges still
                            // carries it as a deletion.
                            if (unlink)
                            {
                                n.AcceptChanges();
                                n.Delete();
                            }
                        }
                    }

                    // GetChanges is null when nothing was staged, and then no processing happens;
                    // the default-image set is passed only when it is not empty.
                    if (links.GetChanges() != null)
                    {
                        EslDatabaseWatcher.ProcessLinkTable(links.GetChanges(), fromEslControl: true, defaultImageOnUnlink: defaultImageOnUnlinkFound?.Count > 0 ? defaultImageOnUnlinkFound : null);
                    }

                    return changed;
                }
                catch (Exception ex)
                {
                    EslController.LogException($"Preparing link request failed; unlink={unlink}: {ex}");
                    return 0;
                }
            } // lock
        }

        /// <summary>
        /// With no placeholder id configured, rows are deleted (a true unlink). Otherwise every
        /// link is relinked to the placeholder id through the normal link path, which overwrites
        /// the caller's UniqueId values.
        /// </summary>
        public static int UnlinkEsls(List<EslLink> links)
        {
            string unlinkedId = Properties.Settings.Default.UnlinkedId;
            bool useTrueUnlink = string.IsNullOrEmpty(unlinkedId);

            IReadOnlyCollection<ulong> defaultImageOnUnlink = null;
            // Default images are requested only in true-unlink mode and only for distinct valid
            // ESL MACs.
            if (useTrueUnlink && Properties.Settings.Default.DefaultImageOnUnlink)
            {
                defaultImageOnUnlink = links
                    .Where(link => link?.MAC?.IsValidEsl == true)
                    .Select(link => link.MAC.Int64)
                    .Distinct()
                    .ToArray();
            }

            if (!useTrueUnlink)
            {
                foreach (var link in links)
                {
                    link.UniqueId = unlinkedId;
                }
            }

            return LinkEsls(links, useTrueUnlink, defaultImageOnUnlink);
        }

        public static int UnlinkEsl(EslVariant variant, MAC_Address mac, string layer)
        {
            // Wraps the MAC in a link with a null id; in placeholder mode UnlinkEsls replaces that
            // id.
            return UnlinkEsls(new List<EslLink> { new EslLink(null, variant, mac, layer) });
        }

        /// <summary>
        /// Wraps one link in a list for LinkEsls, passing unlink straight through without
        /// UnlinkEsls's placeholder handling.
        /// </summary>
        public static int LinkEsl(string ID, EslVariant Variant, MAC_Address MAC, string Layer, bool unlink)
        {
            List<EslLink> Links = new List<EslLink>();

            Links.Add(new EslLink(ID, Variant, MAC, Layer));

            return LinkEsls(Links, unlink);
        }

        /// <summary>
        /// Writes one line per link with a valid ESL MAC and skips the rest. An UNKNOWN variant
        /// leaves its field empty, so id "A1" without layering gives "A1;;" followed by the MAC,
        /// and with Layering a null layer leaves a trailing ';'.
        /// </summary>
        public static string[] ToCsvStrings(EslLink[] links)
        {
            List<string> Lines = new List<string>();

            foreach (EslLink link in links)
            {
                if (link.MAC.IsValidEsl)
                {
                    Lines.Add($"{link.UniqueId};{((link.eVariant == EslVariant.UNKNOWN) ? "" : link.Variant)};{link.MAC.ToString()}{((Properties.Settings.Default.Layering) ? ";" + link.Layer : "")}");
                }
            }

            return Lines.ToArray();
        }
    }
}
