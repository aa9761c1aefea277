/*
 * Tracks whether Settings.Default has changed and persists it either to UserSettings.json in the
 * settings config directory or through the standard .NET settings provider. The JSON store is used
 * whenever PathHelper.GetPersistentDataRoot returns non-null. The static constructor hooks
 * PropertyChanged to set the shared _dirty flag; on the provider path it first compares the new
 * value with the one the provider last saved. Save writes only when _dirty is set or some
 * StringCollection differs from its saved copy, because editing a collection in place never goes
 * through the property setter. After saving it calls EslController.UpdateConfigSettings and clears
 * the flag. LoadFromJsonIfPresent should run before other reads, and reflection-based getters and
 * setters read or write a setting by name with a type check.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Configuration;
using System.Reflection;
using System.Collections.Specialized;
using System.Linq;
using System.Collections.Generic;

namespace Mivanix.EslControl.Properties
{
    public static class SettingsManager
    {
        /// <summary>
        /// Set by the PropertyChanged handlers and cleared after Save and after a JSON load.
        /// Collection edits never set it; Save detects those separately.
        /// </summary>
        private static bool _dirty = false;

        /// <summary>
        /// The readonly modifier fixes only the reference; callers can still add to or remove from
        /// the list itself.
        /// </summary>
        public static readonly List<String> HiddenSettings = new List<String>
        {
            "BaseStations", "IdFieldNr", "DbFormat", "FieldSeparator", "BarcodeFieldNr", "DescriptionFieldNr", "SqlServer", "SqlPort", "SqlUserId",
            "SqlPassword", "SqlDatabase", "SqlProductTable", "SqlLinkTable", "SqlIdField", "SqlDescriptionField", "SqlEslStatusTable",  "SqlProductStagingTable", "SqlLinkStagingTable",
             "BatteryLowThreshold", "SqlLogMessageTable", "SqlBaseStationTable", "Users", "LogDbFormat", "SelectedFilterMode", "RfTestMinLQI", "SqlBarcodeField",
             "SqlChangeLogTable", "SqlUserTable", "DeactivateRangeStart", "DeactivateRangeEnd", "SqlEventLogTable", "SqlEventActionTable",
             "SqlProcessStagingInterval", "ReactivateRangeStart", "ReactivateRangeEnd", "ReactivateVariant", "LoadOnlyLinkedProducts", "SqlLinkedProductTable",
            "OdbcDSN", "OdbcFormat", "ReadOnlyProductTable", "SqlImageTable", "SqlRoleTable", "SqlKeysTable", "SqlNotificationsTable",
            "SqlUnmarkedNotificationsTable", "DefaultTemplateFile", "StatusUpdateTime", "WebAppFolderSql", "NfcServerAddress", "NfcUserName", "NfcPassword","NfcRedirectURL", "NfcEnabled",
            "EslConnectApiKey", "CloudPushInterval", "CloudEndpoint", "CloudSystemName", "CloudActive", "CloudDefaultApiKey",
            "CloudSystemApiKey", "ErrStatusLinkedProblemsPercentage","WarnStatusLinkedProblemsPercentage", "AutoBalancing", "NeedSettingsUpgrade", "AutoBalancingInt", "AutoBalancingTime", "TriggerActionsEnabled",
             "RfTestChannel", "AllowMacProgramming","LogExceptions", "LogMessages", "CurrencySymbol", "CleanUpOptions", "CleanUpPeriod", "AllowChannel27_28", "MaxLogRecords", "TemplatesSFTPAutoFetchEnabled",
             "TemplatesSFTPFolder","TemplatesSFTPTicksLatestImportedZIP","TemplatesSFTPSizeLatestImportedZIP","TemplatesSFTPIntervalValue","TemplatesSFTPIntervalValue",
             "TemplatesSFTPIntervalUnit","RoamingEnabled","Layering","DefaultImageOnUnlink","DailyBackupToUsb","BackupSFTPEnabled","BackupSFTPFolder","BackupSFTPIntervalValue",
             "BackupSFTPIntervalUnit", "CalendarSyncActive", "CalendarLinkTablePrefix", "SoftwareVersionMidnightCheckEnabled", "SoftwareAutomaticDownloadEnabled", "SoftwareAutomaticInstallEnabled",
             "NormalizedImageFolder", "NormalizedInputFolder", "NormalizedOutputFolder", "NormalizedTemplateFolder", "LicenseFile","MqttBrokerHost", "MqttBrokerPort","MqttClientId", "MqttPassword", "MqttUsername", "MqttUseTls",
             "EslConnectApiKey", "DecryptedEslConnectApiKey", "PasswordCharacterRequirement", "DecryptedMqttPassword"
        };

        private static bool UseJsonSettingsStore
        {
            // Evaluated on every access rather than cached, so each call re-asks PathHelper which
            // store applies.
            get => PathHelper.GetPersistentDataRoot() != null;
        }

        // --- STATIC CONSTRUCTOR (runs ONCE per process) ---
        static SettingsManager()
        {
            // The handler is chosen once, when the type is first touched, so the store decision
            // for change tracking is fixed for the process.
            if (UseJsonSettingsStore)
            {
                Settings.Default.PropertyChanged += (s, e) =>
                {
                    // Any change event marks dirty without comparing to the file; the comparison
                    // happens later, in Save, and only for StringCollections.
                    _dirty = true;
                };
            }
            else
            {
                Settings.Default.PropertyChanged += (s, e) =>
                {
                    try
                    {
                        // Looked up by reflection on the generated Settings class; an event name
                        // with no matching public property is ignored.
                        PropertyInfo? prop = Settings.Default.GetType().GetProperty(e.PropertyName);
                        if (prop == null) return;

                        // Get current value
                        object? currentValue = prop.GetValue(Settings.Default);

                        // Force reload from disk
                        object? originalValue = LoadLastSavedValue(e.PropertyName, prop.PropertyType);

                        // Compare
                        if (!object.Equals(currentValue, originalValue))
                        {
                            // The flag is only raised here, never lowered, so changing a value and
                            // then changing it back before Save still leaves it set.
                            _dirty = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure while reading the saved value is traced and leaves _dirty
                        // unchanged rather than propagating out of the setter.
                        Trace.WriteLine("Error in SettingsManager.PropertyChanged: " + ex.Message);
                    }
                };
            }
        }

        // --- SAVE ---
        public static void Save()
        {
            // Example: adding "X" to a StringCollection setting raises no event, so _dirty stays
            // false, but the collection comparison returns true and the save still happens.
            if (_dirty || StringCollectionsChangedFromSaved())
            {
                // Failures are traced and not rethrown, so UpdateConfigSettings still runs and
                // _dirty is still cleared even when nothing reached disk.
                try
                {
                    if (UseJsonSettingsStore)
                    {
                        SaveToJson();
                    }
                    else
                    {
                        Settings.Default.Save();
                    }
                }
                catch (ConfigurationErrorsException e)
                {
                    Trace.WriteLine("[EWS] SettingsManager.Save: failed to save Settings.Default: " + e);
                }
                catch (Exception e)
                {
                    Trace.WriteLine("[EWS] SettingsManager.Save: unexpected error: " + e);
                }

                // Notify app that settings changed
                EslController.UpdateConfigSettings();

                // Cleared only inside this branch, so a Save with no detected change leaves state
                // untouched and does not notify the controller.
                _dirty = false;
            }
        }

        /// <summary>
        /// Loads settings from UserSettings.json into Settings.Default, if the file exists.
        /// Call this before any other access to Settings.Default so all readers see the correct
        /// values. Only active on the Linux/cloud path (persistent data root present).
        /// </summary>
        public static void LoadFromJsonIfPresent()
        {
            // On the provider path, Settings.Default already loads user.config by itself, so there
            // is nothing to apply.
            if (!UseJsonSettingsStore)
            {
                return;
            }

            try
            {
                string path = GetJsonSettingsPath();
                // A missing file leaves every setting at its current value, normally the defaults.
                if (!File.Exists(path))
                {
                    System.Diagnostics.Trace.WriteLine("[EWS] SettingsManager.LoadFromJsonIfPresent: no file at '" + path + "'");
                    return;
                }

                // Deserialize to a dictionary first so we can convert string[] back to StringCollection
                Dictionary<string, Newtonsoft.Json.Linq.JToken>? dict = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, Newtonsoft.Json.Linq.JToken>>(File.ReadAllText(path, System.Text.Encoding.UTF8));

                // Null when the file's entire content is the JSON literal null.
                if (dict == null)
                {
                    System.Diagnostics.Trace.WriteLine("[EWS] SettingsManager.LoadFromJsonIfPresent: deserialized object is null");
                    return;
                }

                // Each key is applied on its own, so an unknown name or one value that fails to
                // convert does not stop the rest.
                foreach (KeyValuePair<string, Newtonsoft.Json.Linq.JToken> kvp in dict)
                {
                    PropertyInfo? prop = Settings.Default.GetType().GetProperty(kvp.Key);
                    if (prop == null)
                    {
                        continue;
                    }

                    try
                    {
                        Type propType = prop.PropertyType;

                        if (propType == typeof(StringCollection))
                        {
                            // A JSON null becomes an empty collection rather than null.
                            string[]? arr = kvp.Value.ToObject<string[]>() ?? Array.Empty<string>();
                            StringCollection col = new StringCollection();
                            col.AddRange(arr);
                            prop.SetValue(Settings.Default, col);
                        }
                        else
                        {
                            // Converts the token to the declared type, e.g. the whole number 25
                            // written by GetAllSettings for a decimal setting is read back as 25m.
                            object? value = kvp.Value.ToObject(propType);
                            prop.SetValue(Settings.Default, value);
                        }
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Trace.WriteLine("[EWS] SettingsManager.LoadFromJsonIfPresent: failed to set " + kvp.Key + ": " + ex.Message);
                    }
                }

                System.Diagnostics.Trace.WriteLine("[EWS] SettingsManager.LoadFromJsonIfPresent: applied settings from JSON");
                // Each SetValue above raised PropertyChanged and set _dirty; clearing it here
                // marks the just-loaded values as matching the file.
                _dirty = false;
            }
            catch (Exception ex)
            {
                // Covers read and parse errors; the settings then keep whatever values they had
                // before the call.
                System.Diagnostics.Trace.WriteLine("[EWS] SettingsManager.LoadFromJsonIfPresent: EXCEPTION: " + ex);
            }
        }

        private static void SaveToJson()
        {
            try
            {
                string path = GetJsonSettingsPath();

                // GetAllSettings turns StringCollections into arrays and whole decimals into ints,
                // so the file holds plain JSON arrays and numbers.
                string json = Newtonsoft.Json.JsonConvert.SerializeObject(GetAllSettings(), Newtonsoft.Json.Formatting.Indented);
                File.WriteAllText(path, json, System.Text.Encoding.UTF8);

                Trace.WriteLine("[EWS] SettingsManager.SaveToJson: saved settings to '" + path + "'");
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[EWS] SettingsManager.SaveToJson: failed: " + ex);
            }
        }

        private static string GetJsonSettingsPath()
        {
            string folder = Settings.GetConfigDir();
            // CreateDirectory does nothing if the folder exists. Because every read also calls
            // this method, even a load or comparison creates the folder.
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, "UserSettings.json");
        }
        /// <summary>
        /// Answers whether any StringCollection setting differs from what was last persisted, using
        /// whichever store is active.
        /// </summary>
        private static bool StringCollectionsChangedFromSaved()
        {
            // JSON path on cloud/Linux
            if (UseJsonSettingsStore)
            {
                return StringCollectionsChangedFromJson();
            }

            // Original behavior for local/.exe where user.config exists
            foreach (SettingsProperty prop in Settings.Default.Properties)
            {
                // Only StringCollections are compared here; scalar changes are already caught
                // through PropertyChanged.
                if (prop.PropertyType == typeof(StringCollection))
                {
                    StringCollection? current = Settings.Default[prop.Name] as StringCollection;
                    // Reads through the provider, so the in-memory value is not replaced by the
                    // saved one.
                    StringCollection? original = LoadLastSavedValue(prop.Name, prop.PropertyType) as StringCollection;

                    if (!StringCollectionsEqual(current, original))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns true when the file is missing, so the first Save on the JSON path always writes
        /// a file.
        /// </summary>
        private static bool StringCollectionsChangedFromJson()
        {
            try
            {
                string path = GetJsonSettingsPath();
                if (!File.Exists(path))
                    return true; // nothing saved yet -> treat as dirty

                string json = File.ReadAllText(path, System.Text.Encoding.UTF8);
                Newtonsoft.Json.Linq.JObject obj = Newtonsoft.Json.Linq.JObject.Parse(json);

                foreach (SettingsProperty prop in Settings.Default.Properties)
                {
                    if (prop.PropertyType != typeof(StringCollection))
                        continue;

                    StringCollection? current = Settings.Default[prop.Name] as StringCollection;

                    // A missing key or a JSON null gives a null lastSaved; a current empty
                    // collection then counts as different and triggers a save.
                    string[]? lastSavedArray = obj[prop.Name]?.ToObject<string[]>();
                    StringCollection? lastSaved = null;
                    if (lastSavedArray != null)
                    {
                        lastSaved = new StringCollection();
                        lastSaved.AddRange(lastSavedArray);
                    }

                    if (!StringCollectionsEqual(current, lastSaved))
                        return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[EWS] SettingsManager: could not compare saved collections: " + ex.Message);
                // Returning true makes Save attempt a write instead of silently skipping one.
                return true; // be safe: mark dirty on error
            }
        }

        // --- HELPERS ---

        /// <summary>
        /// Compares two StringCollections while ignoring order.
        /// </summary>
        private static bool StringCollectionsEqual(StringCollection? a, StringCollection? b)
        {
            // Two nulls are equal; a null and an empty collection are not.
            if (a == null && b == null) return true;
            if (a == null || b == null) return false;
            // Different lengths can never hold the same multiset, so this avoids the grouping
            // work.
            if (a.Count != b.Count) return false;

            // Builds (value, count) pairs sorted with null strings first, so equal multisets yield
            // identical sequences. Example: {"a","b","a"} and {"b","a","a"} both give (a,2),(b,1);
            // {"a","a","b"} and {"a","b","b"} have equal counts but differ.
            var firstGroup = a.Cast<string>()
                              .GroupBy(s => s)
                              .Select(g => new { Value = g.Key, Count = g.Count() })
                              .OrderBy(x => x.Value != null ? 1 : 0)
                              .ThenBy(x => x.Value)
                              .ThenBy(x => x.Count);

            var secondGroup = b.Cast<string>()
                               .GroupBy(s => s)
                               .Select(g => new { Value = g.Key, Count = g.Count() })
                               .OrderBy(x => x.Value != null ? 1 : 0)
                               .ThenBy(x => x.Value)
                               .ThenBy(x => x.Count);

            // Anonymous-type instances compare by their Value and Count, so SequenceEqual checks
            // each pair by content.
            return firstGroup.SequenceEqual(secondGroup);
        }

        /// <summary>
        /// Loads the last saved value of a property from user.config without changing current value.
        /// </summary>
        private static object? LoadLastSavedValue(string propertyName, Type type)
        {
            // Access the user.config
            Settings settings = Settings.Default;

            // An unknown name yields null, and so does the whole method.
            SettingsProperty? sp = settings.Properties[propertyName];
            if (sp == null) return null;

            // Uses the provider declared for this property, the same one that writes it on Save.
            SettingsProvider? provider = settings.Providers[sp.Provider.Name];
            if (provider == null) return null;

            // Copies SettingsKey and GroupName from the live settings so the provider reads the
            // same section that Settings.Default uses.
            var context = new SettingsContext
            {
                { "UserName", Environment.UserName },
                { "SettingsKey", settings.Context["SettingsKey"] },
                { "GroupName", settings.Context["GroupName"] },
            };

            // Requests just this one property from the provider.
            SettingsPropertyCollection props = new SettingsPropertyCollection();
            props.Add(sp);

            // The provider returns values from its stored data, not from Settings.Default, so the
            // current value is left as it is; if no entry matches, null is returned.
            foreach (SettingsPropertyValue spv in provider.GetPropertyValues(context, props))
            {
                if (spv.Name == propertyName)
                    return spv.PropertyValue;
            }

            return null;
        }

        /// <summary>
        /// Produces a name-to-value map of every setting, keyed by property name and shaped for
        /// JSON serialization. Example: 25.0m becomes 25 and 2.5m stays decimal; null values are
        /// kept as null.
        /// </summary>
        public static Dictionary<string, object> GetAllSettings()
        {
            var settings = new Dictionary<string, object>();
            foreach (SettingsProperty p in Settings.Default.Properties)
            {
                var val = Settings.Default[p.Name];

                // Handle StringCollection -> string[]
                if (val is StringCollection col)
                    settings[p.Name] = col.Cast<string>().ToArray();
                else if (val is decimal dec)
                {
                    if (decimal.Truncate(dec) == dec)    // whole number
                        settings[p.Name] = (int)dec;      // convert to int
                    else
                        settings[p.Name] = dec;           // keep decimal
                }
                else
                    settings[p.Name] = val;
            }
            return settings;
        }

        public static T GetPropertyValue<T>(string propertyName)
        {
            PropertyInfo? prop = Settings.Default.GetType().GetProperty(propertyName);

            if (prop == null)
                throw new ArgumentException($"Property '{propertyName}' does not exist.", nameof(propertyName));

            // T must accept the property's type. For example, T = object works for any setting,
            // while T = int on a decimal setting throws InvalidCastException, because no numeric
            // conversion is attempted.
            if (!typeof(T).IsAssignableFrom(prop.PropertyType))
                throw new InvalidCastException(
                    $"Property '{propertyName}' is of type {prop.PropertyType}, not {typeof(T)}.");

            // For a reference-type setting holding null, this returns null despite the
            // null-forgiving operator.
            return (T)prop.GetValue(Settings.Default)!;
        }

        public static object GetPropertyValue(string propertyName, Type type)
        {
            // Non-generic form of the same lookup and check, for callers that only have a Type at
            // run time.
            PropertyInfo? prop = Settings.Default.GetType().GetProperty(propertyName);

            if (prop == null)
                throw new ArgumentException($"Property '{propertyName}' does not exist.", nameof(propertyName));

            if (!type.IsAssignableFrom(prop.PropertyType))
                throw new InvalidCastException(
                    $"Property '{propertyName}' is of type {prop.PropertyType}, not {type}.");

            return prop.GetValue(Settings.Default)!;
        }

        // Setter
        public static void SetPropertyValue<T>(string propertyName, T value)
        {
            PropertyInfo? prop = Settings.Default.GetType().GetProperty(propertyName);

            if (prop == null)
                throw new ArgumentException($"Property '{propertyName}' does not exist.", nameof(propertyName));

            // The check runs the other way from the getters: the property must accept T, so a
            // property of type object accepts any T.
            if (!prop.PropertyType.IsAssignableFrom(typeof(T)))
                throw new InvalidCastException(
                    $"Property '{propertyName}' is of type {prop.PropertyType}, not {typeof(T)}.");

            // Goes through the generated property setter, so the PropertyChanged handler above
            // runs; Save must still be called to persist.
            prop.SetValue(Settings.Default, value);
        }

        public static void SetPropertyValue(string propertyName, object? value)
        {
            PropertyInfo? prop = Settings.Default.GetType().GetProperty(propertyName);

            if (prop == null)
                throw new ArgumentException($"Property '{propertyName}' does not exist.", nameof(propertyName));

            // A null value skips the type check and is passed straight to SetValue.
            if (value != null && !prop.PropertyType.IsAssignableFrom(value.GetType()))
                throw new InvalidCastException(
                    $"Property '{propertyName}' is of type {prop.PropertyType}, not {value.GetType()}.");

            prop.SetValue(Settings.Default, value);
        }

    }

}
