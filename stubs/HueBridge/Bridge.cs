// Stand-in for the Philips Hue bridge device, which these machines lack. It is not the bridge: it
// keeps a few lights in memory and answers the part of the bridge's API (v1) that the library
// uses, on 127.0.0.1 only: pairing, the group 0 action, the lights, HTTP discovery and SSDP.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace HueBridge
{
    public class Bridge
    {
        private readonly int m_httpPort;
        private readonly string m_id;
        private readonly HttpListener m_http = new HttpListener();
        private readonly UdpClient m_ssdp;
        private readonly JObject m_lights = new JObject();
        // Keys live in memory only: a restart forgets them, as a reset bridge does.
        private readonly HashSet<string> m_keys = new HashSet<string>();
        private DateTime m_linkPressed = DateTime.MinValue;

        /// <summary>
        /// Of the lights, the last unreachable ones are not reachable.
        /// </summary>
        public Bridge(int httpPort, int ssdpPort, int lights, int unreachable)
        {
            m_httpPort = httpPort;
            m_id = "001788FFFE" + httpPort.ToString("X6");
            for (int i = 1; i <= lights; i++)
            {
                m_lights[i.ToString()] = JObject.FromObject(new
                {
                    name = "Hue light " + i,
                    state = new { on = false, bri = 254, hue = 0, sat = 0, xy = new[] { 0.3, 0.3 }, alert = "none", effect = "none", reachable = i <= lights - unreachable }
                });
            }
            m_http.Prefixes.Add("http://127.0.0.1:" + httpPort + "/");
            m_ssdp = new UdpClient(new IPEndPoint(IPAddress.Loopback, ssdpPort));
        }

        public void Start()
        {
            m_http.Start();
            new Thread(ServeHttp) { IsBackground = true }.Start();
            new Thread(ServeSsdp) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            m_http.Close();
            m_ssdp.Close();
        }

        /// <summary>
        /// Pairing is open for 30 s after this.
        /// </summary>
        public void PressLinkButton()
        {
            m_linkPressed = DateTime.UtcNow;
            Console.WriteLine("link button pressed: pairing is open for 30 s");
        }

        /// <summary>
        /// A copy of the lights, as GET /api/{key}/lights answers them.
        /// </summary>
        public JObject GetLights()
        {
            lock (m_lights)
                return (JObject)m_lights.DeepClone();
        }

        private void ServeHttp()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = m_http.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                string answer;
                lock (m_lights)
                    answer = Answer(context.Request.HttpMethod, context.Request.Url.AbsolutePath, body);
                Console.WriteLine("{0} {1} {2} -> {3}", context.Request.HttpMethod, context.Request.Url.AbsolutePath, body, answer ?? "404");
                if (context.Request.HttpMethod == "PUT")
                {
                    foreach (JProperty light in GetLights().Properties())
                        Console.WriteLine("  light {0}: {1}", light.Name, light.Value["state"].ToString(Formatting.None));
                }
                context.Response.StatusCode = answer == null ? 404 : 200;
                byte[] bytes = Encoding.UTF8.GetBytes(answer ?? "");
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private string Answer(string method, string path, string body)
        {
            string[] parts = path.Trim('/').Split('/');
            // The bridge itself serves no /discovery; this answers as the public Hue discovery
            // service does, except that internalipaddress here carries the port.
            if (method == "GET" && path == "/discovery")
                return new JArray(new JObject { ["id"] = m_id, ["internalipaddress"] = "127.0.0.1:" + m_httpPort }).ToString(Formatting.None);
            if (parts[0] != "api")
                return null;
            // The body, with its devicetype, is not read here, while the bridge rejects a pairing
            // request that lacks devicetype.
            if (method == "POST" && parts.Length == 1)
            {
                if (DateTime.UtcNow - m_linkPressed > TimeSpan.FromSeconds(30))
                    return Error(101, "", "link button not pressed");
                string key = Guid.NewGuid().ToString("N");
                m_keys.Add(key);
                return Result(new JObject { ["username"] = key });
            }
            if (parts.Length < 2 || !m_keys.Contains(parts[1]))
                return Error(1, "/", "unauthorized user");
            string resource = "/" + string.Join("/", parts.Skip(2));
            if (method == "GET" && resource == "/lights")
                return m_lights.ToString(Formatting.None);
            if (method == "PUT" && resource == "/groups/0/action")
            {
                JArray results = new JArray();
                // Each field is written into every light with no check of its name or range, and
                // transitiontime is dropped, so every change is immediate; the bridge answers
                // errors for invalid values and fades over the transition time.
                foreach (JProperty field in JObject.Parse(body).Properties())
                {
                    if (field.Name != "transitiontime")
                    {
                        foreach (JProperty light in m_lights.Properties())
                            light.Value["state"][field.Name] = field.Value.DeepClone();
                    }
                    results.Add(new JObject { ["success"] = new JObject { [resource + "/" + field.Name] = field.Value.DeepClone() } });
                }
                return results.ToString(Formatting.None);
            }
            // Anything else gives HTTP 404 with an empty body here, where the bridge answers 200
            // with an error entry.
            return null;
        }

        private static string Result(JObject success)
        {
            return new JArray(new JObject { ["success"] = success }).ToString(Formatting.None);
        }

        private static string Error(int type, string address, string description)
        {
            return new JArray(new JObject { ["error"] = new JObject { ["type"] = type, ["address"] = address, ["description"] = description } }).ToString(Formatting.None);
        }

        /// <summary>
        /// Answers each M-SEARCH datagram to its sender, twice, as a bridge may.
        /// </summary>
        private void ServeSsdp()
        {
            // LOCATION names /description.xml, which this HTTP server answers with 404, unlike the
            // bridge.
            byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=100\r\nEXT:\r\nLOCATION: http://127.0.0.1:" + m_httpPort
                + "/description.xml\r\nSERVER: Linux/3.14.0 UPnP/1.0 IpBridge/1.65.0\r\nhue-bridgeid: " + m_id + "\r\nST: upnp:rootdevice\r\n\r\n");
            while (true)
            {
                IPEndPoint sender = null;
                byte[] datagram;
                try
                {
                    datagram = m_ssdp.Receive(ref sender);
                }
                catch (Exception)
                {
                    return;
                }
                if (!Encoding.ASCII.GetString(datagram).StartsWith("M-SEARCH"))
                    continue;
                Console.WriteLine("SSDP M-SEARCH from {0}: answered", sender);
                m_ssdp.Send(answer, answer.Length, sender);
                m_ssdp.Send(answer, answer.Length, sender);
            }
        }
    }
}
