// Starts the relay stand-in by hand, for the program to use beside it, until Ctrl+C.
using SelreFen.Stubs;

await using var service = await CloudService.StartAsync();
Console.WriteLine($"Cloud service stand-in listening on {service.Address}");
Console.WriteLine($"Set SELREFEN_CLOUD_SERVICE_URL={service.Address} for SelreFen. Press Ctrl+C to stop.");
var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopped.TrySetResult(); };
await stopped.Task;
