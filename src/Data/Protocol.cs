/*
 * Builds outgoing byte frames and parses incoming tag data. GetTaskFrames puts a header frame
 * carrying total length and task count ahead of the concatenated task bytes, and the OTA methods
 * reuse it or split firmware into 2048-byte blocks with CRCs. Tag results are parsed from hex
 * strings in 28-character records, and heartbeats are read from raw byte arrays at fixed offsets.
 */
using System.Text;
using System.Text.RegularExpressions;
using eStation.Common.Entity;
using eStation.Common.Helper;
using Serilog;
using System.Text.Json;

namespace eStation.Common.Data;

/// <summary>
/// 协议模型
/// </summary>
public static class Protocol
{
 /// <summary>
 /// GetTimeCommand counts seconds from this point.
 /// </summary>
 private static readonly DateTime Start = new DateTime(2000, 1, 1, 0, 0, 0);
 private static readonly Regex RegTagID = new Regex(@"^[0-9A-F]{12}$");
 private static readonly byte[] OTA_ESL = { 0x00, 0x00, 0x3A, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x3F, 0x0D, 0xFF, 0xFF, 0xFF, 0x00, 0xF6, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x07, 0x01, 0xC0, 0xEF, 0x00, 0xED, 0x00, 0x05 };

 public static readonly byte[] CMD_VER_H = { 0x56, 0x4F, 0x54, 0x41, 0x00, 0x00, 0x20, 0x02, 0x01, 0x00, 0x01 };
 public static readonly byte[] CMD_VER_B = { 0x00, 0x00, 0x3A, 0x1C, 0x00, 0x00, 0x00, 0x00, 0x46, 0x33, 0x0D, 0x31, 0x32, 0x33, 0x00, 0xF6, 0x34, 0x35, 0x36, 0x37, 0x38, 0x39, 0x30, 0x61, 0x07, 0x01, 0x00, 0x01, 0x00, 0xED, 0x00, 0x05, 0x00, 0x00 };

 private static readonly Func<string, int> HexToInt = t => int.Parse(t, System.Globalization.NumberStyles.HexNumber);

 /// <summary>
 /// Hex "F0" (240) gives -(255-240+1) = -16, and "00" gives -256, which GetTagResult treats as a
 /// record without readings.
 /// </summary>
 private static readonly Func<string, int> HexToRfPower =
  t => -(255 - int.Parse(t, System.Globalization.NumberStyles.HexNumber) + 1);

 /// <summary>
 /// Subtracts 255, not 256, so 0xFF gives 0 and 0x80 gives -127; HexToTemperature uses the same
 /// mapping.
 /// </summary>
 private static readonly Func<byte, int> ByteToTemperature = t => t <= 127 ? t : t - 255;

 internal static DataFrame[] GetTaskFrames(List<byte[]> tasks)
 {
  var bytes = new List<byte>();
  tasks.ForEach(x => { bytes.AddRange(x); });
  // The total byte count goes into a 3-byte field and the task count into a 2-byte field.
  var length = ByteHelper.I2B(bytes.Count, 3, false);
  var count = ByteHelper.I2B(tasks.Count, 2, false);
  var cmd = new byte[]
  {
   0x40, 0x40, // 起始
   0x1B, 0x23, // 命令
   length[0], length[1], length[2], // 数据长度
   0, 0, // 预留
   count[0], count[1] // 标签数量
  };
  var result = bytes.ToArray();
  // The header frame waits 50. The data frame waits 2000, with a timeout of 18 per task but at
  // least 240, e.g. 10 tasks give 240 and 20 give 360.
  return new[]
  {
   new DataFrame(cmd, 50),
   new DataFrame(result, 2000, Math.Max(240, tasks.Count*18))
  };
 }

 public static byte[] GetTimeCommand(DateTime now, byte len = 2)
 {
  // The whole seconds go through ByteHelper.LB into 4 bytes, and the millisecond part, 0 to 999,
  // goes into 2 bytes.
  var timeSpan = now - Start;
  var timeSec = ByteHelper.LB((long) timeSpan.TotalSeconds, 4);
  var timeMsec = ByteHelper.I2B(timeSpan.Milliseconds, 2, false);
  var head = new byte[]
  {
   0x24, // 命令头
   len, // 命令长度
   12 // 命令
  };
  var result = new byte[]
  {
   1, // 广播
   16, // 时间
   timeSec[0], timeSec[1], timeSec[2], timeSec[3], // 秒
   timeMsec[0], timeMsec[1], // 豪秒
   0, 0
  };
  // The CRC covers only the ten payload bytes, not the three-byte head, and is appended after
  // them.
  var crc = ByteHelper.CRC16_IBM3740(result);
  return head
   .Concat(result)
   .Concat(crc)
   .ToArray();
 }

 /// <summary>
 /// Keeps the first 12 hex characters as SP, hex-decodes three 12-character slices to ASCII and
 /// splits them on 'V' into date and version. A short string or bad hex throws and yields null, and
 /// text without exactly one 'V' leaves Date and Version unset.
 /// </summary>
 public static ModVersion? GetModVersion(int port, string data)
 {
  try
  {
   var result = new ModVersion
   {
    SP = data[..12]
   };
   var arr = data[56..68] + data[84..96] + data[112..124];
   var datas = Encoding.ASCII.GetString(Convert.FromHexString(arr)).Split('V');
   if (datas.Length == 2)
   {
    result.Date = datas[0];
    result.Version = datas[1];
   }

   Log.Information($"[{port}]{JsonSerializer.Serialize(result)}");
   return result;
  }
  catch
  {
   return null;
  }
 }

 public static List<TagResult> GetTagResult(string data)
 {
  try
  {
   var result = new List<TagResult>();
   if (data.Length == 0)
    return result;

   // A trailing partial record is ignored, e.g. 60 characters give two records.
   var count = data.Length / 28;
   for (var i = 0; i < count; i++)
   {
    try
    {
     // Characters 0-11 hold the tag ID, 12-13 power, 14-15 battery, 16-17 version, 18-19 status,
     // 22-25 token and 26-27 temperature; 20-21 are not read.
     var single = data.Substring(i * 28, 28);
     var tag = new TagResult
     {
      TagId = single[..12],
      RfPower = HexToRfPower(single.Substring(12, 2)),
      Token = HexToInt(single.Substring(22, 4))
     };
     // Records with power byte 00 keep only the ID, power and token.
     if (tag.RfPower != -256)
     {
      tag.Battery = Convert.ToByte(single.Substring(14, 2), 16);
      tag.Version = Convert.ToByte(single.Substring(16, 2), 16);
      tag.Status = Convert.ToByte(single.Substring(18, 2), 16);
      tag.Temperature = HexToTemperature(single[26..]);
      // Battery readings outside 15 to 35 are reported as 0.
      if (tag.Battery is < 15 or > 35)
       tag.Battery = 0;
     }

     result.Add(tag);
    }
    catch (Exception ex)
    {
     Log.Error(ex.Message + ":" + data);
     // One bad record stops parsing, but the records read before it are still returned.
     break;
    }
   }

   // Of records sharing a TagId, only the first is kept.
   return result.DistinctBy(x => x.TagId).ToList();
  }
  catch (Exception ex)
  {
   Log.Error(ex.Message + ":" + data);
   return new List<TagResult>();
  }
 }

 internal static TagHeartbeat GetEslHeartbeat(byte[] data)
 {
  // Needs at least 20 bytes. Byte 17 is split into nibbles, e.g. 0x35 gives Factory 3 and Size 5,
  // and the token comes from bytes 15-16.
  return new TagHeartbeat
  {
   TagId = Convert.ToHexString(data[0..6]),
   RfPower = -(255 - data[6] + 1),
   Channel = data[7],
   Battery = data[10],
   Version = data[11],
   Status = data[13],
   Temperature = ByteToTemperature(data[14]),
   Token = ByteHelper.B2I(data[15..17], false),
   Factory = (byte)((data[17] & 0b1111_0000) >> 4),
   Size = (byte)(data[17] & 0b1111),
   Color = data[18],
   Type = data[19]
  };
 }

 internal static TagHeartbeat GetDslHeartbeat(byte[] data)
 {
  // Shares the ID, power, channel, battery, version and status offsets with the ESL layout, but
  // reads six time bytes from offset 14 and needs at least 23 bytes.
  return new TagHeartbeat
  {
   TagId = Convert.ToHexString(data[0..6]),
   RfPower = -(255 - data[6] + 1),
   Channel = data[7],
   Battery = data[10],
   Version = data[11],
   Status = data[13],
   Temperature = 0xFF,
   UtcTime = data[14..20],
   TimePercent = data[20],
   Count = data[22]
  };
 }

 private static int HexToTemperature(string t)
 {
  var i = int.Parse(t, System.Globalization.NumberStyles.HexNumber);
  return i <= 127 ? i : i - 255;
 }

 public static byte[] GetFirmwareByTagType(string tagType)
 {
  var path = "/root/firmware/" + tagType + ".hex";
  // A missing file gives an empty array instead of throwing.
  return File.Exists(path) ? File.ReadAllBytes(path) : Array.Empty<byte>();
 }

 public static List<DataFrame> MOD_OTA(byte[] data)
 {
  var result = new List<DataFrame>();
  // Firmware is padded with zeros to whole 2048-byte blocks, e.g. 5000 bytes give size 3 and 6144
  // bytes. Empty data makes the first-block slice throw.
  var size = (data.Length + 2047) / 2048;
  var firmLength = size * 2048;
  var bytes = new byte[firmLength];
  var length = ByteHelper.I2B(firmLength, 3, false);
  var count = ByteHelper.I2B(size, 2, false);
  Array.Copy(data, bytes, data.Length);
  result.Add(new DataFrame(new byte[]
  {
   0x40, 0x4F, 0x54, 0x41,
   length[0], length[1], length[2],
   count[0], count[1], 0x02
  }, 30));

  // The first block frame is 2056 bytes: a six-byte head repeating length and count, then 2048
  // data bytes, then the block's two-byte CRC.
  var tempArr = new byte[2056];
  Array.Copy(new byte[] { 0x24, length[0], length[1], length[2], count[0], count[1] }, 0, tempArr, 0, 6);
  Array.Copy(bytes[0..2048], 0, tempArr, 6, 2048);
  Array.Copy(ByteHelper.CRC16_IBM(bytes[..2048]), 0, tempArr, 2054, 2);
  result.Add(new DataFrame(tempArr, 50));


  // Each later block has a fixed head and then its two-byte block number, so a 3-block image sends
  // numbers 1 and 2 here.
  var blockHead = new byte[] { 0x24, 0x00, 0x08, 0x00 };
  for (var i = 1; i < size; i++)
  {
   var block = bytes[(i * 2048)..((i + 1) * 2048)];
   var frame = new byte[2056];
   var crc = ByteHelper.CRC16_IBM(block);
   Array.Copy(blockHead, 0, frame, 0, 4);
   Array.Copy(ByteHelper.I2B(i, 2, false), 0, frame, 4, 2);
   Array.Copy(block, 0, frame, 6, block.Length);
   frame[^2] = crc[0];
   frame[^1] = crc[1];
   result.Add(new DataFrame(frame, 50));
  }

  return result;
 }

 public static List<DataFrame> ESL_PreOTA(string[] tags)
 {
  var list = new List<byte[]>();
  foreach (var tag in tags)
  {
   // Copies the template for each tag and overwrites bytes 3 to 8 with the decoded six-byte ID, so
   // each tag must be 12 hex characters. The result is sent as an ordinary task batch.
   var tempArr = OTA_ESL.ToArray();
   Array.Copy(Convert.FromHexString(tag), 0, tempArr, 3, 6);
   list.Add(tempArr);
  }

  return GetTaskFrames(list).ToList();
 }

 public static List<DataFrame> ESL_OTA(string[] tags, byte[] firmware)
 {
  // Unlike MOD_OTA, firmware goes out unpadded in one frame, though the block count still rounds
  // up, e.g. 5000 bytes give 3. The tag count is cast to a byte, so 256 tags give 0.
  var len = ByteHelper.I2B(firmware.Length, 3, false);
  var cnt = ByteHelper.I2B((firmware.Length + 2047) / 2048, 2, false);
  var result = new List<byte>
  {
   0x40, 0x4F, 0x54, 0x47,
   len[0], len[1], len[2],
   cnt[0], cnt[1], (byte) tags.Length
  };
  foreach (var tag in tags)
   result.AddRange(Convert.FromHexString(tag));
  result.AddRange(firmware);
  return new List<DataFrame>
  {
   new(result.ToArray(), 50)
  };
 }
}
