using Serilog;
using System.Diagnostics;
using eStation.Common.Data;
using eStation.Common.Enum;

namespace eStation.Common.Helper
{
    public static class BashHelper
    {
        /// <summary>
        /// Runs a program and logs what it prints
        /// </summary>
        public static async Task ExecuteAsync(string cmd, string[] args)
        {
            try
            {
                var info = new ProcessStartInfo(cmd, args)
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                using var process = Process.Start(info)!;
                // Both pipes are read at the same time, before waiting for exit; waiting first can
                // block forever once a pipe buffer fills.
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEndAsync();
                await process.WaitForExitAsync();
                // The exit code only appears in the log; callers get no result either way.
                Log.Information($"[BASH]{cmd} {string.Join(' ', args)}:{process.ExitCode}{Environment.NewLine}{await output}{await error}");
            }
            catch (Exception ex)
            {
                // Failures to start or run are logged, never thrown.
                Log.Error(ex, $"[BASH]{cmd}_ERR");
            }
        }

        public static Task Sync() => ExecuteAsync("sync", Array.Empty<string>());

        public static async Task Reboot()
        {
            DeviceInfo.UpdateStatus(ClientStatus.Reboot);
            // Flushes pending disk writes so files written just before the reboot are kept.
            await Sync();
            await ExecuteAsync("reboot", Array.Empty<string>());
        }

        /// <summary>
        /// The folder is joined to the name as given, so it must end with a separator, e.g.
        /// "/root/update/" + "a.bin".
        /// </summary>
        public static Task Wget(string url, string name, string folder) => ExecuteAsync("wget", new[] { "-O", folder + name, url });

        public static Task Curl(string url) => ExecuteAsync("curl", new[] { "-s", url });
    }
}
