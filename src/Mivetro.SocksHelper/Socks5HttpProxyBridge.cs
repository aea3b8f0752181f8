/*
 * Runs a loopback HTTP proxy that accepts only CONNECT requests and carries each tunnel over a
 * SOCKS5 server. Start binds the listener and launches AcceptLoop, which hands each client to
 * HandleClient on the thread pool. HandleClient parses the target, gets a negotiated connection
 * from ConnectSocks5WithAuth, replies 200 and copies bytes both ways. A single
 * CancellationTokenSource, cancelled by Stop, is shared by the accept loop, every handler and
 * every handshake.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Mivetro.SocksHelper
{
    public class Socks5HttpProxyBridge
    {
        private readonly string _socksHost;
        private readonly int _socksPort;
        private readonly string _username;
        private readonly string _password;
        private readonly int _listenPort;
        private TcpListener _listener;
        /// <summary>
        /// Never replaced, so after Stop the token stays cancelled and a later Start's accept loop
        /// exits at once.
        /// </summary>
        private CancellationTokenSource _cts = new CancellationTokenSource();

        public Socks5HttpProxyBridge(string addrInfo, int localPort)
        {
            var split = addrInfo.Split(new[] { "----" }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim()).ToArray();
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

            var remoteIp = remote.Split(':')[0];
            var remotePort = int.Parse(remote.Split(':')[1]);
            this._socksHost = remoteIp;
            this._socksPort = remotePort;
            this._username = username;
            this._password = password;
            this._listenPort = localPort;
        }

        public Socks5HttpProxyBridge(string socksHost, int socksPort, string username, string password,
            int listenPort)
        {
            _socksHost = socksHost;
            _socksPort = socksPort;
            _username = username;
            _password = password;
            _listenPort = listenPort;
        }

        public void Start()
        {
            _listener = new TcpListener(IPAddress.Loopback, _listenPort);
            _listener.Start();
            Console.WriteLine($"HTTP→SOCKS5 桥接已启动，监听 {_listenPort} 端口");
            // Not awaited, so Start returns once the port is bound; a bind failure throws from
            // Start itself.
            _ = AcceptLoop();
        }

        public void Stop()
        {
            try
            {
                // Cancelling before stopping the listener means the failed accept is logged once
                // and the loop then sees cancellation and exits; before Start the listener is null
                // and the catch hides the error.
                _cts.Cancel();
                _listener.Stop();
                Console.WriteLine("HTTP→SOCKS5 桥接已停止");
            }
            catch (Exception)
            {
            }
        }

        private async Task AcceptLoop()
        {
            var token = _cts.Token;
            while (!token.IsCancellationRequested)
            {
                try
                {
                    var client = await _listener.AcceptTcpClientAsync();
                    // The task is discarded, so exceptions from HandleClient, such as a cancelled
                    // first read, are never observed.
                    _ = Task.Run(() => HandleClient(client));
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Accept 错误: " + ex.Message);
                }
            }
        }

        private async Task HandleClient(TcpClient httpClient)
        {
            var token = _cts.Token;
            using var _ = httpClient;
            using var clientStream = httpClient.GetStream();
            
            var buffer = new byte[4096];
            // Only this first read is parsed, so the CONNECT line must arrive within it; zero
            // bytes means the client closed.
            int n = await clientStream.ReadAsync(buffer, 0, buffer.Length, token);
            if (n <= 0) return;

            var text = Encoding.ASCII.GetString(buffer, 0, n);
            if (!text.StartsWith("CONNECT", StringComparison.OrdinalIgnoreCase))
            {
                Console.WriteLine("收到非 CONNECT 请求，忽略");
                return;
            }

            // Example: "CONNECT example.com:443 HTTP/1.1" gives host example.com and port 443; a
            // bracketed IPv6 target splits into more than two parts and is dropped.
            var hostPort = text.Split(' ')[1].Split(':');
            if (hostPort.Length != 2) return;
            string targetHost = hostPort[0];
            if (!int.TryParse(hostPort[1], out int targetPort)) return;
            
            Console.WriteLine($"请求隧道: {targetHost}:{targetPort}");
            // When the SOCKS side ends, a fresh SOCKS connection is opened and another 200 reply
            // is sent on the same client stream, repeating until Stop is called or the client
            // closes.
            while (!token.IsCancellationRequested &&
                   !(httpClient.Client.Poll(0, SelectMode.SelectRead) && httpClient.Available == 0))
            {
                try
                {
                    // The SOCKS client and stream are disposed when the try block exits, before
                    // the pause.
                    using var socks = await ConnectSocks5WithAuth(targetHost, targetPort);
                    using var socksStream = socks.GetStream();

                    // 告诉 HTTP 客户端隧道已建立
                    var connectOk = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection Established\r\n\r\n");
                    await clientStream.WriteAsync(connectOk, 0, connectOk.Length, token);

                    Console.WriteLine("连接建立成功，开始转发...");
                    var t1 = clientStream.CopyToAsync(socksStream, token);
                    var t2 = socksStream.CopyToAsync(clientStream, token);

                    // SOCKS 一端断开就准备重连；客户端断开则结束
                    await Task.WhenAny(t1, t2);
                    Console.WriteLine("连接断开，准备重连...");
                }
                catch (Exception ex)
                {
                    Console.WriteLine("重连错误: " + ex.Message);
                }

                // 等一秒再重连
                try { await Task.Delay(1000, token); }
                catch (TaskCanceledException) { return; }
            }
        }
        private async Task<TcpClient> ConnectSocks5WithAuth(string targetHost, int targetPort)
        {
            var token = _cts.Token;
            var client = new TcpClient();
            try
            {
                await client.ConnectAsync(_socksHost, _socksPort);
                var sstream = client.GetStream();
                byte[] buffer = new byte[4096];

                // 1. 问候包：要求用用户名/密码；缺用户名或密码时要求无认证，同 HxSocksHelper.TestConnect
                byte method = string.IsNullOrEmpty(_username) || string.IsNullOrEmpty(_password) ? (byte)0x00 : (byte)0x02;
                await sstream.WriteAsync(new byte[] { 0x05, 0x01, method }, 0, 3, token);
                // Each reply is taken with one ReadAsync; only byte 1 is checked, and it must
                // equal the method offered.
                if (await sstream.ReadAsync(buffer, 0, buffer.Length, token) < 2 ||
                    buffer[1] != method)
                    throw new Exception("SOCKS5 不支持用户名/密码");

                // 2. 用户名/密码认证
                if (method == 0x02)
                {
                    // ASCII turns non-ASCII characters into '?', and byte casts limit each length
                    // to 255, unlike the UTF-8 encoding in HxSocksHelper.BuildAuthRequest.
                    byte[] user = Encoding.ASCII.GetBytes(_username);
                    byte[] pass = Encoding.ASCII.GetBytes(_password);
                    byte[] authReq = new byte[3 + user.Length + pass.Length];
                    authReq[0] = 0x01; // 版本
                    authReq[1] = (byte)user.Length;
                    Array.Copy(user, 0, authReq, 2, user.Length);
                    authReq[2 + user.Length] = (byte)pass.Length;
                    Array.Copy(pass, 0, authReq, 3 + user.Length, pass.Length);
                    await sstream.WriteAsync(authReq, 0, authReq.Length, token);
                    if (await sstream.ReadAsync(buffer, 0, buffer.Length, token) < 2 ||
                        buffer[1] != 0x00)
                        throw new Exception("SOCKS5 认证失败");
                }

                // 3. CONNECT 请求
                byte[] hostBytes = Encoding.ASCII.GetBytes(targetHost);
                // Address type 0x03 sends the name for the SOCKS server to resolve, with the port
                // high byte first; "example.com" (11 bytes) on port 443 gives 18 bytes ending 01
                // BB.
                byte[] connReq = new byte[7 + hostBytes.Length];
                connReq[0] = 0x05;
                connReq[1] = 0x01; // CONNECT
                connReq[2] = 0x00;
                connReq[3] = 0x03; // DOMAIN
                connReq[4] = (byte)hostBytes.Length;
                Array.Copy(hostBytes, 0, connReq, 5, hostBytes.Length);
                connReq[5 + hostBytes.Length] = (byte)(targetPort >> 8);
                connReq[6 + hostBytes.Length] = (byte)(targetPort & 0xFF);

                await sstream.WriteAsync(connReq, 0, connReq.Length, token);
                // Byte 1 is the status, 0x00 on success; the rest of the reply that arrived in
                // this read is discarded.
                if (await sstream.ReadAsync(buffer, 0, buffer.Length, token) < 2 ||
                    buffer[1] != 0x00)
                    throw new Exception("SOCKS5 CONNECT 失败");

                return client; // 认证+CONNECT 都通过才返回
            }
            catch
            {
                // 握手失败时关闭连接，不留给重连循环泄漏
                client.Dispose();
                throw;
            }
        }
    }
}
