using eStation.Common.Data;
using eStation.Common.Enum;
using MessagePack;
using System.Buffers;
using MQTTnet;
using Serilog;

namespace eStation.Common.Dummy
{
    public static class DummyMQTT
    {
        private static readonly MqttClientFactory _factory = new MqttClientFactory();
        /// <summary>
        /// One client for the whole process; each Init call adds another set of handlers to it, so
        /// a second call would subscribe and report twice.
        /// </summary>
        private static readonly IMqttClient _client = _factory.CreateMqttClient();
        private static string _sendTopic = string.Empty;

        public static void Init(Action<bool> statusHandler, Action<int, string, ArraySegment<byte>> dataHandler, string sendTopic, string[] recvTopics)
        {
            _sendTopic = sendTopic;
            var server = DummyConfig.Config.Server.Split(':');
            // Server is "host" or "host:port", with 1883 when no port is given; a non-numeric port
            // throws here, before any handler is attached.
            var options = new MqttClientOptionsBuilder()
                .WithTcpServer(server[0], server.Length > 1 ? int.Parse(server[1]) : 1883)
                .WithClientId(DummyConfig.Info.ID)
                .Build();
            _client.ConnectedAsync += async e =>
            {
                Log.Information("[MQTT]Connected");
                foreach (var topic in recvTopics)
                {
                    await _client.SubscribeAsync(topic);
                }
                statusHandler(true);
            };
            _client.DisconnectedAsync += e =>
            {
                // Reports a drop only after a real session, so failed reconnect attempts do not
                // flip the status again and again.
                if (e.ClientWasConnected)
                {
                    Log.Warning("[MQTT]Disconnected");
                    statusHandler(false);
                }
                return Task.CompletedTask;
            };
            _client.ApplicationMessageReceivedAsync += e =>
            {
                // The first byte is the code and the rest is the body; empty payloads are dropped.
                // Example: {3, a, b} gives code 3 with a 2-byte body.
                var payload = e.ApplicationMessage.Payload.ToArray();
                if (payload.Length > 0)
                {
                    dataHandler(payload[0], e.ApplicationMessage.Topic, new ArraySegment<byte>(payload, 1, payload.Length - 1));
                }
                return Task.CompletedTask;
            };
            Task.Run(async () =>
            {
                // Checks every 5 seconds and connects when down; a failed attempt is only logged
                // and retried.
                while (true)
                {
                    try
                    {
                        if (!_client.IsConnected)
                        {
                            await _client.ConnectAsync(options);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Warning("[MQTT]Try_Connect:" + ex.Message);
                    }
                    await Task.Delay(TimeSpan.FromSeconds(5));
                }
            });
        }

        public static async Task Send<T>(ClientCode code, T body)
        {
            try
            {
                // Same layout as received: one code byte, then the MessagePack body. Errors are
                // logged and never rethrown, so callers cannot see a failed publish.
                var payload = new byte[] { (byte)code }.Concat(MessagePackSerializer.Serialize(body, Constants.OptionPack)).ToArray();
                await _client.PublishAsync(new MqttApplicationMessageBuilder().WithTopic(_sendTopic).WithPayload(payload).Build());
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"[MQTT]Send_{code}_ERR");
            }
        }
    }
}
