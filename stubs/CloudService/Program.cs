// Starts the relay stand-in by hand, for the program to use beside it, until Ctrl+C.
// Each argument "server/channel" adds one share destination, as a server manager's setup would.
using SelreFen.Stubs;

await using var service = await CloudService.StartAsync();
for (var i = 0; i < args.Length; i++)
{
    var split = args[i].LastIndexOf('/');
    if (split <= 0 || split == args[i].Length - 1)
    {
        Console.Error.WriteLine($"\"{args[i]}\" is not of the form server/channel.");
        return 1;
    }
    var (server, channel) = (args[i][..split], args[i][(split + 1)..]);
    service.AddDestination($"guild-{i + 1}", server, $"channel-{i + 1}", channel);
    Console.WriteLine($"Share destination guild-{i + 1}: {server} #{channel}");
}
Console.WriteLine($"Cloud service stand-in listening on {service.Address}");
Console.WriteLine($"Set SELREFEN_CLOUD_SERVICE_URL={service.Address} for SelreFen. Press Ctrl+C to stop.");
var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopped.TrySetResult(); };
await stopped.Task;
return 0;
