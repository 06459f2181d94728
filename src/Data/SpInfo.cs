/*
 * Describes one serial port by name, number, a second number stored as Rest and a DataType flag.
 * Version starts empty until DeviceInfo.UpdateModVersion sets it.
 */
namespace eStation.Common.Data;

public class SpInfo
{
 public int Port { get; private set; }
 public int Rest { get; private set; }

 public string Name { get; private set; }
 public bool DataType { get; private set; }

 public string Version { get; private set; } = string.Empty;

 public SpInfo(string name, int port, int rest = 0, bool type = false)
 {
  Name = name;
  Port = port;
  Rest = rest;
  DataType = type;
 }

 public void SetVersion(string version)
 {
  Version = version;
 }
}
