/*
 * Wraps a Hue bridge controller behind int and bool methods, turning its enums into plain numbers
 * and catching exceptions from scanning and connecting so callers get 0 or false instead. The
 * constructor loads stored bridge keys from the registry before any other call. It also sets up a
 * 100 ms timer that stays off until SetHueMode selects breathing or color cycle. Scanning fills
 * the controller's list of found bridges, which push-button connecting then looks up. A successful
 * connection lists the reachable lights that the color, brightness and effect-mode calls require.
 * Timer ticks and mode changes lock the same controller object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using System.Timers;
using AuraHueService;
namespace AuraHueInterface
{
    public class AuraHue
    {
        HueController m_hue;
        /// <summary>
        /// Elapsed fires on a thread-pool thread, so the tick handler and SetHueMode both lock the
        /// controller.
        /// </summary>
        System.Timers.Timer m_timer_100ms;
        /// <summary>
        /// Kept in the range 0 to 9 by the tick handler.
        /// </summary>
        private int m_timer_ticks;
        public AuraHue()
        {
            m_hue = new HueController();
            m_hue.ReadFromRegistry();

            m_timer_100ms = new System.Timers.Timer(100);
            m_timer_100ms.Elapsed+= new System.Timers.ElapsedEventHandler(m_timer_100ms_tick);
            m_timer_100ms.AutoReset = true;
            m_timer_100ms.Enabled = false;
           
           
        }
        /// <summary>
        /// Disables the timer when this object is finalized, so no more ticks reach the controller.
        /// </summary>
        ~AuraHue()
        {
            m_timer_100ms.Enabled = false;
            m_timer_100ms = null;
        }
        /// <summary>
        /// Values 0 to 4 are the first five HueStatus members; HUE_STATUS_HASKEY,
        /// HUE_STATUS_NEEDAUTH and HUE_STATUS_UNKNOW all come back as 5, so callers can't tell them
        /// apart.
        /// </summary>
        public int GetHueStatus() {

            switch (m_hue.Status)
            {
                case HueController.HueStatus.DISCONNECTED:
                    return (int)HueController.HueStatus.DISCONNECTED;
                case HueController.HueStatus.SCANNING:
                    return (int)HueController.HueStatus.SCANNING;
                case HueController.HueStatus.CONNECTING:
                    return (int)HueController.HueStatus.CONNECTING;
                case HueController.HueStatus.WAIT_AUTH:
                    return (int)HueController.HueStatus.WAIT_AUTH;
                case HueController.HueStatus.CONNECTED:
                    return (int)HueController.HueStatus.CONNECTED;
                case HueController.HueStatus.HUE_STATUS_UNKNOW:
                    return 5;
                default:
                    return 5;
            }

            
        }
        /// <summary>
        /// Scan Bridges
        /// </summary>
        /// <returns>return a numbers of bridge that found</returns>
        public int RefrshHueBridge()
        {

            // An exception from the bridge locators ends up here and is reported as 0 bridges,
            // including the one raised when the HTTP fallback scan throws.
            try {
                var bridges = m_hue.ScanAvailableBridge();
                if (bridges == null || bridges.Any() == false)
                    return 0;

                return bridges.Count();
            }
            catch (Exception)
            {
               
            }
            return 0;
        }
        public bool HueNeedPushButton(string ip)
        {

            // Also true for an IP missing from the last scan, because the controller returns false
            // only when a stored key was found.
            return m_hue.NeedPushButton(ip);
        }
        public bool HueConnect(string ip)
        {
            try
            {
                // Blocks on the pairing task, which can make 20 registration attempts with a
                // one-second sleep after each failure. A null ip throws here and yields false.
                var s= m_hue.ConnectAsync(ip.ToString());
                    return s.Result;
            }
            catch (Exception)
            {

                return false;
            }

        }
        /// <summary>
        /// Reuses the key stored for this IP without pairing. An IP with no stored entry returns
        /// false.
        /// </summary>
        public bool HueConnectDirect(string ip)
        {
            try
            {
                var s = m_hue.ConnectDirect(ip.ToString());
                return s.Result;
            }
            catch (Exception)
            {

                return false;
            }

        }
        public bool HueDisconnect()
        {
            return m_hue.Disconnect();
        }

        public int GetDisconnectReason()
        {
            // Reasons 0 to 3 map to themselves and UNKNOWN to 4. HUE_REASON_WRONGIP, set when
            // connecting to an unscanned IP, falls to the default and reads as 0.
            switch (m_hue.DisconnReason)
            {
                case HueController.DisconnectReason.NO_ERROR:
                    return (int)HueController.DisconnectReason.NO_ERROR;
                case HueController.DisconnectReason.NO_BRIDGE:
                    return (int)HueController.DisconnectReason.NO_BRIDGE;
                case HueController.DisconnectReason.AUTH_FAILED:
                    return (int)HueController.DisconnectReason.AUTH_FAILED;
                case HueController.DisconnectReason.USER_REQUESTED:
                    return (int)HueController.DisconnectReason.USER_REQUESTED;
                case HueController.DisconnectReason.UNKNOWN:
                    return 4;
                default:
                    return (int)HueController.DisconnectReason.NO_ERROR;
            }

        }
      
        public bool TurnLightsOn(bool on = true)
        {

            return m_hue.TurnLightsOn(on);
        }
        public bool TurnLightsOff()
        {

            return m_hue.TurnLightsOff();
        }
        public List<string> GetAvalibleBridges()
        {
            return m_hue.AvalibleBridges;
        }
        /// <summary>
        /// Ignored unless connected with reachable lights and an effect object exists, which only
        /// breathing mode creates.
        /// </summary>
        public void SetHueFrame(int frame)
        {
            m_hue.SyncFrame(frame);
        }
        public bool SetHueRGB(int r,int g,int b)
        {
           
            return m_hue.ApplyColor(r, g, b);

        }

        public bool SetHueHSB(int hue, int saturation, byte brightness) {

            return m_hue.SetHSB(hue,saturation,brightness);
        
        }
        public bool SetBrightness(byte brightness)
        {
            return m_hue.SetBrightness(brightness);
        }

        /// <summary>
        /// mode is cast straight to EffectType: 1 static color, 2 breathing, 4 color cycle. Returns
        /// false and keeps the old mode when there is no client or no reachable light.
        /// </summary>
        public bool SetHueMode(int mode)
        {
            bool ret = false;
            // The same lock is taken by the timer tick, so a mode change and a running effect step
            // never interleave.
            lock (this.m_hue)
            {
                ret = m_hue.ApplyEffect((HueController.EffectType)mode);

                // Reads Mode after the call, so when ApplyEffect refused the change the timer
                // follows the previous mode.
                if (m_hue.Mode == HueController.EffectType.BREATHING|| m_hue.Mode == HueController.EffectType.COLOR_CYCLE)
                {
                    m_timer_100ms.Enabled = true;
                }
                else
                {
                    m_timer_100ms.Enabled = false;
                }
            }

            return ret;
        }
        public bool Alert(int times)
        {
            return m_hue.Alert(times);
        }
        public bool Effect(int effect)
        {
            return m_hue.Effect(effect);
        }
        public int GetLightCount()
        {
            return m_hue.GetLightCount();
        }
        private void m_timer_100ms_tick(object sender, ElapsedEventArgs e)
        {

            m_timer_ticks++;
            if(m_timer_ticks >= 10)
            {
                m_timer_ticks = 0;
            }
            lock (this.m_hue)
                m_hue.tick_100ms();
          

        }
    }
}
