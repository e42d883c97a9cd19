// Stand-in for Microsoft SQL Server (tests and example only): listens on 127.0.0.1 and starts a session a client.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn
{
    /// <summary>
    /// A plain stand-in for Microsoft SQL Server: speaks TDS 7.4 on 127.0.0.1 and hands each statement on to SQLite.
    /// </summary>
    public class TdsServer : IDisposable
    {
        private readonly TcpListener _listener;
        private int _nextSpid = 50;

        /// <summary>
        /// Listens on 127.0.0.1 at the port (0 takes a free one); each catalog is a SQLite file in the data folder.
        /// </summary>
        public TdsServer(int port, string dataFolder = null)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            DataFolder = dataFolder ?? Directory.CreateTempSubdirectory("sqlserver-standin").FullName;
            Directory.CreateDirectory(DataFolder);
        }

        /// <summary>
        /// The port it listens on.
        /// </summary>
        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        /// <summary>
        /// The folder of the catalogs' SQLite files.
        /// </summary>
        public string DataFolder { get; }

        /// <summary>
        /// The procedures made with CREATE PROCEDURE, by catalog and name.
        /// </summary>
        internal ConcurrentDictionary<string, CreateProcedureStatement> Procedures { get; } = new ConcurrentDictionary<string, CreateProcedureStatement>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Starts listening and serving clients in the background.
        /// </summary>
        public TdsServer Start()
        {
            _listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
            return this;
        }

        /// <summary>
        /// Stops listening.
        /// </summary>
        public void Dispose()
        {
            _listener.Stop();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TdsSession session = new TdsSession(this, _listener.AcceptTcpClient(), Interlocked.Increment(ref _nextSpid));
                    new Thread(session.Run) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }
}
