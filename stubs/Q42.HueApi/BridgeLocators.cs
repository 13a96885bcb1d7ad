// This project's working replacement of the Hue client library Q42.HueApi, which no registry here
// serves: finding bridges by SSDP and by HTTP discovery. Both ask only the address that their
// setting names (HUE_SSDP_ENDPOINT, HUE_DISCOVERY_URL); unset, they find nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Q42.HueApi.Interfaces;
using Q42.HueApi.Models.Bridge;

namespace Q42.HueApi.NET
{
    public class SSDPBridgeLocator : IBridgeLocator
    {
        /// <summary>
        /// Sends one M-SEARCH and gathers the answers until the timeout, each bridge once.
        /// </summary>
        public async Task<IEnumerable<LocatedBridge>> LocateBridgesAsync(TimeSpan timeout)
        {
            Dictionary<string, LocatedBridge> bridges = new Dictionary<string, LocatedBridge>();
            string endpoint = Environment.GetEnvironmentVariable("HUE_SSDP_ENDPOINT");
            if (string.IsNullOrEmpty(endpoint))
                return bridges.Values;

            string[] hostPort = endpoint.Split(':');
            IPEndPoint target = new IPEndPoint(IPAddress.Parse(hostPort[0]), int.Parse(hostPort[1]));
            byte[] search = Encoding.ASCII.GetBytes("M-SEARCH * HTTP/1.1\r\nHOST: " + endpoint
                + "\r\nMAN: \"ssdp:discover\"\r\nMX: " + Math.Max(1, (int)timeout.TotalSeconds) + "\r\nST: ssdp:all\r\n\r\n");
            Task timeUp = Task.Delay(timeout);
            using (UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0)))
            {
                await udp.SendAsync(search, search.Length, target).ConfigureAwait(false);
                while (true)
                {
                    Task<UdpReceiveResult> receive = udp.ReceiveAsync();
                    if (await Task.WhenAny(receive, timeUp).ConfigureAwait(false) == timeUp)
                        break;
                    byte[] datagram = (await receive.ConfigureAwait(false)).Buffer;
                    Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (string line in Encoding.ASCII.GetString(datagram).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        int colon = line.IndexOf(':');
                        if (colon > 0)
                            headers[line.Remove(colon).Trim()] = line.Substring(colon + 1).Trim();
                    }
                    string server, location, id;
                    if (!headers.TryGetValue("SERVER", out server) || !server.Contains("IpBridge") || !headers.TryGetValue("LOCATION", out location))
                        continue;
                    Uri uri = new Uri(location);
                    // IpAddress keeps ":port" unless the port is 80, because LocalHueClient puts
                    // it straight into its URL; the locators of Q42.HueApi give the bare address.
                    string ip = uri.Port == 80 ? uri.Host : uri.Host + ":" + uri.Port;
                    bridges[headers.TryGetValue("HUE-BRIDGEID", out id) ? id : ip] = new LocatedBridge { IpAddress = ip };
                }
            }
            return bridges.Values;
        }
    }
}

namespace Q42.HueApi
{
    public class HttpBridgeLocator : IBridgeLocator
    {
        public async Task<IEnumerable<LocatedBridge>> LocateBridgesAsync(TimeSpan timeout)
        {
            string url = Environment.GetEnvironmentVariable("HUE_DISCOVERY_URL");
            if (string.IsNullOrEmpty(url))
                return new List<LocatedBridge>();

            using (HttpClient http = new HttpClient { Timeout = timeout })
            {
                JArray answer = JArray.Parse(await http.GetStringAsync(url).ConfigureAwait(false));
                // Only internalipaddress is read: the id in the answer is dropped, and
                // LocatedBridge here has no field for it, unlike that of Q42.HueApi.
                return answer.Select(bridge => new LocatedBridge { IpAddress = (string)bridge["internalipaddress"] }).ToList();
            }
        }
    }
}
