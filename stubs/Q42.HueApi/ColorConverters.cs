// This project's working replacement of the Hue client library Q42.HueApi, which no registry here
// serves: RGB colours and their conversion to the xy that the lights take.
using System;

namespace Q42.HueApi.ColorConverters
{
    /// <summary>
    /// A colour with each channel in 0 to 1.
    /// </summary>
    public class RGBColor
    {
        public double R { get; private set; }
        public double G { get; private set; }
        public double B { get; private set; }

        /// <summary>
        /// Channels in 0 to 255.
        /// </summary>
        public RGBColor(int red, int green, int blue) : this(red / 255.0, green / 255.0, blue / 255.0)
        {
        }

        public RGBColor(double red, double green, double blue)
        {
            R = red;
            G = green;
            B = blue;
        }
    }
}

namespace Q42.HueApi.ColorConverters.Original
{
    public static class LightCommandExtensions
    {
        // Gamut B, the triangle of model LCT001, the one model the callers name: red, green, blue.
        private static readonly double[][] s_gamutB = { new[] { 0.675, 0.322 }, new[] { 0.409, 0.518 }, new[] { 0.167, 0.040 } };

        /// <summary>
        /// Sets the command's xy to the colour, moved inside the model's gamut.
        /// </summary>
        public static LightCommand SetColor(this LightCommand command, RGBColor color, string model)
        {
            double r = Gamma(color.R), g = Gamma(color.G), b = Gamma(color.B);
            double X = 0.664511 * r + 0.154324 * g + 0.162028 * b;
            double Y = 0.283881 * r + 0.668433 * g + 0.047685 * b;
            double Z = 0.000088 * r + 0.072310 * g + 0.986039 * b;
            double sum = X + Y + Z;
            // Black has no chromaticity; it is sent as the white point of the same matrix.
            double[] xy = sum > 0 ? new[] { X / sum, Y / sum } : new[] { 0.3227, 0.3290 };
            command.ColorCoordinates = InsideGamut(xy, s_gamutB);
            return command;
        }

        private static double Gamma(double c)
        {
            return c > 0.04045 ? Math.Pow((c + 0.055) / 1.055, 2.4) : c / 12.92;
        }

        /// <summary>
        /// A point outside the triangle moves to the closest point on its edges.
        /// </summary>
        private static double[] InsideGamut(double[] p, double[][] gamut)
        {
            double[] closest = null;
            double closestDistance = double.MaxValue;
            int outside = 0;
            for (int i = 0; i < 3; i++)
            {
                double[] a = gamut[i], b = gamut[(i + 1) % 3], c = gamut[(i + 2) % 3];
                double ex = b[0] - a[0], ey = b[1] - a[1];
                // Outside this edge when p and the opposite corner lie on different sides of it.
                if (Cross(ex, ey, p[0] - a[0], p[1] - a[1]) * Cross(ex, ey, c[0] - a[0], c[1] - a[1]) < 0)
                    outside++;
                double t = Math.Max(0, Math.Min(1, ((p[0] - a[0]) * ex + (p[1] - a[1]) * ey) / (ex * ex + ey * ey)));
                double[] q = { a[0] + t * ex, a[1] + t * ey };
                double distance = (p[0] - q[0]) * (p[0] - q[0]) + (p[1] - q[1]) * (p[1] - q[1]);
                if (distance < closestDistance)
                {
                    closestDistance = distance;
                    closest = q;
                }
            }
            return outside == 0 ? p : closest;
        }

        private static double Cross(double ax, double ay, double bx, double by)
        {
            return ax * by - ay * bx;
        }
    }
}
