/*
 * Drives the helper's relay, connection test, HTTP CONNECT bridge and socket closing against real
 * loopback servers: two microsocks processes, one needing a login, and an echo server, all started
 * once by the fixture and shared by every test in the class. Relay and bridge tests speak raw
 * SOCKS5 or HTTP bytes to a free local port, check that "ping" comes back, then try to bind that
 * port again to show that stopping or disposing released it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// The tests read Console output and bind ports, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Mivetro.SocksHelper.Tests
{
    /// <summary>
    /// Starts microsocks on free loopback ports, one with a login and one without, and a loopback
    /// echo server as the target; stops them all at the end.
    /// </summary>
    public sealed class UpstreamFixture : IDisposable
    {
        /// <summary>
        /// Both ports are chosen before microsocks starts and are handed to it on its command line.
        /// </summary>
        public readonly int ProxyPort = HxSocksHelper.GetFreeTcpPort();
        public readonly int NoLoginProxyPort = HxSocksHelper.GetFreeTcpPort();
        /// <summary>
        /// Port 0 lets the system choose; EchoPort reads the chosen port once Start has run.
        /// </summary>
        public readonly TcpListener Echo = new TcpListener(IPAddress.Loopback, 0);
        private readonly Process proxy;
        private readonly Process noLoginProxy;

        public UpstreamFixture()
        {
            Echo.Start();
            // The loop runs unawaited and ends when Echo.Stop makes the pending accept throw.
            _ = EchoLoop();
            proxy = StartProxy(ProxyPort, " -u user -P pass");
            noLoginProxy = StartProxy(NoLoginProxyPort, "");
        }

        private static Process StartProxy(int port, string login)
        {
            // microsocks is started as a command by name; the login text carries its own leading
            // space, so an empty one adds nothing.
            var started = Process.Start("microsocks", $"-i 127.0.0.1 -p {port}{login}");
            // Polls the port up to 50 times, 100 ms apart (about 5 seconds); if it never opens,
            // the process is still returned and the first test that uses it fails.
            for (var tries = 0; tries < 50; tries++)
            {
                try
                {
                    // The probe only proves the port accepts; disposing it closes it at once.
                    using var probe = new TcpClient("127.0.0.1", port);
                    break;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            return started;
        }

        public int EchoPort => ((IPEndPoint)Echo.LocalEndpoint).Port;

        /// <summary>
        /// The combined host:port----user----pass form, carrying the login the first proxy was
        /// started with.
        /// </summary>
        public string AddrInfo => $"127.0.0.1:{ProxyPort}----user----pass";

        private async Task EchoLoop()
        {
            try
            {
                while (true)
                {
                    var client = await Echo.AcceptTcpClientAsync();
                    _ = Task.Run(async () =>
                    {
                        using (client)
                        {
                            // Copying the stream onto itself sends every byte back until the
                            // client closes.
                            await client.GetStream().CopyToAsync(client.GetStream());
                        }
                    });
                }
            }
            catch (Exception)
            {
                // the listener was stopped
            }
        }

        public void Dispose()
        {
            // Killing the proxies frees their ports; stopping Echo ends EchoLoop.
            proxy.Kill();
            proxy.Dispose();
            noLoginProxy.Kill();
            noLoginProxy.Dispose();
            Echo.Stop();
        }
    }

    public class SocksHelperTests : IClassFixture<UpstreamFixture>
    {
        private readonly UpstreamFixture upstream;

        public SocksHelperTests(UpstreamFixture upstream)
        {
            this.upstream = upstream;
        }

        private static TcpClient Connect(int port)
        {
            // A 5-second receive timeout turns a missing reply into a failure instead of a hang.
            return new TcpClient("127.0.0.1", port) { ReceiveTimeout = 5000 };
        }

        private static byte[] Read(TcpClient client, int count)
        {
            var buffer = new byte[count];
            // ReadExactly throws if the stream ends before count bytes arrive.
            client.GetStream().ReadExactly(buffer, 0, count);
            return buffer;
        }

        /// <summary>A SOCKS5 client that gives no login, connecting to the echo server.</summary>
        private TcpClient Socks5Connect(int port)
        {
            var client = Connect(port);
            // Greeting: version 5, one method, method 0; the relay must choose 0.
            client.GetStream().Write(new byte[] { 5, 1, 0 });
            Assert.Equal(new byte[] { 5, 0 }, Read(client, 2));
            var target = upstream.EchoPort;
            client.GetStream().Write(new byte[] { 5, 1, 0, 1, 127, 0, 0, 1, (byte)(target >> 8), (byte)target });
            // The reply is 10 bytes when its bound address is IPv4; byte 1 is 0 on success.
            Assert.Equal(0, Read(client, 10)[1]);
            return client;
        }

        private static void AssertEcho(TcpClient client)
        {
            client.GetStream().Write(Encoding.ASCII.GetBytes("ping"));
            Assert.Equal("ping", Encoding.ASCII.GetString(Read(client, 4)));
        }

        private static bool CanBind(int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            try
            {
                listener.Start();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void RelayFromAddrInfoCarriesBytesWithoutLogin()
        {
            using var helper = new HxSocksHelper();
            var port = HxSocksHelper.GetFreeTcpPort();
            // The relay logs in upstream with the parsed user and password while its own client
            // offers no login.
            Assert.NotNull(helper.CreateLocalRelayServer(upstream.AddrInfo, port));
            using var client = Socks5Connect(port);
            AssertEcho(client);
        }

        [Fact]
        public void RelayToHostNameResolvesItAndBadLocalAddressGivesNull()
        {
            using var helper = new HxSocksHelper();
            var port = HxSocksHelper.GetFreeTcpPort();
            // The upstream host is given as the name localhost, so it is resolved before
            // connecting.
            Assert.NotNull(helper.CreateLocalRelayServer("localhost", upstream.ProxyPort, "127.0.0.1", port, "user", "pass"));
            using (var client = Socks5Connect(port))
            {
                AssertEcho(client);
            }
            // A local address that cannot be parsed makes the call return null.
            Assert.Null(helper.CreateLocalRelayServer("127.0.0.1", upstream.ProxyPort, "no address", port, "user", "pass"));
        }

        [Fact]
        public void NewRelayStopRelayAndDisposeFreeTheLocalPort()
        {
            var helper = new HxSocksHelper();
            var first = HxSocksHelper.GetFreeTcpPort();
            helper.CreateLocalRelayServer(upstream.AddrInfo, first);
            // This client keeps a connection open on the first relay through the next steps.
            using var open = Socks5Connect(first);
            var second = HxSocksHelper.GetFreeTcpPort();
            // Creating a second relay replaces the first, which frees the first port even with a
            // client still connected.
            helper.CreateLocalRelayServer(upstream.AddrInfo, second);
            Assert.True(CanBind(first));
            Assert.False(CanBind(second));
            // StopRelay frees the second port.
            helper.StopRelay();
            Assert.True(CanBind(second));
            helper.CreateLocalRelayServer(upstream.AddrInfo, first);
            // Dispose also stops the relay that is running.
            helper.Dispose();
            Assert.True(CanBind(first));
        }

        [Fact]
        public async Task TestConnectChecksTheLogin()
        {
            var proxy = $"127.0.0.1:{upstream.ProxyPort}";
            // Passes with the right login, combined or given separately; fails with a wrong
            // password, with no login to a proxy that needs one, with a closed port, and with no
            // port at all.
            Assert.True(await HxSocksHelper.TestConnect(upstream.AddrInfo));
            Assert.True(await HxSocksHelper.TestConnect(proxy, "user", "pass"));
            Assert.False(await HxSocksHelper.TestConnect(proxy + "----user----wrong"));
            Assert.False(await HxSocksHelper.TestConnect(proxy));
            Assert.False(await HxSocksHelper.TestConnect($"127.0.0.1:{HxSocksHelper.GetFreeTcpPort()}", "user", "pass"));
            Assert.False(await HxSocksHelper.TestConnect("127.0.0.1----user----pass"));

            // A server that takes the connection but never answers the greeting.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            // The 500 ms timeout must end the attempt on its own; the 5-second delay only keeps
            // the test from hanging, and Assert.Same proves the test task finished first.
            var test = HxSocksHelper.TestConnect($"127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}", timeout: 500);
            Assert.Same(test, await Task.WhenAny(test, Task.Delay(5000)));
            // A timed-out attempt reports false.
            Assert.False(await test);
            silent.Stop();
        }

        private static TcpClient BridgeConnect(int port, int target)
        {
            var client = Connect(port);
            // A CONNECT request line ends with an empty line; the bridge answers with exactly this
            // 200 line before tunnelling.
            client.GetStream().Write(Encoding.ASCII.GetBytes($"CONNECT 127.0.0.1:{target} HTTP/1.1\r\n\r\n"));
            var established = "HTTP/1.1 200 Connection Established\r\n\r\n";
            Assert.Equal(established, Encoding.ASCII.GetString(Read(client, established.Length)));
            return client;
        }

        [Fact]
        public void BridgeTunnelsConnectOnlyAndStopFreesThePort()
        {
            // Three setups: a combined address with login, separate host, port and login, and a
            // combined address without login against the proxy that needs none.
            var bridges = new Func<int, Socks5HttpProxyBridge>[]
            {
                port => new Socks5HttpProxyBridge(upstream.AddrInfo, port),
                port => new Socks5HttpProxyBridge("127.0.0.1", upstream.ProxyPort, "user", "pass", port),
                port => new Socks5HttpProxyBridge($"127.0.0.1:{upstream.NoLoginProxyPort}", port),
            };
            foreach (var create in bridges)
            {
                var port = HxSocksHelper.GetFreeTcpPort();
                var bridge = create(port);
                bridge.Start();
                using (var client = BridgeConnect(port, upstream.EchoPort))
                {
                    AssertEcho(client);
                }
                using (var client = Connect(port))
                {
                    // A request other than CONNECT gets no reply: the bridge closes the
                    // connection, and Read returns 0.
                    client.GetStream().Write(Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\n\r\n"));
                    Assert.Equal(0, client.GetStream().Read(new byte[64], 0, 64));
                }
                bridge.Stop();
                // Binding succeeds only once Stop has released the port.
                Assert.True(CanBind(port));
            }
        }

        [Fact]
        public void BridgeOpensNoNewTunnelAfterTheClientCloses()
        {
            // The listener stands for the tunnel's destination, so each connection it accepts
            // counts one tunnel.
            var target = new TcpListener(IPAddress.Loopback, 0);
            target.Start();
            var port = HxSocksHelper.GetFreeTcpPort();
            var bridge = new Socks5HttpProxyBridge(upstream.AddrInfo, port);
            bridge.Start();
            // The client closes right after the 200 line, and one tunnel still reaches the target.
            BridgeConnect(port, ((IPEndPoint)target.LocalEndpoint).Port).Close();
            using var tunnel = target.AcceptTcpClient();
            // The bridge waits a second before it would reconnect.
            Thread.Sleep(1500);
            // No second connection after 1.5 seconds, past the one-second wait, shows the bridge
            // did not reconnect.
            Assert.False(target.Pending());
            bridge.Stop();

            // A proxy that drops each connection makes the bridge retry; the client leaves meanwhile.
            bridge = new Socks5HttpProxyBridge("127.0.0.1", ((IPEndPoint)target.LocalEndpoint).Port, "user", "pass", port);
            bridge.Start();
            using (var client = Connect(port))
            {
                client.GetStream().Write(Encoding.ASCII.GetBytes($"CONNECT 127.0.0.1:{upstream.EchoPort} HTTP/1.1\r\n\r\n"));
                // The client leaves while the bridge waits before its retry.
                target.AcceptTcpClient().Close();
            }
            Thread.Sleep(1500);
            // No retry arrives once the client has gone.
            Assert.False(target.Pending());
            bridge.Stop();
            target.Stop();
        }

        [Fact]
        public void CloseSocketsOnPortConnectsToTheRemoteEndAndReports()
        {
            var target = new TcpListener(IPAddress.Loopback, 0);
            target.Start();
            var targetPort = ((IPEndPoint)target.LocalEndpoint).Port;
            var port = HxSocksHelper.GetFreeTcpPort();
            // The client is bound to a chosen local port so CloseSocketsOnPort can find its socket
            // by that port.
            using var client = new TcpClient(new IPEndPoint(IPAddress.Loopback, port));
            client.Connect(IPAddress.Loopback, targetPort);
            using var accepted = target.AcceptTcpClient();
            var output = new StringWriter();
            var console = Console.Out;
            // Console output is captured to check the report, and restored in finally so a failure
            // leaves the console as it was.
            Console.SetOut(output);
            try
            {
                HxSocksHelper.CloseSocketsOnPort(port);
            }
            finally
            {
                Console.SetOut(console);
            }
            // A new pending connection at the target shows the call connected to the closed
            // socket's remote end.
            Assert.True(target.Pending());
            target.Stop();
            // The report names the local and remote end points, then gives a completion line with
            // the port.
            Assert.Contains($"Closed socket on local end point 127.0.0.1:{port} connecting to 127.0.0.1:{targetPort}.", output.ToString());
            Assert.Contains($"Completed termination of sockets using port {port}", output.ToString());
        }
    }
}
