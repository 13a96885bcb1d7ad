// Stand-in for the Philips Hue bridge device: starts the bridge on loopback.
// Usage: HueBridge.exe [httpPort] [ssdpPort] [lights] [unreachable], defaults 8000 1900 3 1.
using System;
using System.Threading;

namespace HueBridge
{
    static class Program
    {
        static void Main(string[] args)
        {
            int[] settings = { 8000, 1900, 3, 1 };
            for (int i = 0; i < args.Length && i < settings.Length; i++)
                settings[i] = int.Parse(args[i]);
            Bridge bridge = new Bridge(settings[0], settings[1], settings[2], settings[3]);
            bridge.Start();
            Console.WriteLine("Hue bridge stand-in: http://127.0.0.1:{0}/api, SSDP on 127.0.0.1:{1}, {2} lights ({3} not reachable)",
                settings[0], settings[1], settings[2], settings[3]);
            Console.WriteLine("Press Enter to press the link button.");
            while (Console.ReadLine() != null)
                bridge.PressLinkButton();
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
