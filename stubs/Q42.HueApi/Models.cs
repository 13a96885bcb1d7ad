// This project's working replacement of the Hue client library Q42.HueApi, which no registry here
// serves: the interfaces, the command and the answers that src/AuraHueService uses.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Q42.HueApi.Models.Bridge;
using Q42.HueApi.Models.Groups;

namespace Q42.HueApi.Interfaces
{
    public interface ILocalHueClient
    {
        void Initialize(string appKey);
        Task<string> RegisterAsync(string applicationName, string deviceName);
        Task<HueResults> SendCommandAsync(LightCommand command);
        Task<IEnumerable<Light>> GetLightsAsync();
    }

    public interface IBridgeLocator
    {
        Task<IEnumerable<LocatedBridge>> LocateBridgesAsync(TimeSpan timeout);
    }
}

namespace Q42.HueApi.Models.Bridge
{
    public class LocatedBridge
    {
        public string IpAddress { get; set; }
    }
}

namespace Q42.HueApi.Models.Groups
{
    /// <summary>
    /// The bridge's answer to a command, one entry per field it was sent.
    /// </summary>
    public class HueResults : List<DefaultHueResult>
    {
    }

    public class DefaultHueResult
    {
        /// <summary>
        /// The bridge's description of the error, or null where the field succeeded.
        /// </summary>
        public string Error { get; set; }
    }
}

namespace Q42.HueApi
{
    public enum Alert
    {
        None,
        Once,
        Multiple
    }

    public enum Effect
    {
        None,
        ColorLoop
    }

    public class Light
    {
        public State State { get; set; }
    }

    public class State
    {
        public bool? IsReachable { get; set; }
    }

    /// <summary>
    /// A state change for the lights. Only the fields that are set are sent.
    /// </summary>
    public class LightCommand
    {
        public bool? On { get; set; }
        public byte? Brightness { get; set; }
        public int? Hue { get; set; }
        public int? Saturation { get; set; }
        public TimeSpan? TransitionTime { get; set; }
        public Alert? Alert { get; set; }
        public Effect? Effect { get; set; }
        public double[] ColorCoordinates { get; set; }

        internal JObject ToJson()
        {
            JObject json = new JObject();
            if (On.HasValue)
                json["on"] = On.Value;
            if (Brightness.HasValue)
                json["bri"] = Brightness.Value;
            if (Hue.HasValue)
                json["hue"] = Hue.Value;
            if (Saturation.HasValue)
                json["sat"] = Saturation.Value;
            if (ColorCoordinates != null)
                json["xy"] = new JArray(ColorCoordinates);
            if (TransitionTime.HasValue)
                json["transitiontime"] = (int)(TransitionTime.Value.TotalMilliseconds / 100);
            if (Alert.HasValue)
                json["alert"] = Alert.Value == HueApi.Alert.Once ? "select" : Alert.Value == HueApi.Alert.Multiple ? "lselect" : "none";
            if (Effect.HasValue)
                json["effect"] = Effect.Value == HueApi.Effect.ColorLoop ? "colorloop" : "none";
            return json;
        }
    }
}
