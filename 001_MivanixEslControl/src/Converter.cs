/*
 * Holds the shared Newtonsoft settings used by both FromJson and ToJson, so reading and writing
 * apply the same date and error rules. Deserialization errors are collected rather than thrown,
 * which lets a bad field be skipped while the rest of the settings load.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Mivanix.EslControl
{
    internal static class Converter
    {
        public static List<string> errors = new List<string>();

        public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
            DateParseHandling = DateParseHandling.None,

            Error = (sender, args) =>
            {
                // The list is static, so messages from every call build up in one process-wide
                // list until something clears it.
                errors.Add(args.ErrorContext.Error.Message);
                args.ErrorContext.Handled = true;
            },

            Converters =
            {
                new IsoDateTimeConverter { DateTimeStyles = DateTimeStyles.AssumeUniversal }
            },
        };
    }
}
