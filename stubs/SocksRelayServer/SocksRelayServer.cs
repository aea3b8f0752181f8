// A stand-in for the SocksRelayServer package, which no package registry here serves. Written from
// HxSocksHelper's calls alone: a local SOCKS5 server that asks its clients for no login and relays
// each CONNECT through a remote SOCKS5 proxy, logging in there (RFC 1929) when a login is set.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace SocksRelayServer
{
    /// <summary>
    /// What HxSocksHelper hands its callers; none of them calls a member through it.
    /// </summary>
    public interface ISocksRelayServer
    {
    }

    public class SocksRelayServer : ISocksRelayServer, IDisposable
    {
        private readonly IPEndPoint remoteEndPoint;
        private readonly ConcurrentDictionary<TcpClient, bool> connections = new ConcurrentDictionary<TcpClient, bool>();
        private TcpListener listener;

        public SocksRelayServer(IPEndPoint localEndPoint, IPEndPoint remoteEndPoint)
        {
            this.LocalEndPoint = localEndPoint;
            this.remoteEndPoint = remoteEndPoint;
        }

        public event EventHandler<string> OnLogMessage;

        public event EventHandler<IPEndPoint> OnLocalConnect;

        public event EventHandler<IPEndPoint> OnRemoteConnect;

        public IPEndPoint LocalEndPoint { get; }

        public string Username { get; set; }

        public string Password { get; set; }

        public bool ResolveHostnamesRemotely { get; set; }

        public void Start()
        {
            this.listener = new TcpListener(this.LocalEndPoint);
            this.listener.Start();
            _ = AcceptLoop(this.listener);
        }

        /// <summary>
        /// Closes the listener and every open connection, so the local port can be bound again.
        /// </summary>
        public void Stop()
        {
            this.listener?.Stop();
            this.listener = null;
            foreach (var connection in this.connections.Keys)
            {
                connection.Dispose();
            }
        }

        public void Dispose()
        {
            Stop();
        }

        private async Task AcceptLoop(TcpListener server)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await server.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return; // the listener was stopped
                }
                _ = Task.Run(() => Relay(client));
            }
        }

        private async Task Relay(TcpClient client)
        {
            var upstream = new TcpClient();
            this.connections[client] = true;
            this.connections[upstream] = true;
            try
            {
                OnLocalConnect?.Invoke(this, (IPEndPoint)client.Client.RemoteEndPoint);
                var local = client.GetStream();
                // Greeting: version 5, the number of methods, the methods; only "no login" (0) is taken.
                var greeting = await Read(local, 2);
                var accepted = (await Read(local, greeting[1])).Contains((byte)0) && greeting[0] == 5;
                await local.WriteAsync(new byte[] { 5, accepted ? (byte)0 : (byte)0xFF });
                if (!accepted)
                {
                    return;
                }

                // Request: version, command, reserved, address type, address, port.
                var request = await Read(local, 4);
                var address = await ReadAddress(local, request[3]);
                var port = await Read(local, 2);
                if (request[1] != 1)
                {
                    await local.WriteAsync(new byte[] { 5, 7, 0, 1, 0, 0, 0, 0, 0, 0 }); // command not supported
                    return;
                }
                if (request[3] == 3 && !this.ResolveHostnamesRemotely)
                {
                    var ip = (await Dns.GetHostAddressesAsync(Encoding.ASCII.GetString(address, 1, address.Length - 1))).First();
                    request[3] = ip.AddressFamily == AddressFamily.InterNetwork ? (byte)1 : (byte)4;
                    address = ip.GetAddressBytes();
                }

                await upstream.ConnectAsync(this.remoteEndPoint.Address, this.remoteEndPoint.Port);
                OnRemoteConnect?.Invoke(this, this.remoteEndPoint);
                var remote = upstream.GetStream();
                var login = this.Username != null && this.Password != null;
                await remote.WriteAsync(new byte[] { 5, 1, login ? (byte)2 : (byte)0 });
                var method = (await Read(remote, 2))[1];
                if (login && method == 2)
                {
                    // RFC 1929: version 1, user length, user, password length, password.
                    var user = Encoding.UTF8.GetBytes(this.Username);
                    var pass = Encoding.UTF8.GetBytes(this.Password);
                    await remote.WriteAsync(new[] { (byte)1, (byte)user.Length }.Concat(user)
                        .Append((byte)pass.Length).Concat(pass).ToArray());
                    if ((await Read(remote, 2))[1] != 0)
                    {
                        throw new IOException("The remote proxy refused the login.");
                    }
                }
                else if (method != 0)
                {
                    throw new IOException("The remote proxy accepts none of the offered methods.");
                }

                await remote.WriteAsync(new byte[] { 5, 1, 0, request[3] }.Concat(address).Concat(port).ToArray());
                var reply = await Read(remote, 4);
                var bound = await ReadAddress(remote, reply[3]);
                await local.WriteAsync(reply.Concat(bound).Concat(await Read(remote, 2)).ToArray());
                if (reply[1] == 0)
                {
                    await Task.WhenAny(local.CopyToAsync(remote), remote.CopyToAsync(local));
                }
            }
            catch (Exception e)
            {
                OnLogMessage?.Invoke(this, e.Message);
            }
            finally
            {
                this.connections.TryRemove(client, out _);
                this.connections.TryRemove(upstream, out _);
                client.Dispose();
                upstream.Dispose();
            }
        }

        /// <summary>
        /// Reads an address of the given SOCKS5 type: 1 IPv4, 3 a domain after its length byte
        /// (returned with it), 4 IPv6.
        /// </summary>
        private static async Task<byte[]> ReadAddress(Stream stream, byte type)
        {
            switch (type)
            {
                case 1:
                    return await Read(stream, 4);
                case 3:
                    var length = await Read(stream, 1);
                    return length.Concat(await Read(stream, length[0])).ToArray();
                case 4:
                    return await Read(stream, 16);
                default:
                    throw new IOException("Unknown SOCKS5 address type " + type + ".");
            }
        }

        private static async Task<byte[]> Read(Stream stream, int count)
        {
            var buffer = new byte[count];
            await stream.ReadExactlyAsync(buffer, 0, count);
            return buffer;
        }
    }
}
