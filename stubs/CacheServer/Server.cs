// 替代品: 缓存服务端的替身, 按 ../shared/protocol.md 应答
// 10个内存库, 发布订阅只按主题全名匹配
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace CacheServer
{
    /// <summary>
    /// 缓存服务端
    /// </summary>
    public class Server
    {
        /// <summary>
        /// 服务端版本
        /// </summary>
        public const string VERSION = "1.0.0";

        /// <summary>
        /// 授权失败的错误码
        /// </summary>
        public const int AUTH_ERROR = 401;

        private TcpListener _listener;
        private byte[] _byteAuth;
        private Dictionary<string, byte[]>[] _dbs = new Dictionary<string, byte[]>[10];
        private Dictionary<string, List<NetworkStream>> _subscribes = new Dictionary<string, List<NetworkStream>>();
        private List<Socket> _clients = new List<Socket>();

        /// <summary>
        /// 监听端口
        /// </summary>
        public int Port
        {
            get { return ((IPEndPoint)_listener.LocalEndpoint).Port; }
        }

        public Server(int port, string user, string password)
        {
            _byteAuth = MD5.HashData(Encoding.UTF8.GetBytes(user + password));
            _listener = new TcpListener(IPAddress.Loopback, port);

            for (var i = 0; i < _dbs.Length; i++)
                _dbs[i] = new Dictionary<string, byte[]>();
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Stop();

            lock (_clients)
            {
                foreach (var client in _clients)
                    client.Close();
            }
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    var socket = _listener.AcceptSocket();
                    lock (_clients)
                        _clients.Add(socket);

                    new Thread(() => Serve(socket)) { IsBackground = true }.Start();
                }
            }
            catch
            {
                //停止监听
            }
        }

        /// <summary>
        /// 一个连接: 逐帧读取并应答
        /// </summary>
        private void Serve(Socket socket)
        {
            var stream = new NetworkStream(socket);

            try
            {
                byte[] lenBytes = new byte[4];
                while (true)
                {
                    stream.ReadExactly(lenBytes);
                    byte[] frame = new byte[BitConverter.ToInt32(lenBytes)];
                    stream.ReadExactly(frame);

                    var reply = Handle(stream, frame);
                    if (reply != null)
                        Write(stream, reply);
                }
            }
            catch
            {
                //连接断开
            }
            finally
            {
                lock (_subscribes)
                {
                    foreach (var streams in _subscribes.Values)
                        streams.Remove(stream);
                }
                socket.Close();
            }
        }

        /// <summary>
        /// 写一帧, 同一连接的写不交错
        /// </summary>
        public static void Write(NetworkStream stream, byte[] data)
        {
            byte[] frame = new byte[data.Length + 4];
            BitConverter.GetBytes(data.Length).CopyTo(frame, 0);
            data.CopyTo(frame, 4);

            lock (stream)
                stream.Write(frame);
        }

        /// <summary>
        /// 处理请求, 返回应答, 不应答时返回null
        /// </summary>
        private byte[] Handle(NetworkStream stream, byte[] frame)
        {
            byte[] requestId = frame[20..36];
            byte[] cmd = frame[38..40];
            byte[] body = frame[40..];

            try
            {
                if (!frame.AsSpan(0, 16).SequenceEqual(_byteAuth))
                    return Error(requestId, AUTH_ERROR, "用户名或密码错误~");

                var db = _dbs[BitConverter.ToUInt16(frame, 36)];
                string key = Encoding.UTF8.GetString(body);

                switch ((cmd[0], cmd[1]))
                {
                    case (0, 0):
                        {
                            int keyLen = BitConverter.ToUInt16(body, 0);
                            lock (db)
                                db[Encoding.UTF8.GetString(body, 2, keyLen)] = body[(2 + keyLen)..];
                            return Reply(requestId, cmd, BitConverter.GetBytes(1));
                        }
                    case (0, 1):
                        lock (db)
                            return Reply(requestId, cmd, db.GetValueOrDefault(key, new byte[0]));
                    case (0, 2):
                        lock (db)
                            return Reply(requestId, cmd, new byte[] { db.ContainsKey(key) ? (byte)1 : (byte)0 });
                    case (0, 3):
                        lock (db)
                            return Reply(requestId, cmd, new byte[] { db.Remove(key) ? (byte)1 : (byte)0 });
                    case (0, 4):
                        int count = 0;
                        lock (db)
                        {
                            //2字节key长度 + key + 4字节value长度 + value
                            for (int index = 0; index < body.Length; count++)
                            {
                                int keyLen = BitConverter.ToUInt16(body, index);
                                key = Encoding.UTF8.GetString(body, index + 2, keyLen);
                                index += 2 + keyLen;
                                int valueLen = BitConverter.ToInt32(body, index);
                                index += 4;
                                db[key] = body[index..(index + valueLen)];
                                index += valueLen;
                            }
                        }
                        return Reply(requestId, cmd, BitConverter.GetBytes(count));
                    case (255, 0):
                        lock (_subscribes)
                        {
                            if (!_subscribes.ContainsKey(key))
                                _subscribes[key] = new List<NetworkStream>();
                            if (!_subscribes[key].Contains(stream))
                                _subscribes[key].Add(stream);
                        }
                        return Reply(requestId, cmd, new byte[0]);
                    case (255, 1):
                        return Reply(requestId, cmd, BitConverter.GetBytes(Publish(requestId, body)));
                    case (255, 2):
                        lock (_subscribes)
                        {
                            if (_subscribes.ContainsKey(key))
                                _subscribes[key].Remove(stream);
                        }
                        return null;
                    case (255, 255):
                        return Reply(requestId, cmd, Encoding.UTF8.GetBytes(VERSION));
                    default:
                        throw new Exception("未知命令~");
                }
            }
            catch (Exception ex)
            {
                return Error(requestId, 500, ex.Message);
            }
        }

        /// <summary>
        /// 推送给订阅该主题的连接, 返回推送数
        /// </summary>
        private int Publish(byte[] requestId, byte[] body)
        {
            int topicLen = BitConverter.ToUInt16(body, 0);
            string topic = Encoding.UTF8.GetString(body, 2, topicLen);

            //发布主题 + 订阅主题(全名匹配, 同一文本) + clientid + 消息
            var push = new List<byte>(body[0..(2 + topicLen)]);
            push.AddRange(body);

            List<NetworkStream> streams;
            lock (_subscribes)
                streams = _subscribes.TryGetValue(topic, out var list) ? list.ToList() : new List<NetworkStream>();

            foreach (var stream in streams)
                Write(stream, Reply(requestId, new byte[] { 255, 1 }, push.ToArray()));

            return streams.Count;
        }

        public static byte[] Reply(byte[] requestId, byte[] cmd, byte[] body)
        {
            return requestId.Concat(new byte[] { 0 }).Concat(cmd).Concat(body).ToArray();
        }

        private static byte[] Error(byte[] requestId, int code, string msg)
        {
            return requestId.Concat(new byte[] { 1 }).Concat(BitConverter.GetBytes(code)).Concat(Encoding.UTF8.GetBytes(msg)).ToArray();
        }
    }
}
