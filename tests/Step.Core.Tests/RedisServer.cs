/*
 * Starts a private redis-server process on a free loopback port and opens a database handle to it.
 * Dispose kills the process and waits for it to exit.
 */
using StackExchange.Redis;
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Step.Core.Tests
{
    /// <summary>
    /// A redis-server of the tests' own, on a free loopback port, stopped when they end.
    /// </summary>
    public class RedisServer : IDisposable
    {
        public readonly string Connection;
        public readonly IDatabase Database;
        private readonly Process server;

        public RedisServer()
        {
            // Port 0 makes the system pick a free port; the listener is stopped so redis-server
            // can bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // An empty save setting and appendonly off keep the server from writing data to disk.
            server = Process.Start(new ProcessStartInfo("redis-server", $"--port {port} --bind 127.0.0.1 --save \"\" --appendonly no --loglevel warning")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            Connection = $"127.0.0.1:{port}";
            // abortConnect=false lets Connect return even if the newly started server is not yet
            // accepting connections.
            Database = ConnectionMultiplexer.Connect(Connection + ",abortConnect=false").GetDatabase();
        }

        public void Dispose()
        {
            server.Kill();
            server.WaitForExit();
        }
    }
}
