// Starts the release server stand-in with the version given (dotnet run -- 2.5.0) and prints the
// address to put in MULTITABLES_GITHUB_API; it serves until the process is stopped.
using MultiTables.Stubs;

using var server = new UpdateServer(args.FirstOrDefault() ?? "99.0.0");
Console.WriteLine($"MULTITABLES_GITHUB_API={server.BaseUrl}");
await Task.Delay(Timeout.Infinite);
