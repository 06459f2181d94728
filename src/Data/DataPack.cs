/*
 * Collects tag tasks for one send and turns them into frames through Protocol.GetTaskFrames. Full
 * caps a pack by task count or total data length, and Add assumes Data is not null.
 */
using eStation.Common.Entity;

namespace eStation.Common.Data;

/// <summary>
/// 数据包
/// </summary>
public class DataPack
{
 public DataFrame[] Frames { get; private set; } = Array.Empty<DataFrame>();

 public List<TagData> Tasks { get; private set; } = new List<TagData>();


 public int Length { get; private set; }

 public bool Full => Tasks.Count >= 69 || Length > 1050620;

 public void Add(TagData task)
 {
  Tasks.Add(task);
  Length += task.Data!.Length;
 }

 public void Clear()
 {
  Tasks.Clear();
  Frames = Array.Empty<DataFrame>();
  Length = 0;
 }

 public void Package()
 {
  Frames = Protocol.GetTaskFrames(Tasks.Select(x => x.Data!).ToList());
 }
}
