/*
 * Test support: a free 127.0.0.1 port for a stand-in server, probed and released before the
 * server binds it.
 */
using System.Net;
using System.Net.Sockets;

namespace TransLens.Tests;

internal static class FreePort
{
    public static int Next()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
