/*
 * Runs one request synchronously. Execute installs a receive handler, sends the packet and blocks
 * on a ManualResetEvent until the handler stores the matching reply in Frame and calls Continue,
 * or until the timeout passes. Replies whose first 16 bytes differ from the request id at packet
 * offset 20 are ignored. A success reply becomes a CommandResponse; an error reply or a timeout is
 * thrown as an exception.
 */
using FySystem.Extension;
using FySystem.Net.SimSocket;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace FyCacheClient
{
    /// <summary>
    /// 命令执行器
    /// </summary>
    internal class CommandExecuter
    {
        /// <summary>
        /// 等待接收完成
        /// </summary>
        private ManualResetEvent _allDone = new ManualResetEvent(false);

        /// <summary>
        /// 返回帧
        /// </summary>
        internal FrameInfo Frame { get; set; } = null;

        /// <summary>
        /// 执行指令
        /// </summary>
        /// <param name="simClient"></param>
        /// <param name="data"></param>
        /// <param name="timeout"></param>
        internal CommandResponse Execute(SimClient simClient, List<byte> data, ushort timeout)
        {
            CommandResponse resp = new CommandResponse();

            try
            {
                //本次请求id, 应答的前16字节
                byte[] requestId = data.GetRange(20, 16).ToArray();

                //回调赋值
                simClient.OnReceive = (SimClient client, FrameInfo frame) =>
                {
                    //只接收本次请求的应答
                    if (!frame.Frame.AsSpan(0, 16).SequenceEqual(requestId))
                        return;

                    Frame = frame;
                    Continue();
                };

                // Frame is cleared and the event reset before sending, so a reply or signal from
                // an earlier call on this same instance cannot end the wait early. BatchSet reuses
                // one instance across all its batches.
                Frame = null;
                _allDone.Reset();

                //发送
                simClient.Send(data, false);

                // Timeout is in seconds, so the default 15 becomes a 15000 ms wait. The return
                // value is ignored; the null check on Frame below decides between a reply and a
                // timeout.
                _allDone.WaitOne(timeout * 1000);

                //接收到
                if (Frame != null)
                {
                    if (Frame.Frame[16] == 0)
                    {
                        resp.Command = new byte[2] { data[17], data[18] };
                        resp.Data = Frame.Frame.ReadBytes(19);
                    }
                    else
                    {
                        // Error replies carry a 4-byte code at offset 17 in machine byte order,
                        // then UTF-8 text from offset 21 to the end, thrown as "code#text".
                        int errorCode = BitConverter.ToInt32(Frame.Frame, 17);
                        string msg = Encoding.UTF8.GetString(Frame.Frame, 21, Frame.Frame.Length - 21);
                        throw new Exception($"{errorCode}#{msg}");
                    }
                }
                else
                {
                    //超时
                    throw new Exception("连接超时~");
                }
            }
            catch (Exception)
            {
                throw;
            }

            return resp;
        }

        internal void Continue()
        {
            try
            {
                _allDone.Set();
            }
            catch (Exception)
            {
                throw;
            }
        }
    }

    internal class CommandResponse
    {
        public byte[] Command { get; internal set; } = null;

        internal byte[] Data { get; set; } = null;
    }
}
