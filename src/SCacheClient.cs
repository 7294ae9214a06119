/*
 * Public client for the cache server, offering key/value commands on a selected db and topic
 * publish/subscribe. Construction computes the auth bytes and takes one pooled connection as a
 * dedicated listener, whose OnReceive stays bound to OnSubscribeReceived; Subscribe and
 * UnSubscribe send on it. Every other command takes its own connection from ConnectPool, builds a
 * packet with PackageCreater, runs it through CommandExecuter (or AsyncCommandExecuter for the
 * Begin methods) and releases the connection. The listener stays marked in use until Dispose, so
 * the pool never hands it to a command and its handler is not replaced.
 */
using FyCacheClient.Msg;
using FyCacheClient.Pool;
using FySystem.Extension;
using FySystem.IO;
using FySystem.Net.SimSocket;
using FySystem.Secure;
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace FyCacheClient
{
    /// <summary>
    /// 缓存客户端
    /// </summary>
    public class SCacheClient : IDisposable
    {
        /// <summary>
        /// 当前库名
        /// </summary>
        public string DB { get; private set; } = "db0";
        /// <summary>
        /// ip地址
        /// </summary>
        public IPAddress IpAddress { get; set; }
        /// <summary>
        /// 端口
        /// </summary>
        public int Port { get; set; }
        /// <summary>
        /// 用户名
        /// </summary>
        public string User { get; private set; }
        /// <summary>
        /// 密码
        /// </summary>
        public string Password { get; private set; }
        /// <summary>
        /// 当前库索引
        /// </summary>
        public ushort DbIndex { get; private set; }
        /// <summary>
        /// 超时设置, 单位秒
        /// </summary>
        public ushort Timeout { get; set; } = 15;
        /// <summary>
        /// 客户端标识
        /// </summary>
        public byte[] ClientId { get; private set; } = Guid.NewGuid().ToByteArray();

        //默认端口
        private const int DEFAULT_PORT = 21000;

        //授权字节
        private byte[] _byteAuth;

        /// <summary>
        /// The listener connection from Init. It is held until Dispose and stays marked in use the
        /// whole time.
        /// </summary>
        private Connect _connect = null;
        /// <summary>
        /// Maps each topic to its callback. Subscribe fills it and the receive path reads it, so
        /// every access takes a lock on it. Keys are matched against the subscribe topic carried in
        /// a pushed frame, not the publish topic.
        /// </summary>
        private Dictionary<string, Action<SubscribeMessage>> _subscribes = new Dictionary<string, Action<SubscribeMessage>>();

        public SCacheClient(string username, string password)
        {
            try
            {
                Init(IPAddress.Parse("127.0.0.1"), DEFAULT_PORT, username, password);
            }
            catch (Exception)
            {
                throw;
            }
        }

        public SCacheClient(IPAddress ipAddress, string username, string password)
        {
            try
            {
                Init(ipAddress, DEFAULT_PORT, username, password);
            }
            catch (Exception)
            {
                throw;
            }
        }

        public SCacheClient(int port, string username, string password)
        {
            try
            {
                Init(IPAddress.Parse("127.0.0.1"), port, username, password);
            }
            catch (Exception)
            {
                throw;
            }
        }

        public SCacheClient(IPAddress iPAddress, int port, string username, string password)
        {
            try
            {
                Init(iPAddress, port, username, password);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="ipAddress"></param>
        /// <param name="port"></param>
        /// <param name="username"></param>
        /// <param name="password"></param>
        private void Init(IPAddress ipAddress, int port, string username, string password)
        {
            try
            {
                IpAddress = ipAddress;
                Port = port;
                User = username;
                Password = password;

                // The auth bytes are computed from User + Password joined with nothing between
                // them, so "u" and "p" give the input "up". They open every packet this client
                // builds.
                _byteAuth = MD5.MD5EncryptB(User + Password);

                _connect = ConnectPool.GetFreeConnect(IpAddress, Port);
                // This handler stays bound for the client's lifetime and sees every frame on the
                // listener, including the acknowledgement of each subscribe.
                _connect.Client.OnReceive = OnSubscribeReceived;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// 接收订阅数据包
        /// publishTopic 2字节 + string
        /// subscribeTopic 2字节 + string
        /// clientid 2字节 + 字节数组
        /// message 剩余字节
        /// </summary>
        /// <param name="simClient"></param>
        /// <param name="frame"></param>
        private void OnSubscribeReceived(SimClient simClient, FrameInfo frame)
        {
            try
            {
                // Only success frames are parsed. Error frames, and any exception raised while
                // parsing, are dropped without reaching the caller.
                if (frame.Frame[16] == 0)
                {
                    byte[] cmd = frame.Frame.ReadBytes(17, 2);

                    //订阅成功的标志
                    if (cmd[0] == 255 && cmd[1] == 0)
                        return;

                    //解析出需要后续解析的部分
                    ushort topicLen = BitConverter.ToUInt16(frame.Frame.ReadBytes(19, 2));
                    // The body from byte 19 holds three length-prefixed fields and then the
                    // message. For a publish topic "ab", the length at 19–20 is 2, the topic is
                    // bytes 21–22, and len becomes 23, where the subscribe topic's 2-byte length
                    // starts.
                    string publishTopic = Encoding.UTF8.GetString(frame.Frame.ReadBytes(21, topicLen));
                    int len = 21 + topicLen;
                    topicLen = BitConverter.ToUInt16(frame.Frame.ReadBytes(len, 2));
                    len += 2;
                    string subscribeTopic = Encoding.UTF8.GetString(frame.Frame.ReadBytes(len, topicLen));
                    len += topicLen;

                    ushort clientIdLen = BitConverter.ToUInt16(frame.Frame.ReadBytes(len, 2));
                    len += 2;
                    var clientId = frame.Frame.ReadBytes(len, clientIdLen);
                    len += clientIdLen;

                    byte[] message = frame.Frame.ReadBytes(len);

                    //订阅属性中包含这个订阅则回调数据
                    Action<SubscribeMessage> receiveCallback = null;
                    lock (_subscribes)
                    {
                        // The callback runs after the lock is released, so a slow callback does
                        // not hold up Subscribe or UnSubscribe. A topic removed in the meantime
                        // finds no entry, and the push is dropped.
                        _subscribes.TryGetValue(subscribeTopic, out receiveCallback);
                    }

                    if (receiveCallback != null)
                    {
                        receiveCallback(new SubscribeMessage()
                        {
                            ClientId = clientId,
                            SubscribeTopic = subscribeTopic,
                            PublishTopic = publishTopic,
                            Message = message
                        });
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// 切换库
        /// </summary>
        /// <param name="dbIndex"></param>
        public void UseDb(ushort dbIndex)
        {
            try
            {
                // Only 0–9 are accepted. DB and DbIndex change together, so 3 gives "db3" and puts
                // index 3 into every later packet.
                if (dbIndex > 9)
                    throw new Exception("dbIndex只能从0到9");

                DB = $"db{dbIndex}";
                DbIndex = dbIndex;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns the reply body read as a 4-byte int in machine byte order. The connection is
        /// released in finally even when Execute throws, and FreeConnect returns at once on null if
        /// GetFreeConnect failed.
        /// </summary>
        public int Set(string key, CSon data)
        {
            int result = -1;
            Connect connect = null;

            try
            {
                byte[] requestId = null;
                var senData = PackageCreater.PackSet(ref _byteAuth, key, DbIndex, data, ref requestId);

                connect = ConnectPool.GetFreeConnect(IpAddress, Port);

                CommandExecuter commandExecuter = new CommandExecuter();
                var resp = commandExecuter.Execute(connect.Client, senData, Timeout);

                result = BitConverter.ToInt32(resp.Data);
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                ConnectPool.FreeConnect(connect);
            }

            return result;
        }

        public int BatchSet(string csonKey, List<CSon> datas)
        {
            int result = -1;
            Connect connect = null;

            try
            {
                // The chunk loop below needs at least one item; with none, endIndex would become
                // -1.
                if (datas.IsNullOrEmpty())
                    throw new Exception("datas为空~");

                connect = ConnectPool.GetFreeConnect(IpAddress, Port);

                CommandExecuter commandExecuter = new CommandExecuter();
                // result sums the int carried by each batch's reply.
                result = 0;

                //1批量保存100条
                //拆分块
                int startIndex = 0;
                int endIndex = 0;
                while (true)
                {
                    // Batches are inclusive index ranges, with the last end clamped to Count - 1.
                    // For 250 items they are 0–100 (101 items), 101–200 and 201–249; a single item
                    // gives one batch, 0–0.
                    endIndex += 100;
                    endIndex = endIndex >= datas.Count? datas.Count - 1 : endIndex;

                    byte[] requestId = null;
                    var senData = PackageCreater.PackBatchSet(ref _byteAuth, DbIndex, csonKey, 
                        datas, startIndex, endIndex, ref requestId);

                    // All batches share one connection and one executer. Each Execute rebinds the
                    // handler to the new request id, so a late reply to an earlier batch is
                    // ignored. An exception stops the loop, and nothing here undoes batches
                    // already sent.
                    var resp = commandExecuter.Execute(connect.Client, senData, Timeout);
                    result += BitConverter.ToInt32(resp.Data);

                    //直到限制最后一位退出
                    if (endIndex >= datas.Count - 1)
                        break;

                    startIndex = endIndex + 1;
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                ConnectPool.FreeConnect(connect);
            }

            return result;
        }

        /// <summary>
        /// Returns once the packet is sent. The callback later gets the reply's int, or -1 for an
        /// error reply or a body shorter than 4 bytes. The connection is released inside the reply
        /// handler, so it stays in use until a matching reply arrives, and exceptions thrown by the
        /// callback are swallowed.
        /// </summary>
        public void BeginSet(string key, CSon data, Action<int> callback)
        {
            try
            {
                byte[] requestId = null;
                var senData = PackageCreater.PackSet(ref _byteAuth, key, DbIndex, data, ref requestId);

                var freeConnect = ConnectPool.GetFreeConnect(IpAddress, Port);

                AsyncCommandExecuter.Execute(freeConnect, senData, (conn, response) =>
                {
                    try
                    {
                        if (callback != null)
                        {
                            //出错或数据不足4字节时为-1
                            int result = response.Data != null && response.Data.Length >= 4 ? BitConverter.ToInt32(response.Data) : -1;
                            callback(result);
                        }
                        
                    }
                    catch
                    {
                    }
                    finally
                    {
                        ConnectPool.FreeConnect(conn);
                    }
                    return;
                });
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Same flow as BeginSet, but the body is the raw byte array, copied into the packet
        /// unchanged.
        /// </summary>
        public void BeginSetB(string key, byte[] data, Action<int> callback)
        {
            try
            {
                byte[] requestId = null;
                var senData = PackageCreater.PackSet(ref _byteAuth, key, DbIndex, ref data, ref requestId);

                var freeConnect = ConnectPool.GetFreeConnect(IpAddress, Port);

                AsyncCommandExecuter.Execute(freeConnect, senData, (conn, response) =>
                {
                    try
                    {
                        if (callback != null)
                        {
                            //出错或数据不足4字节时为-1
                            int result = response.Data != null && response.Data.Length >= 4 ? BitConverter.ToInt32(response.Data) : -1;
                            callback(result);
                        }
                        
                    }
                    catch
                    {
                    }
                    finally
                    {
                        ConnectPool.FreeConnect(conn);
                    }
                    return;
                });

            }
            catch (Exception)
            {
                throw;
            }
        }

        public CSon Get(string key)
        {
            CSon result = null;
            Connect connect = null;

            try
            {
                byte[] requestId = null;
                var senData = PackageCreater.PackGet(ref _byteAuth, key, DbIndex, ref requestId);

                connect = ConnectPool.GetFreeConnect(IpAddress, Port);

                CommandExecuter commandExecuter = new CommandExecuter();
                var resp = commandExecuter.Execute(connect.Client, senData, Timeout);

                // A null body yields null. Otherwise the whole body is parsed as one CSon starting
                // at offset 0.
                if (resp.Data == null)
                    return result;

                int index = 0;
                result = CSon.Parse(resp.Data.AsSpan(), ref index, resp.Data.Length);
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                ConnectPool.FreeConnect(connect);
            }

            return result;
        }

        public bool Delete(string key)
        {
            bool result = false;
            Connect connect = null;

            try
            {
                byte[] requestId = null;
                var senData = PackageCreater.PackDelete(ref _byteAuth, key, DbIndex, ref requestId);

                connect = ConnectPool.GetFreeConnect(IpAddress, Port);

                CommandExecuter commandExecuter = new CommandExecuter();
                var resp = commandExecuter.Execute(connect.Client, senData, Timeout);

                // Delete and IsExist read only the first body byte: 1 means true and any other
                // value false.
                result = resp.Data[0] == 1 ? true : false;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                ConnectPool.FreeConnect(connect);
            }

            return result;
        }

        public bool IsExist(string key)
        {
            bool result = false;
            Connect connect = null;

            try
            {
                byte[] requestId = null;
                var senData = PackageCreater.PackIsExist(ref _byteAuth, key, DbIndex, ref requestId);

                connect = ConnectPool.GetFreeConnect(IpAddress, Port);

                CommandExecuter commandExecuter = new CommandExecuter();
                var resp = commandExecuter.Execute(connect.Client, senData, Timeout);

                if (resp.Data == null)
                    return result;

                result = resp.Data[0] == 1 ? true : false;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                ConnectPool.FreeConnect(connect);
            }

            return result;
        }

        /// <summary>
        /// 订阅
        /// </summary>
        /// <param name="topic"></param>
        /// <param name="receiveCallback"></param>
        public void Subscribe(string topic, Action<SubscribeMessage> receiveCallback)
        {
            try
            {
                // The callback is registered before the subscribe packet is sent, so a push
                // arriving right after the acknowledgement already finds it. A topic already
                // present throws, and nothing is sent.
                lock(_subscribes)
                {
                    if(_subscribes.ContainsKey(topic))
                    {
                        throw new Exception("同名主题已订阅~");
                    }

                    _subscribes.Add(topic, receiveCallback);
                }

                //包装数据
                var senData = PackageCreater.PackSubscribe(ref _byteAuth, topic);

                //需要长期监听，这里单独连接发送
                _connect.Client.Send(senData, true);
            }
            catch (Exception)
            {
                throw;
            }
        }

        public int Publish(string topic, string message)
        {
            try
            {
                // Sends the UTF-8 bytes of message through the byte[] overload.
                return Publish(topic, Encoding.UTF8.GetBytes(message));
            }
            catch (Exception)
            {
                throw;
            }
        }

        public int Publish(string topic, byte[] message)
        {
            int result = -1;
            Connect connect = null;

            try
            {
                byte[] requestId = null;
                // ClientId is one GUID fixed for this client instance and goes into every publish.
                // It fills the same field that OnSubscribeReceived parses into
                // SubscribeMessage.ClientId.
                var senData = PackageCreater.PackPublish(ref _byteAuth, topic, this.ClientId, message, ref requestId);

                connect = ConnectPool.GetFreeConnect(IpAddress, Port);

                CommandExecuter commandExecuter = new CommandExecuter();
                var resp = commandExecuter.Execute(connect.Client, senData, Timeout);

                if (resp.Data == null)
                    return result;

                // The reply body is read as a 4-byte int; a null body leaves the result at -1.
                result = BitConverter.ToInt32(resp.Data);
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                ConnectPool.FreeConnect(connect);
            }

            return result;
        }

        public void UnSubscribe(string topic)
        {
            try
            {
                // The callback is removed before the packet is sent, so pushes still in flight for
                // this topic find no entry and are dropped. An unknown topic is not an error, and
                // the packet is still sent.
                lock (_subscribes)
                {
                    if (_subscribes.ContainsKey(topic))
                    {
                        _subscribes.Remove(topic);
                    }
                }

                //包装数据
                var senData = PackageCreater.PackUnSubscribe(ref _byteAuth, topic);

                //需要长期监听，这里单独连接发送
                _connect.Client.Send(senData, true);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// 获取服务端版本
        /// </summary>
        public string GetServerVer()
        {
            string result = string.Empty;
            Connect connect = null;

            try
            {
                byte[] requestId = null;
                var senData = PackageCreater.PackServerVer(ref _byteAuth, DbIndex, ref requestId);

                connect = ConnectPool.GetFreeConnect(IpAddress, Port);

                CommandExecuter commandExecuter = new CommandExecuter();
                var resp = commandExecuter.Execute(connect.Client, senData, Timeout);

                if (resp.Data == null)
                    return result;

                // The whole reply body is the version text in UTF-8; a null body gives an empty
                // string.
                result = Encoding.UTF8.GetString(resp.Data);
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                ConnectPool.FreeConnect(connect);
            }

            return result;
        }

        public void Dispose()
        {
            try
            {
                // Releasing the listener clears its OnReceive, so subscription callbacks stop
                // firing. It also returns the listener to the pool, where any client can reuse it.
                if(_connect != null)
                {
                    ConnectPool.FreeConnect(_connect);
                }
                
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
