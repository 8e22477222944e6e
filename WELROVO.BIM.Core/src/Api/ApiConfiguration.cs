using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;

namespace WELROVO.BIM.Core.Api
{
    /// <summary>
    /// Where the WELROVO API is and how to call it, read from api-settings.json beside the core
    /// assembly.
    /// </summary>
    public class ApiConfiguration
    {
        private const string SettingsFileName = "api-settings.json";

        public ApiConfiguration()
        {
            string folder = Path.GetDirectoryName(typeof(ApiConfiguration).Assembly.Location) ?? string.Empty;
            JsonConvert.PopulateObject(File.ReadAllText(Path.Combine(folder, SettingsFileName)), this);
        }

        /// <summary>The API's base address, ending in a slash.</summary>
        public string BaseUrl { get; set; }

        /// <summary>Sent as the Api-Version header.</summary>
        public string ApiVersion { get; set; }

        /// <summary>Sent as the x-api-key header.</summary>
        public string ApiKey { get; set; }

        /// <summary>Points <paramref name="client"/> at the API, with the version, key and JSON Accept headers.</summary>
        public void ConfigureClient(HttpClient client)
        {
            client.BaseAddress = new Uri(BaseUrl);
            client.DefaultRequestHeaders.Add("Api-Version", ApiVersion);
            client.DefaultRequestHeaders.Add("x-api-key", ApiKey);
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        }
    }
}
