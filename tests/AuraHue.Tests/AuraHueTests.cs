using System;
using System.IO;
using System.Threading;
using HueBridge;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AuraHueInterface.Tests
{
    /// <summary>
    /// Each test calls AuraHue as the host program does, against the bridge stand-in on loopback.
    /// The tests share one registry and run one after another.
    /// </summary>
    public class AuraHueTests : IDisposable
    {
        private const int HttpPort = 18000;
        private const int SsdpPort = 11900;
        private const string Ip = "127.0.0.1:18000";
        /// <summary>
        /// Nothing listens on this port and no scan reports it.
        /// </summary>
        private const string NotScannedIp = "127.0.0.1:18001";
        /// <summary>
        /// The key under which AuraHue stores IpList (checked in the connect test); the constructor
        /// deletes it so that each test starts as a first run.
        /// </summary>
        private const string RegistryPath = @"SOFTWARE\WOW6432Node\BRIVERIA\AURA\ASUSHUE";

        private Bridge m_bridge;

        /// <summary>
        /// Runs once, before any test. Under Mono this variable names the folder that stands in for
        /// the registry, so a new GUID folder gives each test run its own registry.
        /// </summary>
        static AuraHueTests()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "AuraHue.Tests." + Guid.NewGuid().ToString("N")));
        }

        /// <summary>
        /// Every test starts as a first run. SSDP stays silent unless a test sets it; HTTP discovery finds the stand-in.
        /// </summary>
        public AuraHueTests()
        {
            // With false, no exception is thrown when the key does not exist yet.
            Registry.LocalMachine.DeleteSubKeyTree(RegistryPath, false);
            // Null removes the variable, and the SSDP locator then finds nothing.
            Environment.SetEnvironmentVariable("HUE_SSDP_ENDPOINT", null);
            Environment.SetEnvironmentVariable("HUE_DISCOVERY_URL", "http://" + Ip + "/discovery");
            m_bridge = StartBridge();
        }

        public void Dispose()
        {
            m_bridge.Stop();
        }

        private static Bridge StartBridge()
        {
            Bridge bridge = new Bridge(HttpPort, SsdpPort, 3, 1);
            bridge.Start();
            return bridge;
        }

        private AuraHue Connected()
        {
            AuraHue aura = new AuraHue();
            aura.RefrshHueBridge();
            m_bridge.PressLinkButton();
            Assert.True(aura.HueConnect(Ip));
            return aura;
        }

        /// <summary>
        /// GetLights returns a deep copy taken under the lights lock, so a read here cannot overlap
        /// a PUT that the serving thread is applying; light "1" is a reachable one.
        /// </summary>
        private JToken State()
        {
            return m_bridge.GetLights()["1"]["state"];
        }

        /// <summary>
        /// Waits for the breathing effect's first fade, which comes about 2.8 s after it starts.
        /// </summary>
        private int NextBrightness(int brightness)
        {
            // Polls every 100 ms, at most 50 times (about 5 s), then returns whatever is there;
            // getting the unchanged value back therefore means no fade arrived.
            for (int wait = 0; wait < 50 && (int)State()["bri"] == brightness; wait++)
                Thread.Sleep(100);
            return (int)State()["bri"];
        }

        [Fact]
        public void Start_FirstRunKnowsNoBridge()
        {
            AuraHue aura = new AuraHue();
            Assert.Equal(0, aura.GetHueStatus());
            Assert.Empty(aura.GetAvalibleBridges());
            Assert.Equal(0, aura.GetLightCount());
        }

        [Fact]
        public void Scan_SsdpFindsTheBridgeOnce()
        {
            Environment.SetEnvironmentVariable("HUE_SSDP_ENDPOINT", "127.0.0.1:" + SsdpPort);
            Environment.SetEnvironmentVariable("HUE_DISCOVERY_URL", null);
            AuraHue aura = new AuraHue();
            Assert.Equal(1, aura.RefrshHueBridge());
            Assert.Equal(new[] { Ip }, aura.GetAvalibleBridges());
        }

        [Fact]
        public void Scan_FallsBackToHttpDiscovery_ThenFindsNothing()
        {
            AuraHue aura = new AuraHue();
            // SSDP is unset here, so this one bridge comes from HTTP discovery alone.
            Assert.Equal(1, aura.RefrshHueBridge());
            Assert.Equal(new[] { Ip }, aura.GetAvalibleBridges());
            Environment.SetEnvironmentVariable("HUE_DISCOVERY_URL", null);
            // With both sources unset, the new scan replaces the earlier list instead of keeping
            // it.
            Assert.Equal(0, aura.RefrshHueBridge());
            Assert.Empty(aura.GetAvalibleBridges());
        }

        [Fact]
        public void NeedPushButton_UntilTheKeyIsStored()
        {
            AuraHue aura = new AuraHue();
            aura.RefrshHueBridge();
            Assert.True(aura.HueNeedPushButton(Ip));
            Assert.Equal(5, aura.GetHueStatus());
            // An address that no scan reported also answers true.
            Assert.True(aura.HueNeedPushButton(NotScannedIp));
            m_bridge.PressLinkButton();
            Assert.True(aura.HueConnect(Ip));
            // Once HueConnect has stored the key, the answer turns false, yet the call still
            // leaves the status at 5 although the instance was connected (status 4 in the connect
            // test).
            Assert.False(aura.HueNeedPushButton(Ip));
            Assert.Equal(5, aura.GetHueStatus());
        }

        [Fact]
        public void Connect_AfterTheLinkButton_SavesTheKeyAndTurnsTheLightsOn()
        {
            AuraHue aura = Connected();
            Assert.Equal(4, aura.GetHueStatus());
            Assert.Equal(0, aura.GetDisconnectReason());
            // The third light of the stand-in is not reachable.
            Assert.Equal(2, aura.GetLightCount());
            Assert.True((bool)State()["on"]);
            // IpList is a multi-string value holding the address that paired.
            Assert.Equal(new[] { Ip }, (string[])Registry.LocalMachine.OpenSubKey(RegistryPath).GetValue("IpList"));
        }

        [Fact]
        public void Connect_WithoutTheLinkButton_FailsAfterTheRetries()
        {
            AuraHue aura = new AuraHue();
            aura.RefrshHueBridge();
            Assert.False(aura.HueConnect(Ip));
            Assert.Equal(0, aura.GetHueStatus());
            Assert.Equal(2, aura.GetDisconnectReason());
        }

        [Fact]
        public void Connect_RefusesAnIpNotInTheScan()
        {
            AuraHue aura = new AuraHue();
            m_bridge.PressLinkButton();
            // The link button is pressed but no scan ran, so the refusal comes from AuraHue and
            // not from the bridge.
            Assert.False(aura.HueConnect(Ip));
            Assert.Equal(0, aura.GetHueStatus());
        }

        [Fact]
        public void ConnectDirect_UsesTheKeyStoredByConnect()
        {
            // This only leaves the key in the registry; the new instance below reads it back with
            // no scan and no link press.
            Connected();
            AuraHue aura = new AuraHue();
            Assert.True(aura.HueConnectDirect(Ip));
            Assert.Equal(4, aura.GetHueStatus());
            Assert.Equal(2, aura.GetLightCount());
        }

        [Fact]
        public void ConnectDirect_FailsWithoutAKey_OrWithAKeyTheBridgeRefuses()
        {
            // The registry was wiped by the constructor, so there is no key to use.
            Assert.False(new AuraHue().HueConnectDirect(Ip));
            Connected();
            // A new stand-in has forgotten the key, as a reset bridge does.
            m_bridge.Stop();
            m_bridge = StartBridge();
            AuraHue aura = new AuraHue();
            Assert.False(aura.HueConnectDirect(Ip));
            Assert.Equal(0, aura.GetHueStatus());
            Assert.Equal(2, aura.GetDisconnectReason());
        }

        [Fact]
        public void Disconnect_ThenColourCallsRefuse()
        {
            AuraHue aura = Connected();
            aura.SetBrightness(100);
            aura.SetHueMode(2);
            Assert.True(aura.HueDisconnect());
            Assert.Equal(0, aura.GetHueStatus());
            Assert.Equal(3, aura.GetDisconnectReason());
            Assert.False(aura.SetHueRGB(255, 0, 0));
            // Breathing sends no more fades once disconnected.
            Assert.Equal(100, NextBrightness(100));
            // HUE_REASON_WRONGIP is reported as 0.
            aura.HueNeedPushButton(NotScannedIp);
            Assert.Equal(0, aura.GetDisconnectReason());
        }

        [Fact]
        public void CallsBeforeConnecting_RefuseAndAlertThrows()
        {
            AuraHue aura = new AuraHue();
            Assert.False(aura.TurnLightsOn());
            Assert.False(aura.SetHueRGB(255, 0, 0));
            Assert.False(aura.SetHueHSB(0, 0, 0));
            Assert.False(aura.SetBrightness(1));
            Assert.False(aura.SetHueMode(2));
            // Alert is the one call here that throws instead of returning false.
            Assert.Throws<NullReferenceException>(() => aura.Alert(1));
        }

        [Fact]
        public void TurnLightsOffAndOn()
        {
            AuraHue aura = Connected();
            Assert.True(aura.TurnLightsOff());
            Assert.False((bool)State()["on"]);
            Assert.True(aura.TurnLightsOn());
            Assert.True((bool)State()["on"]);
        }

        [Fact]
        public void SetHueRGB_SendsTheColourInsideGamutB()
        {
            AuraHue aura = Connected();
            Assert.True(aura.SetHueRGB(255, 255, 255));
            // For white each channel gives 1 after Gamma, so X = 0.980863, Y = 0.999999 and Z =
            // 1.058437, whose sum is 3.039299; x = 0.3227 and y = 0.3290, inside gamut B and sent
            // unchanged.
            Assert.Equal(0.3227, (double)State()["xy"][0], 4);
            Assert.Equal(0.3290, (double)State()["xy"][1], 4);
            // Red lies outside gamut B: it moves to the gamut's red corner.
            Assert.True(aura.SetHueRGB(255, 0, 0));
            // Before the move, red gives X = 0.664511, Y = 0.283881 and Z = 0.000088, so xy is
            // about 0.7006, 0.2993.
            Assert.Equal(0.675, (double)State()["xy"][0], 4);
            Assert.Equal(0.322, (double)State()["xy"][1], 4);
        }

        [Fact]
        public void SetHueHSB_SetsHueSaturationAndBrightness()
        {
            AuraHue aura = Connected();
            Assert.True(aura.SetHueHSB(40000, 200, 100));
            Assert.Equal(40000, (int)State()["hue"]);
            Assert.Equal(200, (int)State()["sat"]);
            Assert.Equal(100, (int)State()["bri"]);
        }

        [Fact]
        public void SetBrightness_SetsBrightness()
        {
            AuraHue aura = Connected();
            Assert.True(aura.SetBrightness(42));
            Assert.Equal(42, (int)State()["bri"]);
        }

        [Fact]
        public void SetHueMode_ColourLoopThenStatic()
        {
            AuraHue aura = Connected();
            // Mode 4 gives the colorloop effect and mode 1 sets the effect back to none.
            Assert.True(aura.SetHueMode(4));
            Assert.Equal("colorloop", (string)State()["effect"]);
            Assert.True(aura.SetHueMode(1));
            Assert.Equal("none", (string)State()["effect"]);
        }

        [Fact]
        public void SetHueMode_BreathingFadesUpFirst()
        {
            AuraHue aura = Connected();
            aura.SetBrightness(100);
            Assert.True(aura.SetHueMode(2));
            Assert.Equal(254, NextBrightness(100));
            aura.SetHueMode(1);
        }

        [Fact]
        public void SetHueFrame_MovesBreathingToTheFadeDown()
        {
            AuraHue aura = Connected();
            aura.SetBrightness(100);
            aura.SetHueMode(2);
            // After frame 100 the next fade goes down to 0 instead of up.
            aura.SetHueFrame(100);
            Assert.Equal(0, NextBrightness(100));
            aura.SetHueMode(1);
        }

        [Fact]
        public void Alert_NoneOnceOrRepeated()
        {
            AuraHue aura = Connected();
            // LightCommand maps Once to "select", Multiple to "lselect" and None to "none", so 1,
            // 2 and 0 show up as these strings.
            Assert.True(aura.Alert(1));
            Assert.Equal("select", (string)State()["alert"]);
            Assert.True(aura.Alert(2));
            Assert.Equal("lselect", (string)State()["alert"]);
            Assert.True(aura.Alert(0));
            Assert.Equal("none", (string)State()["alert"]);
        }

        [Fact]
        public void Effect_ColourLoopOnAndOff()
        {
            AuraHue aura = Connected();
            // 1 gives the colorloop effect and 0 sets it back to none.
            Assert.True(aura.Effect(1));
            Assert.Equal("colorloop", (string)State()["effect"]);
            Assert.True(aura.Effect(0));
            Assert.Equal("none", (string)State()["effect"]);
        }
    }
}
