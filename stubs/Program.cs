// Starts the stand-ins of this folder on loopback: the usage API and SQL Server.
// Arguments: client id, client secret, usage API port, SQL Server port, SQLite file[, usage data file].
using Stubs;

new UsageApi(args[0], args[1], args.Length > 5 ? args[5] : Path.Combine(AppContext.BaseDirectory, "usage.json"), int.Parse(args[2]));
new SqlServer(args[4], int.Parse(args[3]));
Console.WriteLine($"usage API on http://127.0.0.1:{args[2]}/, SQL Server on 127.0.0.1,{args[3]}, SQLite file {args[4]}");
await Task.Delay(Timeout.Infinite);
