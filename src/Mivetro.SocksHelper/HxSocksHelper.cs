/*
 * Sets up and tears down a local SOCKS relay that forwards to a remote endpoint, and offers static
 * helpers for SOCKS5 servers and local TCP ports. An instance owns at most one relay, kept in the
 * relay field: CreateLocalRelayServer calls StopRelay first, then builds, configures and starts a
 * new relay, and StopRelay or Dispose release it. The string overload and TestConnect both read
 * addresses as "host:port----user----pass", where the last two parts are optional. TestConnect
 * performs only the SOCKS5 method negotiation and the optional username/password step, and never
 * asks for a tunnel.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using SocksRelayServer;

namespace Mivetro.SocksHelper
{
    public class HxSocksHelper: IDisposable
    {
        /// <summary>
        /// Holds the relay from the last CreateLocalRelayServer call, or null after StopRelay or
        /// Dispose; it is public, so outside code can also read or replace it.
        /// </summary>
        public SocksRelayServer.SocksRelayServer relay;
        /// <summary>
        /// The null-conditional calls let this run when no relay exists, and any exception is only
        /// written to the console.
        /// </summary>
        public void StopRelay()
        {
            try
            {
                this.relay?.Stop();
                this.relay?.Dispose();
                this.relay = null;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        /// <summary>
        /// Returns the started relay, or null on any failure (a bad localIp, a failed DNS lookup, a
        /// port that cannot be bound), because the outer catch turns every exception into a console
        /// message.
        /// </summary>
        public SocksRelayServer.ISocksRelayServer CreateLocalRelayServer(string remoteIp, int remotePort,
            string localIp, int localPort, string authUsername = "", string authPassword = "")
        {
            try
            {
                // The previous relay is stopped even if the new one then fails.
                StopRelay();
                System.Net.IPAddress address=null;
                try
                {
                    address = System.Net.IPAddress.Parse(remoteIp);   
                }
                catch (Exception)
                {
                    var remoteHost=Dns.GetHostEntry(remoteIp);
                    Console.WriteLine(remoteHost);
                    // Takes the first address DNS returns, IPv4 or IPv6; an empty list gives null
                    // from FirstOrDefault, ToString then throws, and the outer catch returns null.
                    address = System.Net.IPAddress.Parse(remoteHost.AddressList.FirstOrDefault().ToString());   
                }
                
                relay = new SocksRelayServer.SocksRelayServer(
                    new IPEndPoint(IPAddress.Parse(localIp), localPort),
                    new IPEndPoint(address, remotePort)
                );
                if(!string.IsNullOrEmpty(authPassword))
                    relay.Username = authUsername;

                if(!string.IsNullOrEmpty(authPassword))
                    relay.Password = authPassword;

                relay.OnLogMessage += (sender, s) => { Console.WriteLine("OnLogMessage: " + s); };
                relay.OnLocalConnect += (sender, endpoint) => { Console.WriteLine($"Accepted connection from {endpoint}"); };
                relay.OnRemoteConnect += (sender, endpoint) => { Console.WriteLine($"Opened connection to {endpoint}"); };
                Console.WriteLine($"Created new instance of RelayServer on {relay.LocalEndPoint}");
                relay.ResolveHostnamesRemotely = false;
                relay.Start();
                return relay;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return null;
            }
        }

        public SocksRelayServer.ISocksRelayServer CreateLocalRelayServer(string addrInfo,
            int localPort)
        {
            var split = addrInfo.Split(new[] {"----"}, StringSplitOptions.RemoveEmptyEntries).Select(x=>x.Trim()).ToArray();
            var remote = split[0];
            var username = "";
            var password = "";
            if (split.Length >= 2)
            {
                username = split[1];
            }
            if (split.Length >= 3)
            {
                password = split[2];
            }
            // These parse errors are not caught: a part without a colon fails at index 1, and a
            // non-numeric port fails in int.Parse; both reach the caller.
            var remoteIp = remote.Split(':')[0];
            var remotePort = int.Parse(remote.Split(':')[1]);
            return CreateLocalRelayServer(remoteIp, remotePort,
                "127.0.0.1", localPort, username, password);
        }

        /// <summary>
        /// Returns true only when the server accepts the offered method within the timeout; every
        /// exception becomes false. Credentials inside addrInfo override the arguments.
        /// </summary>
        public static async Task<bool> TestConnect(string addrInfo,
            string userName=null,
            string password=null,int timeout = 2500)
        {
            try
            {
                var items = addrInfo.Split(new[] { "----" }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.Trim()).ToArray();
                var item = items[0];
                if (items.Length >= 2)
                    userName = items[1];
                if (items.Length >= 3)
                    password = items[2];
                var remoteIp = item.Split(':')[0];
                var remotePort = int.Parse(item.Split(':')[1]);
                using (var client = new TcpClient())
                {
                    var connectTask = client.ConnectAsync(remoteIp, remotePort);
                    var delayTask = Task.Delay(timeout);

                    // The timeout bounds the connect, and each later read on its own.
                    if (await Task.WhenAny(connectTask, delayTask) != connectTask || !client.Connected)
                        return false;

                    var stream = client.GetStream();

                    // One method is offered: 0x00 (no authentication) when either credential is
                    // missing, otherwise 0x02 (username/password); with credentials the greeting
                    // is 05 01 02.
                    byte[] authMethodsRequest;
                    if (string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(password))
                        authMethodsRequest = new byte[] { 0x05, 0x01, 0x00 };
                    else
                        authMethodsRequest = new byte[] { 0x05, 0x01, 0x02 };
                    await stream.WriteAsync(authMethodsRequest, 0, authMethodsRequest.Length);

                    byte[] response = new byte[2];
                    var authRead = await stream.ReadAsync(response, 0, response.Length).WaitAsync(TimeSpan.FromMilliseconds(timeout));
                    // The second reply byte is the method the server chose.
                    if (authRead != 2 || response[0] != 0x05)
                    {
                        return false;
                    }

                    if (response[1] == 0x00)
                    {
                        return true;
                    }

                    // 0x02: 用户名/密码认证
                    if (response[1] == 0x02 && !string.IsNullOrEmpty(userName) && !string.IsNullOrEmpty(password))
                    {
                        byte[] authReq = BuildAuthRequest(userName, password);
                        await stream.WriteAsync(authReq, 0, authReq.Length);

                        byte[] authResp = new byte[2];
                        int read = await stream.ReadAsync(authResp, 0, authResp.Length).WaitAsync(TimeSpan.FromMilliseconds(timeout));
                        // The sub-negotiation reply must be exactly 01 00; any other status means
                        // the credentials were rejected.
                        return read == 2 && authResp[0] == 0x01 && authResp[1] == 0x00;
                    }
                    // Reached when the server picked neither 0x00 nor 0x02, or picked 0x02 while
                    // credentials are missing.
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }
        
        /// <summary>
        /// Layout: version 0x01, user length, user bytes, password length, password bytes. Example:
        /// "bob" and "pw" give 3 + 3 + 2 = 8 bytes: 01 03 'b' 'o' 'b' 02 'p' 'w'. Lengths are cast
        /// to byte, so each UTF-8 encoding must be at most 255 bytes.
        /// </summary>
        private static byte[] BuildAuthRequest(string userName, string password)
        {
            var userBytes = Encoding.UTF8.GetBytes(userName);
            var passBytes = Encoding.UTF8.GetBytes(password);

            var req = new byte[3 + userBytes.Length + passBytes.Length];
            req[0] = 0x01; // 版本
            req[1] = (byte)userBytes.Length;
            Array.Copy(userBytes, 0, req, 2, userBytes.Length);
            req[2 + userBytes.Length] = (byte)passBytes.Length;
            Array.Copy(passBytes, 0, req, 3 + userBytes.Length, passBytes.Length);
            return req;
        }

        /// <summary>
        /// Failures are logged per connection, so one failing entry does not stop the others.
        /// </summary>
        public static void CloseSocketsOnPort(int portToClose)
        {
            var properties = IPGlobalProperties.GetIPGlobalProperties();
            var connections = properties.GetActiveTcpConnections().Where(t => t.LocalEndPoint.Port == portToClose);
            foreach (var tcpi in connections)
            {
                try
                {
                    var localEndPoint = tcpi.LocalEndPoint;
                    var remoteEndPoint = tcpi.RemoteEndPoint;

                    // localEndPoint 可能为 null（处理异常情况）
                    if (localEndPoint != null)
                    {
                        CloseSocket(localEndPoint, remoteEndPoint);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error handling connection: " + ex.Message);
                }
            }

            Console.WriteLine("Completed termination of sockets using port " + portToClose);
        }
        /// <summary>
        /// Opens a new IPv4 socket to the remote endpoint, shuts it down both ways and closes it; a
        /// refused connect or an IPv6 endpoint is only logged.
        /// </summary>
        private static void CloseSocket(IPEndPoint localEndPoint, IPEndPoint remoteEndPoint)
        {
            try
            {
                using (Socket socket =
                       new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                {
                    socket.Connect(remoteEndPoint);
                    socket.Shutdown(SocketShutdown.Both);
                    socket.Close();
                    Console.WriteLine(
                        $"Closed socket on local end point {localEndPoint} connecting to {remoteEndPoint}.");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error closing socket: " + ex.Message);
            }

        }

        //获取本机一个free的tcp端口
        public static int GetFreeTcpPort()
        {
            // Port 0 lets the OS choose an unused port, which is read back before Stop releases
            // it; nothing reserves it afterwards.
            TcpListener tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            int port = ((IPEndPoint)tcp.LocalEndpoint).Port;
            tcp.Stop();
            return port;
        }

        /// <summary>
        /// Unlike StopRelay, this does not call Stop and does not catch exceptions; clearing the
        /// field makes a second call do nothing.
        /// </summary>
        public void Dispose()
        {
            if (this.relay != null)
            {
                this.relay.Dispose();
                this.relay = null;
            }
        }
    }
}
