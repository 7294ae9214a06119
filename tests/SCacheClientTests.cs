/*
 * Exercises each public operation of SCacheClient against the in-process Server stub. xUnit builds
 * a new instance of this class for every test, so each test gets its own server with empty
 * databases and its own client. Dispose closes the client before stopping the server. Tests that
 * must control the wire or count connections use a bare TcpListener instead, reading raw frames
 * with ReadFrame and answering with Server.Write and Server.Reply.
 */
using CacheServer;
using FyCacheClient;
using FyCacheClient.Msg;
using FySystem.IO;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace FyCacheClient.Tests
{
    /// <summary>
    /// SCacheClient的每个功能, 对进程内的服务端替身
    /// </summary>
    public class SCacheClientTests : IDisposable
    {
        private const string USER = "admin";
        private const string PASSWORD = "secret";

        /// <summary>
        /// Port 0 lets the OS pick a free port; the Port property reads the real one from the
        /// listener once Start has run.
        /// </summary>
        private Server _server = new Server(0, USER, PASSWORD);
        private SCacheClient _client;

        public SCacheClientTests()
        {
            _server.Start();
            _client = new SCacheClient(_server.Port, USER, PASSWORD);
        }

        public void Dispose()
        {
            _client.Dispose();
            _server.Stop();
        }

        private static CSon Item(string field, string value)
        {
            var item = new CSon();
            item[field] = new CSon() { StringValue = value };
            return item;
        }

        [Fact]
        public void ConnectAndAuthenticate()
        {
            using var client = new SCacheClient(_server.Port, USER, "wrong");

            // The stub compares the first 16 bytes of each frame with MD5(user + password) and
            // answers a mismatch with error 401; the client is expected to throw with the code,
            // '#', then the server text as its message.
            var ex = Assert.Throws<Exception>(() => client.Set("a", Item("name", "Tom")));
            Assert.Equal($"{Server.AUTH_ERROR}#用户名或密码错误~", ex.Message);

            //同一地址的另一个IPAddress实例取用池中空闲连接
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                new SCacheClient(IPAddress.Parse("127.0.0.1"), port, USER, PASSWORD).Dispose();
                new SCacheClient(IPAddress.Parse("127.0.0.1"), port, USER, PASSWORD).Dispose();
                // Exactly one connection is accepted and none is left pending, so the second
                // client opened no new socket.
                listener.AcceptSocket();
                Assert.False(listener.Pending());
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void SetAndGet()
        {
            Assert.Equal(1, _client.Set("a", Item("name", "Tom")));
            Assert.Equal(1, _client.Set("b", Item("name", "Ann")));

            Assert.Equal("Tom", _client.Get("a")["name"].StringValue);
            Assert.Equal("Ann", _client.Get("b")["name"].StringValue);
            // For an unknown key the stub answers with an empty body, which the client is expected
            // to turn into null.
            Assert.Null(_client.Get("missing"));
        }

        [Fact]
        public void BatchSetStoresEveryChunk()
        {
            var items = new List<CSon>();
            for (var i = 0; i < 150; i++)
                items.Add(Item("id", $"k{i}"));

            Assert.Equal(150, _client.BatchSet("id", items));
            Assert.Equal("k0", _client.Get("k0")["id"].StringValue);
            Assert.Equal("k149", _client.Get("k149")["id"].StringValue);
            // An empty list is expected to throw rather than return 0.
            Assert.Throws<Exception>(() => _client.BatchSet("id", new List<CSon>()));
        }

        [Fact]
        public async Task BeginSetAndBeginSetBCallBack()
        {
            var set = new TaskCompletionSource<int>();
            _client.BeginSet("a", Item("name", "Tom"), set.SetResult);
            // WaitAsync bounds the wait to 5 seconds, so a callback that never runs fails the test
            // instead of hanging it.
            Assert.Equal(1, await set.Task.WaitAsync(TimeSpan.FromSeconds(5)));
            Assert.Equal("Tom", _client.Get("a")["name"].StringValue);

            var bytes = new List<byte>();
            Item("name", "Ann").ToBytesList(ref bytes);
            var setB = new TaskCompletionSource<int>();
            _client.BeginSetB("b", bytes.ToArray(), setB.SetResult);
            Assert.Equal(1, await setB.Task.WaitAsync(TimeSpan.FromSeconds(5)));
            Assert.Equal("Ann", _client.Get("b")["name"].StringValue);

            //服务端出错时回调得到-1
            using var wrong = new SCacheClient(_server.Port, USER, "wrong");
            var failed = new TaskCompletionSource<int>();
            wrong.BeginSet("c", Item("name", "Tom"), failed.SetResult);
            Assert.Equal(-1, await failed.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        }

        [Fact]
        public void IsExistAndDelete()
        {
            _client.Set("a", Item("name", "Tom"));

            Assert.True(_client.IsExist("a"));
            Assert.True(_client.Delete("a"));
            Assert.False(_client.IsExist("a"));
            Assert.False(_client.Delete("a"));
        }

        [Fact]
        public void UseDbKeepsDatabasesApart()
        {
            _client.Set("a", Item("name", "Tom"));
            _client.UseDb(1);

            Assert.False(_client.IsExist("a"));
            // The stub has 10 databases, indices 0 to 9, so 10 is one past the end.
            Assert.Throws<Exception>(() => _client.UseDb(10));
        }

        /// <summary>
        /// 订阅不等应答, 重复发布直到推送数为expected
        /// </summary>
        private static int PublishUntil(SCacheClient client, string topic, int expected)
        {
            // Publishes once, then up to 50 more times 100 ms apart while the count differs from
            // expected, and returns the last count for the caller to assert; if the first two
            // publishes give 0 and the third gives 1, it sleeps twice and returns 1.
            int result = client.Publish(topic, "hello");
            for (var i = 0; i < 50 && result != expected; i++)
            {
                Thread.Sleep(100);
                result = client.Publish(topic, "hello");
            }
            return result;
        }

        [Fact]
        public void SubscribePublishUnSubscribe()
        {
            using var publisher = new SCacheClient(_server.Port, USER, PASSWORD);
            var messages = new BlockingCollection<SubscribeMessage>();
            _client.Subscribe("news", messages.Add);
            // Subscribing twice to the same topic on one client is expected to throw.
            Assert.Throws<Exception>(() => _client.Subscribe("news", messages.Add));

            Assert.Equal(1, PublishUntil(publisher, "news", 1));
            Assert.True(messages.TryTake(out var message, 5000));
            Assert.Equal("news", message.PublishTopic);
            // The pushed message carries the publisher's client id, not the subscriber's.
            Assert.Equal(publisher.ClientId, message.ClientId);
            Assert.Equal("hello", Encoding.UTF8.GetString(message.Message));

            // No retry is needed because the subscription is already registered; the byte[]
            // overload must deliver the payload unchanged.
            Assert.Equal(1, publisher.Publish("news", new byte[] { 1, 2, 3 }));
            Assert.True(messages.TryTake(out message, 5000));
            Assert.Equal(new byte[] { 1, 2, 3 }, message.Message);

            _client.UnSubscribe("news");
            // The stub sends no reply to an unsubscribe, so the test polls instead of expecting 0
            // from the first publish.
            Assert.Equal(0, PublishUntil(publisher, "news", 0));
        }

        [Fact]
        public void GetServerVer()
        {
            Assert.Equal(Server.VERSION, _client.GetServerVer());
        }

        [Fact]
        public void TimeoutWhenNoReply()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();

            try
            {
                // Nothing answers on this listener, so with Timeout set to 1 the Set must fail
                // with the client's timeout message.
                using var client = new SCacheClient(((IPEndPoint)listener.LocalEndpoint).Port, USER, PASSWORD) { Timeout = 1 };
                var ex = Assert.Throws<Exception>(() => client.Set("a", Item("name", "Tom")));
                Assert.Equal("连接超时~", ex.Message);

                //超时后迟到的应答不当作下一次请求的应答
                listener.AcceptSocket();
                using var stream = new NetworkStream(listener.AcceptSocket(), true);
                byte[] late = ReadFrame(stream);
                client.Timeout = 5;
                var set = Task.Run(() => client.Set("a", Item("name", "Tom")));
                byte[] next = ReadFrame(stream);
                // Bytes 20 to 35 of a frame hold the request id, as Server.Handle reads them, and
                // a two-byte zero command is the Set command; this answers the stale request with
                // 7.
                Server.Write(stream, Server.Reply(late[20..36], new byte[2], BitConverter.GetBytes(7)));
                // No completion within 500 ms shows the stale reply was not matched to the new
                // request; the reply carrying the new id then completes it with 1.
                Assert.False(set.Wait(500));
                Server.Write(stream, Server.Reply(next[20..36], new byte[2], BitConverter.GetBytes(1)));
                Assert.Equal(1, set.Result);
            }
            finally
            {
                listener.Stop();
            }
        }

        private static byte[] ReadFrame(NetworkStream stream)
        {
            // Same framing as Server.Serve: a 4-byte length from BitConverter, then that many
            // bytes.
            byte[] len = new byte[4];
            stream.ReadExactly(len);
            byte[] frame = new byte[BitConverter.ToInt32(len)];
            stream.ReadExactly(frame);
            return frame;
        }
    }
}
