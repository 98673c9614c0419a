// Runs the stand-in for Huawei's sign-in and drive services (HuaweiCloudServer) on 127.0.0.1 until
// the process is stopped.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace HuaweiCloud
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            HuaweiCloudServer server;
            try
            {
                Dictionary<string, string> options = new Dictionary<string, string>();
                for (int i = 0; i < args.Length; i += 2)
                {
                    if (!args[i].StartsWith("--") || i + 1 == args.Length)
                    {
                        throw new ArgumentException("bad option " + args[i]);
                    }
                    options[args[i]] = args[i + 1];
                }
                string value;
                server = new HuaweiCloudServer(options.Remove("--port", out value) ? int.Parse(value) : 8790);
                if (options.Remove("--user", out value))
                {
                    server.UserName = value;
                }
                if (options.Remove("--grant", out value))
                {
                    server.GrantedScope = value;
                }
                if (options.Remove("--capacity", out value))
                {
                    server.Capacity = long.Parse(value);
                }
                if (options.Remove("--page-size", out value))
                {
                    server.PageSize = int.Parse(value);
                }
                if (options.Count > 0)
                {
                    throw new ArgumentException("unknown option " + options.Keys.First());
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine("usage: HuaweiCloud [--port N] [--user NAME] [--grant SCOPE] [--capacity BYTES] [--page-size N]");
                return 2;
            }
            Console.WriteLine("Serving " + server.Address);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
