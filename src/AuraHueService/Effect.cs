/*
 * Base for timer-driven light effects: each keeps the bridge client and takes 100 ms steps and
 * frame positions.
 */
using Q42.HueApi;
using Q42.HueApi.Interfaces;

namespace AuraHueService
{
    abstract class Effect
    {

        protected ILocalHueClient m_client;
        public abstract void timerhook_100ms();
        public abstract void SetFrame(int frame);
        
        public Effect(ILocalHueClient client)
        {
            m_client = client;
        }
    }
}
