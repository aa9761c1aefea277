/*
 * Holds the data-source part of the settings, including the refresh method, the schedule, the
 * primary key, option flags and column mapping. Several properties are views over the Option
 * flags. CachingEnabled and StagingNTrigger also consult the global DatabaseSettings.Default
 * rather than this instance, so DatabaseSettings.Default and its Settings.Data must be set before
 * either getter is read.
 */
using Newtonsoft.Json;
using System;

namespace Mivanix.EslControl
{
    public class Data
    {
        [JsonProperty("refreshMethod", NullValueHandling = NullValueHandling.Ignore)]
        public DataRefreshMethod? RefreshMethod { get; set; }

        [JsonProperty("refreshSchedule", NullValueHandling = NullValueHandling.Ignore)]
        public DataRefreshSchedule RefreshSchedule { get; set; }

        [JsonProperty("primaryKey", NullValueHandling = NullValueHandling.Ignore)]
        public string[] PrimaryKey { get; set; }

        [JsonProperty("option", NullValueHandling = NullValueHandling.Ignore)]
        public DataOption Option { get; set; }

        [JsonProperty("linktriggers", NullValueHandling = NullValueHandling.Ignore)]
        public bool TriggersOnLinkTable { get; set; }

        [JsonProperty("writeable", NullValueHandling = NullValueHandling.Ignore)]
        public bool Writeable { get; set; }

        /// <summary>
        /// This property has neither JsonProperty nor JsonIgnore, so Newtonsoft still writes and
        /// reads it under its own name. On reading, its setter can therefore change the NoCaching
        /// bit after "option" has been applied. For example, a global CSV-based refresh method
        /// reports true here, and reading that true back clears NoCaching.
        /// </summary>
        public bool CachingEnabled
        {
            get
            {
                // if caching is set to be beneficial for data refresh mode, ignore setting
                if (DatabaseSettings.Default.Settings.Data.DataRefreshMethodIsCsvBased)
                {
                    return true;
                }

                return (Option & DataOption.NoCaching) != DataOption.NoCaching;
            }
            set
            {
                // Only the NoCaching bit is touched. For example, Staging|NoCaching set to true
                // becomes Staging, and Staging set to false becomes Staging|NoCaching.
                if (value)
                {
                    Option = Option & ~DataOption.NoCaching;
                }
                else
                {
                    Option |= DataOption.NoCaching;
                }
            }
        }

        /// <summary>
        /// Flags for the initial import of the data function
        /// </summary>
        public DataOption StagingNTrigger
        {
            // Any global refresh method other than SQL, including null, reports Default. With SQL,
            // only the Staging bit of Option is returned and all other flags are masked out.
            get
            {
                if (DatabaseSettings.Default.Settings.Data.RefreshMethod != DataRefreshMethod.SQL)
                {
                    return DataOption.Default;
                }

                return Option & DataOption.Staging;
            }
            // The setter does not check the refresh method, so the Staging bit is stored even when
            // the getter would report Default. Other bits stay unchanged.
            set
            {
                if ((value & DataOption.Staging) != 0)
                {
                    Option |= DataOption.Staging;
                }
                else
                {
                    Option &= ~DataOption.Staging;
                }
            }
        }

        [JsonProperty("requireCsvHeader")]
        public bool RequireCsvHeader { get; set; }

        [JsonProperty("strictCsvValidation")]
        public bool StrictCsvValidation { get; set; }

        // Disabled
        [JsonProperty("immediateUpdates", NullValueHandling = NullValueHandling.Ignore)]
        public bool ImmediateUpdates
        {
            // The getter always reports true and the setter discards its value, so an
            // "immediateUpdates" value in JSON has no effect.
            get { return true; }
            set { }
        }

        [JsonProperty("isView", NullValueHandling = NullValueHandling.Ignore)]
        public bool IsView { get; set; }

        [JsonProperty("columns")]
        public Columns Columns { get; set; }

        [JsonIgnore]
        public bool DataRefreshMethodIsCsvBased
        {
            // A null RefreshMethod compares unequal to each listed value, so the result is false.
            get
            {
                return RefreshMethod == DataRefreshMethod.ManualCSV 
                    || RefreshMethod == DataRefreshMethod.SFTP 
                    || RefreshMethod == DataRefreshMethod.ApiCsv;
            }
        }

        [JsonIgnore]
        public bool DataRefreshMethodIsSqlBased
        {
            get
            {
                return RefreshMethod == DataRefreshMethod.SQL;
            }
        }
    }
}
