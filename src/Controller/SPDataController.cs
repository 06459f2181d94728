/*
 * Drives one data port. Work writes a DataPack's frames and arms a one-shot timer. Received text
 * passes from the DataReceived handler through RecvCache into DataRead's StringBuilder, which cuts
 * frames made of six '$' characters and a doubled code character, then passes tag results back
 * through RecieveTagResultHandler. Status goes from Open to Working in Work, and back to Open
 * through Done once the task list is empty, or through Reset, which the timer and reset or timeout
 * replies trigger. _lock keeps Work, reply handling and Reset from touching Data at once. Done
 * also turns an OTA status back into Open.
 */
using eStation.Common.Data;
using eStation.Common.Entity;
using eStation.Common.Enum;
using System.Collections.Concurrent;
using System.IO.Ports;
using System.Text;

namespace eStation.Common.Controller
{
    /// <summary>
    /// 数据服务
    /// </summary>
    public class SPDataController : SPController
    {
        public delegate void RecieveTagsResultEvent(int port, List<TagResult> data);

        /// <summary>
        /// 串口等待数据的总数量
        /// </summary>
        public int Count { get { return this.Data.Tasks.Count; } }

        /// <summary>
        /// Created disarmed; Work arms it per frame, and Done or Reset disarms it. On expiry
        /// TimeOut runs on a thread-pool thread.
        /// </summary>
        private System.Threading.Timer _timer;
        /// <summary>
        /// Only serialises the handler's enqueue; RecvCache is itself safe for DataRead's dequeue.
        /// </summary>
        private readonly System.Threading.Semaphore _semaphore = new(1, 1);
        /// <summary>
        /// Holds text chunks exactly as ReadExisting returned them; one chunk may hold part of a
        /// frame or several frames, and DataRead joins them.
        /// </summary>
        private readonly ConcurrentQueue<string> RecvCache = new();
        /// <summary>
        /// Held while Work sets the batch and while a reply or Reset reads and clears it, so the timer,
        /// the reader and Work take turns.
        /// </summary>
        private readonly object _lock = new();

        /// <summary>
        /// The current batch: Work replaces it, and a data or version reply or a clearing Reset
        /// empties it. Done frees the port only when its Tasks are empty.
        /// </summary>
        private DataPack Data;
        public RecieveTagsResultEvent RecieveTagResultHandler;

        public SPDataController(SpInfo info, RecieveTagsResultEvent result, RecieveModVersionEvent version, int baudRate = 115200, Parity parity = Parity.None, int dataBits = 8, StopBits stopBits = StopBits.One) : base(info, version, baudRate, parity, dataBits, stopBits)
        {
            _timer = new System.Threading.Timer(TimeOut, null, Timeout.Infinite, Timeout.Infinite);
            RecieveTagResultHandler = result;
            Data = new DataPack();
        }

        protected override void BindSerialProt()
        {
            _serialPort.DataReceived += SerialPort_StringReceived;
            _serialPort.ErrorReceived += SerialPort_ErrorReceived;
        }

        protected override void ProcessData()
        {
            // DataRead loops forever, so the reader lives as long as this object.
            Task.Run(async () => await DataRead());
        }

        /// <summary>
        /// Returns true once every frame is written, not when replies arrive; results come later
        /// through the handler.
        /// </summary>
        public async Task<bool> Work(DataPack data)
        {
            try
            {
                if (Status != SPStatus.Open)
                {
                    Serilog.Log.Warning("SP_BUSY:" + Status.ToString());
                    return false;
                }
                lock (_lock)
                {
                    this.Data = data;
                    Status = SPStatus.Working;
                }
                foreach (var frame in data.Frames)
                {
                    _serialPort.Write(frame.Data, 0, frame.Data.Length);
                    // Each frame with a Timeout re-arms the timer, so the deadline counts from the
                    // last such frame; Timeout 5 gives 5000 ms.
                    if (frame.Timeout > 0) { _timer.Change(frame.Timeout * 1000, Timeout.Infinite); }
                    // WaitTime is taken as milliseconds between frames.
                    if (frame.WaitTime > 0) { await Task.Delay(frame.WaitTime); }
                    Serilog.Log.Information($"[{Port}]Send:{Convert.ToHexString(frame.Data)}");
                }
                return true;
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, $"[{Port}Work_Error.");
                // Error blocks further Work calls until Reset sets Open again.
                Status = SPStatus.Error;
                return false;
            }
        }
        /// <summary>
        /// After an OTA frame this only puts the status back to Open; otherwise it logs, and once the
        /// batch is empty it disarms the timer and puts the status back to Open.
        /// </summary>
        internal void Done(string message = "Done")
        {
            if (Status == SPStatus.OTA) { Status = SPStatus.Open; return; }
            Serilog.Log.Information($"[{Port}]{message}.");
            lock (_lock)
            {
                // With tasks still pending, an OK reply only logs, and the port stays Working
                // until a data reply, a reset or the timer.
                if (this.Data.Tasks.Count == 0) { _timer.Change(Timeout.Infinite, Timeout.Infinite); Status = SPStatus.Open; }
            }
        }
        protected override void TimeOut(object value)
        {
            // The timer passes a null state; a timeout reports every pending tag back through
            // Reset.
            Reset("APP_TIMEOUT", true);
        }
        /// <summary>
        /// Runs under _lock, so the result handler is called while the lock is held. With clear and
        /// tasks pending, each task goes back as a TagResult holding only its ID and Token;
        /// otherwise only a log line is written. The timer is disarmed and Status becomes Open in
        /// both cases.
        /// </summary>
        public void Reset(string reason, bool clear = false)
        {
            lock (_lock)
            {
                _timer.Change(Timeout.Infinite, Timeout.Infinite);
                if (clear && this.Data.Tasks.Count > 0)
                {
                    var result = new List<TagResult>();
                    foreach (var tag in this.Data.Tasks)
                    {
                        result.Add(new TagResult { TagId = tag.ID, Token = tag.Token });
                    }
                    Serilog.Log.Warning($"[{Port}]Reset. FReturn:{result.Count},{reason}.");
                    RecieveTagResultHandler.Invoke(Port, result);
                    this.Data.Clear();
                }
                else
                {
                    Serilog.Log.Information($"[{Port}]Reset,{reason}");
                }
                Status = SPStatus.Open;
            }
        }
        private void SerialPort_StringReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                // The 100 ms pause lets more of a burst arrive, so ReadExisting takes it in one
                // chunk.
                System.Threading.Thread.Sleep(100);
                _semaphore.WaitOne();
                RecvCache.Enqueue(_serialPort.ReadExisting());
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "RECV_ERROR");
            }
            finally
            {
                _semaphore.Release();
            }
        }
        /// <summary>
        /// Handles at most one frame per pass. A partial frame makes it continue, and with no new
        /// input it sleeps 100 ms before trying again.
        /// </summary>
        private async Task DataRead()
        {
            var buffer = new StringBuilder();
            // The buffer's length after the last dequeue: it waits only while no bytes came and the
            // last pass took nothing from the buffer.
            var seen = 0;
            while (true)
            {
                try
                {
                    if (RecvCache.Count == 0 && buffer.Length == seen) { await Task.Delay(TimeSpan.FromMilliseconds(100)); continue; }

                    while (RecvCache.TryDequeue(out string? value))
                    {
                        if (string.IsNullOrEmpty(value) == false)
                            buffer.Append(value);
                    }
                    seen = buffer.Length;

                    if (buffer.Length == 0) { await Task.Delay(TimeSpan.FromMilliseconds(50)); continue; }

                    // Drops noise before the next '$', so parsing always starts at a possible
                    // header.
                    while (buffer.Length > 0 && buffer[0] != '$')
                    {
                        buffer.Remove(0, 1);
                    }
                    if (buffer.Length < 8) { continue; }

                    // A header is six '$' and then the same code character twice, such as
                    // "$$$$$$##". Anything else drops 8 characters, and the next pass looks for a
                    // '$' again.
                    if (buffer[1] != '$' || buffer[2] != '$' || buffer[3] != '$' || buffer[4] != '$' || buffer[5] != '$' || buffer[6] != buffer[7])
                    {
                        buffer.Remove(0, 8);
                        continue;
                    }

                    // Codes that are not listed map to Error; no branch below handles Error, so
                    // only the 8 chars of the frame are dropped.
                    var remove = 8;
                    var result = buffer[7] switch
                    {
                        '#' => SPResult.OK,
                        'T' => SPResult.Timeout,
                        'K' => SPResult.OK,
                        'H' => SPResult.OK,
                        'P' => SPResult.Reset,
                        'R' => SPResult.Reset,
                        'X' => SPResult.Data,
                        'Y' => SPResult.Data,
                        'Z' => SPResult.Version,
                        'V' => SPResult.Version,
                        _ => SPResult.Error
                    };

                    if (result == SPResult.Data || result == SPResult.Version)
                    {
                        // Data and version frames carry a six-hex-digit payload length at index 8
                        // and the payload from index 14. For example, "$$$$$$XX00000A" followed by
                        // 10 characters gives take 10 and remove 24.
                        if (buffer.Length < 14) { continue; }
                        var str = new char[6];
                        buffer.CopyTo(8, str, 6);
                        // A non-hex length throws, and the catch below clears the whole buffer.
                        int take = int.Parse(new string(str), System.Globalization.NumberStyles.HexNumber);

                        // An incomplete payload leaves the buffer untouched until more text
                        // arrives.
                        if (buffer.Length < take + 14) { continue; }
                        remove = take + 14;
                        var chars = new char[take];
                        buffer.CopyTo(14, chars, take);
                        lock (_lock)
                        {
                            if (result == SPResult.Data)
                            {
                                var rList = Protocol.GetTagResult(new string(chars));
                                // When the module reports fewer results than there are pending
                                // tasks, each task with no result matching both ID and Token is
                                // added with just those two values, so every pending task appears
                                // in the list.
                                if (rList.Count < Data.Tasks.Count)
                                {
                                    foreach (var tag in Data.Tasks)
                                    {
                                        if (rList.FindIndex(x => x.TagId.Equals(tag.ID) && x.Token.Equals(tag.Token)) == -1)
                                            rList.Add(new TagResult { TagId = tag.ID, Token = tag.Token });
                                    }
                                }
                                RecieveTagResultHandler?.Invoke(Port, rList);
                            }
                            else if (VersionFlag)
                            {
                                var mValue = Protocol.GetModVersion(Port, new string(chars));
                                if (mValue != null)
                                    RecieveModVersionHandler?.Invoke(Port, mValue.Version);
                                VersionFlag = false;
                            }
                            // Clearing first lets Done see an empty task list and set Open; Done
                            // takes _lock again on the same thread, which lock allows.
                            Data.Clear();
                            Done();
                        }
                    }
                    else if (result == SPResult.OK)
                    {
                        // An OK reply also serves as the OTA acknowledgement that sets Status back
                        // to Open.
                        Done();
                    }
                    else if (result == SPResult.Reset)
                    {
                        // Both reset codes and the timeout code report all pending tags back and
                        // free the port.
                        Reset("RR", true);
                    }
                    else if (result == SPResult.Timeout)
                    {
                        Reset("PORT_TIME_OUT", true);
                    }
                    // Only this frame is dropped; the bytes of a following frame wait for the next
                    // pass.
                    buffer.Remove(0, remove);
                }
                catch (Exception ex)
                {
                    // Clearing drops any partial frame, so parsing starts fresh with the next
                    // input.
                    Serilog.Log.Error(ex, $"[{Port}]READ_ERROR");
                    buffer.Clear();
                }
            }
        }

    }
}
