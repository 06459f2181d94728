namespace eStation.Common.Enum
{
    /// <summary>
    /// The codes skip no values from 0x00 to 0x05; the V2 codes follow the older ones.
    /// </summary>
    public enum ClientCode
    {
        Register = 0x0,//注册
        Report = 0x01,//汇报
        Result = 0x02,//返回结果
        Heartbeat = 0x03,//心跳汇报
        HeartbeatV2 = 0x04,//心跳汇报
        RegisterV2 = 0x05,//注册
        Error = 0xff,//出错
    }
}
