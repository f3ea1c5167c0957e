// Stand-in for the vendor's relay server (a test/dev replacement, not the real one): command line entry.
using System;
using System.IO;
using System.Threading;

namespace CalroZoRelay
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // The exe sits in bin/<Configuration>/net48/, three levels below stubs/relay.
            string home = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", ".."));
            string data = Path.Combine(home, "data"), firms = Path.Combine(home, "firms.json");
            for (int i = 0; i < args.Length; i++)
            {
                string v = i + 1 < args.Length ? args[i + 1] : null;
                if (args[i] == "--data" && v != null) { data = v; i++; }
                else if (args[i] == "--firms" && v != null) { firms = v; i++; }
                else { Console.Error.WriteLine("usage: relay.exe [--data DIR] [--firms FILE]"); return 2; }
            }
            var server = new RelayServer(data, firms, 443);
            server.Start();
            var quit = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; quit.Set(); };
            quit.WaitOne();
            server.Stop();
            return 0;
        }
    }
}
