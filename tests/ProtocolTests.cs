using eStation.Common.Data;
using eStation.Common.Entity;
using Xunit;

namespace eStation.Tests;

public class ProtocolTests
{
    [Fact]
    public void TimeCommandCarriesSecondsSince2000AndCrcOfPayload()
    {
        var cmd = Protocol.GetTimeCommand(new DateTime(2000, 1, 1, 0, 0, 10, 5));
        Assert.Equal(new byte[] { 0x24, 2, 12, 1, 16, 0, 0, 0, 10, 0, 5, 0, 0, 0x70, 0xDC }, cmd);
    }

    [Fact]
    public void PackageFramesHeaderWithLengthAndCountThenBody()
    {
        var pack = new DataPack();
        pack.Add(new TagData { ID = "A", Data = new byte[] { 1, 2, 3 } });
        pack.Add(new TagData { ID = "B", Data = new byte[] { 4, 5 } });
        pack.Package();
        Assert.Equal(new byte[] { 0x40, 0x40, 0x1B, 0x23, 0, 0, 5, 0, 0, 0, 2 }, pack.Frames[0].Data);
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, pack.Frames[1].Data);
        Assert.Equal((50, -1, 2000, 240), (pack.Frames[0].WaitTime, pack.Frames[0].Timeout, pack.Frames[1].WaitTime, pack.Frames[1].Timeout));
    }

    [Fact]
    public void ModOtaPadsToBlocksWithIndexAndArcCrc()
    {
        var firmware = Enumerable.Repeat(Enumerable.Range(0, 256).Select(x => (byte)x), 8).SelectMany(x => x).Append((byte)0xAB).ToArray();
        var frames = Protocol.MOD_OTA(firmware);
        Assert.Equal(3, frames.Count);
        Assert.Equal(new byte[] { 0x40, 0x4F, 0x54, 0x41, 0x00, 0x10, 0x00, 0x00, 0x02, 0x02 }, frames[0].Data);
        Assert.Equal(new byte[] { 0x24, 0x00, 0x10, 0x00, 0x00, 0x02 }, frames[1].Data[..6]);
        Assert.Equal(firmware[..2048], frames[1].Data[6..2054]);
        Assert.Equal(new byte[] { 0xDD, 0xD7 }, frames[1].Data[2054..]);
        Assert.Equal(new byte[] { 0x24, 0x00, 0x08, 0x00, 0x00, 0x01, 0xAB, 0x00 }, frames[2].Data[..8]);
        Assert.Equal(new byte[] { 0x14, 0xDF }, frames[2].Data[2054..]);
    }

    [Fact]
    public void TagResultParsesRecordsAndSkipsSilentTagsDuplicatesAndPartials()
    {
        var result = Protocol.GetTagResult(
            "0123456789AB" + "C81E0501" + "00" + "1234" + "F0" +
            "0123456789AC" + "00FF0000" + "00" + "0042" + "00" +
            "0123456789AD" + "C8280000" + "00" + "0001" + "14" +
            "0123456789AB" + "C81E0501" + "00" + "9999" + "14" +
            "0123456789AE");
        Assert.Equal(new[] { "0123456789AB", "0123456789AC", "0123456789AD" }, result.Select(x => x.TagId));
        var first = result[0];
        Assert.Equal((-56, (byte)30, (byte)5, (byte)1, 0x1234, -15), (first.RfPower, first.Battery, first.Version, first.Status, first.Token, first.Temperature));
        Assert.Equal((-256, (byte)0, 0x42), (result[1].RfPower, result[1].Battery, result[1].Token));
        Assert.Equal((byte)0, result[2].Battery);
    }

    [Fact]
    public void HeartbeatsReadTokenHighByteFirst()
    {
        var data = new byte[] { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0xC8, 7, 0, 0, 30, 5, 0, 1, 0xF0, 0x12, 0x34, 0x2A, 3, 4, 9, 0, 6 };
        var esl = Protocol.GetEslHeartbeat(data);
        Assert.Equal(("010203040506", -56, 7, (byte)30, (byte)5, (byte)1, -15, 0x1234), (esl.TagId, esl.RfPower, esl.Channel, esl.Battery, esl.Version, esl.Status, esl.Temperature, esl.Token));
        Assert.Equal(((byte)2, (byte)10, (byte)3, (byte)4), (esl.Factory, esl.Size, esl.Color, esl.Type));
        var dsl = Protocol.GetDslHeartbeat(data);
        Assert.Equal((0xFF, (byte)9, (byte)6), (dsl.Temperature, dsl.TimePercent, dsl.Count));
        Assert.Equal(new byte[] { 0xF0, 0x12, 0x34, 0x2A, 3, 4 }, dsl.UtcTime);
    }

    [Fact]
    public void ModVersionReadsDateAndVersionFromThreeSlices()
    {
        var text = Convert.ToHexString("2024-01-01V1.2.003"u8.ToArray());
        var data = "AABBCCDDEEFF".PadRight(56, '0') + text[..12] + new string('0', 16) + text[12..24] + new string('0', 16) + text[24..];
        var version = Protocol.GetModVersion(1, data)!;
        Assert.Equal(("AABBCCDDEEFF", "2024-01-01", "1.2.003"), (version.SP, version.Date, version.Version));
        Assert.Null(Protocol.GetModVersion(1, data[..100]));
    }
}
