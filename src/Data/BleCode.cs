namespace eStation.Common.Data
{
    /// <summary>
    /// Type bytes of the BLE exchange; the values count down from 0xFF.
    /// </summary>
    public static class BleCode
    {
        /// <summary>
        /// 从商标小票发送至基站
        /// </summary>
        public const byte WriteHeader = 0xff;
        /// <summary>
        /// 从商标小票发送至基站
        /// </summary>
        public const byte WriteHeaderAck = 0xfe;
        /// <summary>
        /// 从商标小票发送至基站
        /// </summary>
        public const byte WriteData = 0xfd;
        /// <summary>
        /// 从商标小票发送至基站
        /// </summary>
        public const byte WriteDataAck = 0xfc;

        /// <summary>
        /// 基站查询最后一次操作信息
        /// </summary>
        public const byte ReadHeader = 0xfb;

        /// <summary>
        /// 基站查询最后一次操作信息
        /// </summary>
        public const byte ReadHeaderAck = 0xf9;

        /// <summary>
        /// 基站提醒FF查询操作结果
        /// </summary>
        public const byte ReadResult = 0xfa;
        /// <summary>
        /// 基站提醒FF查询操作结果
        /// </summary>
        public const byte ReadData = 0xf8;
        /// <summary>
        /// 基站回复FF操作结果
        /// </summary>
        public const byte ReadDataAck = 0xf7;
    }
    /// <summary>
    /// Status byte carried in BLE acknowledgements.
    /// </summary>
    public static class BleAckCode
    {
        /// <summary>
        /// 成功
        /// </summary>
        public const byte Ok = 0x00;
        /// <summary>
        /// 重发
        /// </summary>
        public const byte ReSend = 0x01;
        /// <summary>
        /// 请求超时
        /// </summary>
        public const byte Timeout = 0x02;
        /// <summary>
        /// 请求方MD5错误
        /// </summary>
        public const byte Md5Error = 0x03;
    }
}
