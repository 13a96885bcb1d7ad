/*
 * Steps the lights around the color wheel on a 100 ms tick. A counter runs 0 to 79, and on every
 * fourth tick a hue is derived from it, converted from HSV to RGB and sent as a color command. One
 * full turn takes 80 ticks and shows 20 colors, 18 degrees apart, at full saturation and a fixed
 * value.
 */
using System;

using Q42.HueApi;
using Q42.HueApi.ColorConverters;
using Q42.HueApi.ColorConverters.Original;
using Q42.HueApi.Interfaces;




namespace AuraHueService
{
    class EffectColorCycle : Effect
    {
        struct HSV
        {
            public int hue;
            public float sat;
            public float val;
          

        };
        struct RGB
        {
            public float r;
            public float g;
            public float b;

        }
        /// <summary>
        /// Sector conversion: hue/60 picks one of six sectors and fangle is the position inside it;
        /// a hue of 360 or more falls to default and leaves all channels 0. Example: hue 18, sat 1
        /// gives sector 0, fangle 0.3, so r=val, g=0.3*val, b=0.
        /// </summary>
        static RGB RgbFromHsv(HSV input)
        {
            RGB ret;
            float rangle = input.hue / 60f;
            int iangle = input.hue / 60;
            float fangle = rangle - iangle;

            float p1 = input.val * (1 - input.sat);
            float p2 = input.val * (1 - fangle * input.sat);
            float p3 = input.val * (1 - (1 - fangle) * input.sat);
            ret = new RGB();
            switch (iangle)
            {
                case 0:
                    ret.r = input.val;
                    ret.g = p3;
                    ret.b = p1;
                    break;
                case 1:
                    ret.r = p2;
                    ret.g = input.val;
                    ret.b = p1;
                    break;
                case 2:
                    ret.r = p1;
                    ret.g = input.val;
                    ret.b = p3;
                    break;
                case 3:
                    ret.r = p1;
                    ret.g = p2;
                    ret.b = input.val;
                    break;
                case 4:
                    ret.r = p3;
                    ret.g = p1;
                    ret.b = input.val;
                    break;
                case 5:
                    ret.r = input.val;
                    ret.g = p1;
                    ret.b = p2;
                    break;
                default:
                    break;
            }
            return ret;
        }
        int m_counter = 0;
        int m_gcCounter = 0;
        public EffectColorCycle(ILocalHueClient client):base(client)
        {
          
        }


        public override void SetFrame(int frame)
        {
            // Frame is scaled by 31.25/100 and truncated: frame 100 gives 31; a result of 80 or
            // more wraps to 0 on the next tick.
            m_counter = (int)(frame * 31.25 / 100);
        }
        public override void timerhook_100ms() {
           
            m_gcCounter++;
            m_counter++;
            if (m_counter >= 80)
            {

                m_counter = 0;
            }
            if (m_gcCounter > 500)
            {
                m_gcCounter = 0;
                GC.Collect();

            }

            // Counter 0 gives hue (4%80)*360/80 = 18, and counter 76 wraps to 0, so the hue never
            // reaches 360.
            if ((m_counter & 3) == 0)
            {
                HSV input = new HSV();
                input.hue = ((m_counter +4)% 80) * 360 / 80;
                input.sat = 1f;
                input.val = 0.69803921f;


                RGB ret = RgbFromHsv(input);
                LightCommand cmd = new LightCommand();
                // Channels lie between 0 and val; the library converts them using the fixed model
                // id passed here.
                cmd.SetColor(new RGBColor(ret.r, ret.g, ret.b), "LCT001");
                m_client.SendCommandAsync(cmd);

            }




        }
    }
}
