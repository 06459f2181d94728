/*
 * Bridges a serial-attached BLE link to the application by running a framed request/response
 * protocol over it. The serial event handler only copies raw chunks into RecvCache. One background
 * loop in Run assembles those chunks, matches send acknowledgements, answers query frames through
 * RecvCodeHandler and rebuilds multi-packet uploads for RecvDataHandler. A second loop writes the
 * head of SendCache one frame at a time, gated by a one-slot semaphore that the parser releases
 * after each acknowledgement. Receive state lives in the Recv* fields and send state in SendCache,
 * SendTry and _sending; each is cleared by ResetRecv or ResetSend, including from the timers.
 */
using eStation.Common.Data;
using eStation.Common.Helper;
using Serilog;
using System.Collections.Concurrent;
using System.IO.Ports;

namespace eStation.Common.Controller
{
    public class BLEController
    {
        /// <summary>
        /// 高速查询帧长度
        /// </summary>
        private const int HeaderLength = 28;
        /// <summary>
        /// 慢速查询帧长度
        /// </summary>
        private const int QueryLength = 10;
        /// <summary>
        /// 回复帧长度
        /// </summary>
        private const int AckLength = 8;
        /// <summary>
        /// 分包数据长度
        /// </summary>
        private const int PackageLength = 194;
        /// <summary>
        /// 空crc数据
        /// </summary>
        private readonly byte[] EmptyCrc = [0, 0];
        /// <summary>
        /// 发送信号量
        /// </summary>
        private readonly SemaphoreSlim _semaphoreSlim = new(0, 1);
        /// <summary>
        /// Opened by Run and closed by Stop; both background loops and the ack writer share it.
        /// </summary>
        private readonly SerialPort _serialPort;
        /// <summary>
        /// Filled by the serial event handler and drained only by the parse loop in Run, so the
        /// event thread never parses.
        /// </summary>
        private readonly ConcurrentQueue<byte[]> RecvCache = [];
        /// <summary>
        /// Reused by every DataReceived call; each read is copied out before it is queued, so the
        /// next read can overwrite it.
        /// </summary>
        private readonly byte[] ReadBuffer = new byte[255];
        /// <summary>
        /// 待发送数据缓存
        /// </summary>
        private readonly ConcurrentQueue<byte[]> SendCache = [];
        /// <summary>
        /// Receives the business code and the reassembled payload once a whole upload has passed
        /// its MD5 check.
        /// </summary>
        private Action<byte, byte[]> RecvDataHandler;
        /// <summary>
        /// Given the first command byte of a query frame, returns the bytes that are packaged into
        /// SendCache as the reply.
        /// </summary>
        private Func<byte, byte[]> RecvCodeHandler;
        /// <summary>
        /// Cancels both loops in Run; Stop is the only caller that cancels it.
        /// </summary>
        private CancellationTokenSource _cancelBleMain;
        /// <summary>
        /// Cancelled by ResetSend to abort a pending semaphore wait; the send loop then replaces it
        /// with a fresh source.
        /// </summary>
        private CancellationTokenSource _cancelBleSend;
        private CancellationToken _tokenBleMain;
        private CancellationToken _tokenBleSend;
        /// <summary>
        /// 数据发送标识
        /// </summary>
        private byte SendFlag = 0;
        /// <summary>
        /// 发送次数
        /// </summary>
        private byte SendTry = 0;
        /// <summary>
        /// 接收数据总长度
        /// </summary>
        private int RecvTotalLength = 0;
        /// <summary>
        /// 接收数据当前长度
        /// </summary>
        private int RecvCurrentLength = 0;
        /// <summary>
        /// 接收业务代码
        /// </summary>
        private byte RecvCode;
        /// <summary>
        /// 接收数据包总数
        /// </summary>
        private int RecvCount = 0;
        /// <summary>
        /// 接收数据包下标
        /// </summary>
        private int RecvIndex = 0;
        /// <summary>
        /// 接收数据
        /// </summary>
        private byte[] RecvData = [];
        /// <summary>
        /// 接收MD5
        /// </summary>
        private byte[] RecvMd5 = [];
        /// <summary>
        /// The send timer calls ResetSend after 10 s with no acknowledgement; the receive timer
        /// calls ResetRecv after 5 s with no valid packet. Both are created lazily.
        /// </summary>
        private Timer _sendTimer, _recvTimer;
        /// <summary>
        /// While true, the parser reads incoming bytes as acknowledgements of our frames and does
        /// not look for requests.
        /// </summary>
        private bool _sending = false;

        /// <summary>
        /// The port name comes from DeviceInfo.SpBle; the port is only opened by Run.
        /// </summary>
        public BLEController(Action<byte, byte[]> dataHandler, Func<byte, byte[]> codeHandler)
        {
            RecvDataHandler = dataHandler;
            RecvCodeHandler = codeHandler;
            _cancelBleMain = new CancellationTokenSource();
            _cancelBleSend = new CancellationTokenSource();
            _tokenBleMain = _cancelBleMain.Token;
            _tokenBleSend = _cancelBleSend.Token;
            _serialPort = new SerialPort(DeviceInfo.SpBle, 9600, Parity.None, 8, StopBits.One);
            _serialPort.DataReceived += SerialPort_BytesReceived;
            _serialPort.ErrorReceived += SerialPort_ErrorReceived;
        }

        /// <summary>
        /// Must be called once after construction; it opens the port and starts the parse loop and
        /// the send loop, which both run until Stop.
        /// </summary>
        public void Run()
        {
            _serialPort.Open();
            Task.Run(async () =>
            {
                var count = 0;
                // Holds the last logged exception, so a run of errors with the same HResult is
                // logged only once.
                var error = new Exception();
                var buffer = new List<byte>();
                // The buffer's length after the last dequeue: it waits only while no bytes came and
                // the last pass took nothing from the buffer.
                var seen = 0;
                while (!_tokenBleMain.IsCancellationRequested)
                {
                    try
                    {
                        if (RecvCache.IsEmpty && buffer.Count == seen)
                        {
                            await Task.Delay(1000, _tokenBleMain);
                            continue;
                        }
                        while (RecvCache.TryDequeue(out var data))
                        {
                            if (data.Length == 0)
                            {
                                continue;
                            }
                            buffer.AddRange(data);
                        }
                        seen = buffer.Count;
                        if (_sending)
                        {
                            // An acknowledgement is a fixed 8-byte frame, so parsing waits until
                            // all of it has arrived.
                            if (buffer.Count < AckLength)
                            {
                                continue;
                            }
                            // Bytes that cannot start an acknowledgement are dropped one at a time
                            // until the buffer lines up with a frame.
                            if (buffer[0] != BleCode.ReadDataAck && buffer[0] != BleCode.ReadHeaderAck)
                            {
                                buffer.RemoveAt(0);
                                continue;
                            }
                            // The fifth byte of the ack is its result code. Anything other than Ok
                            // leaves the frame at the head of SendCache, so releasing the
                            // semaphore makes SendData write the same frame again.
                            SendFlag = buffer[4];
                            if (SendFlag == BleAckCode.Ok)
                            {
                                SendTry = 0;
                                SendCache.TryDequeue(out _);
                                Log.Information("[BLE]Send_Ack_OK, Now_Send_Count:" + SendCache.Count);
                            }
                            else
                            {
                                Log.Information("[BLE]Send_Ack_Resend");
                            }
                            if (SendCache.Count > 0)
                            {
                                // The semaphore allows one slot, so it is released only when
                                // empty; releasing a full one would throw.
                                if (_semaphoreSlim.CurrentCount == 0) _semaphoreSlim.Release(1);
                                _sendTimer?.Change(10000, Timeout.Infinite);
                            }
                            else
                            {
                                _sending = false;
                                _sendTimer?.Change(Timeout.Infinite, Timeout.Infinite);
                            }
                            buffer.RemoveRange(0, AckLength);
                            continue;
                        }
                        // Zero total length means no upload is in progress, so the bytes are read
                        // as a new request that starts with the 01 02 03 04 sync prefix.
                        if (RecvTotalLength == 0)
                        {
                            if (buffer.Count < 4)
                            {
                                continue;
                            }
                            var gap = 0;
                            // Scans for the prefix: gap counts how many of its bytes matched in
                            // order, and any mismatch drops the first byte and restarts. For
                            // example, 07 01 02 03 04 … drops 07 and then matches four bytes.
                            while (buffer.Count > 4 && gap < 4)
                            {
                                if (buffer[gap] == gap + 1)
                                {
                                    gap++;
                                    continue;
                                }
                                buffer.RemoveAt(0);
                                gap = 0;
                            }
                            if (gap != 4 || buffer.Count < QueryLength)
                            {
                                continue;
                            }
                            // The byte after the prefix selects the request. A query is 10 bytes:
                            // prefix, code, one byte, two command bytes and a CRC16-MODBUS over
                            // those two.
                            switch (buffer[4])
                            {
                                case BleCode.ReadHeader://慢速查询
                                    {
                                        // Only cmdCode[0] is passed to the handler; both bytes are
                                        // covered by the CRC.
                                        var cmdCode = buffer.Skip(6).Take(2).ToArray();
                                        var crc = buffer.Skip(8).Take(2).ToArray();
                                        if (crc.SequenceEqual(ByteHelper.CRC16_MODBUS(cmdCode)))
                                        {
                                            //执行查询委托
                                            var data = RecvCodeHandler(cmdCode[0]);
                                            var list = PackageData(data);
                                            Log.Information("[BLE]Query_OK, Length:" + data.Length + ", Packages:" + list.Count);
                                            foreach (var item in list)
                                            {
                                                SendCache.Enqueue(item);
                                            }
                                            if (_semaphoreSlim.CurrentCount == 0) _semaphoreSlim.Release(1);
                                        }
                                        else
                                        {
                                            Log.Warning("[BLE]Query_Crc_Error");
                                        }
                                        buffer.RemoveRange(0, QueryLength);
                                        continue;
                                    }
                                // An upload header is 28 bytes: prefix, code, business code,
                                // 4-byte total length, 2-byte packet count and a 16-byte MD5.
                                case BleCode.WriteHeader:
                                    {
                                        if (buffer.Count < HeaderLength)
                                        {
                                            continue;
                                        }
                                        var totalLength = buffer.Skip(6).Take(4).ToArray().B2I(true);
                                        var packageCount = buffer.Skip(10).Take(2).ToArray().B2I(true);
                                        // The count must equal the total length rounded up to
                                        // 194-byte packets; for example, 400 bytes needs
                                        // (400+193)/194 = 3. The long cast keeps the addition from
                                        // overflowing for lengths near int.MaxValue.
                                        if (totalLength < 0 || packageCount != (totalLength + (long)PackageLength - 1) / PackageLength)
                                        {
                                            Log.Warning("[BLE]Header_Error, Length:" + totalLength + ", Count:" + packageCount);
                                            buffer.RemoveRange(0, HeaderLength);
                                            continue;
                                        }
                                        RecvCode = buffer[5];
                                        RecvTotalLength = totalLength;
                                        RecvCount = packageCount;
                                        RecvMd5 = buffer.Skip(12).Take(16).ToArray();
                                        RecvData = new byte[RecvTotalLength];
                                        RecvIndex = 0;
                                        RecvCurrentLength = 0;
                                        // The header ack uses the header ack code and carries the
                                        // expected packet count with an empty CRC.
                                        SendAck(BleAckCode.Ok, EmptyCrc, RecvCount, true);
                                        Log.Information("[BLE]Ready_To_Recv, Length:" + RecvTotalLength + ", Count:" + RecvCount + ", MD5:" + Convert.ToHexString(RecvMd5));
                                        buffer.RemoveRange(0, HeaderLength);
                                        _recvTimer ??= new Timer(_ => { ResetRecv("Timeout"); });
                                        _recvTimer.Change(5000, Timeout.Infinite);
                                        continue;
                                    }
                                default:
                                    {
                                        Log.Information("Invalid_Data:" + Convert.ToHexString(buffer.ToArray()));
                                        // Only the 4-byte prefix is dropped, so the scan resumes
                                        // at the byte after it.
                                        buffer.RemoveRange(0, 4);
                                        continue;
                                    }
                            }
                        }
                        // During an upload, everything before a WriteData code byte is dropped as
                        // noise.
                        while (buffer.Count > 0 && buffer[0] != BleCode.WriteData)
                        {
                            buffer.RemoveAt(0);
                        }
                        // Every packet carries 194 bytes except the last, which carries the
                        // remainder; for 400 bytes in 3 packets the last is 400 − 2·194 = 12.
                        var length = RecvIndex + 1 == RecvCount ? RecvTotalLength - (RecvCount - 1) * PackageLength : PackageLength;
                        Log.Information($"Buffer:{buffer.Count}, RecvIndex:{RecvIndex}, Length:{length}");
                        // A data frame is code, one byte, a 2-byte index, the payload and a 2-byte
                        // CRC, which is the payload length plus 6.
                        if (buffer.Count < length + 6)
                        {
                            continue;
                        }
                        var index = buffer.Skip(2).Take(2).ToArray().B2I(true);
                        var blocks = buffer.Skip(4).Take(length).ToArray();
                        var crcA = buffer.Skip(length + 4).Take(2).ToArray();
                        var crcB = blocks.CRC16_MODBUS();
                        // The frame is consumed before it is checked, so a bad frame is discarded
                        // and the sender has to resend it.
                        buffer.RemoveRange(0, length + 6);
                        // Indexes on the wire are 1-based, so the next expected packet is
                        // RecvIndex + 1; the resend ack carries the locally computed CRC and the
                        // count received so far.
                        if (!crcA.SequenceEqual(crcB) || index != RecvIndex + 1)
                        {
                            Log.Information($"[BLE][{RecvIndex}]Crc_Err:CrcA:{Convert.ToHexString(crcA)}!=CrcB:{Convert.ToHexString(crcB)} or Index_Err:{index}!={RecvIndex + 1}");
                            SendAck(BleAckCode.ReSend, crcB, RecvIndex);
                            continue;
                        }
                        // Packets are written at their fixed offset, RecvIndex × 194, in the
                        // preallocated buffer.
                        Array.Copy(blocks, 0, RecvData, RecvIndex * PackageLength, blocks.Length);
                        RecvIndex++;
                        RecvCurrentLength += blocks.Length;
                        Log.Information("[BLE]Add_Index:" + RecvIndex);
                        // The ack echoes the packet's CRC and the new count of packets received;
                        // the 5 s timeout then restarts.
                        SendAck(BleAckCode.Ok, crcA, RecvIndex);
                        _recvTimer.Change(5000, Timeout.Infinite);
                        if (RecvTotalLength != RecvCurrentLength)
                        {
                            Log.Information($"Total:{RecvTotalLength}, Now:{RecvCurrentLength}, Buffer:{buffer.Count}");
                            continue;
                        }
                        // The assembled data goes to the handler only if its MD5 matches the
                        // header. Either way the state is reset, so the next bytes are parsed as a
                        // new request.
                        var md5 = RecvData.GetBytesMd5();
                        if (md5.SequenceEqual(RecvMd5))
                        {
                            RecvDataHandler(RecvCode, RecvData);
                            ResetRecv("RECV_OK");
                            continue;
                        }
                        SendAck(BleAckCode.Md5Error, crcA, RecvIndex);
                        ResetRecv("RECV_MD5_ERROR: Real:" + Convert.ToHexString(md5) + ", Target:" + Convert.ToHexString(RecvMd5));
                    }
                    catch (Exception e)
                    {
                        if (e.HResult != error.HResult)
                        {
                            error = e;
                            count = 0;
                            Log.Error(e, "[BLE]Process_Error");
                        }
                        // Keeps the counter of consecutive identical errors between 0 and 255.
                        if (++count > 255)
                        {
                            count = 0;
                        }
                    }
                }
            });
            // Sends one frame per pass, with a 500 ms pause after each, and polls every second
            // while the queue is empty.
            Task.Run(async () =>
            {
                while (!_tokenBleMain.IsCancellationRequested)
                {
                    try
                    {
                        if (SendCache.Count == 0)
                        {
                            await Task.Delay(1000, _tokenBleMain);
                            continue;
                        }
                        await SendData();
                        await Task.Delay(500, _tokenBleMain);
                    }
                    catch (OperationCanceledException)
                    {
                        Log.Error("[BLE]Send_Cancelled");
                        _cancelBleSend = new CancellationTokenSource();
                        _tokenBleSend = _cancelBleSend.Token;
                    }
                    catch (Exception e)
                    {
                        Log.Error(e, "[BLE]Send_Error");
                        ResetSend("Send_Error");
                    }
                }
            });
        }

        /// <summary>
        /// Both loops exit once they next check the main token; the port is then closed.
        /// </summary>
        public void Stop()
        {
            _cancelBleMain.Cancel();
            _serialPort.Close();
        }

        /// <summary>
        /// Runs on the serial port's event thread and only copies up to 255 available bytes into
        /// RecvCache, leaving parsing to the loop in Run.
        /// </summary>
        private void SerialPort_BytesReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                var length = _serialPort.Read(ReadBuffer, 0, ReadBuffer.Length);
                if (length == 0)
                {
                    return;
                }
                var data = new byte[length];
                Array.Copy(ReadBuffer, data, length);
                RecvCache.Enqueue(data);
                Log.Information("[BLE]Recv:" + Convert.ToHexString(data));
            }
            catch (Exception ex)
            {
                // A read failure also abandons any upload in progress.
                ResetRecv("RECV_ERROR");
                Log.Error(ex, "[BLE]Recv_Error");
            }
        }

        private void SerialPort_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            Log.Error("[BLE]SP_Error:" + e.EventType);
        }

        /// <summary>
        /// 封装数据，将数据分包发送
        /// </summary>
        /// <param name="data">待发送数据</param>
        /// <returns>发送数据包队列</returns>
        private static List<byte[]> PackageData(byte[] data)
        {
            var list = new List<byte[]>();
            var count = (data.Length + PackageLength - 1) / PackageLength;
            //整包信息
            var md5 = data.GetBytesMd5();
            List<byte> items = [0x01, 0x02, 0x03, 0x04, BleCode.ReadResult, 0x00, ..data.Length.I2B(4, true), ..count.I2B(2, true), ..md5];
            list.Add(items.ToArray());
            //数据分包
            for (var i = 0; i < count; i++)
            {
                var block = new List<byte>();
                var body = data.Skip(i * PackageLength).Take(PackageLength).ToArray();
                var crc = body.CRC16_MODBUS();
                block.AddRange([BleCode.ReadData, 0x00, ..(i + 1).I2B(2, true), ..body, ..crc]);
                list.Add(block.ToArray());
            }
            return list;
        }

        /// <summary>
        /// 发送数据
        /// </summary>
        private async Task SendData()
        {
            if (SendCache.Count == 0)
            {
                _sending = false;
                _sendTimer?.Change(Timeout.Infinite, Timeout.Infinite);
                Log.Information("[BLE]Send_All_Done");
                return;
            }
            await _semaphoreSlim.WaitAsync(_tokenBleSend);
            if (SendCache.TryPeek(out byte[] data))
            {
                _sending = true;
                _serialPort.Write(data, 0, data.Length);
                if (_sendTimer == null)
                {
                    _sendTimer = new Timer(_ =>
                    {
                        ResetSend("Timeout");
                    });
                }
                _sendTimer.Change(10000, Timeout.Infinite);
                // SendTry counts writes since the last Ok ack; once it passes 3, the whole queue
                // is dropped.
                if (++SendTry > 3)
                {
                    ResetSend("Max_Retry");
                }
                Log.Information("[BLE]Send:" + Convert.ToHexString(data));
            }
            else
            {
                // The queue was emptied while waiting, so the slot is handed back for the next
                // send.
                _semaphoreSlim.Release();
            }
        }

        /// <summary>
        /// 发送接收回复
        /// </summary>
        /// <param name="code">回复码</param>
        /// <param name="crc">校验码</param>
        /// <param name="index">包序号</param>
        /// <param name="header">是否整包回复</param>
        private void SendAck(byte code, byte[] crc, int index, bool header = false)
        {
            var invert = header ? BleCode.WriteHeaderAck : BleCode.WriteDataAck;
            var indexBytes = index.I2B(2, true);
            var data = new byte[] { invert, 0x00, indexBytes[1], indexBytes[0], code, 0x00, crc[0], crc[1] };
            Log.Information("[BLE]Ack:" + Convert.ToHexString(data));
            _serialPort.Write(data, 0, data.Length);
        }

        /// <summary>
        /// 重置发送参数
        /// </summary>
        private void ResetSend(string value = "")
        {
            SendTry = 0;
            SendCache.Clear();
            _sending = false;
            _cancelBleSend.Cancel(false);
            Log.Warning("[BLE]Reset_Send:" + (value ?? "Default"));
        }

        /// <summary>
        /// 重置接收参数
        /// </summary>
        private void ResetRecv(string value = "")
        {
            _recvTimer?.Change(Timeout.Infinite, Timeout.Infinite);
            RecvCount = 0;
            RecvIndex = 0;
            RecvTotalLength = 0;
            RecvMd5 = [];
            RecvData = [];
            Log.Warning("[BLE]Reset_Recv:" + (value ?? "Default"));
        }

    }
}
