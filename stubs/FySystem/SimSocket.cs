// 替代品: 外部库 FySystem.Net.SimSocket 的替身, 只含 src/ 调用的成员
// 一帧 = 4字节长度N + N字节, 见 ../shared/protocol.md
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace FySystem.Net.SimSocket
{
    /// <summary>
    /// 数据帧
    /// </summary>
    public class FrameInfo
    {
        public byte[] Frame { get; set; }
    }

    /// <summary>
    /// 连接信息
    /// </summary>
    public class SimSocketInfo
    {
        public IPEndPoint RemoteEndPoint { get; set; }
    }

    /// <summary>
    /// TCP客户端
    /// </summary>
    public class SimClient
    {
        private Socket _socket = null;
        private object _sendLock = new object();

        public SimSocketInfo SimSocketInfo { get; private set; }

        /// <summary>
        /// 收到一帧的回调
        /// </summary>
        public Action<SimClient, FrameInfo> OnReceive { get; set; }

        public SimClient(IPAddress ipAddress, int port)
        {
            SimSocketInfo = new SimSocketInfo() { RemoteEndPoint = new IPEndPoint(ipAddress, port) };
        }

        /// <summary>
        /// 连接, 之后在后台线程接收
        /// </summary>
        public void Connect()
        {
            try
            {
                _socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
                _socket.Connect(SimSocketInfo.RemoteEndPoint);

                new Thread(Receive) { IsBackground = true }.Start();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// 发送一帧, isAsync为true时立即返回
        /// </summary>
        public void Send(List<byte> data, bool isAsync)
        {
            try
            {
                byte[] frame = new byte[data.Count + 4];
                BitConverter.GetBytes(data.Count).CopyTo(frame, 0);
                data.CopyTo(frame, 4);

                lock (_sendLock)
                {
                    if (isAsync)
                        _ = _socket.SendAsync(frame, SocketFlags.None);
                    else
                        _socket.Send(frame);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        private void Receive()
        {
            try
            {
                var stream = new NetworkStream(_socket);
                byte[] lenBytes = new byte[4];

                while (true)
                {
                    stream.ReadExactly(lenBytes);
                    byte[] frame = new byte[BitConverter.ToInt32(lenBytes)];
                    stream.ReadExactly(frame);

                    try
                    {
                        OnReceive?.Invoke(this, new FrameInfo() { Frame = frame });
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
                //连接断开
            }
        }
    }
}
