/*
 * Sends one request on a pooled connection without blocking and passes the matching reply to a
 * callback. It reads the request id from packet bytes 20–35 and replaces the connection's
 * OnReceive with a filter on that id. The send comes only after that, so no reply can arrive
 * before the handler is bound.
 */
using FyCacheClient.Pool;
using FySystem.Extension;
using FySystem.Net.SimSocket;
using System;
using System.Collections.Generic;

namespace FyCacheClient
{
    /// <summary>
    /// 异步命令执行器
    /// </summary>
    internal class AsyncCommandExecuter
    {
        internal static void Execute(Connect connect, List<byte> data, Action<Connect,CommandResponse> callback)
        {
            try
            {
                //本次请求id, 应答的前16字节
                byte[] requestId = data.GetRange(20, 16).ToArray();

                connect.Client.OnReceive = (simClient, frame) =>
                {
                    //只接收本次请求的应答
                    if (!frame.Frame.AsSpan(0, 16).SequenceEqual(requestId))
                        return;

                    CommandResponse resp = new CommandResponse();

                    // Byte 16 of a reply is the status; only 0 fills Data, taking every byte from
                    // offset 19 to the end.
                    if (frame.Frame[16] == 0)
                    {
                        resp.Command = new byte[2] { data[17], data[18] };
                        resp.Data = frame.Frame.ReadBytes(19);
                    }

                    //出错时Data为空, 照样回调
                    callback(connect, resp);
                };

                connect.Client.Send(data, false);
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
