// SQL Server stand-in, not SQL Server: `dotnet run --project stubs/SqlServer -- PORT DATA_FOLDER`.
var listener = SqlServerStandIn.Server.Start(int.Parse(args[0]), args[1]);
Console.WriteLine($"SQL Server stand-in listening on {listener.LocalEndpoint}, databases in {Path.GetFullPath(args[1])}");
Thread.Sleep(Timeout.Infinite);
