/*
 * Runs the service's Ninject kernel and self-hosted API inside the test process, and gives tests
 * blocking helpers for calling it. The constructor picks a free loopback port and writes it into
 * Settings.Default.SiteUrl. It then builds the kernel, starts the host on a background thread and
 * waits until api/version answers. Dispose sets the host's Stop flag and joins that thread.
 * Fixtures write the process-wide Settings.Default, so parallel test runs are switched off for the
 * whole assembly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Ninject;
using VirtFsService.Properties;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VirtFsService.Tests
{
    /// <summary>
    /// The service's kernel and API host, started in this process on a free loopback port, as the
    /// console host starts them.
    /// </summary>
    public sealed class ApiHost : IDisposable
    {
        private readonly Thread _hostThread;
        public IKernel Kernel { get; }
        public VirtFsService.ISelfHost SelfHost { get; }
        public HttpClient Client { get; }

        public ApiHost()
        {
            // The address is written before the kernel and host are created, and the client below
            // reads the same setting, so both sides use one port.
            Settings.Default["SiteUrl"] = $"http://127.0.0.1:{FreePort()}/";
            Kernel = NinjectLoader.CreateKernel();
            SelfHost = Kernel.Get<VirtFsService.ISelfHost>();
            // SelfHost.Start runs on a background thread so the constructor can go on to wait for
            // the API, and a host still running does not keep the test process alive.
            _hostThread = new Thread(SelfHost.Start) { IsBackground = true };
            _hostThread.Start();
            Client = new HttpClient { BaseAddress = new Uri(Settings.Default.SiteUrl) };
            WaitForApi(Client);
        }

        public static int FreePort()
        {
            // Port 0 lets the system choose an unused port; the listener is stopped at once so the
            // host can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Requests api/version every 200 ms while they fail with an exception. Once 30 seconds
        /// pass, or the given process has exited, the filter stops matching and the exception
        /// reaches the caller. With no process, HasExited reads as null, which counts as still
        /// running.
        /// </summary>
        public static void WaitForApi(HttpClient client, Process process = null)
        {
            var deadline = DateTime.Now.AddSeconds(30);
            while (true)
            {
                try
                {
                    if (client.GetAsync("api/version").Result.IsSuccessStatusCode) return;
                }
                catch (AggregateException) when (DateTime.Now < deadline && process?.HasExited != true)
                {
                    Thread.Sleep(200);
                }
            }
        }

        /// <summary>
        /// Waits up to ten seconds for something the service does in the background.
        /// </summary>
        public static bool WaitUntil(Func<bool> condition)
        {
            var deadline = DateTime.Now.AddSeconds(10);
            while (!condition() && DateTime.Now < deadline)
            {
                Thread.Sleep(100);
            }
            // The condition is checked once more after the loop, so one that turns true right at
            // the deadline still counts.
            return condition();
        }

        public HttpResponseMessage Send(HttpMethod method, string path, object body = null)
        {
            var request = new HttpRequestMessage(method, path);
            if (body != null)
            {
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            }
            return Client.SendAsync(request).Result;
        }

        public string Text(HttpMethod method, string path, object body = null)
        {
            var response = Send(method, path, body);
            // The failure message carries the method, path, numeric status and response body, e.g.
            // "PUT api/capmetadata: 500 ...".
            Assert.True(response.IsSuccessStatusCode, $"{method} {path}: {(int)response.StatusCode} {response.Content.ReadAsStringAsync().Result}");
            return response.Content.ReadAsStringAsync().Result;
        }

        public T Json<T>(HttpMethod method, string path, object body = null)
        {
            return JsonConvert.DeserializeObject<T>(Text(method, path, body));
        }

        public static string TempDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "virtfs-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public void Dispose()
        {
            // Sets the host's Stop flag, then waits up to five seconds for the host thread before
            // the client is disposed.
            SelfHost.Stop = true;
            _hostThread.Join(5000);
            Client.Dispose();
        }
    }
}
