// 替代品: 缓存服务端替身的启动程序
// CacheServer <user> <password> [port], 端口默认21000
using System;
using System.Threading;

namespace CacheServer
{
    class Program
    {
        static void Main(string[] args)
        {
            var server = new Server(args.Length > 2 ? int.Parse(args[2]) : 21000, args[0], args[1]);
            server.Start();

            Console.WriteLine($"127.0.0.1:{server.Port}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
