/*
 * Wraps one serial port for a subclass. The constructor builds the port and has the subclass
 * attach its event handlers through BindSerialProt. Open then sets Status to Open and starts the
 * subclass's reader through ProcessData. Open, QueryVersion and Broadcast write commands straight
 * to the port. OTA streams firmware frames and steps Status between OTA and Open, relying on reply
 * handling elsewhere to set it back. Status is the shared state that decides when the next write
 * may go out, and TimeOut is the subclass hook that OTA calls when the port never returns to Open.
 */
using eStation.Common.Data;
using eStation.Common.Entity;
using eStation.Common.Enum;
using System.IO.Ports;

namespace eStation.Common.Controller
{
    /// <summary>
    /// 基础串口服务
    /// </summary>
    public abstract class SPController
    {
        /// <summary>
        /// Set at the start of every OTA call, even one that returns early, and cleared in its
        /// finally block on every exit.
        /// </summary>
        protected bool IsOTA = false;
        protected readonly SerialPort _serialPort;
        public string Version { get; protected set; } = string.Empty;

        /// <summary>
        /// A subclass clears this after reporting the first module version, so later version
        /// replies are not passed to the handler again.
        /// </summary>
        protected bool VersionFlag = true;

        public delegate void RecieveModVersionEvent(int port, string version);

        public readonly SpInfo Infor;
        public RecieveModVersionEvent RecieveModVersionHandler;
        /// <summary>
        /// Raw read scratch space, 4096 bytes, reused on every read, so a reader must copy bytes
        /// out before the next read.
        /// </summary>
        protected byte[] ReadBuffer = new byte[4096];

        /// <summary>
        /// 串口状态
        /// </summary>
        public SPStatus Status { get; protected set; } = SPStatus.Init;
        public int Port { get { return Infor.Port; } }

        public string Name { get { return DeviceInfo.SpPrefix + this.Infor.Name; } }

        protected abstract void BindSerialProt();

        /// <summary>
        /// 数据处理
        /// </summary>
        protected abstract void ProcessData();
        /// <summary>
        /// BindSerialProt runs here, after the derived class's field initializers but before its
        /// constructor body, so an override may use _serialPort but not fields that the derived
        /// constructor sets.
        /// </summary>
        public SPController(SpInfo info, RecieveModVersionEvent version, int baudRate = 115200, Parity parity = Parity.None, int dataBits = 8, StopBits stopBits = StopBits.One)
        {
            // The device path is SpPrefix plus the port name, the same path that Name returns.
            _serialPort = new SerialPort(DeviceInfo.SpPrefix + info.Name, baudRate, parity, dataBits, stopBits);
            Infor = info;
            RecieveModVersionHandler = version;
            BindSerialProt();
        }
        /// <summary>
        /// 打开串口
        /// </summary>
        /// <returns></returns>
        public bool Open()
        {
            // ProcessData runs only after a successful open; any exception from Open is logged and
            // gives false with Status unchanged.
            try
            {
                _serialPort.Open();
                if (_serialPort.IsOpen)
                {
                    this.Status = SPStatus.Open;
                    ProcessData();
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "OPEN_ERROR");
                return false;
            }
        }
        /// <summary>
        /// OTA 更新（阻塞方法）
        /// </summary>
        /// <param name="firmware"></param>
        /// <returns></returns>
        public async Task<bool> OTA(List<DataFrame> firmware)
        {
            try
            {
                this.IsOTA = true;
                // Any status other than Open, such as Working, Error or a previous OTA, refuses
                // the upload.
                if (this.Status != SPStatus.Open)
                {
                    return false;
                }
                Serilog.Log.Information($"[{this.Port}]OTA_START");
                var wait = 0;
                bool isFirst = true;
                // The caller's list is consumed in place: sent frames are removed, so on return it
                // holds only unsent frames, or none after success or timeout.
                while (firmware.Count > 0)
                {
                    if (this.Status != SPStatus.Open)
                    {
                        // Each poll waits 100 ms while the port is not back to Open; the 256th
                        // straight poll gives up after about 25.5 s of delays, drops the rest and
                        // calls TimeOut.
                        if (++wait > 0xFF)
                        {
                            Serilog.Log.Warning($"[{this.Port}OTA_ERR:Timeout");
                            firmware.Clear();
                            TimeOut(null);
                            return false;
                        }
                        await Task.Delay(100);
                        continue;
                    }
                    wait = 0;
                    var frame = firmware[0];
                    // Marks OTA before the write, so the next Done() puts the status back to Open
                    // even when the ack comes at once; the wait loop above holds the next frame
                    // until that happens.
                    this.Status = SPStatus.OTA;
                    _serialPort.Write(frame.Data, 0, frame.Data.Length);
                    firmware.RemoveAt(0);
                    // The first frame gets no acknowledgement wait: Status goes straight back to
                    // Open, so the second frame follows after the first frame's WaitTime alone.
                    if (isFirst == true) { this.Status = SPStatus.Open; isFirst = false; }
                    // After the last write the method returns at once, skipping that frame's
                    // WaitTime; Status stays OTA until a reply sets it back.
                    if (firmware.Count == 0)
                    {
                        break;
                    }
                    await Task.Delay(TimeSpan.FromMilliseconds(frame.WaitTime));
                }
                Serilog.Log.Information($"[{this.Port}]OTA_OK");
                return true;
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, $"[{this.Port}OTA_ERR.");
                // Error blocks later Work and OTA calls, since both need Open.
                this.Status = SPStatus.Error;
                return false;
            }
            finally
            {
                IsOTA = false;
            }
        }

        /// <summary>
        /// 查询版本
        /// </summary>
        public async Task QueryVersion()
        {
            // The version query goes out as two writes 30 ms apart; the reply arrives through the
            // subclass's reader, not from this method.
            _serialPort.Write(Protocol.CMD_VER_H, 0, Protocol.CMD_VER_H.Length);
            await Task.Delay(TimeSpan.FromMilliseconds(30));
            _serialPort.Write(Protocol.CMD_VER_B, 0, Protocol.CMD_VER_B.Length);
            Serilog.Log.Information($"[{this.Port}]Query_SP_Version:{this.Name}");
        }
        /// <summary>
        /// 广播时间
        /// </summary>
        public void Broadcast()
        {
            // The command is built from local time taken from DateTime.Now.
            var cmd = Protocol.GetTimeCommand(DateTime.Now, 2);
            _serialPort.Write(cmd, 0, cmd.Length);
        }

        /// <summary>
        /// 超时
        /// </summary>
        protected abstract void TimeOut(object value);
        /// <summary>
        /// Errors are only logged; Status is left as it is.
        /// </summary>
        protected void SerialPort_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            try
            {
                Serilog.Log.Error($"[{this.Port}]:{e.EventType}.");
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, $"[{this.Port}]RECV_ERROR");
            }
        }
    }
}
