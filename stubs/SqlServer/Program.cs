// Stand-in for SQL Server and the check-call database: listens on 127.0.0.1 at the port given,
// with the data of the JSON file given, and prints a line for each call that changes something.
using SqlServerStandIn;

if (args.Length < 2 || !int.TryParse(args[0], out int port))
{
    Console.Error.WriteLine("usage: dotnet run --project stubs/SqlServer -- <port> <data.json>");
    return 1;
}

CheckCallDatabase db = new CheckCallDatabase(CheckCallData.Load(args[1]), Console.Out);
using TdsServer server = new TdsServer(db, port);
Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:{0} with the data of {1}", server.Port, args[1]);
Thread.Sleep(Timeout.Infinite);
return 0;
