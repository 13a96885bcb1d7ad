/*
 * Fades the lights down and up in a loop driven by a 100 ms tick, with a counter running 0 to 56
 * so one cycle spans 57 ticks. A dim command goes out at counter 0 and a brighten command at 28.
 * Each has a transition that ends at 19 or 47, after which the effect waits for the next start
 * point.
 */
using System;
using Q42.HueApi;
using Q42.HueApi.Interfaces;
namespace AuraHueService
{
    class EffectBreathing : Effect
    {

        int m_gcCounter = 0;
        int m_counter = 0;

        bool m_sleeping = true;
        public EffectBreathing(ILocalHueClient client) : base(client)
        {
           
            m_counter = 1;
            m_sleeping = false;
        }
        public override void SetFrame(int frame)
        {
            // Integer math: frame 50 gives 15 and 100 gives 30; a result of 57 or more wraps to 0
            // on the next tick.
            m_counter = frame * 30 / 100;
        }
        public override void timerhook_100ms() {

            m_gcCounter++;

            m_counter++;
            if (m_counter >= 57)
            {

                m_counter =0;
            }
            if (m_gcCounter > 500)
            {
                m_gcCounter = 0;
                GC.Collect();

            }
            

            // Once a fade's end point (19 or 47) is passed, the next start point is armed.
            if (m_sleeping == false)
            {


                if (m_counter >= 19 && m_counter < 28)
                {
                    m_sleeping = true;
                    
                }
              
                else if (m_counter >= 47 && m_counter < 57)
                {
                    m_sleeping = true;
                }

            }
            else
            {
                // Trace: armed since 47, the counter wraps from 56 to 0 and brightness 0 is sent
                // over (19-0)*100 = 1900 ms; after a frame jump to 10 it would be 900 ms, still
                // ending at 19.
                if (m_counter>=0 && m_counter < 15 )
                {
                    LightCommand cmd = new LightCommand();

                    cmd.Brightness = 0x0;
                    cmd.TransitionTime = TimeSpan.FromMilliseconds((19-m_counter)* 100);
                    m_client.SendCommandAsync(cmd);
                    GC.Collect();
                    m_sleeping = false;
                    return;

                }
              
                else if (m_counter >= 28 && m_counter < 43)
                {
                    LightCommand cmd = new LightCommand();

                    cmd.Brightness = 0xfe;
                    // From 28 this gives (47-28)*100 = 1900 ms, ending at counter 47.
                    cmd.TransitionTime = TimeSpan.FromMilliseconds((47-m_counter) * 100);
                    m_client.SendCommandAsync(cmd);
                    GC.Collect();
                    m_sleeping = false;
                    return;
                }
            }



        }

       
    }
}
