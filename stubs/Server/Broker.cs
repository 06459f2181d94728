// Stand-in for the eStation server: an MQTT broker on 127.0.0.1 that decodes what each AP sends
// (a ClientCode byte, then the body's MessagePack) and publishes server messages in the same form.
using System.Buffers;
using System.Net;
using System.Text.Json;
using eStation.Common.Data;
using eStation.Common.Entity;
using eStation.Common.Enum;
using MessagePack;
using MQTTnet;
using MQTTnet.Server;

public sealed class Broker : IAsyncDisposable
{
    static readonly Dictionary<ClientCode, Type> ApTypes = new()
    {
        [ClientCode.Register] = typeof(ApReportFull),
        [ClientCode.Report] = typeof(ApReport),
        [ClientCode.Result] = typeof(TaskResult),
        [ClientCode.Heartbeat] = typeof(ApHeartbeat),
    };

    static readonly Dictionary<ServerCode, Type> ServerTypes = new()
    {
        [ServerCode.Data] = typeof(List<TagData>),
        [ServerCode.Configure] = typeof(ApConfig),
        [ServerCode.Download] = typeof(OTAData),
        [ServerCode.OTA] = typeof(OTADataV2),
        [ServerCode.OTA_ESL] = typeof(OTATask),
    };

    const string Self = "eStation.Server";
    readonly MqttServer _server;

    /// <summary>(topic, code, body) of each message an AP sends; the body is the decoded entity, or the raw bytes.</summary>
    public event Action<string, ClientCode, object?>? Received;

    public Broker(int port)
    {
        var options = new MqttServerOptionsBuilder().WithDefaultEndpoint()
            .WithDefaultEndpointBoundIPAddress(IPAddress.Loopback).WithDefaultEndpointPort(port).WithDefaultEndpointReuseAddress().Build();
        _server = new MqttServerFactory().CreateMqttServer(options);
        _server.InterceptingPublishAsync += e =>
        {
            var payload = e.ApplicationMessage.Payload.ToArray();
            if (e.ClientId != Self && payload.Length > 0)
            {
                var code = (ClientCode)payload[0];
                var body = ApTypes.TryGetValue(code, out var type)
                    ? MessagePackSerializer.Deserialize(type, payload.AsMemory(1), Constants.OptionPack)
                    : payload[1..];
                Received?.Invoke(e.ApplicationMessage.Topic, code, body);
            }
            return Task.CompletedTask;
        };
    }

    public Task StartAsync() => _server.StartAsync();

    public Task Publish<T>(string topic, ServerCode code, T body) => Publish(topic, code, typeof(T), body);

    /// <summary>Publishes a line "topic ServerCode json", the JSON read as the type that the code carries.</summary>
    public Task Publish(string line)
    {
        var parts = line.Split(' ', 3);
        var code = Enum.Parse<ServerCode>(parts[1]);
        return Publish(parts[0], code, ServerTypes[code], JsonSerializer.Deserialize(parts[2], ServerTypes[code], Constants.OptionConvert));
    }

    Task Publish(string topic, ServerCode code, Type type, object? body)
    {
        var payload = new[] { (byte)code }.Concat(MessagePackSerializer.Serialize(type, body, Constants.OptionPack)).ToArray();
        var message = new MqttApplicationMessageBuilder().WithTopic(topic).WithPayload(payload).Build();
        return _server.InjectApplicationMessage(new InjectedMqttApplicationMessage(message) { SenderClientId = Self });
    }

    public async ValueTask DisposeAsync()
    {
        await _server.StopAsync();
        _server.Dispose();
    }
}
