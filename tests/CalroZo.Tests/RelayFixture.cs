using System;
using System.IO;
using System.Threading;
using CalroZoRelay;

namespace CalroZo.Tests
{
    /// <summary>The relay stand-in on port 443 with a scratch data folder (test.sh has made its
    /// certificate trusted and its names point at this machine).</summary>
    public sealed class RelayHost : IDisposable
    {
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/relay"));
        public readonly string Data = Path.Combine(Path.GetTempPath(), "calrozo-relay-" + Guid.NewGuid().ToString("N"));
        public RelayServer Server;

        public RelayHost()
        {
            Directory.CreateDirectory(Data);
            File.Copy(Path.Combine(Root, "data", "relay.pfx"), Path.Combine(Data, "relay.pfx"));
            Start();
        }

        public void Start() { Server = new RelayServer(Data, Path.Combine(Root, "firms.json"), 443); Server.Start(); }
        public void Dispose() { Server.Stop(); }

        /// <summary>Waits until cond holds, at most 15 s.</summary>
        public static bool Wait(Func<bool> cond)
        {
            for (int i = 0; i < 150 && !cond(); i++) Thread.Sleep(100);
            return cond();
        }
    }
}
