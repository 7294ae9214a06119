namespace FyCacheClient.Msg
{
    /// <summary>
    /// 订阅接收到的主题
    /// </summary>
    public class SubscribeMessage
    {
        /// <summary>
        /// 发布主题
        /// </summary>
        public string PublishTopic { get; set; }
        /// <summary>
        /// 订阅主题
        /// </summary>
        internal string SubscribeTopic { get; set; }
        /// <summary>
        /// 发布方clientid
        /// </summary>
        public byte[] ClientId { get; set; }
        /// <summary>
        /// 消息数据
        /// </summary>
        public byte[] Message { get; set; }
    }
}
