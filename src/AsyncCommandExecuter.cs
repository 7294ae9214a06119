using FyCacheClient.Pool;
using FySystem.Extension;
using FySystem.Net.SimSocket;
using System;
using System.Collections.Generic;
using System.Text;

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
                connect.Client.OnReceive = (simClient, frame) =>
                {
                    CommandResponse resp = new CommandResponse();

                    if (frame.Frame[16] == 0)
                    {
                        resp.Command = new byte[2] { data[17], data[18] };
                        resp.Data = frame.Frame.ReadBytes(19);
                    }
                    else
                    {
                        int errorCode = BitConverter.ToInt32(frame.Frame, 17);
                        string msg = Encoding.UTF8.GetString(frame.Frame, 21, frame.Frame.Length - 21);
                        throw new Exception($"{errorCode}#{msg}");
                    }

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
