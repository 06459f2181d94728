using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using eStation.Common.Data;
using eStation.Common.Entity;
using eStation.Common.Enum;
using eStation.Common.Helper;
using Xunit;

namespace eStation.Tests;

public class DeviceTests
{
    static readonly string RebootLog = Path.Combine(Ap.Run, "reboot.log");

    static int Reboots() => Ap.Text(RebootLog).Split('\n', StringSplitOptions.RemoveEmptyEntries).Length;

    static string Leds() => string.Concat(new[] { 106, 117, 114 }.Select(x => Ap.Text($"/sys/class/gpio/gpio{x}/value").Trim()));

    [Fact]
    public async Task ConfigFromServerWritesSettingsNtpAndInterfacesAndRebootsButNotWhenMalformed()
    {
        await using var ap = await Ap.Start("AP06");
        var register = await ap.Registered();
        var config = new ApConfig { Server = "127.0.0.1:1883", AutoIP = false, LocalIP = "192.0.2.300", Subnet = "255.255.255.0", Gateway = "192.0.2.1", Heartbeat = 9 };
        await ap.Send(register.ID, ServerCode.Configure, config);
        await Task.Delay(1500);
        config.LocalIP = "192.0.2.10";
        await ap.Send(register.ID, ServerCode.Configure, config);
        await Ap.Until(() => Reboots() > 0);
        Assert.Equal(1, Reboots());
        await Ap.Until(() => Leds() == "111", what: "Reboot pattern");
        var saved = JsonNode.Parse(File.ReadAllText("/root/estation/appsettings.json"))!;
        Assert.Equal(("192.0.2.10", 9), (saved["LocalIP"]!.GetValue<string>(), saved["Heartbeat"]!.GetValue<int>()));
        Assert.Equal("server 127.0.0.1 iburst", File.ReadLines("/etc/ntp.conf").First());
        Assert.Equal(new[] { "auto lo", "iface lo inet loopback", "", "auto eth0", "iface eth0 inet static", "address 192.0.2.10",
            "netmask 255.255.255.0", "gateway 192.0.2.1", "hwaddress ether " + register.Infor.MAC }, File.ReadAllLines("/etc/network/interfaces"));

        await ap.Send(register.ID, ServerCode.Configure, new ApConfig { Server = null, AutoIP = true, Heartbeat = 9 });
        await Ap.Until(() => Reboots() == 2, what: "reboot after a config with no server");
        Assert.Contains("iface eth0 inet dhcp", File.ReadAllLines("/etc/network/interfaces"));
    }

    [Fact]
    public async Task ResetButtonHeldFiveSecondsRestoresDefaultsAndRebootsButNotWhenReleasedSooner()
    {
        await using var ap = await Ap.Start("AP06");
        await ap.Registered();
        foreach (var file in new[] { "/root/estation/appsettings.json", "/etc/network/interfaces", "/etc/ntp.conf" })
            File.WriteAllText(file, "changed");
        File.WriteAllText("/sys/class/gpio/gpio3/value", "0");
        await Ap.Until(() => Leds() == "100", what: "Reset pattern");
        File.WriteAllText("/sys/class/gpio/gpio3/value", "1");
        await Task.Delay(2500);
        Assert.Equal("001", Leds());
        await Task.Delay(1100);
        Assert.Equal(("001", 0, "changed"), (Leds(), Reboots(), File.ReadAllText("/etc/ntp.conf")));

        File.WriteAllText("/sys/class/gpio/gpio3/value", "0");
        await Ap.Until(() => Reboots() > 0, 10);
        Assert.Equal(File.ReadAllText("/root/estation/appsettings.Default.json"), File.ReadAllText("/root/estation/appsettings.json"));
        Assert.Equal(File.ReadAllText("/etc/network/interfaces.default"), File.ReadAllText("/etc/network/interfaces"));
        Assert.Equal(File.ReadAllText("/etc/ntp.conf.default"), File.ReadAllText("/etc/ntp.conf"));
    }

    /// <summary>An HTTP server on 127.0.0.1:8089 that serves Body at every path and records the paths.</summary>
    sealed class Files : IDisposable
    {
        public const string Url = "http://127.0.0.1:8089/";
        public static readonly byte[] Body = Encoding.ASCII.GetBytes("firmware");
        public static readonly string Md5 = Convert.ToHexStringLower(MD5.HashData(Body));
        readonly HttpListener _listener = new();
        readonly List<string> _paths = new();

        public Files()
        {
            _listener.Prefixes.Add(Url);
            _listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    var context = await _listener.GetContextAsync();
                    lock (_paths) _paths.Add(context.Request.Url!.AbsolutePath);
                    await context.Response.OutputStream.WriteAsync(Body);
                    context.Response.Close();
                }
            });
        }

        public int Count(string path) { lock (_paths) return _paths.Count(x => x == path); }

        public void Dispose() => _listener.Close();
    }

    [Fact]
    public async Task DownloadsCheckMd5ConfirmAndRebootForTheAp()
    {
        using var files = new Files();
        await using var ap = await Ap.Start("AP06");
        var id = (await ap.Registered()).ID;
        await ap.Send(id, ServerCode.Download, new OTAData { DownloadUrl = Files.Url + "ap", ConfirmUrl = Files.Url + "confirm1", Type = 0, Name = "ap.tar", MD5 = Files.Md5 });
        await Ap.Until(() => files.Count("/confirm1") == 1 && Reboots() == 1);
        Assert.Equal(Files.Body, File.ReadAllBytes("/root/update/ap.tar"));

        await ap.Send(id, ServerCode.OTA, new OTADataV2 { DownloadUrl = Files.Url + "esl", ConfirmUrl = Files.Url + "confirm2", Type = 1, Name = "esl.bin", MD5 = Files.Md5 });
        await Ap.Until(() => files.Count("/confirm2") == 1);
        Assert.Equal(Files.Body, File.ReadAllBytes("/root/firmware/esl.bin"));
        Assert.Equal((1, 1), (files.Count("/esl"), Reboots()));
    }

    [Fact]
    public async Task DownloadTriesThreeTimesOnMd5MismatchAndRefusesANameOutOfItsFolder()
    {
        using var files = new Files();
        await using var ap = await Ap.Start("AP06");
        var id = (await ap.Registered()).ID;
        await ap.Send(id, ServerCode.OTA, new OTADataV2 { DownloadUrl = Files.Url + "bad", ConfirmUrl = Files.Url + "confirm", Type = 0, Name = "../estation/x", MD5 = Files.Md5 });
        await ap.Send(id, ServerCode.Download, new OTAData { DownloadUrl = Files.Url + "fw", ConfirmUrl = Files.Url + "confirm", Type = 2, Name = "fw.bin", MD5 = new string('0', 32) });
        await Ap.Until(() => files.Count("/fw") == 3);
        await Task.Delay(1500);
        Assert.Equal((3, 0, 0, 0), (files.Count("/fw"), files.Count("/bad"), files.Count("/confirm"), Reboots()));
        Assert.False(File.Exists("/root/estation/x"));
    }

    [Fact]
    public async Task ModuleFirmwareGoesBlockByBlockToEachDataPortThenRemovedAndReboot()
    {
        var firmware = Enumerable.Range(0, 2049).Select(x => (byte)x).ToArray();
        Ap.Reset();
        File.WriteAllBytes("/root/estation/MOD_SEND.bin", firmware);
        await using var ap = await Ap.Start("AP05", fresh: false);
        var frames = Protocol.MOD_OTA(firmware);
        foreach (var name in new[] { "sWK1", "S0", "S4" })
        {
            var port = Ap.Port(name);
            var at = await port.WaitFor(frames[0].Data.Concat(frames[1].Data).ToArray());
            await Task.Delay(300);
            Assert.Equal(at + 2066, port.Data.Length);
            port.Write("$$$$$$##");
            await port.WaitFor(frames[2].Data);
        }
        await Ap.Until(() => !File.Exists("/root/estation/MOD_SEND.bin") && Reboots() == 1);
    }

    [Fact]
    public async Task BleTakesConfigInAckedPacketsAndAnswersAQuery()
    {
        await using var ap = await Ap.Start("AP05");
        var register = await ap.Registered();
        var phone = Ap.Port("S1");
        await Task.Delay(1000);
        async Task Transfer(string alias, int pause)
        {
            phone.Clear();
            var json = JsonSerializer.SerializeToUtf8Bytes(new ApConfig { Server = "127.0.0.1:1883", AutoIP = true, Alias = alias });
            var blocks = json.Chunk(194).ToArray();
            phone.Write(new byte[] { 1, 2, 3, 4, 0xFF, 0x03 }.Concat(json.Length.I2B(4, true)).Concat(blocks.Length.I2B(2, true)).Concat(MD5.HashData(json)).ToArray());
            await phone.WaitFor(new byte[] { 0xFE, 0, 0, (byte)blocks.Length, 0, 0, 0, 0 });
            await Task.Delay(pause);
            for (var i = 0; i < blocks.Length; i++)
            {
                var crc = blocks[i].CRC16_MODBUS();
                phone.Write(new byte[] { 0xFD, 0 }.Concat((i + 1).I2B(2, true)).Concat(blocks[i]).Concat(crc).ToArray());
                await phone.WaitFor(new byte[] { 0xFC, 0, 0, (byte)(i + 1), 0, 0, crc[0], crc[1] });
            }
        }
        await Transfer("42", 0);
        await Ap.Until(() => Reboots() == 1);
        Assert.Equal("42", JsonNode.Parse(File.ReadAllText("/root/estation/appsettings.json"))!["Alias"]!.GetValue<string>());
        Assert.Contains("iface eth0 inet dhcp", File.ReadAllLines("/etc/network/interfaces"));

        // a new transfer within 5 s of the last one's end, pausing 3 s after its header, still completes
        await Task.Delay(2500);
        await Transfer("43", 3000);
        await Ap.Until(() => Reboots() == 2);
        Assert.Equal("43", JsonNode.Parse(File.ReadAllText("/root/estation/appsettings.json"))!["Alias"]!.GetValue<string>());

        phone.Clear();
        phone.Write(new byte[] { 1, 2, 3, 4, 0xFB, 0, 1, 0, 0x00, 0x20 });
        var header = await phone.WaitFor(new byte[] { 1, 2, 3, 4, 0xFA, 0 });
        await Ap.Until(() => phone.Data.Length >= header + 28);
        var length = phone.Data[(header + 6)..(header + 10)].B2I(true);
        var count = phone.Data[(header + 10)..(header + 12)].B2I(true);
        var received = new List<byte>();
        for (var i = 1; i <= count; i++)
        {
            var size = Math.Min(194, length - received.Count);
            var start = phone.Data.Length;
            await Task.Delay(1500);
            Assert.Equal(start, phone.Data.Length);
            phone.Write(new byte[] { 0xF7, 0, 0, 0, BleAckCode.Ok, 0, 0, 0 });
            await Ap.Until(() => phone.Data.Length >= start + size + 6);
            var packet = phone.Data[start..(start + size + 6)];
            Assert.Equal(new byte[] { 0xF8, 0 }.Concat(i.I2B(2, true)), packet[..4]);
            Assert.Equal(packet[4..^2].CRC16_MODBUS(), packet[^2..]);
            received.AddRange(packet[4..^2]);
        }
        Assert.Equal(phone.Data[(header + 12)..(header + 28)], MD5.HashData(received.ToArray()));
        Assert.Equal(register.ID, JsonDocument.Parse(received.ToArray()).RootElement.GetProperty("id").GetString());
    }
}
