/*
 * Port state; only Open lets Work and OTA start sending.
 */
namespace eStation.Common.Enum
{
    /// <summary>
    /// 串口状态
    /// </summary>
    public enum SPStatus
    {
        Init,
        Open,
        Working,
        OTA,
        Error
    }
}
