/*
 * Handles over-the-air updates. OTA_V1 and OTA_V2 use wget to download a package into
 * /root/update/ for the access point or /root/firmware/ otherwise, check its MD5 over at most
 * three attempts, confirm by requesting ConfirmUrl and reboot only for access point packages. The
 * OTA_MOD overloads turn a module image into frames, push them through serial port controllers and
 * reboot. OTA_ESL sends firmware or pre-update frames to tags in batches of 100 through the first
 * open port. IsInFolder checks each file name so it cannot resolve outside its target folder.
 */
using eStation.Common.Data;
using eStation.Common.Entity;
using eStation.Common.Enum;
using eStation.Common.Helper;
using Serilog;
using System.Text.Json;
using static eStation.Common.Helper.DeviceHelper;

namespace eStation.Common.Dummy
{
    public static class DummyOTA
    {
        public async static Task OTA_V1(OTAData ota)
        {
            try
            {
                Log.Information($"[OTA]{JsonSerializer.Serialize(ota, Constants.OptionDisplay)}");

                // A missing MD5 is rejected before any download.
                if (string.IsNullOrEmpty(ota.MD5))
                {
                    Log.Warning("Invalid_OTA_Data");
                    return;
                }
                int count = 0;
                bool success = false;
                // Types 0 and 1 both count as access point packages here, unlike OTA_V2, where
                // only type 0 does.
                bool isAp = ota.Type < 2;
                string folder = isAp ? "/root/update/" : "/root/firmware/";
                if (!IsInFolder(folder, ota.Name))
                {
                    Log.Warning("Invalid_OTA_Data");
                    return;
                }
                string file = folder + ota.Name;
                // Downloads and hashes at most three times: count runs 0, 1, 2 and the loop stops
                // early on a match, so a mismatch followed by a match ends with count 2.
                do
                {
                    Log.Information($"[Dummy]Try to download:({count})");
                    await BashHelper.Wget(ota.DownloadUrl, ota.Name, folder);
                    string md5 = GetFileMd5(file);
                    success = md5 == ota.MD5;
                    if (!success)
                    {
                        Log.Warning($"MD5_ERR:{ota.MD5},{md5}");
                    }
                    count++;
                }
                while (!success && count < 3);
                if (!success)
                {
                    Log.Error("[Dummy]OTA_Download_Failed");
                    return;
                }
                Log.Information("Firmware_Download_OK");
                // ConfirmUrl is requested only after a verified download; non-access-point
                // packages stay in /root/firmware/ with no reboot.
                await BashHelper.Curl(ota.ConfirmUrl);
                if (isAp)
                {
                    await BashHelper.Reboot();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "OTA_ERROR");
            }
        }

        public async static Task OTA_V2(OTADataV2 ota)
        {
            try
            {
                Log.Information($"[OTA]{JsonSerializer.Serialize(ota)}");

                if (string.IsNullOrEmpty(ota.MD5))
                {
                    Log.Warning("Invalid_OTA_Data");
                    return;
                }
                int count = 0;
                bool success = false;
                // Only type 0 goes to /root/update/ and reboots; every other type goes to
                // /root/firmware/.
                bool isAp = ota.Type == 0;
                string folder = isAp ? "/root/update/" : "/root/firmware/";
                if (!IsInFolder(folder, ota.Name))
                {
                    Log.Warning("Invalid_OTA_Data");
                    return;
                }
                string file = folder + ota.Name;
                do
                {
                    Log.Information($"[OTA]Try_Download({count}):{ota.DownloadUrl}");
                    await BashHelper.Wget(ota.DownloadUrl, ota.Name, folder);
                    string md5 = DeviceHelper.GetFileMd5(file);
                    success = md5 == ota.MD5;
                    if (!success)
                    {
                        Log.Warning($"[OTA]MD5_ERR:{ota.MD5},{md5}");
                    }
                    count++;
                }
                while (!success && count < 3);
                if (!success)
                {
                    Log.Error("[OTA]Download_Failed");
                    return;
                }
                Log.Information("[OTA]Download_OK");
                await BashHelper.Curl(ota.ConfirmUrl);
                if (isAp)
                {
                    await BashHelper.Reboot();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[OTA]OTA_ERR");
            }
        }

        public async static Task OTA_MOD(string path, List<Controller.SPDataController> sps)
        {
            try
            {
                // Frames are built once from the image, and each port gets a new list holding the
                // same frames.
                byte[] datas = await File.ReadAllBytesAsync(path);
                List<DataFrame> frames = Protocol.MOD_OTA(datas);
                foreach (var sp in sps)
                {
                    // A port that is not open ends the whole call: earlier ports are already
                    // updated, but the file is not removed and no reboot happens.
                    if (!sp.Status.Equals(SPStatus.Open))
                    {
                        Log.Warning($"SP_OTA_ERR:{sp.Port},{sp.Status}");
                        return;
                    }
                    await sp.OTA(new List<DataFrame>(frames));
                }
                // Removes /root/estation/MOD_SEND.bin, a fixed path that does not depend on the
                // path argument, then reboots.
                await BashHelper.ExecuteAsync("rm", new string[] { "/root/estation/MOD_SEND.bin" });
                await BashHelper.Reboot();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "OTA_MOD_ERR");
            }
        }

        public async static Task OTA_MOD(string path, Controller.SpRecvController sp)
        {
            try
            {
                byte[] datas = await File.ReadAllBytesAsync(path);
                List<DataFrame> frames = Protocol.MOD_OTA(datas);
                // When the port is not open, the method returns without removing the file or
                // rebooting.
                if (!sp.Status.Equals(SPStatus.Open))
                {
                    Log.Warning($"SP_OTA_ERR:{sp.Port},{sp.Status}");
                    return;
                }
                await sp.OTA(new List<DataFrame>(frames));
                await BashHelper.ExecuteAsync("rm", new string[] { "/root/estation/MOD_SEND.bin" });
                await BashHelper.Reboot();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "OTA_MOD_ERR");
            }
        }

        /// <summary>
        /// ESL OTA
        /// </summary>
        /// <param name="ota"></param>
        /// <param name="sps"></param>
        /// <param name="callback"></param>
        /// <returns></returns>
        public async static Task OTA_ESL(OTATask ota, List<Controller.SPDataController> sps, Action<MessageCode, string> callback)
        {
            int index = 0;
            int round = 0;
            try
            {
                Log.Information($"OTA_ESL Start.");
                // Any pending task in DataCache makes the call report Busy and return.
                if (DataCache.TaskCount > 0)
                {
                    callback(MessageCode.Busy, string.Empty);
                    Log.Warning($"OTA_ESL Failed: Task busy.");
                    return;
                }

                string firmware = "/root/firmware/" + ota.Firmware;
                if (!IsInFolder("/root/firmware/", ota.Firmware) || !File.Exists(firmware))
                {
                    callback(MessageCode.Invalid_OTA, string.Empty);
                    Log.Warning($"OTA_ESL Failed: Missing firmware {firmware}.");
                    return;
                }
                index = 0;
                // round is the batch count rounded up: 250 tags give (250+99)/100 = 3 batches of
                // 100, 100 and 50, and an empty list gives 0, so the call returns without invoking
                // callback.
                round = (ota.TagIDList.Length + 99) / 100;
                List<string> tags = ota.TagIDList.ToList();
                while (index < round)
                {
                    var items = tags.Skip(index * 100).Take(100).ToArray();
                    if (!items.Any())
                    {
                        Log.Information($"OTA_ESL All done.");
                        return;
                    }
                    // With no open port the same batch is tried again every two seconds, since
                    // index advances only when frames are sent.
                    var sp = sps.FirstOrDefault(x => x.Status == SPStatus.Open);
                    if (sp == null)
                    {
                        await Task.Delay(TimeSpan.FromSeconds(2));
                        continue;
                    }
                    List<DataFrame> frames = null;
                    // Type 1 reads the firmware again for each batch and builds full update
                    // frames; other types build pre-update frames from the tag IDs alone.
                    if (ota.Type == 1)
                    {
                        var datas = File.ReadAllBytes(firmware);
                        frames = Protocol.ESL_OTA(items, datas);
                    }
                    else
                    {
                        frames = Protocol.ESL_PreOTA(items);
                    }
                    // The Task.Run is awaited, so batches go out one after another; index is
                    // raised before sending, so the log shows a 1-based batch number.
                    await Task.Run(async () =>
                    {
                        index++;
                        await sp.OTA(frames);
                        Log.Information($"[{sp.Port}]OTA_ESL Stage:{ota.Type},Index:{index},Count:{items.Count()}");
                    });
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "OTA_MOD_ERR");
            }
        }

        /// <summary>
        /// Accepts only names that resolve strictly below folder: fw.bin passes, while ../x and an
        /// absolute /etc/x resolve elsewhere and fail, and a name resolving to the folder itself
        /// fails the length check.
        /// </summary>
        private static bool IsInFolder(string folder, string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }
            string baseDir = Path.GetFullPath(folder);
            // The trailing separator stops a sibling such as /root/firmware2 from passing the
            // prefix test.
            if (!baseDir.EndsWith(Path.DirectorySeparatorChar))
            {
                baseDir += Path.DirectorySeparatorChar;
            }
            string full = Path.GetFullPath(Path.Combine(baseDir, name));
            return full.Length > baseDir.Length && full.StartsWith(baseDir, StringComparison.Ordinal);
        }
    }
}
