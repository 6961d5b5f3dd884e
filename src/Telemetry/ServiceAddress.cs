using System;

namespace BelviRel.Grasshopper.Plugin.Telemetry
{
    /// <summary>
    /// The plug-in's fixed service addresses. When the BELVIREL_SERVICE_URL environment variable
    /// names a server (for example http://127.0.0.1:8090), it replaces the scheme and host of each
    /// address; unset, the addresses stay as they are.
    /// </summary>
    public static class ServiceAddress
    {
        public static string Resolve(string address)
        {
            string server = Environment.GetEnvironmentVariable("BELVIREL_SERVICE_URL");
            if (string.IsNullOrEmpty(server)) return address;
            return server.TrimEnd('/') + address.Substring(address.IndexOf('/', address.IndexOf("//", StringComparison.Ordinal) + 2));
        }
    }
}
