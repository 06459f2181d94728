using eStation.Common.Data;
using eStation.Common.Entity;
using Xunit;

namespace eStation.Tests;

public class DataCacheTests
{
    public DataCacheTests()
    {
        // DataCache is static and shared between tests, so the queue is drained first.
        while (DataCache.TaskCount > 0)
            DataCache.PickTask(1);
    }

    static TagData Tag(string id, int token = 1, int size = 1) => new() { ID = id, Token = token, Data = new byte[size] };

    [Fact]
    public void AddReplacesQueuedIdAndNullDataCancels()
    {
        DataCache.Add(new List<TagData> { Tag("A"), Tag("B") });
        DataCache.Add(new List<TagData> { Tag("A", 2) });
        var cancelled = DataCache.Add(new List<TagData> { new() { ID = "B", Token = 7 } });
        Assert.Equal(("B", 7), (cancelled.Single().TagId, cancelled[0].Token));
        var tasks = DataCache.PickTask(1).Single().Tasks;
        Assert.Equal(("A", 2), (tasks.Single().ID, tasks[0].Token));
    }

    [Fact]
    public void PickTaskDealsRoundRobinFromSecondPackAndStopsAtFull()
    {
        DataCache.Add(Enumerable.Range(0, 5).Select(x => Tag("T" + x)).ToList());
        var packs = DataCache.PickTask(2);
        Assert.Equal(new[] { "T1", "T3" }, packs[0].Tasks.Select(x => x.ID));
        Assert.Equal(new[] { "T0", "T2", "T4" }, packs[1].Tasks.Select(x => x.ID));
        // Data[9..] holds a pack's trailing bytes, here compared with the expected pair.
        Assert.Equal(new byte[] { 0, 3 }, packs[1].Frames[0].Data[9..]);

        DataCache.Add(Enumerable.Range(0, 70).Select(x => Tag("F" + x)).ToList());
        // 70 tags queued, one pack takes 69, one stays queued.
        Assert.Equal(69, DataCache.PickTask(1)[0].Tasks.Count);
        Assert.Equal(1, DataCache.TaskCount);

        DataCache.Add(new List<TagData> { Tag("L0", size: 1050621), Tag("L1") });
        // The large L0 goes in after F69 and fills the pack, so L1 stays queued.
        Assert.Equal(new[] { "F69", "L0" }, DataCache.PickTask(1)[0].Tasks.Select(x => x.ID));
        Assert.Equal(1, DataCache.TaskCount);
    }

    [Fact]
    public void NeedBroadcastConsumesTheTimeMarker()
    {
        // The all-zero ID tag only sets the broadcast flag and is not queued as a task; reading
        // NeedBroadcast clears it.
        DataCache.Add(new List<TagData> { Tag("000000000000"), Tag("A") });
        Assert.True(DataCache.NeedBroadcast);
        Assert.False(DataCache.NeedBroadcast);
        Assert.Equal("A", DataCache.PickTask(1)[0].Tasks.Single().ID);
    }
}
