/*
 * One pooled connection: the socket client plus an in-use flag that ConnectPool sets when handing
 * it out and clears on release.
 */
using FySystem.Net.SimSocket;
using System;

namespace FyCacheClient.Pool
{
    internal class Connect
    {
        internal SimClient Client { get; set; } = null;

        /// <summary>
        /// 是否在使用中
        /// </summary>
        internal bool IsUsed { get; set; } = false;

        /// <summary>
        /// 使用时间
        /// </summary>
        internal DateTime UseTime { get; set; }
    }
}
