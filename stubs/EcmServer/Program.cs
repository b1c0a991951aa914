// Stand-in for the ECM document server: starts the stub server (EcmServer.cs) from the command line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace EcmStub
{
    public static class Program
    {
        /// <summary>
        /// Options: --port (default 5080), --data (the seed, default seed.json beside the program),
        /// --auth none|basic|bearer|negotiate (default none), --user NAME:PASSWORD.
        /// </summary>
        public static void Main(string[] args)
        {
            var options = new Dictionary<string, string>
            {
                ["--port"] = "5080",
                ["--data"] = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "seed.json"),
                ["--auth"] = "none",
                ["--user"] = ""
            };
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                options[args[i]] = args[i + 1];
            }
            using (var server = new EcmServer(int.Parse(options["--port"]), options["--data"], options["--auth"], options["--user"]))
            {
                server.Start();
                Console.WriteLine($"Stub ECM server on http://127.0.0.1:{options["--port"]}/ (sign-in: {options["--auth"]}); Ctrl+C stops it");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
