// Starts the sign-in and data service stand-in by hand, for the program to use beside it, until
// Ctrl+C. An argument names another data file in place of iracing-data.json.
using SelreFen.Stubs.IracingDataApi;

using var server = new IracingDataApiServer(args.FirstOrDefault());
server.Start();
Console.WriteLine($"iRacing data service stand-in listening on {server.BaseAddress}");
Console.WriteLine("Set these for SelreFen, then press Ctrl+C to stop:");
Console.WriteLine($"  IRACING_OAUTH_CLIENT_ID={server.ClientId}");
Console.WriteLine($"  IRACING_OAUTH_URL={server.BaseAddress}");
Console.WriteLine($"  IRACING_DATA_URL={server.BaseAddress}");
var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopped.TrySetResult(); };
await stopped.Task;
