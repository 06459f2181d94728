using System.Diagnostics;
using System.Text.Json;
using eStation.Common.Entity;
using eStation.Common.Enum;
using Xunit;

namespace eStation.Tests;

public class StartTests
{
    [Theory]
    [InlineData("AP05")]
    [InlineData("AP06")]
    public async Task StartRegistersAndASecondStartReadsTheSavedInfo(string type)
    {
        ApReportFull first;
        await using (var ap = await Ap.Start(type))
        {
            first = await ap.Registered();
            Assert.Matches("^[0-9A-F]{12}$", first.ID);
            Assert.Equal(first.ID, first.Infor.ID);
            Assert.Equal(first.ID, first.Infor.MAC.Replace(":", "").ToUpper());
            Assert.Equal(Enum.Parse<APType>(type), first.Infor.ApType);
            Assert.NotEmpty(first.Infor.ApVersion);
        }
        await using (var ap = await Ap.Start(type, fresh: false))
        {
            var second = await ap.Registered();
            Assert.Equal((first.ID, first.Infor.FirstTime), (second.ID, second.Infor.FirstTime));
        }
    }

    [Fact]
    public async Task DogPackageIsUnpackedIntoWatchdogAndRebootRecorded()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(dir, "dog.sh"), "echo dog");
        Ap.Reset();
        Process.Start("tar", new[] { "cf", "/root/estation/dogPkg.tar", "-C", dir, "dog.sh" })!.WaitForExit();
        await using var ap = await Ap.Start("AP06", fresh: false);
        await Ap.Until(() => Ap.Text("/root/watchdog/dog.sh") == "echo dog" && Ap.Text(Path.Combine(Ap.Run, "reboot.log")).Contains("reboot"));
        Assert.False(File.Exists("/root/estation/dogPkg.tar"));
    }

    [Fact]
    public async Task LedsShowConnectThenDisconnectWhenTheBrokerIsGone()
    {
        await using var ap = await Ap.Start("AP06");
        await ap.Registered();
        string Leds() => string.Concat(new[] { 106, 117, 114 }.Select(x => Ap.Text($"/sys/class/gpio/gpio{x}/value").Trim()));
        await Ap.Until(() => Leds() == "001", what: "Connect pattern");
        await ap.Broker.DisposeAsync();
        await Ap.Until(() => Leds() == "000", what: "Disconnect: blue off");
        await Ap.Until(() => Leds() == "001", what: "Disconnect: blue blinking on");
        await ap.StartBroker();
    }

    [Fact]
    public async Task TagHeartbeatsReachTheNextHeartbeatAlsoWhenSplit()
    {
        await using var ap = await Ap.Start("AP05");
        await ap.Registered();
        byte[] Frame(byte tag) => new byte[] { 0x24, 0x24, 0x24, 0x24, 0x24, 0x24, 0x42, 0, 0x30, 0x11, 0x22, 0x33, 0x44, tag, 0xC8, 5, 11, 0xF0, 30, 7, 0, 1, 0xF0, 0x12, 0x34, 0x2A, 3, 4 };
        var port = Ap.Port("sWK0");
        port.Write(Frame(0x55));
        port.Write(Frame(0x66)[..5]);
        await Task.Delay(300);
        port.Write(Frame(0x66)[5..]);
        List<TagHeartbeat> Tags() => ap.All<ApHeartbeat>(ClientCode.Heartbeat).SelectMany(x => x.Tags).ToList();
        await Ap.Until(() => Tags().Count == 2, what: "both tags");
        Assert.Equal(new[] { "301122334455", "301122334466" }, Tags().Select(x => x.TagId));
        var tag = Tags()[0];
        Assert.Equal((-56, 5, (byte)30, 0x1234, (byte)2, (byte)10), (tag.RfPower, tag.Channel, tag.Battery, tag.Token, tag.Factory, tag.Size));
    }

    [Fact]
    public async Task ModuleVersionReachesReportHeartbeatAndTheNextStart()
    {
        var body = "AABBCCDDEEFF".PadRight(56, '0') + "323032342D30" + new string('0', 16) + "312D30315631" + new string('0', 16) + "2E322E303033";
        await using (var ap = await Ap.Start("AP05"))
        {
            await ap.Registered();
            Ap.Port("sWK1").Write("$$$$$$VV" + body.Length.ToString("X6") + body);
            Assert.Equal("_1.2.003___", (await ap.WaitFor<ApReport>(ClientCode.Report)).ModVersion);
            await ap.WaitFor<ApHeartbeat>(ClientCode.Heartbeat, x => x.ModVersion == "_1.2.003___");
        }
        await using (var ap = await Ap.Start("AP05", fresh: false))
            Assert.Equal("_1.2.003___", (await ap.Registered()).Infor.ModVersion);
    }

    [Fact]
    public async Task WatchdogGetsNetworkTaskAndHeartbeat()
    {
        await using var ap = await Ap.Start("AP06");
        await Ap.Until(() => new byte[] { 0, 1, 2 }.All(File.ReadAllBytes(Path.Combine(Ap.Run, "ipc.log")).Contains));
    }

    [Fact]
    public async Task HttpGivesTheInfo()
    {
        await using var ap = await Ap.Start("AP06");
        var register = await ap.Registered();
        var json = await new HttpClient().GetStringAsync("http://127.0.0.1/");
        Assert.Equal(register.ID, JsonDocument.Parse(json).RootElement.GetProperty("id").GetString());
    }
}
