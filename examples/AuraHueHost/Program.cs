// The example host: does the part of the PC lighting host program, which loads AuraHue and calls it.
// Each line of standard input is a public method of AuraHue and its arguments, separated by spaces,
// for example "HueConnect 127.0.0.1:8000" or "SetHueRGB 255 0 0"; what comes back is printed.
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Reflection;
using AuraHueInterface;

namespace AuraHueHost
{
    static class Program
    {
        static void Main()
        {
            AuraHue aura = new AuraHue();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                    continue;
                MethodInfo method = typeof(AuraHue).GetMethod(words[0]);
                if (method == null)
                {
                    Console.WriteLine("AuraHue has no method " + words[0]);
                    continue;
                }
                try
                {
                    // A left-out optional parameter takes its default.
                    object[] arguments = method.GetParameters()
                        .Select(p => p.Position + 1 < words.Length ? Convert.ChangeType(words[p.Position + 1], p.ParameterType, CultureInfo.InvariantCulture) : p.DefaultValue)
                        .ToArray();
                    object result = method.Invoke(aura, arguments);
                    if (result is IEnumerable && !(result is string))
                    {
                        foreach (object item in (IEnumerable)result)
                            Console.WriteLine(item);
                    }
                    else
                    {
                        Console.WriteLine(result);
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("{0}: {1}", words[0], (e.InnerException ?? e).Message);
                }
            }
        }
    }
}
