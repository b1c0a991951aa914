using EcmStub;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace NORDALIN.Tests
{
    /// <summary>
    /// The stub ECM server, started in-process on a free port from its seed, with the user alice:secret.
    /// </summary>
    internal sealed class TestServer : IDisposable
    {
        private readonly EcmServer _server;

        public TestServer(string auth = "basic")
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{port}";
            _server = new EcmServer(port, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "seed.json"), auth, "alice:secret");
            _server.Start();
        }

        public string Url { get; }

        public Ecm Connect(string password = "secret")
        {
            return new Ecm(new EcmParams(Url) { AuthType = EcmAuthType.Basic, BasicAuthParams = new EcmBasicAuthParams("alice", password) });
        }

        public void Dispose()
        {
            _server.Dispose();
        }

        /// <summary>
        /// A new file with that name and text, in a new temporary folder.
        /// </summary>
        public static string File(string name, string text)
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, name);
            System.IO.File.WriteAllText(path, text);
            return path;
        }
    }
}
