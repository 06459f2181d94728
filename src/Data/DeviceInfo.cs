/*
 * Static, process-wide state for the access point: device type, pin and serial port layout,
 * connection status counters and the report objects. Init overwrites the default layout for the
 * AP04 and AP05 families and picks the receive topics. Report and ReportFull start null, so
 * UpdateReport must run before IP, UpdateModVersion or UpdateMessage is used. Status combines a
 * lasting status with a temporary one that UpdateStatus(Sending) sets and ReleaseStatus clears.
 */
using System.Device.Gpio;
using System.Text.RegularExpressions;
using eStation.Common.Entity;
using eStation.Common.Enum;
using Serilog;

namespace eStation.Common.Data;

public static class DeviceInfo
{
 private static ClientStatus _status = ClientStatus.Init;

 /// <summary>
 /// While set, this overrides _status in Status, and only UpdateStatus(Sending) sets it.
 /// </summary>
 private static ClientStatus? _statusTemp;

 /// <summary>
 /// 设备类型
 /// </summary>
 public static APType Type = APType.AP06;

 /// <summary>
 /// 设备别名
 /// </summary>
 public static string Alias = string.Empty;

 /// <summary>
 /// 扩展完整信息
 /// </summary>
 public static ApReportFull ReportFull { get; private set; } = null!;

 /// <summary>
 /// 扩展信息
 /// </summary>
 public static ApReport Report { get; private set; } = null!;

 /// <summary>
 /// 最后上线时间
 /// </summary>
 public static DateTime LastOnline { get; private set; } = DateTime.MinValue;

 /// <summary>
 /// 最后下线时间
 /// </summary>
 public static DateTime LastOffline { get; private set; } = DateTime.MinValue;

 /// <summary>
 /// 申请连接次数
 /// </summary>
 public static int TryCount { get; private set; }

 /// <summary>
 /// 连接丢失次数
 /// </summary>
 public static int OfflineCount { get; private set; }

 /// <summary>
 /// 客户端状态
 /// </summary>
 public static ClientStatus Status => _statusTemp ?? _status;

 /// <summary>
 /// IP地址
 /// </summary>
 public static string IP
 {
  // Throws a NullReferenceException until UpdateReport has run.
  get => ReportFull.Infor.IP;
  set => ReportFull.Infor.IP = value;
 }

 /// <summary>
 /// SP端口
 /// </summary>
 public static SpInfo[] SpPorts = Array.Empty<SpInfo>();

 /// <summary>
 /// BLE通讯中转服务器默认端口
 /// </summary>
 public static string SpBle = "/dev/ttyS1";

 /// <summary>
 /// SPX序列号偏移
 /// </summary>
 public static int SPx;

 /// <summary>
 /// I2C CLK引脚
 /// </summary>
 public static int I2CClk = 11;

 /// <summary>
 /// I2C DIO引脚
 /// </summary>
 public static int I2CDio = 12;

 /// <summary>
 /// 初始化引脚
 /// </summary>
 public static int PinInit = -1;

 /// <summary>
 /// 强制重置引脚
 /// </summary>
 public static int PinRst = 3;

 /// <summary>
 /// 重置引脚默认状态
 /// </summary>
 public static PinValue PinRstDefault = PinValue.High;

 /// <summary>
 /// 重置操作电平
 /// </summary>
 public static PinValue PinRstHold = PinValue.Low;

 /// <summary>
 /// 重置次数
 /// </summary>
 public static int ResetCount;

 /// <summary>
 /// R引脚
 /// </summary>
 public static int LedR = 106;

 /// <summary>
 /// G引脚
 /// </summary>
 public static int LedG = 117;

 /// <summary>
 /// B引脚
 /// </summary>
 public static int LedB = 114;

 /// <summary>
 /// Y引脚
 /// </summary>
 public static int LedY = 117;

 public static string Network = "eth0";

 public static void Init(APType typeCode, ApInfo info, ApConfig config)
 {
  Type = typeCode;
  // The configured alias is kept only when it is exactly two digits; otherwise the last two
  // characters of the MAC are used, e.g. alias "x1" with a MAC ending "3F" gives "3F".
  Alias = Regex.IsMatch(config.Alias, @"^[0-9]{2}$") ? config.Alias : info.MAC[^2..];
  // Only AP04, AP05 and AP05DEV change the layout; other types, including AP06, keep whatever the
  // fields already hold, which may come from an earlier Init call.
  switch (typeCode)
  {
   // AP04 inverts the reset levels, resting Low and holding High.
   case APType.AP04:
    SpPorts = new[]
    {
     new SpInfo("S0", 0),
     new SpInfo("S1", 1),
     new SpInfo("S2", 2)
    };
    I2CClk = 11;
    I2CDio = 12;
    PinRst = 6;
    PinRstDefault = PinValue.Low;
    PinRstHold = PinValue.High;
    break;

   case APType.AP05:
   case APType.AP05DEV:
    SpPorts = new[]
    {
     new SpInfo("sWK0", 21, 115),
     new SpInfo("sWK1", 13, 119),
     new SpInfo("S0", 12, 118),
     new SpInfo("S4", 14, 102)
    };
    SPx = 21;
    I2CClk = 18;
    I2CDio = 19;
    LedY = 113;
    PinRst = 63;
    PinRstDefault = PinValue.High;
    PinRstHold = PinValue.Low;
    // InitScript is set only for AP05 and AP05DEV. The last command strips every non-alphanumeric
    // character from the ID, and a null ID becomes empty.
    InitScript = new[]
    {
     "sync && sync && insmod /system/lib/modules/wk2xxx_spi.ko",
     "stty -F /dev/ttyS1 ispeed 9600 ospeed 9600 -echo",
     "echo AT+NAMEeStation" + Regex.Replace(info.ID ?? string.Empty, "[^0-9A-Za-z]", "") + " >> /dev/ttyS1"
    };
    break;
  }

  // Topics are chosen apart from the layout: AP05 and AP06 get one topic, and every other type,
  // AP05DEV included, gets the seven-topic list. Each topic holds a {0} placeholder for a format
  // argument.
  switch (typeCode)
  {
   case APType.AP05 or APType.AP06:
    RecvTopics = new[]
    {
     "/estation/{0}/recv"
    };
    break;

   default:
    RecvTopics = new[]
    {
     "/estation/{0}/taskESL",
     "/estation/{0}/taskESL2",
     "/estation/{0}/taskDSL",
     "/estation/{0}/taskDSL2",
     "/estation/{0}/configure",
     "/estation/{0}/firmware",
     "/estation/{0}/ota"
    };
    break;
  }
 }

 /// <summary>
 /// Sets the version only on the port matching port, then rebuilds the string from every port in
 /// SpPorts order, each entry followed by an underscore, with spaces removed. For example, versions
 /// "1.0", "" and "2 1" give "1.0__21_". If no port matches, the string is still rebuilt.
 /// </summary>
 public static string UpdateModVersion(int port, string version)
 {
  var result = string.Empty;
  foreach (var sp in SpPorts)
  {
   if (sp.Port == port)
    sp.SetVersion(version);
   result += sp.Version + "_";
  }

  result = result.Replace(" ", "");
  Report.ModVersion = result;
  ReportFull.Infor.ModVersion = result;
  return result;
 }

 /// <summary>
 /// Replaces both report objects. Report starts with an empty message, and UpdateModVersion later
 /// overwrites its ModVersion.
 /// </summary>
 public static void UpdateReport(ApInfo info, ApConfig config)
 {
  Report = new ApReport
  {
   ID = info.ID,
   Message = string.Empty,
   ApVersion = info.ApVersion,
   ModVersion = info.ModVersion,
   ConfigVersion = config.Version
  };
  ReportFull = new ApReportFull
  {
   ID = info.ID,
   Infor = info,
   Config = config
  };
 }

 /// <summary>
 /// Statuses not listed in the switch are ignored, and count is read only for Reset.
 /// </summary>
 public static void UpdateStatus(ClientStatus status, int count = 0)
 {
  var now = DateTime.Now;
  switch (status)
  {
   // A successful connect zeroes TryCount and stamps LastOnline.
   case ClientStatus.Connect:
    TryCount = 0;
    LastOnline = now;
    _status = status;
    break;

   case ClientStatus.Disconnect:
    LastOffline = now;
    OfflineCount++;
    _status = status;
    break;

   // Only the temporary status changes here, so the lasting status survives a send and returns
   // once ReleaseStatus runs.
   case ClientStatus.Sending:
    _statusTemp = status;
    break;

   case ClientStatus.Reset:
    _status = status;
    ResetCount = count;
    break;

   case ClientStatus.Reboot:
   case ClientStatus.BleConfig:
    _status = status;
    break;
  }
 }

 /// <summary>
 /// Clears the temporary status only when it equals the given one, so releasing a status that was
 /// never set does nothing.
 /// </summary>
 public static void ReleaseStatus(ClientStatus status)
 {
  if (_statusTemp != status) return;
  Log.Information($"Status:{_status},Temp Status:{_statusTemp}, Release: {status}");
  _statusTemp = null;
 }

 public static void Dump()
 {
 }

 /// <summary>
 /// DataCache.UpdateMessage calls this with the name of the message code.
 /// </summary>
 public static void UpdateMessage(string message)
 {
  Report.Message = message;
 }

 public static readonly string NtpPath = "/etc/ntp.conf";
 public static readonly string NtpDefaultPath = "/etc/ntp.conf.default";

 /// <summary>
 /// 通讯中转服务器命名符
 /// </summary>
 public const string SpPrefix = "/dev/tty";

 /// <summary>
 /// 网络配置路径
 /// </summary>
 public const string NetPath = "/etc/network/interfaces";

 /// <summary>
 /// 默认网络配置路径
 /// </summary>
 public const string NetDefaultPath = "/etc/network/interfaces.default";

 /// <summary>
 /// WIFI配置路径
 /// </summary>
 public const string WiFiPath = "/etc/wpa_supplicant.conf";

 /// <summary>
 /// 默认WIFI配置路径
 /// </summary>
 public const string WiFiDefaultPath = "/etc/wpa_supplicant.conf.default";

 /// <summary>
 /// 配置文件路径
 /// </summary>
 public const string ConfigPath = "/root/estation/appsettings.json";

 /// <summary>
 /// 默认配置文件路径
 /// </summary>
 public const string ConfigDefaultPath = "/root/estation/appsettings.Default.json";

 /// <summary>
 /// 虚拟驱动路径
 /// </summary>
 public const string DummyPath = "/root/estation/Dummy.dll";

 /// <summary>
 /// 临时拷贝路径
 /// </summary>
 public const string TempPath = "/root/estation/Temp.dll";

 /// <summary>
 /// 临时虚拟驱动路径
 /// </summary>
 public const string TempDummyPath = "/root/estation/TempDummy.dll";

 /// <summary>
 /// 初始化脚本
 /// </summary>
 public static string[] InitScript = Array.Empty<string>();
 /// <summary>
 /// Init fills this; it stays empty until then.
 /// </summary>
 public static string[] RecvTopics = Array.Empty<string>();
}
