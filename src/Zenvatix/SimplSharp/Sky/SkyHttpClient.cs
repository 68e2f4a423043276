using System;
using System.Net.Http;
using Newtonsoft.Json;

namespace Zenvatix.SimplSharp.Sky
{
    /// <summary>
    /// Asks the Sky Q box's REST API.
    /// </summary>
    internal class SkyHttpClient
    {
        private readonly string _baseAddress;

        public SkyHttpClient(string ipAddress, int port)
        {
            _baseAddress = string.Format("http://{0}:{1}/", ipAddress, port);
        }

        /// <summary>
        /// GET the path from the box.
        /// </summary>
        /// <returns>The box's answer, or null when the box does not answer.</returns>
        public SkyApiResponse Get(string path)
        {
            try
            {
                using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(3) })
                {
                    var json = client.GetStringAsync(_baseAddress + path).GetAwaiter().GetResult();
                    return JsonConvert.DeserializeObject<SkyApiResponse>(json);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
