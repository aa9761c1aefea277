/*
 * Holds when data refreshes start and how often they repeat. The parameterless constructor lets
 * Newtonsoft create the object and then fill in interval and initial from JSON.
 */
using Newtonsoft.Json;
using System;

namespace Mivanix.EslControl
{
    public class DataRefreshSchedule
    {
        public DataRefreshSchedule(DateTimeOffset start, TimeSpan interval)
        {
            Initial = start;
            Interval = interval;
        }

        public DataRefreshSchedule()
        {
        }

        [JsonProperty("interval")]
        public TimeSpan Interval { get; set; }

        [JsonProperty("initial")]
        public DateTimeOffset Initial { get; set; }
    }
}
