/*
 * Holds the shared queue of tag tasks and the heartbeat and result objects the station reports.
 * Add replaces queued tasks by ID, and PickTask drains the queue round-robin into DataPacks that
 * are already packaged into frames. Add, NeedBroadcast and PickTask take _locker around the queue.
 * GetHeartbeat and ProcessResultList refill one reused instance on each call instead of creating
 * new ones.
 */
using eStation.Common.Entity;
using eStation.Common.Enum;
using Serilog;

namespace eStation.Common.Data;

/// <summary>
/// 数据缓存
/// </summary>
public static class DataCache
{
 private static readonly object _locker = new object();

 private static readonly string TIME_ID = "000000000000";

 /// <summary>
 /// 心跳统计
 /// </summary>
 public static readonly ApHeartbeat Heartbeat = new ApHeartbeat();

 private static readonly TaskResult Result = new TaskResult();

 private static readonly List<TagHeartbeat> TagHeartbeats = new List<TagHeartbeat>();

 /// <summary>
 /// 任务缓存
 /// </summary>
 private static readonly List<TagData> Tasks = new List<TagData>();

 /// <summary>
 /// 任务数
 /// </summary>
 public static int TaskCount => Tasks.Count;

 /// <summary>
 /// 已发送任务数
 /// </summary>
 public static int SendCount { get; private set; }

 /// <summary>
 /// 任务入队
 /// </summary>
 /// <returns>失败任务</returns>
 public static List<TagResult> Add(List<TagData> tags)
 {
  var result = new List<TagResult>();
  lock (_locker)
  {
   // A tag with null Data drops any queued task with its ID and is returned instead of queued;
   // e.g. queue [A,B] and input [B', C with null Data] leave [A,B'] and return C.
   tags.ForEach(x =>
   {
    var index = Tasks.FindIndex(y => y.ID.Equals(x.ID));
    if (index != -1)
     Tasks.RemoveAt(index);
    if (x.Data == null)
     result.Add(new TagResult
     {
      TagId = x.ID,
      Token = x.Token
     });
   });
   // This removes the null-Data entries from the caller's own list before the rest are appended.
   tags.RemoveAll(x => x.Data == null);
   Tasks.AddRange(tags);
  }

  return result;
 }

 /// <summary>
 /// Reading this removes one queued task whose ID equals TIME_ID, so each such task makes it true
 /// once.
 /// </summary>
 public static bool NeedBroadcast
 {
  get
  {
   lock (_locker)
   {
    var index = Tasks.FindIndex(x => x.ID.Equals(TIME_ID));
    if (index == -1)
     return false;
    Tasks.RemoveAt(index);
    return true;
   }
  }
 }

 /// <summary>
 /// Every call overwrites and returns the same Result instance.
 /// </summary>
 public static TaskResult ProcessResultList(int count, int port, List<TagResult> result)
 {
  Result.Port = port;
  Result.SendCount = count;
  Result.WaitCount = TaskCount;
  Result.Tags = result;
  Log.Information($"[{port}]Return:{result.Count},Sending:{SendCount},Now:{TaskCount}.");
  return Result;
 }

 public static void ProcessHeartbeat(int port, TagHeartbeat heartbeat)
 {
  // Only the first heartbeat per TagId is kept until ClearHeartbeat.
  var index = TagHeartbeats.FindIndex(x => x.TagId == heartbeat.TagId);
  if (index == -1)
   TagHeartbeats.Add(heartbeat);
 }

 public static List<DataPack> PickTask(int count)
 {
  var index = 0;
  var pack = new List<DataPack>();
  lock (_locker)
  {
   for (var i = 0; i < count; i++)
    pack.Add(new DataPack());
   while (Tasks.Count > 0)
   {
    if (pack.All(x => x.Full))
     break;
    // The index advances before use, so with count 3 the tasks go to packs 1, 2, 0, 1 and so on.
    // With count 0 the empty pack list counts as all full, and nothing is taken.
    if (++index >= count)
     index = 0;
    if (pack[index].Full) continue;
    pack[index].Add(Tasks[0]);
    Tasks.RemoveAt(0);
   }

   foreach (var pk in pack)
    pk.Package();
  }

  return pack;
 }

 public static ApHeartbeat GetHeartbeat(ApInfo info, int sendCount)
 {
  Heartbeat.ApVersion = info.ApVersion;
  Heartbeat.ModVersion = info.ModVersion;
  Heartbeat.WaitCount = TaskCount;
  Heartbeat.SendCount = sendCount;
  // This assigns the TagHeartbeats list itself, so ClearHeartbeat empties the collected heartbeats
  // through Heartbeat.Tags.
  Heartbeat.Tags = TagHeartbeats;
  return Heartbeat;
 }

 public static void ClearHeartbeat()
 {
  Heartbeat.Tags.Clear();
 }

 public static void UpdateHeartbeat(ApInfo info)
 {
  Heartbeat.Id = info.ID;
  Heartbeat.ApVersion = info.ApVersion;
  Heartbeat.ModVersion = info.ModVersion;
 }

 public static void UpdateMessage(MessageCode code, string msgEx = "")
 {
  Heartbeat.Message = code;
  Heartbeat.MessageEx = msgEx;
  DeviceInfo.UpdateMessage(code.ToString());
 }

 public static void UpdateSendCount(int count) => SendCount = count;
}
