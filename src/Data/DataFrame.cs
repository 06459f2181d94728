/*
 * Immutable block of bytes to send, with a wait time of 50 and a timeout of -1 unless given.
 */
namespace eStation.Common.Data;

public class DataFrame
{
 public readonly byte[] Data;
 public readonly int WaitTime;
 public readonly int Timeout;

 public DataFrame(byte[] data, int waitTime = 50, int timeout = -1)
 {
  Data = data;
  WaitTime = waitTime;
  Timeout = timeout;
 }
};
