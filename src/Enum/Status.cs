/*
 * Plain enums for client state, message codes, server codes and monitored events. Explicit values
 * fix each message and server code's number, so reordering members does not change it. ServerCode
 * jumps from 0x07 to 0x10 and ends at 0xff, while ClientStatus and DogName number from zero.
 */
using System;

namespace eStation.Common.Enum
{
    public enum ClientStatus
    {
        Init,
        Connect,
        Disconnect,
        Sending,
        BleConfig,
        Reset,
        Reboot,
        ErrorSp,
        ErrorNetwork,
        HeartbeatEb,
        HeartbeatEr,
    }
    public enum MessageCode
    {
        Ok = 0x00,
        Idle = 0x01,
        Result = 0x02,
        Heartbeat = 0x03,
        ModError = 0x04,
        AppEror = 0x05,
        Busy = 0x06,
        MaxLimit = 0x07,
        Invalid_Task_ESL = 0x08,
        Invalid_Task_DSL = 0x09,
        Invalid_Config = 0x0A,
        Invalid_OTA = 0x0B,
        Invalid_Firmware = 0x0C
    }
    public enum ServerCode
    {
        OK = 0x00,//成功
        BasicData = 0x01,//基础数据
        Data = 0x02,//标签更新数据
        Configure = 0x03,//配置更新
        Download = 0x04,//文件下载
        OTA = 0x05,//基站OTA检查
        OTA_ESL = 0x06,//标签OTA检查
        Time = 0x07,//时间同步
        DataV2 = 0x10,//Tag update data
        Error = 0xff,//请求出错
    }
    /// <summary>
    /// 监控事件
    /// </summary>
    public enum DogName
    {
        Network, Task, Heartbeat
    }
}
