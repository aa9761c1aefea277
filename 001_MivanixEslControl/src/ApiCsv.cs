/*
 * A plain settings holder for the ApiCsv transport: host name, request headers, a request verb
 * that defaults to GET, and a reload interval.
 */
using System.Collections.Generic;

namespace Mivanix.EslControl
{
    public class ApiCsv
    {
        public string HostName { get; set; }
        public Dictionary<string, string> RequestHeaders { get; set; }

        public HttpVerbs RequestVerb { get; set; } = HttpVerbs.GET;
        public int CompleteReloadInterval { get; set; }
    }
}
