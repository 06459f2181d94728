/*
 * MessagePack result of a task on one port; the integer Key attributes fix each field's slot:
 * waiting and sent counts, a message and per-tag results.
 */
using MessagePack;
using static eStation.Common.Helper.JsonHelper;

namespace eStation.Common.Entity
{
    [MessagePackObject]
    public class TaskResult
    {
        [Key(0)]
        public int Port { get; set; }
        [Key(1)]
        public int WaitCount { get; set; }
        [Key(2)]
        public int SendCount { get; set; }
        [Key(3)]
        public string Message { get; set; } = string.Empty;
        [Key(4)]
        public List<TagResult> Tags { get; set; } = new List<TagResult>();
    }
}
