using eStation.Common.Controller;
using eStation.Common.Data;
using eStation.Common.Dummy;
using eStation.Common.Entity;
using eStation.Common.Enum;
using eStation.Common.Helper;
using MessagePack;
using Serilog;
using System.Text.Json;

namespace eStation.Common
{
    public static class Program
    {
        private static readonly GPIOController _gpio = new GPIOController();
        private static readonly List<SPDataController> _data = new List<SPDataController>();
        /// <summary>
        /// Set only inside the init callback, so the LED refresh action below uses ?. until then.
        /// </summary>
        private static LEDController _led;
        private static bool _connected;
        private static int _resetCount;

        public static async Task Main(string[] args)
        {
            // The first argument must be an exact APType name; otherwise Parse throws and startup
            // stops.
            var type = args.Length > 0 ? System.Enum.Parse<APType>(args[0]) : DeviceInfo.Type;
            // DeviceInfo, GPIO and LED are set up in the callback, which receives the loaded info
            // and config.
            await DummyConfig.Init(type, OnStatus, OnData, (info, config) =>
            {
                DeviceInfo.Init(type, info, config);
                _gpio.Init();
                _led = new LEDController(_gpio);
                _led.Init();
            });
            foreach (var line in DeviceInfo.InitScript)
            {
                await BashHelper.ExecuteAsync("sh", new[] { "-c", line });
            }
            foreach (var sp in DeviceInfo.SpPorts)
            {
                // The SPx port only receives heartbeats; every other port is a data port and takes
                // part in task dealing.
                SPController controller = sp.Port == DeviceInfo.SPx
                    ? new SpRecvController(sp, DataCache.ProcessHeartbeat, OnModVersion)
                    : new SPDataController(sp, OnResult, OnModVersion);
                if (controller is SPDataController data)
                {
                    _data.Add(data);
                }
                // The version is asked only on ports that opened; a closed data port stays in
                // _data, but TaskStep gives work only to Open ports.
                if (controller.Open())
                {
                    await controller.QueryVersion();
                }
            }
            if (File.Exists("/root/estation/MOD_SEND.bin"))
            {
                // A leftover module firmware file starts the module update in the background while
                // startup goes on.
                _ = Task.Run(() => DummyOTA.OTA_MOD("/root/estation/MOD_SEND.bin", _data));
            }
            if (DeviceInfo.InitScript.Length > 0)
            {
                new BLEController(OnBleData, OnBleQuery).Run();
            }
            // Each action decides through IsExecutable when it runs. The loop polls every 100 ms,
            // and an exception in one action is logged without stopping the others.
            var actions = new[]
            {
                new DummyAction(() => _led?.Refresh()),
                new DummyAction(TaskStep),
                new DummyAction(ResetButton),
                new DummyAction(Heartbeat, DummyConfig.Config.Heartbeat)
            };
            while (true)
            {
                foreach (var action in actions.Where(x => x.IsExecutable()))
                {
                    try
                    {
                        await action.Action();
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "ACTION_ERR");
                    }
                }
                await Task.Delay(100);
            }
        }

        private static void OnStatus(bool connected)
        {
            _connected = connected;
            DeviceInfo.UpdateStatus(connected ? ClientStatus.Connect : ClientStatus.Disconnect);
            if (connected)
            {
                // A full report goes out on every connect, including reconnects.
                _ = DummyMQTT.Send(ClientCode.Register, DeviceInfo.ReportFull);
                DummyIPC.Send(DogName.Network);
            }
        }

        private static void OnData(int code, string topic, ArraySegment<byte> data)
        {
            try
            {
                switch ((ServerCode)code)
                {
                    case ServerCode.Data:
                        // Add returns the tags whose null data cancelled a queued update; they are
                        // reported right away with port -1.
                        var cancelled = DataCache.Add(MessagePackSerializer.Deserialize<List<TagData>>(data, Constants.OptionPack));
                        if (cancelled.Count > 0)
                        {
                            _ = DummyMQTT.Send(ClientCode.Result, DataCache.ProcessResultList(DataCache.SendCount, -1, cancelled));
                        }
                        break;
                    case ServerCode.Configure:
                        var config = MessagePackSerializer.Deserialize<ApConfig>(data, Constants.OptionPack);
                        // These handlers run on the thread pool, so their exceptions are not
                        // caught by the catch below.
                        Task.Run(() => DummyConfig.UpdateConfig(config));
                        break;
                    case ServerCode.Download:
                        var ota = MessagePackSerializer.Deserialize<OTAData>(data, Constants.OptionPack);
                        Task.Run(() => DummyOTA.OTA_V1(ota));
                        break;
                    case ServerCode.OTA:
                        var otaV2 = MessagePackSerializer.Deserialize<OTADataV2>(data, Constants.OptionPack);
                        Task.Run(() => DummyOTA.OTA_V2(otaV2));
                        break;
                    case ServerCode.OTA_ESL:
                        var task = MessagePackSerializer.Deserialize<OTATask>(data, Constants.OptionPack);
                        Task.Run(() => DummyOTA.OTA_ESL(task, _data, DataCache.UpdateMessage));
                        break;
                    default:
                        Log.Information($"[MQTT]Ignored:{code},{topic}");
                        break;
                }
            }
            catch (Exception ex)
            {
                // Bad payloads also end up here, and the message is dropped.
                Log.Error(ex, $"[MQTT]Data_Err:{code},{topic}");
            }
        }

        private static void TaskStep()
        {
            if (DataCache.NeedBroadcast)
            {
                _data.ForEach(x => x.Broadcast());
            }
            var open = _data.Where(x => x.Status == SPStatus.Open).ToList();
            // One pack per open port: pack i goes to port i.
            var packs = DataCache.PickTask(open.Count);
            for (var i = 0; i < open.Count; i++)
            {
                if (packs[i].Tasks.Count > 0)
                {
                    // Not awaited, so the main loop keeps polling while ports send.
                    _ = open[i].Work(packs[i]);
                    DeviceInfo.UpdateStatus(ClientStatus.Sending);
                }
            }
            DataCache.UpdateSendCount(_data.Sum(x => x.Count));
            // Sending is released only once no data port is Working.
            if (_data.All(x => x.Status != SPStatus.Working))
            {
                DeviceInfo.ReleaseStatus(ClientStatus.Sending);
            }
            DummyIPC.Send(DogName.Task);
        }

        private static async Task ResetButton()
        {
            if (!_gpio.Hold(DeviceInfo.PinRst, DeviceInfo.PinRstHold))
            {
                // A released button clears the count and puts back the connection status.
                if (_resetCount > 0)
                {
                    _resetCount = 0;
                    DeviceInfo.UpdateStatus(_connected ? ClientStatus.Connect : ClientStatus.Disconnect);
                }
                return;
            }
            // The count goes up once per poll while the button is held; the config reset runs only
            // when it reaches exactly 5, so only once per hold.
            DeviceInfo.UpdateStatus(ClientStatus.Reset, ++_resetCount);
            if (_resetCount == 5)
            {
                await DummyConfig.ResetConfig();
            }
        }

        private static async Task Heartbeat()
        {
            await DummyMQTT.Send(ClientCode.Heartbeat, DataCache.GetHeartbeat(DummyConfig.Info, DataCache.SendCount));
            // Cleared whether or not the publish worked, since Send never throws.
            DataCache.ClearHeartbeat();
            DummyIPC.Send(DogName.Heartbeat);
        }

        private static void OnResult(int port, List<TagResult> tags)
        {
            _ = DummyMQTT.Send(ClientCode.Result, DataCache.ProcessResultList(DataCache.SendCount, port, tags));
        }

        private static void OnModVersion(int port, string version)
        {
            DummyConfig.UpdateInfo(DeviceInfo.UpdateModVersion(port, version));
            DataCache.UpdateHeartbeat(DummyConfig.Info);
            _ = DummyMQTT.Send(ClientCode.Report, DeviceInfo.Report);
        }

        private static void OnBleData(byte code, byte[] data)
        {
            // BLE accepts only Configure, and its payload is JSON, not MessagePack as on MQTT.
            if (code != (byte)ServerCode.Configure)
            {
                Log.Information($"[BLE]Ignored:{code}");
                return;
            }
            DeviceInfo.UpdateStatus(ClientStatus.BleConfig);
            DummyConfig.UpdateConfig(JsonSerializer.Deserialize<ApConfig>(data, Constants.OptionConvert));
        }

        private static byte[] OnBleQuery(byte code)
        {
            // The code is not used; the full report is always returned.
            return JsonSerializer.SerializeToUtf8Bytes(DeviceInfo.ReportFull, Constants.OptionConvert);
        }
    }
}
