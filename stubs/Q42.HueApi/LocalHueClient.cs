// This project's working replacement of the Hue client library Q42.HueApi, which no registry here
// serves: the client that talks to one bridge over its HTTP API.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Q42.HueApi.Interfaces;
using Q42.HueApi.Models.Groups;

namespace Q42.HueApi
{
    public class LocalHueClient : ILocalHueClient
    {
        private static readonly HttpClient s_http = new HttpClient();

        private readonly string m_apiUrl;
        private string m_appKey;

        /// <summary>
        /// ip is the bridge's address, with ":port" where the port is not 80.
        /// </summary>
        public LocalHueClient(string ip)
        {
            m_apiUrl = "http://" + ip + "/api";
        }

        public LocalHueClient(string ip, string appKey) : this(ip)
        {
            Initialize(appKey);
        }

        public void Initialize(string appKey)
        {
            m_appKey = appKey;
        }

        /// <summary>
        /// Pairs with the bridge and returns the new key. Throws while the link button is not pressed.
        /// </summary>
        public async Task<string> RegisterAsync(string applicationName, string deviceName)
        {
            JObject body = new JObject();
            body["devicetype"] = applicationName + "#" + deviceName;
            JToken answer = await SendAsync(HttpMethod.Post, m_apiUrl, body).ConfigureAwait(false);
            ThrowOnError(answer);
            return (string)answer.SelectToken("[0].success.username");
        }

        /// <summary>
        /// Sends the command to all lights (group 0).
        /// </summary>
        public async Task<HueResults> SendCommandAsync(LightCommand command)
        {
            JToken answer = await SendAsync(HttpMethod.Put, m_apiUrl + "/" + m_appKey + "/groups/0/action", command.ToJson()).ConfigureAwait(false);
            HueResults results = new HueResults();
            foreach (JToken entry in answer)
            {
                results.Add(new DefaultHueResult { Error = (string)entry.SelectToken("error.description") });
            }
            return results;
        }

        public async Task<IEnumerable<Light>> GetLightsAsync()
        {
            JToken answer = await SendAsync(HttpMethod.Get, m_apiUrl + "/" + m_appKey + "/lights", null).ConfigureAwait(false);
            ThrowOnError(answer);
            return ((JObject)answer).Properties()
                .Select(light => new Light { State = new State { IsReachable = (bool?)light.Value.SelectToken("state.reachable") } })
                .ToList();
        }

        private static async Task<JToken> SendAsync(HttpMethod method, string url, JObject body)
        {
            HttpRequestMessage request = new HttpRequestMessage(method, url);
            if (body != null)
                request.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
            using (HttpResponseMessage response = await s_http.SendAsync(request).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                return JToken.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            }
        }

        private static void ThrowOnError(JToken answer)
        {
            JToken error = answer is JArray ? answer.SelectToken("[0].error.description") : null;
            if (error != null)
                throw new InvalidOperationException("Hue bridge: " + error);
        }
    }
}
