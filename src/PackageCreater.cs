/*
 * Builds the byte packets the client sends to the cache server. Every packet starts with the same
 * header: the caller's auth bytes, the 4-byte version, a fresh 16-byte GUID that the executers
 * match against the first 16 bytes of a reply, a 2-byte db index and two command bytes. The body
 * after that depends on the command. With 16 auth bytes, as an MD5 digest gives, the GUID sits at
 * offsets 20–35, which is where both executers read it back. Multi-byte numbers come from
 * BitConverter and so use the machine's byte order.
 */
using FySystem.Extension;
using FySystem.IO;
using System;
using System.Collections.Generic;
using System.Text;

namespace FyCacheClient
{
    /// <summary>
    /// 数据包创建器
    /// </summary>
    internal class PackageCreater
    {
        /// <summary>
        /// Protocol version 1 as a 4-byte int, shared by every packet. AddRange copies its bytes
        /// into each packet, so the array itself is never modified here.
        /// </summary>
        internal static byte[] ver = BitConverter.GetBytes(1);

        /// <summary>
        /// Set with a CSon value: the header, command bytes 0,0, a 2-byte key length, the UTF-8
        /// key, then the CSon serialized straight onto the same list. With null data, the packet
        /// ends after the key.
        /// </summary>
        internal static List<byte> PackSet(ref byte[] byteAuth, string key, ushort dbIndex, CSon data, ref byte[] requestId)
        {
            List<byte> bytes = new List<byte>();

            try
            {
                bytes.AddRange(byteAuth);
                bytes.AddRange(ver);

                // A new GUID for each packet. It is handed back through requestId and also written
                // into the packet, so a reply can be matched to exactly this request.
                requestId = Guid.NewGuid().ToByteArray();
                bytes.AddRange(requestId);

                bytes.AddRange(BitConverter.GetBytes(dbIndex));

                bytes.Add(0);
                bytes.Add(0);

                // The length prefix is cast to ushort, so the key must encode to at most 65535
                // bytes for the prefix and the key to agree. For "abc" the prefix is 3 and three
                // bytes follow.
                var keyBytes = Encoding.UTF8.GetBytes(key);
                //2字节 key长度
                bytes.AddRange(BitConverter.GetBytes((ushort)keyBytes.Length));
                //key
                bytes.AddRange(keyBytes);

                if (data != null)
                    data.ToBytesList(ref bytes);
            }
            catch (Exception)
            {
                throw;
            }

            return bytes;
        }

        /// <summary>
        /// Same layout as the CSon overload, except the raw byte array is copied in as the body
        /// instead of a serialized CSon.
        /// </summary>
        internal static List<byte> PackSet(ref byte[] byteAuth,string key, ushort dbIndex, ref byte[] data, ref byte[] requestId)
        {
            List<byte> bytes = new List<byte>();

            try
            {
                bytes.AddRange(byteAuth);
                bytes.AddRange(ver);

                requestId = Guid.NewGuid().ToByteArray();
                bytes.AddRange(requestId);

                bytes.AddRange(BitConverter.GetBytes(dbIndex));

                bytes.Add(0);
                bytes.Add(0);

                var keyBytes = Encoding.UTF8.GetBytes(key);
                //2字节 key长度
                bytes.AddRange(BitConverter.GetBytes((ushort)keyBytes.Length));
                //key
                bytes.AddRange(keyBytes);

                if (data != null)
                    bytes.AddRange(data);
            }
            catch (Exception)
            {
                throw;
            }

            return bytes;
        }

        internal static List<byte> PackDelete(ref byte[] byteAuth,string key, ushort dbIndex, ref byte[] requestId)
        {
            List<byte> bytes = new List<byte>();

            try
            {
                bytes.AddRange(byteAuth);
                bytes.AddRange(ver);

                requestId = Guid.NewGuid().ToByteArray();
                bytes.AddRange(requestId);

                bytes.AddRange(BitConverter.GetBytes(dbIndex));

                bytes.Add(0);
                bytes.Add(3);

                // Unlike Set, the key carries no length prefix. It runs to the end of the packet,
                // so the packet length alone bounds it.
                var keyBytes = Encoding.UTF8.GetBytes(key);
                //key
                bytes.AddRange(keyBytes);
            }
            catch (Exception)
            {
                throw;
            }

            return bytes;
        }

        internal static List<byte> PackGet(ref byte[] byteAuth, string key, ushort dbIndex, ref byte[] requestId)
        {
            List<byte> bytes = new List<byte>();

            try
            {
                bytes.AddRange(byteAuth);
                bytes.AddRange(ver);

                requestId = Guid.NewGuid().ToByteArray();
                bytes.AddRange(requestId);

                bytes.AddRange(BitConverter.GetBytes(dbIndex));

                // PackGet, PackIsExist and PackDelete build the same packet apart from this second
                // command byte.
                bytes.Add(0);
                bytes.Add(1);

                var keyBytes = Encoding.UTF8.GetBytes(key);
                //key
                bytes.AddRange(keyBytes);
            }
            catch (Exception)
            {
                throw;
            }

            return bytes;
        }

        internal static List<byte> PackIsExist(ref byte[] byteAuth, string key, ushort dbIndex, ref byte[] requestId)
        {
            List<byte> bytes = new List<byte>();

            try
            {
                bytes.AddRange(byteAuth);
                bytes.AddRange(ver);

                requestId = Guid.NewGuid().ToByteArray();
                bytes.AddRange(requestId);

                bytes.AddRange(BitConverter.GetBytes(dbIndex));

                bytes.Add(0);
                bytes.Add(2);

                var keyBytes = Encoding.UTF8.GetBytes(key);
                //key
                bytes.AddRange(keyBytes);
            }
            catch (Exception)
            {
                throw;
            }

            return bytes;
        }

        /// <summary>
        /// 装填批量缓存数据
        /// datas需要为CSon，dynamic类型需要定义key
        /// </summary>
        /// <param name="byteAuth"></param>
        /// <param name="dbIndex"></param>
        /// <param name="csonKey"></param>
        /// <param name="datas"></param>
        /// <param name="startIndex"></param>
        /// <param name="endIndex"></param>
        /// <param name="requestId"></param>
        /// <returns></returns>
        internal static List<byte> PackBatchSet(ref byte[] byteAuth, ushort dbIndex, string csonKey, List<CSon> datas,
            int startIndex, int endIndex, ref byte[] requestId)
        {
            List<byte> bytes = new List<byte>();

            try
            {
                bytes.AddRange(byteAuth);
                bytes.AddRange(ver);

                requestId = Guid.NewGuid().ToByteArray();
                bytes.AddRange(requestId);

                bytes.AddRange(BitConverter.GetBytes(dbIndex));

                bytes.Add(0);
                bytes.Add(4);

                // Each item in startIndex..endIndex, both ends inclusive, is written as a 2-byte
                // key length, the UTF-8 key taken from the item's csonKey field, a 4-byte body
                // length and the serialized CSon.
                int lenIndex = 0;

                //批量插入
                for (var i = startIndex; i <= endIndex; i++)
                {
                    // A null item aborts the whole packet with its index in the message, so none
                    // of the range is returned.
                    if (datas[i] == null)
                        throw new Exception($"第{i}个元素为null");

                    var keyBytes = Encoding.UTF8.GetBytes(datas[i][csonKey].StringValue);
                    //2字节 key长度
                    bytes.AddRange(BitConverter.GetBytes((ushort)keyBytes.Length));
                    //key
                    bytes.AddRange(keyBytes);

                    // The body length is not known until the CSon has been serialized. Four zero
                    // bytes reserve its place, and lenIndex remembers where they start.
                    lenIndex = bytes.Count;
                    //4字节 data长度
                    bytes.Add(0);
                    bytes.Add(0);
                    bytes.Add(0);
                    bytes.Add(0);

                    //data
                    datas[i].ToBytesList(ref bytes);

                    // Backfills the reserved slot with the bytes added after lenIndex minus the
                    // four slot bytes. If an item serializes to 30 bytes, Count has grown by 34
                    // from lenIndex and the slot gets 30.
                    byte[] bytesLen = BitConverter.GetBytes(bytes.Count - lenIndex - 4);
                    for (var x = 0; x < 4; x++)
                        bytes[lenIndex + x] = bytesLen[x];
                }
            }
            catch (Exception)
            {
                throw;
            }

            return bytes;
        }

        /// <summary>
        /// Subscribe packet: the db index is fixed at 0, the command is 255,0, and the raw UTF-8
        /// topic follows with no length prefix. No request id is returned, because the reply goes
        /// to the client's long-lived OnSubscribeReceived handler, which returns early on 255,0.
        /// </summary>
        internal static List<byte> PackSubscribe(ref byte[] byteAuth, string topic)
        {
            List<byte> bytes = new List<byte>();

            try
            {
                bytes.AddRange(byteAuth);
                bytes.AddRange(ver);

                bytes.AddRange(Guid.NewGuid().ToByteArray());

                //dbIndex
                bytes.Add(0);
                bytes.Add(0);

                //subscribe
                bytes.Add(255);
                bytes.Add(0);

                var topicBytes = Encoding.UTF8.GetBytes(topic);
                bytes.AddRange(topicBytes);
            }
            catch (Exception)
            {
                throw;
            }

            return bytes;
        }

        /// <summary>
        /// Publish packet: command 255,1, then the topic and the sender's client id, each behind a
        /// 2-byte length, then the message bytes to the end. Both clientId and message must be
        /// non-null, since Length and AddRange are called on them.
        /// </summary>
        internal static List<byte> PackPublish(ref byte[] byteAuth, string topic, byte[] clientId, byte[] message, ref byte[] requestId)
        {
            List<byte> bytes = new List<byte>();

            try
            {
                bytes.AddRange(byteAuth);
                bytes.AddRange(ver);

                bytes.AddRange(Guid.NewGuid().ToByteArray());

                //dbIndex
                bytes.Add(0);
                bytes.Add(0);

                //publish
                bytes.Add(255);
                bytes.Add(1);

                var topicBytes = Encoding.UTF8.GetBytes(topic);
                bytes.AddRange(BitConverter.GetBytes((ushort)topicBytes.Length));
                bytes.AddRange(topicBytes);

                bytes.AddRange(BitConverter.GetBytes((ushort)clientId.Length));
                bytes.AddRange(clientId);

                bytes.AddRange(message);
            }
            catch (Exception)
            {
                throw;
            }

            return bytes;
        }

        /// <summary>
        /// Same layout as PackSubscribe, with command 255,2.
        /// </summary>
        internal static List<byte> PackUnSubscribe(ref byte[] byteAuth, string topic)
        {
            List<byte> bytes = new List<byte>();

            try
            {
                bytes.AddRange(byteAuth);
                bytes.AddRange(ver);

                bytes.AddRange(Guid.NewGuid().ToByteArray());

                //dbIndex
                bytes.Add(0);
                bytes.Add(0);

                //unsubscribe
                bytes.Add(255);
                bytes.Add(2);

                var topicBytes = Encoding.UTF8.GetBytes(topic);
                bytes.AddRange(topicBytes);
            }
            catch (Exception)
            {
                throw;
            }

            return bytes;
        }

        /// <summary>
        /// Header only, with command 255,255. GetServerVer reads the version from the reply body.
        /// </summary>
        internal static List<byte> PackServerVer(ref byte[] byteAuth, ushort dbIndex, ref byte[] requestId)
        {
            List<byte> bytes = new List<byte>();

            try
            {
                bytes.AddRange(byteAuth);
                bytes.AddRange(ver);

                requestId = Guid.NewGuid().ToByteArray();
                bytes.AddRange(requestId);

                bytes.AddRange(BitConverter.GetBytes(dbIndex));

                bytes.Add(255);
                bytes.Add(255);
            }
            catch (Exception)
            {
                throw;
            }

            return bytes;
        }
    }
}
