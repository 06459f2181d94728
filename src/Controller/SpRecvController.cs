/*
 * Reads binary frames from a serial port and passes tag heartbeats to HeartbeatHandler and the
 * first module version to RecieveModVersionHandler. The DataReceived handler copies raw bytes into
 * _recvCache. The DataRead loop, started by Open, moves them into _processBuffer and cuts frames
 * that start with six 0x24 bytes and carry a type byte at index 6. This class sends no tasks, so
 * TimeOut does nothing and no reply changes Status.
 */
using eStation.Common.Data;
using eStation.Common.Entity;
using eStation.Common.Enum;
using System.Collections.Concurrent;
using System.IO.Ports;

namespace eStation.Common.Controller
{
    /// <summary>
    /// 接收服务
    /// </summary>
    public class SpRecvController : SPController
    {
        public delegate void HeartbeatEvent(int port, TagHeartbeat data);
        private readonly HeartbeatEvent HeartbeatHandler;

        private readonly ConcurrentQueue<byte[]> _recvCache = new();
        /// <summary>
        /// Only DataRead and its catch touch this buffer, so it takes no lock.
        /// </summary>
        private readonly List<byte> _processBuffer = new();
        /// <summary>
        /// Six '$' bytes, the same header the text reader looks for.
        /// </summary>
        private readonly byte[] _header = new byte[] { 0x24, 0x24, 0x24, 0x24, 0x24, 0x24 };

        public SpRecvController(SpInfo info, HeartbeatEvent handler, RecieveModVersionEvent version, int baudRate = 115200, Parity parity = Parity.None, int dataBits = 8, StopBits stopBits = StopBits.One) : base(info, version, baudRate, parity, dataBits, stopBits)
        {
            HeartbeatHandler = handler;
        }


        protected override void BindSerialProt()
        {
            _serialPort.DataReceived += SerialPort_BytesReceived;
            _serialPort.ErrorReceived += SerialPort_ErrorReceived;
        }

        protected override void ProcessData()
        {
            Task.Run(async () => await DataRead());
        }

        private void SerialPort_BytesReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                // The pause lets a burst collect; one Read then takes up to 4096 bytes, which are
                // copied out because ReadBuffer is reused.
                System.Threading.Thread.Sleep(100);
                var read_count = _serialPort.Read(ReadBuffer, 0, ReadBuffer.Length);
                if (read_count == 0) { return; }
                var data = new byte[read_count];
                Array.Copy(ReadBuffer, data, read_count);
                _recvCache.Enqueue(data);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "RECV_ERROR");
            }
        }

        /// <summary>
        /// The base OTA calls this on timeout; here nothing more happens.
        /// </summary>
        protected override void TimeOut(object value)
        {
        }
        private async Task DataRead()
        {
            while (true)
            {
                try
                {
                    if (_recvCache.Count == 0) { await Task.Delay(TimeSpan.FromMilliseconds(50)); continue; }

                    while (_recvCache.TryDequeue(out byte[]? value))
                    {
                        if (value != null && value.Length > 0)
                            _processBuffer.AddRange(value);
                    }

                    // Cuts as many frames as the buffer holds; a partial frame breaks out to wait
                    // for more bytes.
                    while (true)
                    {
                        if (_processBuffer.Count == 0) { await Task.Delay(TimeSpan.FromMilliseconds(50)); break; }

                        while (_processBuffer.Count > 0 && _processBuffer[0] != 0x24)
                        {
                            _processBuffer.RemoveAt(0);
                        }
                        if (_processBuffer.Count == 0) { break; }

                        var result = SPResult.Unknow;
                        // Eight bytes are needed for the header, the type byte and the byte after
                        // it.
                        if (_processBuffer.Count < 8) { break; }
                        if (_processBuffer.Count >= 8)
                        {
                            if (_processBuffer.Take(6).ToArray().SequenceEqual(_header))
                            {
                                // Only heartbeat and reset types have handling below; the version
                                // type and unknown types just drop their 8 header bytes.
                                result = _processBuffer[6] switch
                                {
                                    0x42 => SPResult.Heartbeat,
                                    0x52 => SPResult.Reset,
                                    0x5a => SPResult.Version,
                                    _ => SPResult.Unknow
                                };
                            }
                            else
                            {
                                _processBuffer.RemoveAt(0);
                                continue;
                            }
                        }

                        var remove = 8;
                        if (result == SPResult.Heartbeat)
                        {
                            // Byte 16 gives a length, and a heartbeat spans len + 17 bytes. For
                            // len 10 it needs 27 bytes, passes bytes 8 to 26 (19 bytes) to the
                            // parser, and removes 27.
                            if (_processBuffer.Count < 18) { break; }
                            var len = _processBuffer[16];
                            if (_processBuffer.Count < len + 17) { break; }
                            var data = _processBuffer.Skip(8).Take(len + 9).ToArray();
                            // Frames whose byte 8 is below 0x30 are removed without being
                            // reported.
                            if (data[0] >= 0x30)
                            {

                                // Byte 17 picks the parser; any other value drops the frame
                                // unreported.
                                switch (_processBuffer[17])
                                {
                                    case 0xf0:
                                        HeartbeatHandler?.Invoke(this.Port, Protocol.GetEslHeartbeat(data));
                                        break;
                                    case 0xf1:
                                        HeartbeatHandler?.Invoke(this.Port, Protocol.GetDslHeartbeat(data));
                                        break;
                                    default:
                                        break;
                                }

                            }
                            remove = len + 17;
                        }
                        else if (result == SPResult.Reset)
                        {
                            // Bytes 9 to 11 are reported once as a six-character hex string, so 01
                            // 02 03 becomes "010203"; later reset frames only drop 8 bytes.
                            if (VersionFlag)
                            {
                                if (_processBuffer.Count < 12) { break; }
                                var str = Convert.ToHexString(_processBuffer.Skip(9).Take(3).ToArray());
                                RecieveModVersionHandler?.Invoke(Port, str);
                                VersionFlag = false;
                            }

                        }
                        if (remove > _processBuffer.Count)
                        {
                            _processBuffer.Clear();
                        }
                        else
                        {
                            _processBuffer.RemoveRange(0, remove);
                        }
                    }

                }
                catch (Exception ex)
                {
                    // The whole pending buffer is logged in hex and then cleared, so a bad frame
                    // cannot stall the loop.
                    Serilog.Log.Error(ex, $"[{this.Port}]READ_ERROR:{Convert.ToHexString(_processBuffer.ToArray())}.");
                    _processBuffer.Clear();
                }
            }
        }
    }
}
