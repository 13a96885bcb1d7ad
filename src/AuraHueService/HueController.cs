/*
 * Holds one connection to a Hue bridge through the Q42 client and keeps the status and disconnect
 * reason that callers poll. Known keys live in m_bridgeDb, loaded from and saved to two parallel
 * registry lists; a scan fills m_bridgeAvail with each found IP and its stored key or an empty
 * string. Push-button connecting needs the IP in that scan and registers when no key exists.
 * Either connect path proves the key by switching the lights on, then lists reachable lights and
 * saves the keys. Color, brightness, effect-mode and frame calls return false or do nothing until
 * a client exists and at least one light was found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.Win32;

using Q42.HueApi;
using Q42.HueApi.ColorConverters;
using Q42.HueApi.ColorConverters.Original;
using Q42.HueApi.Interfaces;

namespace AuraHueService
{
    class HueController
    {

        /// <summary>
        /// Values run 0 to 3, then 7 for HUE_REASON_WRONGIP and 8 for UNKNOWN, which follows the
        /// explicit value.
        /// </summary>
        public enum DisconnectReason
        {
            NO_ERROR,
            NO_BRIDGE,
            AUTH_FAILED,
            USER_REQUESTED,

            HUE_REASON_WRONGIP = 0x7,
            UNKNOWN


        }
        /// <summary>
        /// DISCONNECTED to CONNECTED are 0 to 4; the three after them are 5 to 7.
        /// </summary>
        public enum HueStatus
        {
            DISCONNECTED,
            SCANNING,
            CONNECTING,
            WAIT_AUTH,
            CONNECTED,

            HUE_STATUS_HASKEY,
            HUE_STATUS_NEEDAUTH,
            HUE_STATUS_UNKNOW,
        }

        /// <summary>
        /// Caller integers are cast to these, so 0 to 4 name a member; ApplyEffect acts only on 1,
        /// 2 and 4.
        /// </summary>
        public enum EffectType
        {
            NONE,
            STATIC_COLOR,
            BREATHING,
            UNKNOWN_3,
            COLOR_CYCLE,
            
        }

        /// <summary>
        /// Registration attempts while waiting for the bridge button; each failed attempt is
        /// followed by a one-second sleep.
        /// </summary>
        private const int m_retryCount = 20;
        private const string REG_ROOT = "HKEY_LOCAL_MACHINE\\SOFTWARE\\WOW6432Node\\BRIVERIA\\AURA\\ASUSHUE";

        private ILocalHueClient m_hueClient;
        /// <summary>
        /// IP to API key for every bridge paired so far, persisted to the registry.
        /// </summary>
        private Dictionary<string, string> m_bridgeDb = new Dictionary<string, string>();
        /// <summary>
        /// IP to key for bridges found by the latest scan, with an empty string when no key is
        /// stored; cleared at the start of each scan.
        /// </summary>
        private Dictionary<string, string> m_bridgeAvail = new Dictionary<string, string>();

        /// <summary>
        /// Holds only lights reachable at connect time; while empty, color, brightness and
        /// effect-mode commands are refused.
        /// </summary>
        private List<Light> m_lights = new List<Light>();

        private HueStatus m_status;
        private string m_selectIp;

        private DisconnectReason m_disconReason;

        /// <summary>
        /// Set only for breathing; static color and color cycle leave it null, so the tick steps
        /// nothing in those modes.
        /// </summary>
        private Effect m_effect;

        private EffectType m_mode;

        /// <summary>
        /// Makes tick_100ms skip its first call after breathing is selected.
        /// </summary>
        bool m_dummyTicked;

        public EffectType Mode {

            get {return m_mode;}
        
        }
       


        public HueStatus Status
        {
            get
            {
                return m_status;
            }
        }

        /// <summary>
        /// Keys.ToList returns a new list, so callers can't change the dictionary through it.
        /// </summary>
        public List<string> BridgesStore
        {
            get
            {
                return m_bridgeDb.Keys.ToList();
            }
        }

        public List<string> AvalibleBridges
        {
            get {

                if (m_bridgeAvail == null)
                    return null;

                return m_bridgeAvail.Keys.ToList();
            
            }
        
        }

        public DisconnectReason DisconnReason
        {
            get
            {
                return m_disconReason;
            }
        }

        
       

        public HueController()
        {
            m_selectIp = string.Empty;
           

        }

        public void ReadFromRegistry()
        {
            // GetValue returns null only when the key itself is missing. A present key without
            // Exist yields the default 0, and nothing is written.
            var exist = Registry.GetValue(REG_ROOT, "Exist", 0);

            if (exist == null) {

                Registry.SetValue(REG_ROOT, "Exist", 1, RegistryValueKind.DWord);
                Registry.SetValue(REG_ROOT, "IpList", new string[0]);
                Registry.SetValue(REG_ROOT, "KeyList", new string[0]);
            }

            // The lists are paired by index, so KeyList must be at least as long as IpList; a
            // repeated IP makes Add throw.
            string[] iplist =(string[]) Registry.GetValue(REG_ROOT, "IpList", new string[0]);
            string[] keyList =(string[]) Registry.GetValue(REG_ROOT, "KeyList", new string[0]);

            for (int i = 0; i < iplist.Length; i++)
            {
                m_bridgeDb.Add(iplist[i], keyList[i]);
            }
            
            
        }

        /// <summary>
        /// Cuts at the first colon, so "host:80" becomes "host"; a colon at index 0 leaves the
        /// string whole.
        /// </summary>
        private String RemovePort(string ip)
        {
            int colon = ip.IndexOf(":");
            if (colon > 0)
                return ip.Remove(colon);
            return ip;

        }
        /// <summary>
        /// Both arrays are filled in one pass over the dictionary, so index i of each belongs to
        /// the same bridge, as ReadFromRegistry expects.
        /// </summary>
        public void SaveToRegistry(string keyName)
        {
           
            string [] iplist = new String[m_bridgeDb.Count];
            string[] keyList = new String[m_bridgeDb.Count];

          


            int idx = 0;
            foreach (var pair in m_bridgeDb)
            {
                iplist[idx] = pair.Key; keyList[idx] = pair.Value;
                idx++;
            }

            Registry.SetValue(keyName, "IpList", iplist);
            Registry.SetValue(keyName, "KeyList", keyList);

        }


        private async Task<IEnumerable<Q42.HueApi.Models.Bridge.LocatedBridge>> ScanHttpBridgeAsync()
        {
            
            IBridgeLocator locator = new HttpBridgeLocator();
            IEnumerable<Q42.HueApi.Models.Bridge.LocatedBridge> bridges = await locator.LocateBridgesAsync(TimeSpan.FromSeconds(5));

            return bridges;

        }
        private async Task<IEnumerable<Q42.HueApi.Models.Bridge.LocatedBridge>> ScanSSDPBridgeAsync()
        {

            IBridgeLocator locator = new Q42.HueApi.NET.SSDPBridgeLocator();
            IEnumerable<Q42.HueApi.Models.Bridge.LocatedBridge> bridges = await locator.LocateBridgesAsync(TimeSpan.FromSeconds(5));

            return bridges;

        }

        /// <summary>
        /// Add throws on a repeated IP; the catch then ends the loop and keeps the entries added
        /// before it.
        /// </summary>
        private void GetAvalibleBridge(IEnumerable<Q42.HueApi.Models.Bridge.LocatedBridge> bridges)
        {

            try
            {
                if (bridges == null || bridges.Any() == false)
                    return;

                foreach (var bridge in bridges)
                {

                    m_bridgeAvail.Add(bridge.IpAddress, m_bridgeDb.ContainsKey(bridge.IpAddress) ? m_bridgeDb[bridge.IpAddress] : "");

                }

            }
            catch (Exception) { }

        }
        public IEnumerable<Q42.HueApi.Models.Bridge.LocatedBridge> ScanAvailableBridge()
        {
            m_bridgeAvail.Clear();


            Task<IEnumerable<Q42.HueApi.Models.Bridge.LocatedBridge>> bridgeTasks = null;
            int bridgeCount = 0;


            // Status stays SCANNING after the scan until a later pairing query, connect or
            // disconnect changes it.
            m_status = HueStatus.SCANNING;
            try
            {
                  bridgeTasks = ScanSSDPBridgeAsync();
                  bridgeCount = bridgeTasks.Result.Count();
                
                
            }
            catch (Exception ) { }

            // HTTP discovery runs only when SSDP threw or found nothing.
            if (bridgeCount == 0)
            {
                try
                {

                    bridgeTasks = ScanHttpBridgeAsync();
                    bridgeCount = bridgeTasks.Result.Count();
                }
                catch (Exception ) { }
            }
            // If the HTTP scan threw, reading Result rethrows from its faulted task, out of this
            // method.
            GetAvalibleBridge(bridgeTasks.Result);

            return bridgeTasks.Result;
                      

        }

        /// <summary>
        /// Sets HASKEY or NEEDAUTH from the last scan's entry. An IP missing from it throws
        /// KeyNotFoundException, which becomes DISCONNECTED with HUE_REASON_WRONGIP.
        /// </summary>
        private void GetApiKey(string selectIp)
        {
            try
            {
                if (m_bridgeAvail[selectIp] != string.Empty)
                {
                    m_status = HueStatus.HUE_STATUS_HASKEY;
                 
                    return;
                }
                else
                {
                    m_status = HueStatus.HUE_STATUS_NEEDAUTH;


                    return;
                }


            }
            catch (Exception) {
                m_status = HueStatus.DISCONNECTED;
                m_disconReason = DisconnectReason.HUE_REASON_WRONGIP;
            }




        }
        /// <summary>
        /// Result follows the status GetApiKey leaves, so an unscanned IP also reports true; Status
        /// changes as a side effect.
        /// </summary>
        public bool NeedPushButton(string selectIp)
        {

            try
            {

                GetApiKey(selectIp);
            }
            catch(Exception){ }

            if (m_status == HueStatus.HUE_STATUS_HASKEY)
                return false;
            
            return true;

        }
        public async Task<bool> ConnectDirect(string ip) {

            m_status = HueStatus.HUE_STATUS_HASKEY;
            GetApiKey(ip);
            // Reads from the stored keys rather than the scan results. An IP never stored has no
            // key, and so disconnects as an authentication failure.
            string apiKey;
            if (!m_bridgeDb.TryGetValue(ip, out apiKey) || apiKey == string.Empty)
            {
                m_status = HueStatus.DISCONNECTED;
                m_disconReason = DisconnectReason.AUTH_FAILED;
                return false;
            }

            

            // Unlike ConnectAsync, the client gets the key at construction and no registration is
            // tried.
            m_hueClient = new LocalHueClient(ip, apiKey);
            // Switching the lights on is the key check: error results or an exception give false
            // and end as AUTH_FAILED.
            if (TurnLightsOn(true) == false) {
                apiKey = string.Empty;
            }
            else
            {
                m_bridgeAvail[ip] = apiKey;
                m_bridgeDb[ip] = apiKey;
                m_status = HueStatus.CONNECTED;
                m_disconReason = DisconnectReason.NO_ERROR;
            }
          

            if (m_status == HueStatus.CONNECTED)
            {

                await EnumerateLight();

                SaveToRegistry(REG_ROOT);
            }
            else
            {
                m_status = HueStatus.DISCONNECTED;
                m_disconReason = DisconnectReason.AUTH_FAILED;
            }
            return m_status==HueStatus.CONNECTED;



        }
        public async Task<bool> ConnectAsync(string ip)
        {

            // The IP must be in the last scan; otherwise GetApiKey leaves DISCONNECTED and the
            // call returns false with HUE_REASON_WRONGIP.
            GetApiKey(ip);

            if (m_status == HueStatus.DISCONNECTED)
                return false;

            string apiKey = string.Empty;

            bool needPushButton = NeedPushButton(ip);

            m_hueClient = new LocalHueClient(ip);

            if (needPushButton == false)
            {
                m_status = HueStatus.HUE_STATUS_HASKEY;
                apiKey = m_bridgeAvail[ip];
            }
            else
            {
                m_status = HueStatus.HUE_STATUS_NEEDAUTH;
                // An attempt that throws is followed by a one-second Thread.Sleep that blocks the
                // calling thread; the first non-empty key ends the loop.
                for (int retry = 0; retry < m_retryCount; retry++)
                {
                    m_status = HueStatus.WAIT_AUTH;
                    try
                    {
                        apiKey = await m_hueClient.RegisterAsync("BriveriaAuraHue", "AuraHueDevice");

                    }
                    catch (Exception)
                    {
                        apiKey = string.Empty;
                        
                        System.Threading.Thread.Sleep(1000);
                    }
                    if(apiKey != string.Empty)
                    {
                        m_status = HueStatus.HUE_STATUS_HASKEY;
                        break;
                    }
                }
                if (apiKey == string.Empty)
                {
                    m_status = HueStatus.DISCONNECTED;
                    m_disconReason = DisconnectReason.AUTH_FAILED;
                    return false;
                }
                
            }
            // Supplies the key to the client that was created without one.
            m_hueClient.Initialize(apiKey);
            if (TurnLightsOn(true) == false)
            {
                apiKey = string.Empty;
            }
            else
            {
                // Both maps get the key so the next scan and the registry write below see it.
                m_bridgeAvail[ip] = apiKey;
                m_bridgeDb[ip] = apiKey;
                m_status = HueStatus.CONNECTED;
                m_disconReason = DisconnectReason.NO_ERROR;
            }

            if (m_status == HueStatus.CONNECTED)
            {

                await EnumerateLight();

                SaveToRegistry(REG_ROOT);
            }
            else {
                m_status = HueStatus.DISCONNECTED;
                m_disconReason = DisconnectReason.AUTH_FAILED;
            }
            return m_status == HueStatus.CONNECTED;
        }

        /// <summary>
        /// Lights whose reachability is not reported are skipped, since GetValueOrDefault gives
        /// false.
        /// </summary>
        private async Task EnumerateLight() {

            m_lights.Clear();
            var lights = await m_hueClient.GetLightsAsync();
             
            foreach (Light l in lights)
            {
              
                if (l.State.IsReachable.GetValueOrDefault())
                {
                    m_lights.Add(l);
                }
            }
        }
        /// <summary>
        /// Returns true even with no client, leaving status and reason as they were. The light list
        /// and effect object are kept.
        /// </summary>
        public bool Disconnect()
        {

            if(m_hueClient!=null)
            {
                m_hueClient = null;
                m_status = HueStatus.DISCONNECTED;
                m_disconReason = DisconnectReason.USER_REQUESTED;

            }
            return true;
        }
        /// <summary>
        /// False at the first result carrying an error; an empty result set counts as success.
        /// </summary>
        private bool Success(Q42.HueApi.Models.Groups.HueResults results) {

            foreach (Q42.HueApi.Models.Groups.DefaultHueResult result in results) {

                if (result.Error != null)
                    return false;
            
            }
            return true;
        
        }

        /// <summary>
        /// Used as the key check while connecting. Any exception, including a null client, gives
        /// false.
        /// </summary>
        public bool TurnLightsOn(bool on = true)
        {
            
            try {
                LightCommand cmd = new LightCommand();
                cmd.On = on;
                var results = m_hueClient.SendCommandAsync(cmd).GetAwaiter();
                return Success(results.GetResult());
            }
            catch (Exception) {
                return false;
            }

           
        }

        public bool Alert(int times) {

            LightCommand cmd = new LightCommand();


            // 0 clears the alert, 1 sends Alert.Once, 2 sends Alert.Multiple, and any other value
            // clears it.
            switch (times)
            {
                case 0:
                    cmd.Alert = Q42.HueApi.Alert.None;
                    break;
                case 1:
                    cmd.Alert = Q42.HueApi.Alert.Once;
                    break;
                case 2:
                    cmd.Alert = Q42.HueApi.Alert.Multiple;
                    break;
                
                default:
                    cmd.Alert = Q42.HueApi.Alert.None;
                    break;
            }
            var results = m_hueClient.SendCommandAsync(cmd).GetAwaiter().GetResult();

            return Success(results);
        }

        public bool Effect(int effect)
        {

            LightCommand cmd = new LightCommand();


            // 1 starts the bridge's own color loop; any other value stops it.
            switch (effect)
            {
                case 0:
                    cmd.Effect = Q42.HueApi.Effect.None;
                    break;
                case 1:
                    cmd.Effect = Q42.HueApi.Effect.ColorLoop;
                    break;
               

                default:
                    cmd.Effect = Q42.HueApi.Effect.None;
                    break;
            }
            var results = m_hueClient.SendCommandAsync(cmd).GetAwaiter().GetResult();

            return Success(results);
        }


        public bool TurnLightsOff()
        {


            return TurnLightsOn(false);

        }

        public bool ApplyColor(int r, int g, int b)
        {

            if (m_hueClient != null && m_lights.Count() > 0)
            {
                
                LightCommand cmd=new LightCommand();

                // The library converts RGB using a fixed model id.
                cmd.SetColor(new RGBColor(r, g, b), "LCT001");

                var x = m_hueClient.SendCommandAsync(cmd).GetAwaiter();

                return Success(x.GetResult());

               
            }

            return false;


        }

        public bool SetHSB(int hue,int saturation,byte brightness) {

            if (m_hueClient != null && m_lights.Count() > 0)
            {

                LightCommand cmd = new LightCommand();

                // Values are sent as given, with no clamping or scaling.
                cmd.Hue = hue;
                cmd.Saturation = saturation;
                cmd.Brightness = brightness;
                var x = m_hueClient.SendCommandAsync(cmd).GetAwaiter();
                return Success(x.GetResult());
            }

            return false;

        }
        public bool SetBrightness(byte brightness)
        {
            if (m_hueClient != null && m_lights.Count() > 0)
            {

                LightCommand cmd = new LightCommand();

               
                cmd.Brightness = brightness;
                var x = m_hueClient.SendCommandAsync(cmd).GetAwaiter();
                return Success(x.GetResult());
            }

            return false;
        }

        public bool ApplyEffect(EffectType effect_type)
        {

            if (m_hueClient == null || m_lights.Count() == 0)
                return false;

            // Static color stops the bridge loop and drops any stepped effect. Breathing stops the
            // loop and starts a fresh EffectBreathing at counter 1. Color cycle drops the stepped
            // effect and starts the bridge loop. NONE and UNKNOWN_3 change nothing but are still
            // stored as the mode and return true.
            switch (effect_type)
            {
                case EffectType.STATIC_COLOR:
                    Effect(0);
                    m_effect = null;
                    break;
                case EffectType.BREATHING:
                    Effect(0);
                    m_effect = new EffectBreathing(m_hueClient);
                    m_dummyTicked = false;
                    break;
                case EffectType.COLOR_CYCLE:
                    m_effect = null;
                    Effect(1);
                    break;

            }
          
            m_mode = effect_type;
            return true;
        }
        public void SyncFrame(int frame)
        {
             // Only breathing creates an effect object, so frames are ignored in the other modes.
             if (m_hueClient != null && m_lights.Count() > 0 && m_effect != null)
             {
                 m_effect.SetFrame(frame);
             }
        }
        public void tick_100ms()
        {
           

            // The first tick after breathing is chosen, or the first tick ever, is skipped,
            // delaying the first step by 100 ms.
            if (!m_dummyTicked)
            {
                m_dummyTicked = true;
                return;
            }
            // Steps only while connected, as SyncFrame does; a reconnect resumes the effect.
            if (m_hueClient != null && m_effect != null)
            {
                m_effect.timerhook_100ms();
            }
        }

        public int GetLightCount()
        {
            return m_lights.Count();
        }

    }
}
