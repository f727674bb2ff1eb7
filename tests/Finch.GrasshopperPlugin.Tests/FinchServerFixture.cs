using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using Finch.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Finch.GrasshopperPlugin.Tests
{
    /// <summary>
    /// Starts the Finch server stand-in on a free port with a data folder of its own, points the plug-in at it
    /// (FINCH_API_URL) and loads the plug-in into the host, once for all tests.
    /// </summary>
    public class FinchServerFixture : IDisposable
    {
        /// <summary>
        /// The server process started below. It is killed in Dispose before its data folder is
        /// deleted.
        /// </summary>
        private readonly Process server;

        public FinchServerFixture()
        {
            DataFolder = Path.Combine(Path.GetTempPath(), "finch-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataFolder);
            // Port 0 lets the OS pick a free loopback port. The listener stops at once so the
            // server process can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            string root = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test output folder to the folder holding Finch.sln, which must
            // exist somewhere above it.
            while (!File.Exists(Path.Combine(root, "Finch.sln")))
            {
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            }
            // The most recently written FinchServer.dll wins, whatever build configuration
            // produced it. First throws if none has been built.
            string dll = Directory.GetFiles(Path.Combine(root, "stubs", "FinchServer", "bin"), "FinchServer.dll", SearchOption.AllDirectories)
                .OrderByDescending(File.GetLastWriteTimeUtc).First();
            server = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" \"" + DataFolder + "\" " + port)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Blocks until the server prints its first line, so no request goes out before it is
            // listening.
            server.StandardOutput.ReadLine();
            Url = "http://127.0.0.1:" + port + "/";
            // Set before the plug-in loads and before any test runs, so every component sees this
            // server's URL.
            Environment.SetEnvironmentVariable("FINCH_API_URL", Url);
            Host.LoadPlugin(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Finch.GrasshopperPlugin.dll"));
        }

        public string Url { get; }

        public string DataFolder { get; }

        /// <summary>
        /// Writes a document into the server's data folder ("projects/p1" is projects/p1.json).
        /// </summary>
        public void Write(string path, string json)
        {
            string file = Path.Combine(DataFolder, path + ".json");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, json);
        }

        /// <summary>
        /// Sends a request to the server, as another client of it would.
        /// </summary>
        public string Send(HttpMethod method, string path, string json = null)
        {
            using (var client = new HttpClient())
            {
                var request = new HttpRequestMessage(method, Url + path);
                if (json != null)
                {
                    request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                }
                // Blocks on the response and returns the body whatever the status code.
                return client.SendAsync(request).Result.Content.ReadAsStringAsync().Result;
            }
        }

        public void Dispose()
        {
            // Killed first so the server no longer holds files in the folder being deleted.
            server.Kill();
            Directory.Delete(DataFolder, true);
        }
    }

    /// <summary>
    /// Every class marked [Collection("Finch")] shares one fixture, so one server and one plug-in
    /// load. Tests also run one at a time, because they change process-wide state such as
    /// environment variables and the active Rhino document.
    /// </summary>
    [CollectionDefinition("Finch")]
    public class FinchCollection : ICollectionFixture<FinchServerFixture>
    {
    }
}
