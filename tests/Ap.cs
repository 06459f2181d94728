using System.Diagnostics;
using System.Text.Json.Nodes;
using eStation.Common.Data;
using eStation.Common.Entity;
using eStation.Common.Enum;

namespace eStation.Tests;

/// <summary>
/// The AP program started inside stubs/device.sh, with the server stand-in on 127.0.0.1:1883 and
/// the peers of its serial ports.
/// </summary>
public sealed class Ap : IAsyncDisposable
{
    /// <summary>
    /// Set by device.sh; without it, first use of this class throws.
    /// </summary>
    public static readonly string Run = Environment.GetEnvironmentVariable("RUN")
        ?? throw new InvalidOperationException("run the tests inside stubs/device.sh");
    /// <summary>
    /// Shared by all tests, so each port file is opened once and keeps one reader thread for the
    /// whole run.
    /// </summary>
    static readonly Dictionary<string, Peer> Peers = new();

    public Broker Broker { get; private set; } = null!;
    readonly List<(string Topic, ClientCode Code, object? Body)> _messages = new();
    Process _process = null!;
    string _type = "";

    /// <summary>Lays the device as new, with the given heartbeat in seconds.</summary>
    public static void Reset(int heartbeat = 2)
    {
        // Keeps only the Default.json files in /root/estation and empties the watchdog, update and
        // firmware folders.
        foreach (var file in Directory.GetFiles("/root/estation").Where(x => !x.EndsWith("Default.json"))
                     .Concat(new[] { "/root/watchdog", "/root/update", "/root/firmware" }.SelectMany(Directory.GetFiles)))
            File.Delete(file);
        var config = JsonNode.Parse(File.ReadAllText("/root/estation/appsettings.Default.json"))!;
        config["Heartbeat"] = heartbeat;
        File.WriteAllText("/root/estation/appsettings.json", config.ToJsonString());
        File.Copy("/etc/network/interfaces.default", "/etc/network/interfaces", true);
        File.Copy("/etc/ntp.conf.default", "/etc/ntp.conf", true);
        File.WriteAllText("/sys/class/gpio/gpio63/value", "1");
        File.WriteAllText("/sys/class/gpio/gpio3/value", "1");
    }

    /// <summary>Starts the AP, on a device laid as new unless fresh is false.</summary>
    public static async Task<Ap> Start(string type, bool fresh = true)
    {
        if (fresh)
            Reset();
        foreach (var log in Directory.GetFiles("/root/logs"))
            File.Delete(log);
        // Truncated so each test sees only its own IPC and reboot entries.
        File.WriteAllText(Path.Combine(Run, "ipc.log"), "");
        File.WriteAllText(Path.Combine(Run, "reboot.log"), "");
        // Drops bytes left over from earlier tests.
        foreach (var name in Directory.GetFileSystemEntries(Path.Combine(Run, "ports")).Select(Path.GetFileName))
            Port(name!).Clear();
        var ap = new Ap { _type = type };
        // The broker is up before the AP starts, so the AP's first connect attempt finds it
        // instead of waiting for the 5-second retry.
        await ap.StartBroker();
        ap._process = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "eStation"), type))!;
        return ap;
    }

    public async Task StartBroker()
    {
        Broker = new Broker(1883);
        // Called on broker threads, so the list is locked here and in All.
        Broker.Received += (topic, code, body) => { lock (_messages) _messages.Add((topic, code, body)); };
        await Broker.StartAsync();
    }

    /// <summary>The bodies of the messages of that code so far.</summary>
    public List<T> All<T>(ClientCode code)
    {
        lock (_messages)
            return _messages.Where(x => x.Code == code).Select(x => (T)x.Body!).ToList();
    }

    /// <summary>The first message of that code whose body matches, waiting for it.</summary>
    public async Task<T> WaitFor<T>(ClientCode code, Func<T, bool>? match = null, int seconds = 20)
    {
        T? found = default;
        // A missing match means any message of that code counts. found is compared with null, so T
        // should be a reference type.
        await Until(() => (found = All<T>(code).FirstOrDefault(x => match?.Invoke(x) ?? true)) != null, seconds, $"no {code} message");
        return found!;
    }

    /// <summary>The Register message, once the AP has opened its serial ports and asked their versions.</summary>
    public async Task<ApReportFull> Registered()
    {
        var register = await WaitFor<ApReportFull>(ClientCode.Register);
        // Register can arrive before the ports are opened, so for AP05 the wait also covers the
        // version query on each of its four ports.
        if (_type.StartsWith("AP05"))
            foreach (var name in new[] { "sWK0", "sWK1", "S0", "S4" })
                await Port(name).WaitFor(Protocol.CMD_VER_B);
        return register;
    }

    public Task Send<T>(string id, ServerCode code, T body) => Broker.Publish($"/estation/{id}/recv", code, body);

    public static async Task Until(Func<bool> condition, int seconds = 20, string what = "condition")
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (!condition())
        {
            // Polls every 100 ms and throws only once the deadline has passed with the condition
            // still false.
            if (DateTime.Now > end) throw new TimeoutException(what);
            await Task.Delay(100);
        }
    }

    public static string Text(string path) => File.Exists(path) ? File.ReadAllText(path) : "";

    /// <summary>
    /// Opened with ReadWrite sharing, so logs the AP is still writing can be read.
    /// </summary>
    public static string Logs() => string.Concat(Directory.GetFiles("/root/logs").Select(x =>
        new StreamReader(new FileStream(x, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)).ReadToEnd()));

    public static Peer Port(string name)
    {
        lock (Peers)
        {
            if (!Peers.TryGetValue(name, out var peer))
                Peers[name] = peer = new Peer(Path.Combine(Run, "ports", name));
            return peer;
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Kills the whole process tree, not just the top process.
        _process.Kill(true);
        await _process.WaitForExitAsync();
        await Broker.DisposeAsync();
    }

    /// <summary>The other end of a serial port: what the AP writes piles up here until taken.</summary>
    public sealed class Peer
    {
        readonly FileStream _stream;
        readonly List<byte> _data = new();

        public Peer(string path)
        {
            // A buffer size of 0 turns off FileStream buffering, so writes reach the port at once
            // and reads return whatever has arrived.
            _stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 0);
            // A background thread, so it does not keep the test process alive.
            new Thread(() =>
            {
                var buffer = new byte[4096];
                while (true)
                {
                    var count = _stream.Read(buffer);
                    lock (_data) _data.AddRange(buffer[..count]);
                }
            }) { IsBackground = true }.Start();
        }

        public byte[] Data { get { lock (_data) return _data.ToArray(); } }

        public void Clear() { lock (_data) _data.Clear(); }

        public void Write(byte[] data) => _stream.Write(data);

        public void Write(string text) => Write(System.Text.Encoding.ASCII.GetBytes(text));

        /// <summary>Waits until the bytes hold the sequence, and gives its index.</summary>
        public async Task<int> WaitFor(byte[] sequence, int seconds = 20)
        {
            var index = -1;
            // Searches everything since the last Clear, so bytes that arrived before the call also
            // count.
            await Until(() => (index = Data.AsSpan().IndexOf(sequence)) >= 0, seconds, "no " + Convert.ToHexString(sequence));
            return index;
        }
    }
}
