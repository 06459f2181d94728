/*
 * Brings up and reconfigures the access point. Init sets up file logging, installs a pending
 * watchdog package and reboots if one is present, loads the stored ApConfig, builds ApInfo from
 * it, hands both to configHandler and starts the IPC, HTTP and MQTT clients. UpdateConfig
 * validates and saves a new config, rewrites the NTP and network interface files from it and
 * reboots, while ResetConfig copies the default files back and reboots. Info and Config are shared
 * static state, and UpdateConfig reads Info.MAC, so Init must have run first.
 */
using Serilog;
using eStation.Common.Helper;
using System.Text.Json;
using eStation.Common.Entity;
using eStation.Common.Enum;
using eStation.Common.Data;
using static eStation.Common.Enum.RegExpress;

namespace eStation.Common.Dummy
{
    public static class DummyConfig
    {
        public static ApInfo Info { get; private set; }
        public static ApConfig Config { get; private set; }

        public static async Task Init(APType type, Action<bool> statusHandler, Action<int, string, ArraySegment<byte>> dataHandler, Action<ApInfo, ApConfig> configHandler)
        {
            try
            {
                // One log file per day, each capped at 256 MiB (268435456 bytes), keeping the last
                // seven files.
                Log.Logger = new LoggerConfiguration().MinimumLevel.Information().WriteTo.File(
                    "/root/logs/Ap.log",
                    outputTemplate: "{Timestamp:HH:mm:ss.fff}[{Level:u1}]{Message} {NewLine}{Exception}",
                    fileSizeLimitBytes: 268435456L,
                    rollingInterval: RollingInterval.Day,
                    retainedFileCountLimit: 7).CreateLogger();
                Log.Information("Start eStation ...");

                string dog = "/root/estation/dogPkg.tar";
                // A pending watchdog package replaces every file under /root/watchdog/ and is
                // deleted after two syncs, then the device reboots; each step is waited on so the
                // reboot follows the writes.
                if (File.Exists(dog))
                {
                    //找到dog软件包
                    Log.Information("FIND_DOG_PKG");
                    BashHelper.ExecuteAsync("find", new string[] { "/root/watchdog/", "-type", "f", "-exec", "rm", "{}", ";" }).Wait();
                    BashHelper.ExecuteAsync("tar", new string[] { "xvf", dog, "-C", "/root/watchdog/" }).Wait();
                    BashHelper.Sync().Wait();
                    BashHelper.Sync().Wait();
                    BashHelper.ExecuteAsync("rm", new string[] { dog }).Wait();
                    BashHelper.Reboot().Wait();
                }

                // Recreates the default NTP file when it is missing, so ResetConfig has a source
                // to copy.
                if (!File.Exists(DeviceInfo.NtpDefaultPath))
                {
                    Log.Information("NTP_DEFAULT_NOT_FOUND");
                    UpdateNtp(DeviceInfo.NtpDefaultPath, @"192.168.1.92");
                }
                Config = DeviceHelper.TryGet<ApConfig>(DeviceInfo.ConfigPath, false);
                Info = DeviceHelper.InitDevice(type, Config);
                configHandler(Info, Config);

                await BashHelper.ExecuteAsync("mkdir", new string[] { "-p", "/root/update", "/root/firmware" });
                await BashHelper.Sync();
                await BashHelper.Sync();
                await BashHelper.ExecuteAsync("insmod", new string[] { "/system/lib/modules/wk2xxx_spi.ko" });
                Log.Information($"Config:{JsonSerializer.Serialize(Config, Constants.OptionDisplay)}");

                DataCache.UpdateHeartbeat(Info);
                DeviceInfo.UpdateReport(Info, Config);

                // The receive handler is empty, so messages from the IPC socket are read and
                // discarded.
                DummyIPC.Init((buffer) =>
                {
                });
                DummyHTTP.Init(Info);
                // MQTT publishes on /estation/{ID}/send and subscribes to each RecvTopics pattern
                // with the device ID formatted into it.
                DummyMQTT.Init(statusHandler, dataHandler, "/estation/" + Info.ID + "/send", DeviceInfo.RecvTopics.Select(topic => string.Format(topic, Info.ID)).ToArray());
            }
            catch (Exception ex)
            {
                // A failure at any step skips the rest of the setup, so later clients are not
                // started; the exception is only logged.
                Log.Error(ex, "INIT_CONFIG_ERR");
            }
        }

        public static async Task ResetConfig()
        {
            try
            {
                Log.Warning("START_REST");
                // A failed copy skips the reboot and leaves any files already copied in place.
                File.Copy(DeviceInfo.ConfigDefaultPath, DeviceInfo.ConfigPath, true);
                File.Copy(DeviceInfo.NetDefaultPath, DeviceInfo.NetPath, true);
                File.Copy(DeviceInfo.NtpDefaultPath, DeviceInfo.NtpPath, true);
                await BashHelper.Reboot();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "RST_ERR");
            }
        }

        /// <summary>
        /// Only UpdateInfo takes this lock, so concurrent calls do not interleave deleting and
        /// writing the temp file.
        /// </summary>
        private static readonly object Locker = new object();
        public static void UpdateConfig(ApConfig config, Action callback = null)
        {
            try
            {
                if (config == null)
                {
                    Log.Warning("Invalid_Config_Data");
                    return;
                }
                // Static addressing requires LocalIP, Subnet and Gateway all to match RegexIP;
                // with AutoIP those fields are not checked.
                if (!config.AutoIP)
                {
                    if (!RegexIP.IsMatch(config.LocalIP) || !RegexIP.IsMatch(config.Subnet) || !RegexIP.IsMatch(config.Gateway))
                    {
                        Log.Warning("Invalid_Config_Net");
                        return;
                    }
                }
                // Config is replaced before any file is written, so a later failure leaves memory
                // updated but the files unchanged.
                Config = config;
                // A null server becomes an empty string so the IndexOf below does not throw.
                if (string.IsNullOrEmpty(config.Server))
                {
                    Log.Warning("Config_Empty_Server");
                    config.Server = string.Empty;
                }
                string json = JsonSerializer.Serialize(config, Constants.OptionDisplay);
                // Reading the previous file throws if it is missing, which is caught and stops the
                // update before anything is written.
                Log.Information($"PREV_CONFIG:{File.ReadAllText(DeviceInfo.ConfigPath)}");
                File.WriteAllText(DeviceInfo.ConfigPath, json);
                Log.Information($"UPDATE_CONFIG:{json}");
                // Only the host part goes to NTP: a server of broker:1883 gives broker, and a
                // value without a colon is used whole.
                int split = config.Server.IndexOf(':');
                string server = split == -1 ? config.Server : config.Server[..split];
                UpdateNtp(DeviceInfo.NtpPath, server);

                File.Copy(DeviceInfo.NetDefaultPath, DeviceInfo.NetPath, true);
                // The network file is rebuilt in interfaces syntax: loopback first, then eth0
                // through DHCP or with a static address, netmask and gateway.
                List<string> datas = new List<string>
                {
                    "auto lo",
                    "iface lo inet loopback",
                    "",
                };
                if (config.AutoIP)
                {
                    datas.Add("auto eth0");
                    datas.Add("iface eth0 inet dhcp");
                }
                else
                {
                    datas.Add("auto eth0");
                    datas.Add("iface eth0 inet static");
                    datas.Add($"address {config.LocalIP}");
                    datas.Add($"netmask {config.Subnet}");
                    datas.Add($"gateway {config.Gateway}");
                }
                // The MAC from Info is pinned on eth0 in both modes.
                datas.Add($"hwaddress ether {Info.MAC}");

                File.WriteAllLines(DeviceInfo.NetPath, datas);

                // The callback runs after the files are written and before the reboot.
                callback?.Invoke();

                Log.Information("SYNC_AND_REBOOT.");
                BashHelper.Reboot().Wait();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Update_Config_Error");
            }
        }

        /// <summary>
        /// 更新本地AP信息
        /// </summary>
        public static void UpdateInfo(string modVersion)
        {
            // Updates the module version and rewrites the encrypted temp copy of Info; the sync
            // and half-second pause stay inside the lock, so the next caller waits until the data
            // is flushed.
            lock (Locker)
            {
                Info.ModVersion = modVersion;
                string file = DeviceInfo.TempDummyPath;
                if (File.Exists(file))
                {
                    File.Delete(file);
                }
                File.WriteAllBytes(file, EncryptHelper.Encrypt(Info));
                BashHelper.Sync().Wait();
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// Writes an NTP config with one iburst server, with restrict lines limiting remote hosts
        /// and leaving localhost unrestricted; errors are logged, so callers continue.
        /// </summary>
        private static void UpdateNtp(string path, string server)
        {
            try
            {
                string[] datas = new string[]
                {
                    $"server {server} iburst",
                    $"restrict default nomodify nopeer noquery limited kod",
                    $"restrict 127.0.0.1",
                    $"restrict [::1]"
                };
                File.WriteAllLines(path, datas);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Update_Config_Ntp_Error");
            }
        }
    }
}
