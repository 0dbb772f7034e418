// Starts the car renderer stand-in by hand, for the program to use beside it, until Ctrl+C.
using SelreFen.Stubs;

await using var renderer = await IracingCarRenderer.StartAsync();
Console.WriteLine($"Car renderer stand-in listening on {IracingCarRenderer.Address}/pk_car.png");
Console.WriteLine("SelreFen asks this address itself; no variable is needed. Press Ctrl+C to stop.");
var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopped.TrySetResult(); };
await stopped.Task;
