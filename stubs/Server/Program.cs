// Stand-in for the eStation server: stubs/Server [port]. Prints each AP message as
// "topic ClientCode json" and publishes each stdin line "topic ServerCode json".
using System.Text.Json;
using eStation.Common.Data;

await using var broker = new Broker(args.Length > 0 ? int.Parse(args[0]) : 1883);
broker.Received += (topic, code, body) => Console.WriteLine($"{topic} {code} {JsonSerializer.Serialize(body, Constants.OptionConvert)}");
await broker.StartAsync();
Console.WriteLine("listening");
while (Console.ReadLine() is { } line)
{
    try
    {
        if (line.Trim().Length > 0) await broker.Publish(line);
    }
    catch (Exception ex)
    {
        Console.WriteLine($"error: {ex.Message}");
    }
}
await Task.Delay(Timeout.Infinite);
