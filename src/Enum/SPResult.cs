/*
 * Internal reply codes that the two readers map from frame characters or bytes. Wakeup and Shell
 * get no mapping there, and Unknow marks an unrecognised binary frame.
 */
namespace eStation.Common.Enum
{
    /// <summary>
    /// SP返回代码
    /// <para>OK:操作完成</para>
    /// <para>Data:数据</para>
    /// <para>Error:错误</para>
    /// <para>Heartbeat:心跳</para>
    /// <para>Reset:标签请求数据超时</para>
    /// <para>Timeout:软件请求物理码超时</para>
    /// <para>Shell:MIUA/MIUB</para>
    /// <para>Wakeup:AteApp模块</para>
    /// </summary>
    internal enum SPResult
    {
        OK = 0x00,
        Timeout = 0x01,
        Wakeup = 0x02,
        Reset = 0x03,
        Data = 0x04,
        Heartbeat = 0x05,
        Shell = 0x06,
        Error = 0x07,
        Version = 0X08,
        Unknow = 0x09
    }
}
