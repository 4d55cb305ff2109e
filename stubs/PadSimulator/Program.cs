/*
 * Stand-in for the Modularity MP3 pad: starts the pad stand-in on 127.0.0.1 and serves until the
 * process is stopped.
 *   PadSimulator.exe [--port 5015] [--script pad.json]
 */
using System;
using System.IO;
using System.Threading;

namespace PadSimulator
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 5015;
            string script = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port")
                    port = int.Parse(args[i + 1]);
                else if (args[i] == "--script")
                    script = File.ReadAllText(args[i + 1]);
                else
                {
                    Console.Error.WriteLine("usage: PadSimulator.exe [--port 5015] [--script pad.json]");
                    return 2;
                }
            }

            PadServer pad = new PadServer(script, Console.Out);
            pad.Start(port);
            Console.WriteLine("pad listening on 127.0.0.1:" + pad.Port);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
