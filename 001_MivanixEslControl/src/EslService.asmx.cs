/*
 * Exposes label, link, product, base station and input-folder operations as plain methods that
 * return EslServerApiObject results, lists or tables, mostly reporting failures as result text
 * rather than as exceptions. Most changes are sent as named actions with a user tag to
 * SqlController.ExecuteAction, while reads come straight from EslImageUpdater.EslList, the
 * LinkTableHelper indexes and the base station table. Plural methods first resolve a MAC or
 * product ID to labels through GetEslsByMacOrId and then call the single-label method once per
 * MAC, returning results sorted by MAC string. Product edits from ChangeProduct, DeleteProduct and
 * ProductUpload all go through PersistRowEdits, which builds a one-edit change table under a lock
 * before handing it on. Base station discovery shares DiscoverBaseStationTask and
 * LatestBaseStations between calls, and file uploads and removals are kept inside the input folder
 * by IsInsideInputFolder.
 */
using Ical.Net;
using Ical.Net.DataTypes;
using Ical.Net.Serialization;
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Web;
using ZXing.Common;
using Newtonsoft.Json;
using System.Reflection;
using static Mivanix.EslControl.SqlController;
using static Mivanix.EslControl.EslService;

namespace Mivanix.EslControl
{
    /// <summary>
    /// EslService is a web service that allows programmers to interface with the Operation and Control Center
    /// </summary>
    public class EslService {

        /// <summary>
        /// Shared between calls to SingularDiscoverBaseStations: while it holds an unfinished task
        /// no new discovery is started, and once a run completes its result is copied into
        /// LatestBaseStations.
        /// </summary>
        public Task<List<EbsInfo>> DiscoverBaseStationTask;

        /// <summary>
        /// Last list produced by a completed discovery in SingularDiscoverBaseStations; it stays
        /// null until the first discovery succeeds and keeps its old value when a later discovery
        /// throws.
        /// </summary>
        public List<EbsInfo> LatestBaseStations { get; set; }

        /// <summary>
        /// Get a list of ESLs known to the server with all known data attributes
        /// </summary>
        /// <returns>Table with all known data about each ESL</returns>
        public List<EslInfo> GetEsls()
        {
            Dictionary<ulong, EslImageInfo> TempLabelImages = EslImageUpdater.EslList.List;  // capture once - it is thread-safe but may change
            // Only entries that have a configuration (Esl set) or an existing link are reported;
            // entries that are neither are left out. The order follows the enumeration of the
            // captured dictionary, unlike the MAC-sorted lists the other getters return.
            List<EslInfo> retval = [];
            foreach (KeyValuePair<ulong, EslImageInfo> KVP in TempLabelImages)
            {
                EslImageInfo II = KVP.Value;
                if (II.Esl != null || II.IsLinked) retval.Add(new EslInfo(II)); // Return ESLs registered (added through config) or linked
            }
            return retval;
        }

        /// <summary>
        /// Get details about a specific ESL
        /// </summary>
        /// <param name="mac_or_id">Either an ESL MAC address, or a byte array with the ESL ID (as stored in the products table)</param>
        /// <returns>Info about all ESLs matching mac or ID</returns>
        public IList<EslInfo> GetEslInfo(string mac_or_id)
        {
            // Resolution of the MAC or product ID is left to GetEslsByMacOrId, which already
            // returns at most one entry per MAC. Re-keying by MAC string in a SortedList keeps the
            // result ordered by MAC. Unknown input yields an empty list, not null.
            IList<EslImageInfo> TempLabelList = GetEslsByMacOrId(mac_or_id);
            var retval = new SortedList<string, EslInfo>();
            foreach (EslImageInfo TempLabelImage in TempLabelList) 
                retval.Add(TempLabelImage.MAC.ToString(), new EslInfo(TempLabelImage));
            return retval.Values;
        }

        /// <summary>
        /// Inject an externally-received BLE observation (RSSI + battery) into the
        /// BLE label list.
        /// </summary>
        /// <remarks>
        /// Returns false on invalid MAC or non-BLE MAC type.
        /// </remarks>
        public bool RecordBleObservation(string mac, int? rssi, int? batteryPercent, int? imageId = null)
        {
            // The MAC_Address constructor may throw on a malformed string; that case becomes
            // false, as does a well-formed MAC whose IsBle is false. True is returned only when
            // RegisterBleObservation returns a non-null object.
            MAC_Address strippedMac;
            try { strippedMac = new MAC_Address(mac); }
            catch { return false; }
            if (!strippedMac.IsBle) return false;
            return BleLabelListHelper.RegisterBleObservation(strippedMac, rssi, batteryPercent, imageId) is not null;
        }

        /// <summary>
        /// Delete one or more ESLs by MAC address or ID, disconnecting any linked product in the process
        /// </summary>
        /// <param name="mac_or_id">Either an ESL MAC address, or a byte array with the ESL ID (as stored in the products table)</param>
        /// <returns>Result of the delete action(s)</returns>
        public IList<EslServerApiObject> DeleteEsls(string mac_or_id)
        {
            // Each resolved label goes through DeleteEsl on its own, so every entry in the result
            // carries its own outcome. For a product ID linked to three labels the list holds
            // three results sorted by MAC string, and one failing label does not stop the others.
            IList<EslImageInfo> TempLabelList = GetEslsByMacOrId(mac_or_id);
            var retval = new SortedList<string, EslServerApiObject>();
            foreach (EslImageInfo TempLabelImage in TempLabelList) 
            {
                EslServerApiObject thisOne = DeleteEsl(TempLabelImage.MAC.ToString());
                retval.Add(TempLabelImage.MAC.ToString(), thisOne);
            }
            return retval.Values;
        }

        /// <summary>
        /// Unlink an ESL and delete it from the operations table. The ESL will reappear in operations if the ESL sends a new heartbeat.
        /// </summary>
        /// <param name="mac">ESL MAC address</param>
        /// <returns>Result of the delete action</returns>
        public EslServerApiObject DeleteEsl(string mac, string user = "REST API")
        {
            // The unlink request is sent before the MAC is checked or the status row is removed.
            // Its result is not inspected, and the returned object reports only the table removal.
            // An Int64 of zero is how this class recognizes a string that did not parse as a MAC.
            SetEslProperty(mac, "UNLINK", null, user);
            MAC_Address strippedMac = new(mac);
            if (strippedMac.Int64 == 0)    
                return new EslServerApiObject(ESL_ACTION.REMOVE, mac, "ERROR: Invalid MAC address");
            if (LabelStatusHelper.RemoveFromLabelStatusTable(strippedMac))
                return new EslServerApiObject(ESL_ACTION.REMOVE, mac, "OK");
            return new EslServerApiObject(ESL_ACTION.REMOVE, mac, "ERROR: failed to remove from table");
        }


        /// <summary>
        /// Get a live list of ESL instance(s) for a specific ESL MAC address or ID, if known.
        /// </summary>
        /// <param name="mac_or_id">Either an ESL MAC address, or a byte array with the desired ESL ID. Case INSENSITIVE</param>
        /// <returns>A list (sorted on MAC address string) of found ESLs</returns>
        public IList<EslImageInfo> GetEslsByMacOrId(string mac_or_id)
        {
            // The same string is tried as a MAC first; when its Int64 is zero it is treated as a
            // product ID instead, so one parameter serves both kinds of lookup.
            MAC_Address strippedMac = new MAC_Address(mac_or_id);
            var retval = new SortedList<string, EslImageInfo>();
            if (strippedMac.Int64 == 0)
            { // Not a MAC, so must be an ID byte array in base64 format, independent of capitalization/case
                // Any exception in the ID route is swallowed, so a failure in the product or link
                // lookups returns whatever was collected so far, possibly an empty list, and never
                // an exception.
                try
                {
                    if (ProductTableHelper.GetRealRow(mac_or_id) != null)
                    {   // We need to have the ID exactly as it is in the Products table
                        string idPart = ProductTableHelper.GetRealID(mac_or_id);
                        // IndexedLinksByID may be null; the null-conditional then yields null and
                        // the ?? false treats it as having no links, which gives an empty result.
                        if (LinkTableHelper.IndexedLinksByID?.ContainsKey(idPart) ?? false)
                        {
                            // One product can be linked to several labels. Each MAC is added once,
                            // and links whose MAC has no entry in EslList are skipped, so the
                            // result can be shorter than the link list.
                            foreach (EslLink eslLink in LinkTableHelper.IndexedLinksByID[idPart])
                            {
                                strippedMac = eslLink.MAC;
                                if (!retval.ContainsKey(strippedMac.ToString()))
                                {
                                    if (EslImageUpdater.EslList?.ContainsKey(strippedMac) ?? false)
                                    {
                                        retval.Add(strippedMac.ToString(), EslImageUpdater.EslList.GetItem(strippedMac));
                                    }
                                }
                            }
                        }
                    }
                }
                catch { }
            }
            else if (EslImageUpdater.EslList?.ContainsKey(strippedMac) ?? false) // It is a MAC address
                retval.Add(strippedMac.ToString(), EslImageUpdater.EslList.GetItem(strippedMac));
            // The SortedList keyed by MAC string fixes the order of every plural method built on
            // this one; callers always get a list, which is empty when nothing matched.
            return retval.Values;
        }


        /// <summary>
        /// Get the specified property value for one or more ESL instances in ESL List
        /// </summary>
        /// <param name="mac_or_id">Either an ESL MAC address, or the ESL ID (as stored in the products table)</param>
        /// <param name="property">The desired property, see class DataConversion in EslNetworkController library for details</param>
        /// <returns>The value of the desired property, or null if it is not known</returns>
        public IList<EslServerApiObject> GetEslProperties(string mac_or_id, string property)
        {
            // Each label's value comes from GetEslProperty, so a message such as an invalid
            // property name is repeated for every label instead of being reported once; for an
            // unknown MAC or ID the list is just empty.
            IList<EslImageInfo> TempLabelList = GetEslsByMacOrId(mac_or_id);
            var retval = new SortedList<string, EslServerApiObject>();
            foreach (EslImageInfo TempLabel in TempLabelList)
            {
                retval.Add(TempLabel.MAC.ToString(), GetEslProperty(TempLabel.MAC.ToString(), property));
            }
            return retval.Values;
        }

        /// <summary>
        /// Get the specified property value for an ESL
        /// </summary>
        /// <param name="mac">ESL MAC address</param>
        /// <param name="property">
        /// The desired property, e.g. BAT, RSSI, SLOT, or UPDATE. Valid column properties are: 
        /// MAC, CH, ESL_ID, FW, RSSI, SLOT, NAME, HEART_LAST,HEART_PERIOD, NEXT_CONNECT, LAST_SEEN, BAT, BAT_V, ESL_SIZE, ESL_LINES,ESL_DIRECTION, BOOTLOADER, STATUS_UPDATE, PRODUCT_VERSION, LINK, RESULT_TIME, RESULT_NUM
        /// Other valid properties are: LED, SOUND, MIDI, NFC and LINK
        /// </param>
        /// <returns>The value of the desired property, or null if it is not known</returns>
        public EslServerApiObject GetEslProperty(string mac, string property)
        {
            // Trace for property "rssi": it is not one of the five special names, so Enum.Parse
            // with ignoreCase resolves it to the ESL_COLUMNS member and Action takes the enum's
            // own spelling. For "led" the parse is skipped, columnProperty stays null and Action
            // keeps the caller's spelling.
            MAC_Address strippedMac = new(mac);
            ESL_COLUMNS? columnProperty = null;
            EslServerApiObject retval = new EslServerApiObject { Action = property, MAC = mac };
            try // Is the specified property valid?
            {
                // A null property throws on Equals inside this try, so it is reported as an
                // invalid property name rather than as an error.
                if (!(property.Equals("LINK", StringComparison.InvariantCultureIgnoreCase) 
                    || property.Equals("LED", StringComparison.InvariantCultureIgnoreCase) 
                    || property.Equals("SOUND", StringComparison.InvariantCultureIgnoreCase)
                    || property.Equals("MIDI", StringComparison.InvariantCultureIgnoreCase)
                    || property.Equals("NFC", StringComparison.InvariantCultureIgnoreCase)))
                {
                    columnProperty = (ESL_COLUMNS)Enum.Parse(typeof(ESL_COLUMNS), property, true);
                    retval.Action = columnProperty.ToString();
                }
            }
            catch
            {
                retval.Result = "Invalid property name";
                return retval;
            }

            // This single-label call accepts only a MAC; a product ID arrives here with Int64 zero
            // and is refused, which is why GetEslProperties resolves IDs first and passes each
            // label's MAC string.
            if (strippedMac.Int64 == 0)    // Not a MAC, so must be an ID byte array in base64 format
            {
                retval.Result = "Invalid MAC address";
                return retval;
            }
            // From here the Param fields carry the value and Result carries the status; "OK" is
            // the default that the command branches below overwrite with a command status.
            retval.MAC = strippedMac.ToString();
            retval.Result = "OK";

            try
            {
                // Membership is checked before GetItem so an unknown label gives a readable result
                // instead of an exception.
                if (!EslImageUpdater.EslList.ContainsKey(strippedMac))
                {
                    retval.Result = "Unknown label";
                    return retval;
                }
                EslImageInfo LabelInfo = EslImageUpdater.EslList.GetItem(strippedMac); // Gets an image, both those that are known and unknown to the operations table

                // LED is the only command property that also returns data: Param1 gets the current
                // LED options while Result gets the status of the LED flash command.
                if (property.Equals("LED", StringComparison.InvariantCultureIgnoreCase))
                {
                    retval.Param1 = LabelInfo.CurrentLedOptions;
                    retval.Result = LabelInfo.CommandStatus(EslCmdType.LedFlash).ToString();
                    return retval;
                }

                if (property.Equals("SOUND", StringComparison.InvariantCultureIgnoreCase))
                {
                    retval.Result = LabelInfo.CommandStatus(EslCmdType.Sound).ToString();
                    return retval;
                }

                if (property.Equals("MIDI", StringComparison.InvariantCultureIgnoreCase))
                {
                    retval.Result = LabelInfo.CommandStatus(EslCmdType.Midi).ToString();
                    return retval;
                }

                if (property.Equals("NFC", StringComparison.InvariantCultureIgnoreCase))
                {
                    retval.Result = LabelInfo.CommandStatus(EslCmdType.NFC).ToString();
                    return retval;
                }

                // The links index is keyed by the MAC's Int64. When a label has several links only
                // the first one in its list is reported, with unique ID, variant name and layer in
                // Param1 to Param3.
                if (property.Equals("LINK", StringComparison.InvariantCultureIgnoreCase))
                {
                    if (!LinkTableHelper.IndexedLinksByMac.ContainsKey(strippedMac.Int64))
                    {
                        retval.Result = "ESL not linked";
                        return retval;
                    }
                    EslLink thisLink = LinkTableHelper.IndexedLinksByMac[strippedMac.Int64][0];
                    retval.Param1 = thisLink.UniqueId;
                    retval.Param2 = thisLink.eVariant.ToString();
                    retval.Param3 = thisLink.Layer;
                    return retval;
                }

                // columnProperty cannot be null here, because every name that skipped Enum.Parse
                // has already returned above. ColumnProperty maps the enum member to a property of
                // EslImageInfo, which is read by reflection; a null value sets Result to "Property
                // not set" and leaves Param1 unset.
                object propertyValue = ReflectionHelper.GetPropertyValue(LabelInfo, EslImageInfo.ColumnProperty[(ESL_COLUMNS)columnProperty]); // Gets dynamic properties based on propertyname            
                if (propertyValue != null) retval.Param1 = propertyValue.ToString();
                else retval.Result = "Property not set";
            }
            catch (Exception ex)
            {
                // Any failure while reading the list, the links or the reflected property ends up
                // here, so callers must check the Result text instead of catching exceptions.
                retval.Result = "Error: " + ex.Message;
            }
            return retval;
        }

        /// <summary>
        /// Disconnect an ESL from the product it was previously linked to
        /// </summary>
        /// <param name="mac">ESL MAC address</param>
        /// <returns></returns>
        public EslServerApiObject UnlinkEsl(string mac) // Key must be MAC, and there is only one, so the list will only contain the one
        {
            // Same action as the first step of DeleteEsl, but with the default user of
            // SetEslProperty and without removing the label from the status table.
            return SetEslProperty(mac, "UNLINK", null);
        }

        /// <summary>
        /// Set a specific property value on one or more ESL instances, see SetEslProperty
        /// </summary>
        /// <param name="mac_or_id">Either an ESL MAC address, or the ESL ID (as stored in the products table)</param>
        /// <param name="property">The property to change</param>
        /// <param name="args">Arguments for the specified property setter</param>
        /// <returns>Result of the action for each ESL</returns>
        public IList<EslServerApiObject> SetEslProperties(string mac_or_id, string property, string[] args)
        {
            // Unlike SetEslProperty, this accepts a product ID and sends the same property and
            // args to every label linked to it; one LED request for an ID linked to two labels
            // yields two results sorted by MAC.
            IList<EslImageInfo> TempLabelList = GetEslsByMacOrId(mac_or_id);
            var retval = new SortedList<string, EslServerApiObject>();
            foreach (EslImageInfo TempLabel in TempLabelList)
            {
                EslServerApiObject thisOne = SetEslProperty(TempLabel.MAC.ToString(), property, args);
                retval.Add(TempLabel.MAC.ToString(), thisOne);
            }
            return retval.Values;
        }

        /// <summary>
        /// Set a specific property value on an ESL. In the SQL server this will send an action as if it come from
        /// the SQL server itself, or pokeesl.exe. Currently, the client ID "REST API"
        /// is used.
        /// </summary>
        /// <param name="mac">ESL MAC address</param>
        /// <param name="property">
        /// The property to change. In order to set basic config column properties SLOT, LAST_SEEN, STATUS_UPDATE, NEXT_CONNECT, BLINK  (arg: "s" or "string" to specify the date on a string format, "I" or "Ical" if in iCalendar format), 4BGRAY (arg: true/false/ENABLED/DISABLED),  PRODUCT_VERSION.
        /// To setup sleep mode: BLE_SCAN (arg: number of seconds to scan), HEART_PERIOD (arg: number of seconds to wait between heartbeat attempts),  
        /// BLE_OFFLOAD (arg: true to allow offlload of operations to BLE connection(s), false to disallow offload - HEART_PERIOD must be set before using this property),  
        /// MAX_BLE_ATTEMPT (arg: max number of heartbeats outside a sleep period that will be attempted via BLE if offload is enabled)
        /// TEST_CMD: Test a specific ESL for its capabilities
        /// Other valid properties are: "LED", "LINK", "UNLINK", "IMAGE", "SOUND", "MIDI", "NFC" and "TEST"
        /// </param>
        /// <param name="args">Arguments for the specified property setter. 
        /// For LED this is: color, frequency, on_time, pattern, repeats where on_time, repeats and pattern are optional.
        /// Some colors have multiple flash patterns. If a required pattern is not given, then the one configured on the ESL is used. If that is not configured, pattern 0 is used.
        /// For SOUND: pitch, length, nr_of_notes, interval. nr_of_notes and interval are optional
        /// For MIDI: midi_frame (an array of byte arrays with complete MIDI file or stream, including MIDI header(s) if any), midi_reset (to reset previously cached frame)
        /// For NFC (payload data for NDEF tag): first value = "enable" or "disable", second value = message type ("text", "url", "email" or "wifi"), third value = message content (FOR WiFi: comma, semicolon or colon separated <SSID,AuthType,Password,1 or 0)
        /// For LINK: id, variant (optional), layer (optional)
        /// For UNLINK: no values
        /// For TEST_CMD: [0] = command (STS, PTQ, STATUS, ORS, OSS, LSQ), [1] = random number low end, optional, [2] = random number high end, optional
        /// </param>
        /// <returns>Result of the action in Result subobject</returns>
        public EslServerApiObject SetEslProperty(string mac, string property, string[] args, string user = "REST API")
        {
            // Everything is passed unchanged to SqlController.ExecuteAction; the property name and
            // args are parsed there, not here, and the user string records where the action came
            // from.
            return SqlController.ExecuteAction(user, property, mac, args);
        }

        //-- EBS operations *************************************************************************************

        /// <summary>
        /// Get a live list of known Base Stations
        /// </summary>
        /// <returns>EBSs known to operations</returns>
        public List<EbsInfo> GetBaseStations()
        {
            // Each table row is wrapped in EbsInfo to read STATUS; rows with a null status or the
            // status "Removed" are dropped, and the remaining rows are wrapped again for the
            // result.
            List<EbsInfo> retval = [];
            foreach (DataRow R in EbsController.GetBaseStations().Rows)
            {
                EbsInfo NewBaseStation = new(R);
                if (NewBaseStation.STATUS == null || NewBaseStation.STATUS.Equals("Removed")) continue;
                retval.Add(new EbsInfo(R));
            }
            return retval;
        }

        /// <summary>
        /// Discover base stations, and return a list of the all found EBSs.
        /// DiscoverBaseStations but the actual call blocks until the DiscoverBaseStationTask is complete.
        /// </summary>
        /// <returns>List of found base stations</returns>
        public List<EbsInfo> SingularDiscoverBaseStations(string user = "WebService")
        {
            // A new discovery starts only when none exists or the previous one has completed;
            // while one is still running the call returns the last stored list at once instead of
            // waiting.
            if (DiscoverBaseStationTask == null || DiscoverBaseStationTask.IsCompleted)
            {
                try
                {
                    // Wait blocks the calling thread until DiscoverEbs finishes. An exception
                    // inside the task surfaces from Wait, is swallowed by the catch, and leaves
                    // LatestBaseStations as it was, which is null before any successful run.
                    DiscoverBaseStationTask = Task.Run(() => DiscoverEbs(user));
                    DiscoverBaseStationTask.Wait();

                    LatestBaseStations = DiscoverBaseStationTask.Result;
                }
                catch { }
            }
            return LatestBaseStations;
        }

        /// <summary>
        /// Discover base stations, and return a list of all found EBSs. Not known EBSs are added to the operations table.
        /// </summary>
        /// <param name="reset">Discover all again (normal mode is to check range for the last found station, so there might be
        /// one station that keeps responding, e.g. connected via USB, and you don't know if there aren't more outside the known scan range.
        /// This works like the Discover button in OCC, it will send 2 discovery calls separated by 300 ms</param>
        /// <returns>List of found base stations</returns>
        public List<EbsInfo> DiscoverEbs(string user = "WebService", bool reset = false)
        {
            // Discovery runs as the DISCOVER action with an empty MAC, and the reset flag is
            // passed as the text "true" or "false". The BaseStations list of the returned object
            // drives the loop below.
            EslServerApiObject lastResult = SetEbsProperty("", "DISCOVER", reset ? "true" : "false", user);
            List<EbsInfo> retval = [];
            foreach (EBSfinder.EBSboardInfo TempHost in lastResult.BaseStations)
            {
                DataRow R = BaseStationTableHelper.ReadBaseStationRow(TempHost.Mac, false);    // Don't create it before pressing Save or using the appropriate API call!!
                // Each found board is paired with its stored row; for a station that has no row
                // yet the row read with create set to false may be null, and EbsInfo is built from
                // the discovery data with it.
                retval.Add(new EbsInfo(TempHost, R));
            }
            return retval;
        }

        /// <summary>
        /// Execute an action based on the given action name and optional parameter. Whitespace is not allowed.
        /// To use base station commands, prefix the action with "EBS.".
        /// </summary>
        /// <param name="action">The desired action to be executed</param>
        /// <param name="param">An optional parameter</param>
        /// <returns>A result string giving information of the result of the executed action</returns>
        public EslServerApiObject ExecuteAction(string action, string param = "")
        {
            // This overload records its requests under the user "WebService".
            return ExecuteAction("WebService", action, param);
        }

        // Called also from pokeesl, do not remove
        public EslServerApiObject ExecuteAction(string user, string action, string param = "")
        {
            // The target MAC is empty and the optional parameter becomes a one-element args array,
            // so an omitted param still sends an array holding an empty string.
            return SqlController.ExecuteAction(user, action, "", new[] { param });  // Send action "as this", rather than "send this to target"
        }


        //-- Product table operations

        public string ChangeProduct(string article, string field, string value)
        {
            // Only the first matching row is edited, even if the search returns several. The whole
            // row is rebuilt as column-name-to-text pairs and one field is replaced, so
            // PersistRowEdits runs its update path with every other column unchanged. A field name
            // that is not a column adds an extra key, which TryPersistRowContent reports as "No
            // column named ..." and the update is refused.
            List<DataRow> FoundRows = ProductTableHelper.GetProductData(article, false, -1, true);
            if (FoundRows.Count > 0)
            {
                // Old key values are read using the key column names from DatabaseSettings, in
                // that order; PersistRowEdits later compares their count with the products table's
                // own primary key.
                string[] oldKeyValues = DatabaseSettings.Default.Settings.Data.PrimaryKey.Select(p => FoundRows[0][p].ToString()).ToArray();
                var rowContent = TableHelper.Products.Columns.Cast<DataColumn>().ToDictionary(k => k.ColumnName, v => FoundRows[0][v.ColumnName].ToString());
                rowContent[field] = value;
                EslServerApiObject persistResult = PersistRowEdits(rowContent, oldKeyValues, false, false);
                if (!persistResult.Result.Equals("OK"))
                    return persistResult.Result;
                return $"Article {article} field {field} changed to \"{value}\"";
            }
            return "Could not find article " + article;
        }

        // maxRows specifies max number of rows of outcome
        public DataTable GetProduct(string article, int maxRows = -1)
        {
            // Null is returned both when nothing matches and when the lookup throws, so callers
            // cannot tell the two apart.
            try
            {
                List<DataRow> FoundRows = ProductTableHelper.GetProductData(article, false, maxRows, true);
                if (FoundRows.Count > 0)
                {
                    // Clone copies only the schema of the products table and ImportRow copies each
                    // found row into it, so the caller gets a separate table holding just the
                    // matches.
                    DataTable ret = TableHelper.Products.Clone();
                    foreach (DataRow DR in FoundRows)
                        ret.ImportRow(DR);
                    return ret;
                }
            }
            catch { }
            return null;
        }


        // Don't make this available in Swagger/REST API unless you write something bulletproof on the aspx side so that typos don't kill everything
        public EslServerApiObject DeleteProduct(string article)
        {
            // Only the first matching row is deleted. The dictionary passed on holds just the
            // first column, because the delete path of PersistRowEdits never reads rowContent; the
            // row is found only through oldKeyValues.
            EslServerApiObject retval = new();
            try
            {
                List<DataRow> FoundRows = ProductTableHelper.GetProductData(article, false, -1, true);
                if (FoundRows.Count > 0)
                {
                    string[] oldKeyValues = DatabaseSettings.Default.Settings.Data.PrimaryKey.Select(p => FoundRows[0][p].ToString()).ToArray();
                    PersistRowEdits(new Dictionary<string, string>() { { TableHelper.Products.Columns[0].ColumnName, FoundRows[0][TableHelper.Products.Columns[0].ColumnName].ToString() } }, oldKeyValues, false, true);
                    retval.Result = "OK";
                }
                else
                {
                    retval.Result = "Product not found: " + article;
                }
            }
            catch (Exception ex)
            {
                retval.Result = "ERROR: " + ex.Message;
            }
            return retval;
        }


        /// <summary>
        /// DELETE maps to delete set to true, which makes PersistRowEdits remove each row found by
        /// its key.
        /// </summary>
        public EslServerApiObject DeleteProducts(DataTable ProductTable)
        {
            return ProductUpload(ProductTable, false, true);
        }

        /// <summary>
        /// PUT maps to create-only: each row is added, and a row whose key already exists is
        /// refused.
        /// </summary>
        public EslServerApiObject PutProducts(DataTable ProductTable)
        {
            return ProductUpload(ProductTable, false, false);
        }

        /// <summary>
        /// POST maps to update-or-create: each row updates an existing product with the same key,
        /// or is added when none exists.
        /// </summary>
        public EslServerApiObject PostProducts(DataTable ProductTable)
        {
            return ProductUpload(ProductTable, true, false);
        }

        public EslServerApiObject ProductUpload(DataTable ProductTable, bool updateIfExists , bool delete)
        {
            // The two flags exclude each other; with both set nothing is processed. With
            // updateIfExists false, addRow is passed as !delete, so this method never gives
            // PersistRowEdits addRow and deleteRow both true.
            if (updateIfExists && delete)
                return new EslServerApiObject() { Result = "Incorrect use. Either use POST (update if exists, create if not), PUT (only create new) or DELETE (delete if exists) possible. You chose update if exists AND delete if exists" };

            // Result starts empty and collects only failures; it becomes "OK" only when no row
            // failed.
            EslServerApiObject retval = new() { Result = string.Empty };
            try
            {
                foreach (DataRow row in ProductTable.Rows)
                {
                    EslServerApiObject uploadResult;

                    // Every column of the uploaded table becomes a key in rowContent, so an
                    // uploaded column the products table lacks makes that row fail. Key values are
                    // read by the DatabaseSettings key names, and a key column missing from the
                    // upload throws and ends the whole loop.
                    var rowContent = ProductTable.Columns.Cast<DataColumn>().ToDictionary(k => k.ColumnName, v => row[v.ColumnName].ToString());
                    string[] oldKeyValues = DatabaseSettings.Default.Settings.Data.PrimaryKey.Select(p => row[p].ToString()).ToArray();
                    if (updateIfExists)
                    {
                        // Existence is checked with the raw key texts against the live products
                        // table, and the add or update path of PersistRowEdits is chosen from
                        // that.
                        if (TableHelper.Products.Rows.Find(oldKeyValues) != null) // We found a product with the selected uniq key.
                            uploadResult = PersistRowEdits(rowContent, oldKeyValues, false, false); 
                        else // We have not found any products with the selected univ key. Create a new one.
                            uploadResult = PersistRowEdits(rowContent, oldKeyValues, true, false); 
                    }
                    else
                        uploadResult = PersistRowEdits(rowContent, oldKeyValues, !delete, delete);
                    
                    // Failures are joined with commas; rows failing with "A" and then "B" give
                    // "A,B", because the Where drops the initial empty string before joining.
                    if (!uploadResult.Result.Equals("OK"))
                        retval.Result = string.Join(",", new string[] { retval.Result, uploadResult.Result }.Where(s => !String.IsNullOrWhiteSpace(s)));
                }
                if (string.IsNullOrWhiteSpace(retval.Result))
                    retval.Result = "OK";
            }
            catch (Exception ex)
            {
                // An exception stops the loop and replaces the collected failures with one
                // message; rows handled earlier are not rolled back here.
                retval.Result = "ERROR: " + ex.Message;
            }

            return retval;
        }

        public EslServerApiObject PersistRowEdits(Dictionary<string, string> rowContent, string[] originalKey, bool addRow, bool deleteRow)
        {
            EslServerApiObject retval;

            // All lookups and the building of the change set happen under
            // ProductTableHelper.DataTableLockObject, so edits made through this method run one at
            // a time. Every early return leaves the lock through the lock statement.
            lock (ProductTableHelper.DataTableLockObject)
            {
                DataTable productTable = TableHelper.Products;

                DataRow orgRow = null;
                DataColumn[] primaryKey = productTable.PrimaryKey;
                // changeTable is an empty clone with the same columns and constraints. It collects
                // only this edit, as an Added row, a Deleted row, or both when a key changes, and
                // is handed on at the end.
                DataTable changeTable = productTable.Clone();
                DataRow newRow = changeTable.NewRow();
                object[] originalUniqueKey;
                try
                {
                    // The original key texts are converted to the key columns' types so that
                    // Rows.Find can match them; a value that cannot be parsed, such as "abc" for
                    // an int key, returns the parse message as Result.
                    originalUniqueKey = SanitizeKeyValues(primaryKey, originalKey);
                }
                catch (Exception ex)
                {
                    retval = new EslServerApiObject { Result = ex.Message };
                    return retval;
                }


                if (addRow)
                {
                    // For a new row the key comes from rowContent, and Rows.Find on the live table
                    // refuses a duplicate before anything is written. ValueInKeyColumns throws
                    // when rowContent lacks a key column.
                    var newKeyValue = ValueInKeyColumns(rowContent, primaryKey);
                    if (productTable.Rows.Find(newKeyValue) != null)
                    {
                        retval = new EslServerApiObject
                        {
                            Result = $"New value for the key ({string.Join(",", newKeyValue)}) is not unique! Check for duplicates in the column(s) {string.Join(",", primaryKey.Select(x => x.ColumnName).ToArray())}."
                        };
                        return retval;
                    }

                    // newRow starts with column defaults and is filled from rowContent. It is
                    // added to changeTable only when every key names an existing column, and
                    // Rows.Add can still fail on the clone's constraints, which is returned as
                    // Result.
                    if (TryPersistRowContent(rowContent, newRow, out string errorList))
                    {
                        try
                        {
                            changeTable.Rows.Add(newRow);
                        }
                        catch (Exception ex)
                        {
                            retval = new EslServerApiObject { Result = ex.Message };
                            return retval;
                        }
                    }
                    else
                    {
                        retval = new EslServerApiObject { Result = "Errors in your input, could not add new product. Please check the following:" + Environment.NewLine + errorList };
                        return retval;
                    }
                }
                else
                {
                    // primaryKey comes from the products table while originalKey came from
                    // DatabaseSettings; a configured two-column key against a one-column table key
                    // stops here with the mismatch message instead of a Find exception.
                    if (primaryKey.Length == originalUniqueKey.Length)
                        orgRow = productTable.Rows.Find(originalUniqueKey);
                    else
                    {
                        retval = new EslServerApiObject { Result = $"The key provided is spread over {primaryKey.Length} columns, but {originalUniqueKey.Length} were provided. Is your database connection working and up to date?" };
                        return retval;
                    }
                    // No row with the original key means there is nothing to update or delete.
                    if (orgRow == null)
                    {
                        retval = new EslServerApiObject { Result = "Can't find a product with unique ID " + string.Join(",", originalUniqueKey) + ". Is your database connection working? Try to reload your product table." };
                        return retval;
                    }

                    // Copying orgRow's values first means columns absent from rowContent keep
                    // their stored values when rowContent is laid over them below.
                    newRow.ItemArray = orgRow.ItemArray;
                }

                // The delete path ignores rowContent and only records the original row as Deleted
                // in changeTable. It needs orgRow, which is set because the callers in this class
                // pass addRow false whenever deleteRow is true.
                if (deleteRow)
                {
                    DeleteExistingRow(orgRow, changeTable);
                }
                else if (!addRow)
                {
                    // SequenceEqual compares the converted key values one by one. Changing an
                    // article key from "A1" to "A2" finds a difference, checks that "A2" is free,
                    // then records the old row as Deleted before the new row is added, so
                    // changeTable carries both; with an unchanged key only the Added row is passed
                    // on.
                    var newKeyValue = ValueInKeyColumns(rowContent, primaryKey);
                    if (!newKeyValue.SequenceEqual(originalUniqueKey))
                    {
                        if (productTable.Rows.Find(newKeyValue) != null)
                        {
                            retval = new EslServerApiObject
                            {
                                Result = $"New value for the key ({string.Join(",", newKeyValue)}) is not unique! Check for duplicates in the column(s) {string.Join(",", primaryKey.Select(x => x.ColumnName).ToArray())}."
                            };
                            return retval;
                        }
                        DeleteExistingRow(orgRow, changeTable);
                    }

                    // As in the add path, unknown column names refuse the update, while values
                    // that fail to parse for numeric, char or bool columns keep the copied value.
                    if (TryPersistRowContent(rowContent, newRow, out string errorList))
                    {
                        try
                        {
                            changeTable.Rows.Add(newRow);
                        }
                        catch (Exception ex)
                        {
                            retval = new EslServerApiObject { Result = ex.Message };
                            return retval;
                        }
                    }
                    else
                    {
                        retval = new EslServerApiObject { Result = "Errors in your input, could not update the row. Please check the following:" + Environment.NewLine + errorList };
                        return retval;
                    }
                }

                // The change set goes to ProductTableHelper together with addRow; "OK" here means
                // only that this hand-off returned without throwing.
                ProductTableHelper.ProcessUpdateTableForDefaultSchema(changeTable, addRow);
                retval = new EslServerApiObject { Result = "OK" };
            }
            return retval;
        }

        private void DeleteExistingRow(DataRow rowToDelete, DataTable changeTable)
        {
            // rowPosition is the index the copied row will get. AcceptChanges turns it from Added
            // to Unchanged, so Delete marks it Deleted; deleting a row that is still Added would
            // take it out of the table and leave nothing to pass on. This runs before newRow is
            // added, so newRow stays Added.
            var rowPosition = changeTable.Rows.Count;
            if (rowToDelete.ItemArray != null)
            {
                changeTable.Rows.Add(rowToDelete.ItemArray);
                changeTable.AcceptChanges();
                changeTable.Rows[rowPosition].Delete();
            }
        }

        private static bool TryPersistRowContent(Dictionary<string, string> rowContent, DataRow rowToUpdate, out string errorList)
        {
            // Each rowContent entry is checked against the products table's columns but written
            // into the row's own table, a clone with the same columns. Unknown names add a line to
            // the error list, which is the only thing that makes the method return false.
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, string> KVP in rowContent)
            {
                if (!TableHelper.Products.Columns.Contains(KVP.Key))
                    sb.AppendLine($"No column named '{KVP.Key}'.");
                else
                {
                    // Clone copies the ReadOnly flags; clearing them on the clone's columns lets
                    // read-only columns be written in this change row, while the live table's
                    // column flags stay as they are.
                    if (rowToUpdate.Table.Columns[KVP.Key].ReadOnly)
                        rowToUpdate.Table.Columns[KVP.Key].ReadOnly = false;
                    // DateTime is the only type for which a value that does not parse clears the
                    // column to DBNull; for double, float, decimal, int, char and bool a failed
                    // parse keeps the existing value, so "abc" for an int column keeps the copied
                    // or default value.
                    if (rowToUpdate.Table.Columns[KVP.Key].DataType == typeof(DateTime))
                    {
                        if (DateTime.TryParse(KVP.Value, out DateTime newValue))
                            rowToUpdate[KVP.Key] = newValue;
                        else
                            rowToUpdate[KVP.Key] = DBNull.Value;
                    }
                    else if (rowToUpdate.Table.Columns[KVP.Key].DataType == typeof(double))
                    {
                        if (double.TryParse(KVP.Value, out double newValue))
                            rowToUpdate[KVP.Key] = newValue;
                    }
                    else if (rowToUpdate.Table.Columns[KVP.Key].DataType == typeof(float))
                    {
                        if (float.TryParse(KVP.Value, out float newValue))
                            rowToUpdate[KVP.Key] = newValue;
                    }
                    else if (rowToUpdate.Table.Columns[KVP.Key].DataType == typeof(decimal))
                    {
                        // Decimal goes through TryParseProductDecimal, so both "239.00" and
                        // "239,00" store 239.00 whatever the server culture.
                        if (TryParseProductDecimal(KVP.Value, out decimal newValue))
                            rowToUpdate[KVP.Key] = newValue;
                    }
                    else if (rowToUpdate.Table.Columns[KVP.Key].DataType == typeof(int))
                    {
                        if (int.TryParse(KVP.Value, out int newValue))
                            rowToUpdate[KVP.Key] = newValue;
                    }
                    else if (rowToUpdate.Table.Columns[KVP.Key].DataType == typeof(char))
                    {
                        if (char.TryParse(KVP.Value, out char newValue))
                            rowToUpdate[KVP.Key] = newValue;
                    }
                    else if (rowToUpdate.Table.Columns[KVP.Key].DataType == typeof(bool))
                    {
                        if (bool.TryParse(KVP.Value, out bool newValue))
                            rowToUpdate[KVP.Key] = newValue;
                    }
                    else
                    {
                        // Any other type, such as string, gets the raw text, and a null value is
                        // stored as an empty string.
                        rowToUpdate[KVP.Key] = KVP.Value ?? "";
                    }
                }
            }
            errorList = sb.ToString();
            return string.IsNullOrWhiteSpace(errorList);
        }

        private bool StringArrayContainsNullOrWhiteSpace(string[] keyValue)
        {
            // Returns true at the first null, empty or whitespace-only element; an empty array
            // gives false.
            bool containsNullOrWhiteSpace = false;
            foreach (var item in keyValue)
            {
                if (String.IsNullOrWhiteSpace(item))
                {
                    containsNullOrWhiteSpace = true;
                    break;
                }
            }
            return containsNullOrWhiteSpace;
        }

        private object[] ValueInKeyColumns(Dictionary<string, string> rowContent, DataColumn[] keyColumns)
        {
            // Key values are looked up by column name, so rowContent must contain every key column
            // or the dictionary indexer throws KeyNotFoundException. They are then converted the
            // same way as the original key, so both compare and Find alike.
            string[] keyValue = new string[keyColumns.Length];

            for (int i = 0; i < keyColumns.Length; i++)
            {
                keyValue[i] = rowContent[keyColumns[i].ColumnName];
            }
            return SanitizeKeyValues(keyColumns, keyValue);
        }

        private object[] SanitizeKeyValues(DataColumn[] primaryKey, string[] keyValue)
        {
            // Conversion follows each key column's DataType: DateTime, bool, double and int are
            // parsed with the current culture and throw FormatException on bad text, while any
            // other type, decimal included, keeps the text.
            object[] rightTypedKey = new object[keyValue.Length];
            for (int i = 0; i < keyValue.Length; i++)
            {
                if (primaryKey[i].DataType == typeof(DateTime))
                    rightTypedKey[i] = DateTime.Parse(keyValue[i]);
                else if (primaryKey[i].DataType == typeof(bool))
                    rightTypedKey[i] = bool.Parse(keyValue[i]);
                else if (primaryKey[i].DataType == typeof(Double))
                    rightTypedKey[i] = double.Parse(keyValue[i]);
                else if (primaryKey[i].DataType == typeof(int))
                    rightTypedKey[i] = int.Parse(keyValue[i]);
                else
                    rightTypedKey[i] = keyValue[i];
            }
            return rightTypedKey;
        }

        public static bool TryParseProductDecimal(string value, out decimal parsedDecimal)
        {
            // Treat the last '.' or ',' as decimal separator when it is followed by one or two digits (e.g. "239.00" or "239,00"),
            // otherwise fall back to the current culture.
            string normalized = value?.Trim() ?? "";
            // "239,00" has its last separator at index 3 of 6 characters, so 2 decimals, and
            // becomes "239.00", parsed invariantly as 239.00. "1.234" has 3 digits after the
            // separator and goes to the culture fallback. "1.234,5" passes the digit test but
            // becomes "1.234.5", which the invariant parse refuses, so it falls back too.
            int lastSeparatorIndex = Math.Max(normalized.LastIndexOf('.'), normalized.LastIndexOf(','));
            int decimalDigits = lastSeparatorIndex >= 0 ? normalized.Length - lastSeparatorIndex - 1 : 0;

            if (lastSeparatorIndex >= 0 && decimalDigits >= 1 && decimalDigits <= 2 &&
                decimal.TryParse(
                    normalized.Replace(',', '.'),
                    System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out parsedDecimal))
            {
                return true;
            }

            // The fallback parses the original untrimmed value with the current culture; a null
            // value returns false with parsedDecimal zero.
            return decimal.TryParse(value, out parsedDecimal);
        }

        public List<EslLink> GetLink(string mac_or_id)
        {
            // A null argument returns every link from the MAC index, collected into one new list.
            if (mac_or_id == null)
            {
                List<EslLink> links = new();
                foreach (List<EslLink> IndexedLink in LinkTableHelper.IndexedLinksByMac.Values)
                    foreach (EslLink link in IndexedLink)
                        links.Add(link);
                return links;
            }

            MAC_Address strippedMac = new MAC_Address(mac_or_id);
            // The ID lookup is exact on the index key, without the GetRealID step that
            // GetEslsByMacOrId uses. Both branches return the index's own list object, so changing
            // the returned list changes the index; null means neither matched.
            if (strippedMac.Int64 == 0 && LinkTableHelper.IndexedLinksByID.ContainsKey(mac_or_id))
            { // This looks like the IDLink array (base64 of the product ID bytes)
                return LinkTableHelper.IndexedLinksByID[mac_or_id];
            }
            if ((strippedMac.Int64 != 0) && LinkTableHelper.IndexedLinksByMac.ContainsKey(strippedMac.Int64))
            { // Yes, well then things are much easier
                return LinkTableHelper.IndexedLinksByMac[strippedMac.Int64];
            }
            return null;
        }

        /// <summary>
        /// Link an ESL with a product
        /// </summary>
        /// <param name="mac">ESL MAC address</param>
        /// <param name="id">ID in products table</param>
        /// <param name="layer">Link layer (optional)</param>
        /// <returns></returns>
        public EslServerApiObject AddLink(string mac, string id, string layer = "", string user = "WebService")
        {
            // Links by sending a LINK action with args [id, "", layer], leaving the optional
            // variant slot empty.
            return SqlController.ExecuteAction(user, "LINK", mac, [id, "", layer]);
        }

        /// <summary>
        /// Delete a specific ESL to article link
        /// </summary>
        /// <param name="mac_or_id">MAC address of the ESL, or the hexadecimal string of the ID byte array</param>
        /// <returns></returns>
        public EslServerApiObject DeleteLink(string mac_or_id)
        {
            EslServerApiObject retval = new EslServerApiObject { Action = ESL_ACTION.UNLINK.ToString()};
            try
            {
                // The ID branch runs only when the string is not a valid ESL MAC and is present in
                // the ID index; otherwise the MAC index is tried with the parsed Int64.
                MAC_Address mac = new MAC_Address(mac_or_id);
                if (!mac.IsValidEsl && LinkTableHelper.IndexedLinksByID.TryGetValue(mac_or_id, out List<EslLink> results))
                { // ok so we know the ID link, and probably there is only one ESL linked. It should be possible to remove all links anyway
                    retval.Param1 = mac_or_id;
                    // Each link is copied into a new EslLink and the copies are passed to
                    // UnlinkEsls instead of the index's own list. All links of the ID are removed,
                    // not only one.
                    List<EslLink> linksToDelete = new();
                    foreach (var link in results)
                        linksToDelete.Add(new EslLink(link.UniqueId, link.eVariant, link.MAC, link.Layer));
                    EslLink.UnlinkEsls(linksToDelete);
                    retval.Result = "OK";
                }
                else if (LinkTableHelper.IndexedLinksByMac.TryGetValue(mac.Int64, out List<EslLink> resultByMac))
                { // MAC found, we expect only one though
                    retval.Param1 = mac.ToString();
                    List<EslLink> linksToDelete = new();
                    foreach (EslLink MyLink in resultByMac)
                        linksToDelete.Add(new EslLink(MyLink.UniqueId, MyLink.eVariant, MyLink.MAC, MyLink.Layer));
                    EslLink.UnlinkEsls(linksToDelete);
                    retval.Result = "OK";
                }
                else
                {
                    retval.Param1 = mac_or_id;
                    retval.Result = "Link not found: " + mac_or_id;
                }
            }
            catch (Exception Ex)
            {
                retval.Result = "ERROR: " + Ex.Message;
            }
            return retval;
        }

        public EslServerApiObject DeleteLayeredLink(string mac_or_id, string layer)
        {
            EslServerApiObject retval = new EslServerApiObject { Action = ESL_ACTION.UNLINK.ToString() };
            try
            {
                // Same dispatch as DeleteLink, but only links whose layer equals the given layer,
                // ignoring case, are collected; UnlinkEsls is called even when none matched.
                MAC_Address mac = new(mac_or_id);
                if (!mac.IsValidEsl && LinkTableHelper.IndexedLinksByID.TryGetValue(mac_or_id, out List<EslLink> results))
                { // ok so we know the ID link, and probably there is only one ESL linked. It should be possible to remove all links anyway
                    retval.Param1 = mac_or_id;
                    retval.Param3 = layer;
                    List<EslLink> linksToDelete = new();
                    foreach (EslLink link in results)
                        if (string.Equals(link.Layer,layer,StringComparison.OrdinalIgnoreCase))
                            linksToDelete.Add(new EslLink(link.UniqueId, link.eVariant, link.MAC, link.Layer));
                    EslLink.UnlinkEsls(linksToDelete);
                    retval.Result = linksToDelete.Count > 0 ? "OK" : "Layered link not found: ID " + mac_or_id + " with layer " + layer;
                }
                else if (LinkTableHelper.IndexedLinksByMac.TryGetValue(mac.Int64, out List<EslLink> resultByMac))
                { // MAC found, we expect only one though                        
                    List<EslLink> linksToDelete = new();
                    foreach (EslLink link in resultByMac)
                        if (string.Equals(link.Layer, layer, StringComparison.OrdinalIgnoreCase))
                            linksToDelete.Add(new EslLink(link.UniqueId, link.eVariant, link.MAC, link.Layer));
                    // Several matches arise only when layers differ just by case, such as "Front"
                    // and "front"; all of them are unlinked and the NOTE result reports it.
                    if (linksToDelete.Count == 0) retval.Result = "Layered link not found: MAC " + mac_or_id + " with layer " + layer;
                    if (linksToDelete.Count == 1) retval.Result = "OK";
                    if (linksToDelete.Count > 1) retval.Result = "NOTE: more than one layer found. API is case-insensitive by design";
                    EslLink.UnlinkEsls(linksToDelete);
                }
                else
                {
                    retval.Param1 = mac_or_id;
                    retval.Result = "MAC nor ID found: " + mac_or_id;
                }
            }
            catch (Exception Ex)
            {
                retval.Result = "ERROR: " + Ex.Message;
            }
            return retval;
        }

        //-- EBS operations *************************************************************************************

        /// <summary>
        /// Get all known information about an EBS on the operations server
        /// </summary>
        /// <param name="mac">The desired EBS MAC address</param>
        /// <returns>All EBS known information related to the specified EBS</returns>
        public EbsInfo GetEbsInfo(string mac)
        {
            DataRow EbsRow;
            // The row is read with create set to false, and a missing row throws instead of
            // returning null.
            EbsRow = BaseStationTableHelper.ReadBaseStationRow(new MAC_Address(mac), false);
            if (EbsRow == null) throw new Exception("Base station not found: " + mac);
            else return new EbsInfo(EbsRow);
        }

        /// <summary>
        /// Returns the specified property value for the specified BS (MAC)
        /// </summary>
        /// <param name="mac">The desired EBS MAC address</param>
        /// <param name="property">
        /// The desired property name, see table BaseStations for column information. Valid properties are: 
        /// MAC, ROWID, Ipv4, Port, ExtPort, IntPort, Variant, Rssi, Rate, SlotCount, DiscoveryValues, FullSlotDiscoveryTime, MinSlotCount, 
        ///  MaxSlotCount, FreeRunningSlots, LastSlotsRun, Name, LocationLat, LocationLon, IpMask, LastCheckTime,
        /// IntIp, IntPort, ExtIp, ExtPort, HttpsPort, TlsCertPw, Status, SerialNr, SwVer, FwVer, HwVer, SetDateTime, STATION_TYPE, LocationArea
        /// </param>
        /// <returns></returns>
        public string GetEbsProperty(string mac, string property)
        {
            DataRow EbsRow;
            EbsRow = BaseStationTableHelper.ReadBaseStationRow(new MAC_Address(mac), false);
            // Upper-casing lets callers use any case but needs EbsInfo members named in capitals,
            // because GetField and GetProperty match names exactly; "status" becomes "STATUS". A
            // name with no matching field or property returns null instead of throwing.
            property = property.ToUpper();

            // The unknown-station check sits outside the try and keeps its own message; every
            // exception inside the try, including one from FindBaseStation, is rethrown as an
            // invalid property name.
            if (EbsRow == null) throw new Exception("Unknown base station: " + mac);

            try
            {
                // FIRMWARE_UPDATE reads the live status from the network controller instead of the
                // stored row.
                if (property.Equals("FIRMWARE_UPDATE")) return EslNetworkController.FindBaseStation(new MAC_Address(mac)).FirmwareUpdateStatus;
                else
                {
                    EbsInfo TempEbsInfo = new(EbsRow);
                    object TempValue = null;
                    FieldInfo TempFieldInfo;
                    PropertyInfo TempPropertyInfo = null;
                    // A public field is tried before a public property of the same name.
                    if ((TempFieldInfo = typeof(EbsInfo).GetField(property)) != null)
                        TempValue = TempFieldInfo.GetValue(TempEbsInfo);
                    else if ((TempPropertyInfo = typeof(EbsInfo).GetProperty(property)) != null)
                        TempValue = TempPropertyInfo.GetValue(TempEbsInfo, null);
                    if (TempValue == null) return null;
                    return TempValue.ToString();
                }
            }
            catch
            {
                throw new Exception("Invalid property name: " + property);
            }
        }

        /// <summary>
        /// Set a specific property for a specific EBS, or execute an EBS action.
        /// </summary>
        /// <param name="mac">The desired EBS MAC address</param>
        /// <param name="property">The desired property (NAME, LOCATION_LAT, LOCATION_LON, CERTIFICATE, IP_MASK). Deprecated, to be removed in version 1.0.78:{ADD-DO-NOT-REMOVE, PING}</param>
        /// <param name="value">The value to set for the given property</param>
        /// <returns>Result of the action</returns>
        public EslServerApiObject SetEbsProperty(string mac, string property, string value, string user = "WebService")
        {
            // All EBS setters and actions go through ExecuteAction with the MAC as target and the
            // value as the single argument.
            return SqlController.ExecuteAction(user, property, mac, new[] { value });
        }

        /// <summary>
        /// Add an EBS to operations with its MAC address, IP address, IP port and variant
        /// </summary>
        /// <param name="mac">MAC address of the device</param>
        /// <param name="ip">IP address of the device</param>
        /// <param name="port">IP port of the device</param>
        /// <param name="variant">Product variant</param>
        /// <returns>Result of the add attempt</returns>
        public EslServerApiObject AddEbs(string mac, string ip, int port, string variant, string user = "WebService")
        {
            // The port is turned into text so both overloads send the same three arguments: ip,
            // port and variant.
            return SqlController.ExecuteAction(user, "ADD", mac, new[] { ip, port.ToString(), variant });
        }

        /// <summary>
        /// Add an EBS to operations with its MAC address, IP address, IP port and variant
        /// </summary>
        /// <param name="mac">MAC address of the device</param>
        /// <param name="ip">IP address of the device</param>
        /// <param name="port">IP port of the device</param>
        /// <param name="variant">Product variant</param>
        /// <returns>Result of the add attempt</returns>
        public EslServerApiObject AddEbs(string mac, string ip, string port, string variant, string user = "WebService")
        {
            // Same as the int overload, but the port text is passed on unparsed.
            return SqlController.ExecuteAction(user, "ADD", mac, new[] { ip, port, variant });
        }

        /// <summary>
        /// Remove an EBS from operations
        /// </summary>
        /// <param name="mac">MAC address of the device to remove</param>
        /// <returns>Result of the remove attempt</returns>
        public EslServerApiObject RemoveEbs(string mac, string user = "WebService")
        {
            // Remove, reset and reactivation stop send only the action name and MAC, with no args.
            return SqlController.ExecuteAction(user, "REMOVE", mac);
        }

        /// <summary>
        /// Reactivate an EBS
        /// </summary>
        /// <param name="mac">MAC address of the device to remove</param>
        /// <param name="time">Time after server start to reactivate the ebs. Time format: "hh:mm", "hhmm", part of ISO format "hh:mm:ss"</param>
        /// <returns>Result of the reactivation</returns>
        public EslServerApiObject ReactivateStart(string mac, string time, string user = "WebService")
        {
            // The time text is passed on unparsed; its formats are handled by ExecuteAction.
            return SqlController.ExecuteAction(user, "REACTIVATE_START", mac, new[] { time });
        }

        /// <summary>
        /// Stop Reactivation of an EBS which has been started by ReactivateStart
        /// </summary>
        /// <param name="mac">MAC address of the device to remove</param>
        /// <returns>Result of the reactivation</returns>
        public EslServerApiObject ReactivateStop(string mac, string user = "WebService")
        {
            return SqlController.ExecuteAction(user, "REACTIVATE_STOP", mac);
        }

        /// <summary>
        /// Balance known ESLs to EBSs, so that the expected amount of EBSs in range of each ESL is as specified in the ESL 
        /// Extended Registration applications, taking into consideration the recently observed RSSI values. This sends a BALANCE command 
        /// to each known EBS.
        /// </summary>
        /// <returns>Result of the BALANCE operation</returns>
        public EslServerApiObject BalanceEsls(string user = "WebService")
        {
            // BALANCE_ESLS and REFRESH_ESLS have no target MAC, so an empty string is sent in its
            // place.
            return SqlController.ExecuteAction(user, "BALANCE_ESLS", "");
        }

        /// <summary>
        /// Refresh known ESLs
        /// </summary>
        /// <returns>Result of the REFRESH operation</returns>
        public EslServerApiObject RefreshEsls(string user = "WebService")
        {
            return SqlController.ExecuteAction(user, "REFRESH_ESLS", "");
        }

        /// <summary>
        /// Reset the specified EBS
        /// </summary>
        /// <param name="mac">MAC address of the device to reset</param>
        /// <returns>Result of the reset action</returns>
        public EslServerApiObject ResetEbs(string mac, string user = "WebService")
        {
            return SqlController.ExecuteAction(user, "RESET", mac);
        }

        /// <summary>
        /// Make an EBS perform a reboot to device using SMBus (Supported on Rev2 and Rev3 BB only)
        /// </summary>
        /// <param name="mac">MAC address of the device which should reboot</param>
        /// <param name="file">The name of the firmware image file located within the DFU folder. It needs
        /// to include the full path as if it is executed from the working directory of EslConfig.exe (which by default
        /// is the same working directory as pokeesl.exe)</param>
        /// <returns></returns>
        public EslServerApiObject EbsFirmwareUpdate(string mac, string file, string user = "WebService")
        {
            // The file path is passed on as the only argument; this method does not check that the
            // file exists.
            return SqlController.ExecuteAction(user, "FIRMWARE_UPDATE", mac, new[] { file });
        }

        /// <summary>
        /// Upload a file to the Input folder
        /// </summary>
        /// <param name="filename">the full filename of the file to store in the Input folder</param>
        /// <param name="stream">the file content</param>
        /// <returns></returns>
        public EslServerApiObject FileUpload(string filename, Stream stream)
        {
            // Param1 starts as the filename and may be replaced below by a caution text.
            EslServerApiObject retval = new EslServerApiObject { Action = "UPLOAD (POST)", Param1 = filename };

            // Pre-validate XML/ZIP uploads by MAC.
            if (Path.GetExtension(filename).ToLower().Equals(".xml") || Path.GetExtension(filename).ToLower().Equals(".zip"))
            {
                // For .xml and .zip uploads, matched in any case, the name without extension must
                // parse as a valid MAC, such as a label's MAC followed by ".xml"; an invalid name
                // is refused before anything is written. A valid MAC of unknown variant is still
                // accepted, with a caution in Param1.
                MAC_Address testMacValidity = new MAC_Address(Path.GetFileNameWithoutExtension(filename));
                if (!testMacValidity.IsValid)
                {
                    retval.Result = "ERROR, filename " + filename + " is not a valid MAC address, so it won't be parsed.";
                    return retval;
                }
                if (EslNetworkController.EslVariantByAddress(testMacValidity) == EslVariant.UNKNOWN)
                    retval.Param1 = "CAUTION, filename " + filename + " is not a known MAC address for an ESL";
            }

            // The input folder is created on demand; only a failure to create it is reported.
            if (!Directory.Exists(Mivanix.EslControl.Properties.Settings.Default.NormalizedInputFolder))
            {
                try { Directory.CreateDirectory(Mivanix.EslControl.Properties.Settings.Default.NormalizedInputFolder); }
                catch (Exception ex)
                {
                    retval.Result = "ERROR, Input Folder (" + Mivanix.EslControl.Properties.Settings.Default.NormalizedInputFolder + ") does not exist.";
                    EslController.LogException("API call to FileUpload, Input Folder does not exist. Error: " + ex.Message);
                    return retval;
                }
            }

            // Path.Combine returns the second part unchanged when it is rooted, and ".." segments
            // are kept, so the check below decides whether the combined path still lies in the
            // input folder.
            string targetFile = Path.Combine(Mivanix.EslControl.Properties.Settings.Default.NormalizedInputFolder, filename);
            if (!IsInsideInputFolder(targetFile))
            {
                retval.Result = "ERROR, filename " + filename + " is not located in the Input folder.";
                return retval;
            }
            // File.Create replaces an existing file of that name and is opened before copying, so
            // a failing copy leaves a partial file on disk while Result reports the error.
            // Exceptions from File.Create itself are not caught here.
            using (var fileStream = File.Create(targetFile))
            {
                try
                {
                    stream.CopyTo(fileStream);
                    retval.Result = "OK";
                }
                catch (Exception ex)
                {
                    retval.Result = "ERROR, could not write data to disk.";
                    EslController.LogException("API call to FileUpload, could not write data to disk. Error: " + ex.Message);
                }
            }
            return retval;
        }

        /// <summary>
        /// Remove a file which was previously uploaded using FileUpload
        /// </summary>
        /// <param name="filename">the full filename (case-insensitive) that was used when calling FileUpload</param>
        /// <returns></returns>
        public EslServerApiObject FileRemove(string filename)
        {
            EslServerApiObject retval = new EslServerApiObject { Action = "UPLOAD (DELETE)", Param1 = filename };
            // Uses the same containment check as FileUpload, so names that resolve outside the
            // input folder are refused before any existence test.
            string inputFile = Path.Combine(Mivanix.EslControl.Properties.Settings.Default.NormalizedInputFolder, filename);
            if (!IsInsideInputFolder(inputFile))
            {
                retval.Result = "ERROR, " + filename + " is not located in the Input folder";
                return retval;
            }
            if (File.Exists(inputFile))
            {
                try
                {
                    // A delete that fails, for example because the file is open elsewhere, is
                    // logged and reported instead of thrown.
                    File.Delete(inputFile);
                    retval.Result = "OK";
                }
                catch (Exception ex)
                {
                    retval.Result = "ERROR, " + filename + " could not be deleted. It could be in use by a different thread or program. Try again later";
                    EslController.LogException("API call to FileUpload, could not remove " + filename + ". Error: " + ex.Message);
                }
            }
            else
            {
                retval.Result = "ERROR, " + filename + " not found in the Input folder";
                EslController.LogException("API call to FileUpload. File to remove (" + filename + ") not present in Input folder");
            }
            return retval;
        }

        private static bool IsInsideInputFolder(string path)
        {
            // The folder path is normalized and given exactly one trailing separator, so a sibling
            // such as "Input2" does not pass as inside "Input". GetFullPath resolves ".." in the
            // candidate, so "Input\..\x.xml" becomes a path outside the folder and fails; the
            // comparison is ordinal, so a difference in letter case fails as well.
            string folder = Path.GetFullPath(Mivanix.EslControl.Properties.Settings.Default.NormalizedInputFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(folder, StringComparison.Ordinal);
        }

        /// <summary>
        /// Remove everything from input folder.
        /// </summary>
        /// <returns></returns>
        public EslServerApiObject FileRemoveAll()
        {
            EslServerApiObject retval = new EslServerApiObject { Action = "UPLOAD (DELETE)" };
            // Enumeration is not inside a try, so a missing input folder throws to the caller.
            // Files are removed first, then each subdirectory recursively; every item that cannot
            // be removed is noted and the rest continue.
            DirectoryInfo dir = new DirectoryInfo(Mivanix.EslControl.Properties.Settings.Default.NormalizedInputFolder);

            StringBuilder notRemovedEntities = new StringBuilder($"");
            // Loop through all files and try to delete them
            foreach (FileInfo file in dir.EnumerateFiles())
            {
                try
                {
                    file.Delete();
                }
                catch (Exception)
                {
                    notRemovedEntities.Append($"{file.Name}, ");
                }
            }
            // Loop through subdirectories and try to delete them
            foreach (DirectoryInfo directory in dir.EnumerateDirectories())
            {
                try
                {
                    directory.Delete(true);
                }
                catch (Exception)
                {
                    notRemovedEntities.Append($"'{directory.Name}', ");
                }
            }

            // The list ends with ", " after its last entry; any non-empty list turns the result
            // into an error.
            string failList = notRemovedEntities.ToString();
            if (!String.IsNullOrWhiteSpace(failList))
            {
                retval.Result = "ERROR. The following files or directories could not be removed: " + failList;
            }
            else
            {
                retval.Result = "OK, Input folder emptied";
            }
            return retval;
        }


        /// <summary>
        /// Start an RF test on an ESL
        /// </summary>
        /// <param name="mac">ESL MAC address (a pokeesl)</param>
        /// <param name="time">How long to wait between start of RF test cycle and start of RF test (actual time may vary depending on system load, but will be AT LEAST this number of seconds)</param>
        /// <param name="channel">RF channel to test (2400-2527 for channels 0-127)</param>
        /// <param name="mode">Power mode: 0 (LOW), 1 (HIGH), 2 (MEDIUM) or 4 (MAX)</param>
        /// <param name="on_time">Transmit time while testing (0 for max continuous)</param>
        /// <param name="off_time">Delay between transmits while testing </param>
        /// <param name="user"></param>
        /// <returns></returns>
        public EslServerApiObject RfTest(string mac, ushort time, byte channel, string mode, byte on_time, byte off_time, string user = "REST API")
        {            
            // The arguments are boxed into an object array and passed on unchanged; channel, mode
            // and timing values are not range-checked here.
            return SqlController.ExecuteAction(user, "RF_TEST", mac, new object[] { time, channel, mode, on_time, off_time });
        }
    }
}
