/*
 * Shares socket connections among all clients in the process through one static list guarded by a
 * lock. GetFreeConnect returns the first idle connection to the same address and port, or opens
 * and registers a new one. It marks the connection in use before leaving the lock, and FreeConnect
 * hands it back.
 */
using FySystem.Net.SimSocket;
using System;
using System.Collections.Generic;
using System.Net;

namespace FyCacheClient.Pool
{
    /// <summary>
    /// 缓存内部连接池
    /// </summary>
    internal class ConnectPool
    {
        private static List<Connect> Connections = new List<Connect>(10);

        internal static Connect GetFreeConnect(IPAddress iPAddress, int port)
        {
            Connect freeConnection = null;

            try
            {
                // Searching and marking happen under one lock, so two callers cannot both take the
                // same idle connection.
                lock (Connections)
                {   //有可用连接
                    if (Connections.Count > 0)
                    {
                        foreach (var freeConn in Connections)
                        {
                            //是同一服务器且空闲
                            if (freeConn.Client.SimSocketInfo.RemoteEndPoint.Address.Equals(iPAddress)
                                && freeConn.Client.SimSocketInfo.RemoteEndPoint.Port == port
                                && !freeConn.IsUsed)
                            {
                                freeConnection = freeConn;

                                freeConnection.IsUsed = true;
                                break;
                            }
                        }
                    }

                    //没找到可用的连接
                    if (freeConnection == null)
                    {
                        //创建一个
                        freeConnection = new Connect();
                        freeConnection.IsUsed = true;
                        freeConnection.Client = new SimClient(iPAddress, port);
                        // Connect runs while the lock is held, so other callers wait for it. If it
                        // throws, the new entry is never added to the list.
                        freeConnection.Client.Connect();

                        //添加连接
                        Connections.Add(freeConnection);
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }

            return freeConnection;
        }

        internal static void FreeConnect(Connect connect)
        {
            try
            {
                if (connect == null)
                    return;

                // Dropping the handler keeps a finished request's filter or callback from running
                // on frames that arrive after release.
                connect.Client.OnReceive = null;
                //释放的连接不再使用
                connect.IsUsed = false;
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
