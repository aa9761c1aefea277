/*
 * An extension method that writes DatabaseSettings as JSON using Converter.Settings, the
 * counterpart of FromJson.
 */
using Newtonsoft.Json;

namespace Mivanix.EslControl
{
    public static class Serialize
    {
        public static string ToJson(this DatabaseSettings self) => JsonConvert.SerializeObject(self, Converter.Settings);
    }
}
