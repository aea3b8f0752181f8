/*
 * Tests the proxy given as the first argument, then serves it on free local ports as a login-free
 * SOCKS5 relay and an HTTP CONNECT bridge until Enter.
 */
using System;
using Mivetro.SocksHelper;

// Usage: dotnet run --project example -- host:port----user----pass
var addrInfo = args[0];
Console.WriteLine($"TestConnect: {await HxSocksHelper.TestConnect(addrInfo)}");

using var helper = new HxSocksHelper();
var relayPort = HxSocksHelper.GetFreeTcpPort();
// A null result means no relay was started, so the program ends.
if (helper.CreateLocalRelayServer(addrInfo, relayPort) == null)
{
    return;
}
var bridgePort = HxSocksHelper.GetFreeTcpPort();
var bridge = new Socks5HttpProxyBridge(addrInfo, bridgePort);
bridge.Start();

Console.WriteLine($"SOCKS5 relay (no login): 127.0.0.1:{relayPort}");
Console.WriteLine($"HTTP CONNECT bridge: 127.0.0.1:{bridgePort}");
Console.WriteLine("Press Enter to stop.");
Console.ReadLine();
bridge.Stop();
helper.StopRelay();
