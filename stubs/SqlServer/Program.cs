// Stand-in for Microsoft SQL Server (tests and example only): starts the TDS listener.
// Usage: dotnet run --project stubs/SqlServer -- [port] [data folder]
using System;
using System.Threading;
using SqlServerStandIn;

TdsServer server = new TdsServer(args.Length > 0 ? int.Parse(args[0]) : 14330, args.Length > 1 ? args[1] : null).Start();
Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + server.Port + ", data in " + server.DataFolder);
Thread.Sleep(Timeout.Infinite);
