using eStation.Common.Data;
using eStation.Common.Entity;
using eStation.Common.Enum;
using Serilog;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace eStation.Common.Helper
{
    public static class DeviceHelper
    {
        /// <summary>
        /// Reads a file into T, or gives a new T where it is missing or unreadable
        /// </summary>
        public static T TryGet<T>(string path, bool encrypted) where T : new()
        {
            try
            {
                if (File.Exists(path))
                {
                    // JSON that reads as null also gives a new T.
                    return encrypted ? EncryptHelper.Decrypt<T>(File.ReadAllBytes(path))
                        : JsonSerializer.Deserialize<T>(File.ReadAllText(path), Constants.OptionConvert) ?? new T();
                }
                Log.Warning($"FILE_NOT_FOUND:{path}");
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"FILE_READ_ERR:{path}");
            }
            // Missing and unreadable files both end up here, so callers cannot tell them apart.
            return new T();
        }

        /// <summary>
        /// The saved device info, or a new one saved to Dummy.dll, with the run-time fields filled in
        /// </summary>
        public static ApInfo InitDevice(APType type, ApConfig config)
        {
            var nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(x => x.Name == DeviceInfo.Network);
            // A temp copy, when present, is read instead of the main file.
            var info = TryGet<ApInfo>(File.Exists(DeviceInfo.TempDummyPath) ? DeviceInfo.TempDummyPath : DeviceInfo.DummyPath, true);
            // An empty ID means nothing usable was read; a new identity is made from the interface
            // MAC.
            if (string.IsNullOrEmpty(info.ID))
            {
                // Without the named interface, the MAC is six zero bytes.
                var mac = nic?.GetPhysicalAddress().GetAddressBytes() ?? new byte[6];
                info = new ApInfo
                {
                    ID = Convert.ToHexString(mac),
                    MAC = string.Join(':', mac.Select(x => x.ToString("x2"))),
                    FirstTime = DateTimeOffset.Now.ToUnixTimeSeconds()
                };
                // Only the new identity is saved, and always to DummyPath; the run-time fields
                // below are filled in again on every start.
                File.WriteAllBytes(DeviceInfo.DummyPath, EncryptHelper.Encrypt(info));
                Log.Information($"NEW_DEVICE:{info.ID}");
            }
            var drive = new DriveInfo("/");
            info.ApType = type;
            info.ApVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? string.Empty;
            // The first IPv4 address of the interface, or "" when there is none.
            info.IP = nic?.GetIPProperties().UnicastAddresses.FirstOrDefault(x => x.Address.AddressFamily == AddressFamily.InterNetwork)?.Address.ToString() ?? string.Empty;
            // Bytes to MiB: 8 GiB gives 8192.
            info.DiskSize = (int)(drive.TotalSize >> 20);
            info.FreeSpace = (int)(drive.AvailableFreeSpace >> 20);
            return info;
        }

        /// <summary>
        /// The file's MD5 in lowercase hex, or "" where it is missing
        /// </summary>
        public static string GetFileMd5(string path)
        {
            // A missing file gives "" rather than throwing; other IO errors still throw.
            if (!File.Exists(path))
            {
                return string.Empty;
            }
            using var stream = File.OpenRead(path);
            return Convert.ToHexStringLower(MD5.HashData(stream));
        }
    }
}
