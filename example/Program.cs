/*
 * Walks through the cache client against a server named on the command line (host, port, user,
 * password): it prints the server version, stores a record and reads it back, and batch-stores
 * three records. It then checks existence before and after a delete, switches database, and
 * finally subscribes to a topic and publishes to it until a subscriber exists. Any exception,
 * including one from missing or malformed arguments, is reported only by its message.
 */
using FyCacheClient;
using FySystem.IO;
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;

namespace Example
{
    /// <summary>
    /// 示例: Example host port user password
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                // `using var` disposes the client when the try block ends, after the subscription
                // has been removed.
                using var client = new SCacheClient(IPAddress.Parse(args[0]), int.Parse(args[1]), args[2], args[3]);
                Console.WriteLine($"GetServerVer: {client.GetServerVer()}");

                var user = new CSon();
                user["name"] = new CSon() { StringValue = "Tom" };
                user["city"] = new CSon() { StringValue = "Paris" };
                Console.WriteLine($"Set user: {client.Set("user", user)}");
                var got = client.Get("user");
                Console.WriteLine($"Get user: name={got["name"].StringValue}, city={got["city"].StringValue}");

                var items = new List<CSon>();
                for (var i = 1; i <= 3; i++)
                {
                    var item = new CSon();
                    item["id"] = new CSon() { StringValue = $"item{i}" };
                    items.Add(item);
                }
                Console.WriteLine($"BatchSet: {client.BatchSet("id", items)}");
                // Each item is looked up by the value of its "id" field, so the third one is read
                // back under "item3".
                Console.WriteLine($"Get item3: id={client.Get("item3")["id"].StringValue}");

                Console.WriteLine($"IsExist user: {client.IsExist("user")}");
                Console.WriteLine($"Delete user: {client.Delete("user")}");
                Console.WriteLine($"IsExist user: {client.IsExist("user")}");

                client.UseDb(1);
                // The items were written before the switch, so this check runs against database 1,
                // not the database they were stored in.
                Console.WriteLine($"UseDb(1): {client.DB}, IsExist item1: {client.IsExist("item1")}");

                var received = new ManualResetEventSlim();
                client.Subscribe("news", msg =>
                {
                    Console.WriteLine($"Received on {msg.PublishTopic}: {Encoding.UTF8.GetString(msg.Message)}");
                    received.Set();
                });
                //订阅不等应答, 发布到有订阅者为止
                for (var i = 0; i < 50 && client.Publish("news", "hello") == 0; i++)
                    Thread.Sleep(100);
                // The wait result is not checked; after 5 seconds without a message the program
                // unsubscribes anyway.
                received.Wait(5000);
                client.UnSubscribe("news");
                Console.WriteLine("UnSubscribe news");
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }
    }
}
