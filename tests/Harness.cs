/*
 * Starts the server program once inside the test process and gives every test the means to drive
 * and inspect it. ServerFixture rebuilds the SQLite database, runs the program's Main and queues
 * each websocket session the server accepts. ServerTest empties the connection pool, the tables
 * and that queue before each test. Client plays a browser whose constructor takes the next queued
 * session, which is why tests must run one at a time. Db writes rows the way the login application
 * would, and Bus joins the message broker as a service, catching what the program publishes and
 * replying to its queues.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Aspen.ixreRio.Message;
using Mono.Data.Sqlite;
using ObviVo.Objects;
using ObviVo.Utilities;
using ObviVo.WebSocket;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using SuperSocket.SocketEngine;
using SuperWebSocket;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObviVo.Tests
{
    /// <summary>The program, started once in this process the way Program.Main starts it.</summary>
    public class ServerFixture : IDisposable
    {
        /// <summary>
        /// Filled by the NewSessionConnected handler, emptied by each ServerTest constructor and
        /// taken from by each Client constructor; a Client gets its own server session only because
        /// the queue is empty when it connects.
        /// </summary>
        public static readonly BlockingCollection<WebSocketSession> Sessions = new BlockingCollection<WebSocketSession>();

        public ServerFixture()
        {
            // After this, relative paths used here and by the program, such as ObviVo.db,
            // ObviVo.sql and the Logs folder, resolve next to the test assembly.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            // File.Delete does nothing when the file is absent, so the first run and every later
            // run start from an empty database that the script then builds.
            File.Delete("ObviVo.db");
            Db.Execute(File.ReadAllText("ObviVo.sql"));
            // The empty argument array is wrapped in an object array so reflection passes it as
            // Main's single string[] parameter instead of spreading it.
            Program("Main", new object[] { new string[0] });
            // This comes after Main because the WebSocketServer getter looks the server up in
            // SocketServerManager by name; sessions accepted before this subscription are not
            // queued.
            WebSocketServer.NewSessionConnected += s => Sessions.Add(s);
        }

        public static WebSocketServer WebSocketServer
        {
            get { return (WebSocketServer)SocketServerManager.GetServerByName("SuperWebSocket"); }
        }

        public static ObviVo.Admin.AdminData AdminData
        {
            // The admin data sits in a private static field of Utility, so it is read by
            // reflection with a null target.
            get { return (ObviVo.Admin.AdminData)typeof(Utility).GetField("adminData", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null); }
        }

        public static WebSocketHandler Handler
        {
            // The program's handler is read the same way, from a private static field of Program.
            get { return (WebSocketHandler)typeof(Program).GetField("webSocketHandler", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null); }
        }

        /// <summary>Calls a private member of the program, as the program itself calls it.</summary>
        public static object Call(Type type, object target, string method, params object[] args)
        {
            try
            {
                // Only non-public methods are searched, static or instance; Invoke ignores target
                // for static methods, so callers pass null there.
                return type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance).Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                // Rethrows the program's own exception, so assertions and test output see it and
                // not the reflection wrapper.
                throw e.InnerException;
            }
        }

        public static void Program(string method, params object[] args)
        {
            // A new Program is made for each call, and the true argument allows a non-public
            // constructor, so instance methods can be reached; static methods ignore the instance.
            Call(typeof(Program), Activator.CreateInstance(typeof(Program), true), method, args);
        }

        public void Dispose()
        {
            // Teardown runs in this order: the handler, the program's bus client, the socket
            // servers, and the admin client's broker connection last.
            Handler.Dispose();
            Utility.TerminateESBClient();
            SocketServerManager.Stop();
            CloseAdminClient();
        }

        /// <summary>The admin client's broker connection, which nothing in the program closes.</summary>
        public static void CloseAdminClient()
        {
            ((IConnection)typeof(Aspen.aspenONE.ESB.AdminClient.aspenONEAdminClient).GetField("connection", BindingFlags.NonPublic | BindingFlags.Instance)
                .GetValue(AdminData.AdminClient)).Close();
        }
    }

    /// <summary>
    /// xUnit builds one ServerFixture for every test class in this collection and disposes it after
    /// the last test; with parallelization off, all those tests run one after another against the
    /// same server.
    /// </summary>
    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }

    /// <summary>Each test starts with an empty connection pool and empty tables.</summary>
    [Collection("server")]
    public abstract class ServerTest
    {
        /// <summary>
        /// xUnit makes a new test class instance for each test, so this runs before every test.
        /// </summary>
        protected ServerTest()
        {
            ConnectionPool.connections.Clear();
            ConnectionPool.connectionsOnMail.Clear();
            // Several statements go in one string; the rows of Sessions, ResourceHistory and Users
            // are removed while the schema stays.
            Db.Execute("DELETE FROM Sessions; DELETE FROM ResourceHistory; DELETE FROM Users;");
            // Drains sessions left by earlier tests, so the next Client takes the session of its
            // own socket and not a stale one.
            while (ServerFixture.Sessions.TryTake(out _))
            {
            }
        }

        /// <summary>
        /// A new session goes through the licence check, which the stand-in refuses; the test then
        /// admits the connection itself, through ConnectionPool.SaveConnection.
        /// </summary>
        protected static Connection Admit(Client client, string user, out Guid sessionID)
        {
            // Returns the app session ID that names the row; sessionID receives the row's Guid.
            string appSessionID = Db.NewSession(user, out sessionID);
            client.Send(new { Command = "StartSession", AnySessionID = appSessionID });
            // Waiting for the refusal means the program has finished with the request before the
            // connection is saved by hand below.
            client.Expect("StartSession", "Validation check failded.");
            // Builds what the program records for an accepted StartSession: this client's server
            // session, the request, the user and the session row's Guid.
            var info = new ConnectionInfo
            {
                Session = client.Session,
                Request = new WebSocketRequest { RequestCommand = "StartSession", SessionID = appSessionID },
                UserID = user,
                SessionGuid = sessionID,
                DateTime = DateTime.Now
            };
            // SaveConnection is private and static, so it is invoked by reflection with a null
            // target, and its Connection is returned for tests to inspect.
            return (Connection)ServerFixture.Call(typeof(ConnectionPool), null, "SaveConnection", info);
        }

        protected static Connection Admit(Client client, string user)
        {
            return Admit(client, user, out _);
        }

        protected static void Eventually(Func<bool> condition)
        {
            // The condition is checked before the deadline on each round and then polled every 50
            // ms, so a condition that holds at once never waits, and one that is still false after
            // about 8 seconds fails the test.
            DateTime end = DateTime.Now.AddSeconds(8);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "the condition never held");
                System.Threading.Thread.Sleep(50);
            }
        }

        protected static string OpenChannel(Client client)
        {
            client.Send(new { Command = "OpenChannel" });
            // The reply's ChannelID names the channel the server opened; the cast expects it as a
            // string.
            return (string)client.Expect("OpenChannel")["ChannelID"];
        }

        /// <summary>A web server on this machine answering every request with body.</summary>
        public static HttpListener Serve(string prefix, byte[] body)
        {
            // The caller owns the returned listener; closing it makes GetContext throw
            // HttpListenerException, which ends the serving thread.
            var web = new HttpListener();
            web.Prefixes.Add(prefix);
            web.Start();
            // A background thread, so a listener left open does not keep the test process alive.
            new System.Threading.Thread(() =>
            {
                try
                {
                    // Requests are answered one at a time, each with the whole body and then
                    // closed.
                    while (true)
                    {
                        HttpListenerContext context = web.GetContext();
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                }
                catch (HttpListenerException)
                {
                    // the listener was closed
                }
            }) { IsBackground = true }.Start();
            return web;
        }

        protected static string Log(string name)
        {
            string path = Path.Combine("Logs", name + ".log");
            // A missing log reads as empty, so a Contains assertion fails with a message instead
            // of throwing.
            return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
        }
    }

    /// <summary>A browser: a websocket client at ws://localhost:4502/sample.</summary>
    public sealed class Client : IDisposable
    {
        private readonly WebSocketSharp.WebSocket socket = new WebSocketSharp.WebSocket("ws://localhost:4502/sample");
        /// <summary>
        /// Every text the server sends, in arrival order; Next, Expect and Quiet all take from
        /// here, so a message that one of them skips is gone for the others.
        /// </summary>
        private readonly BlockingCollection<string> messages = new BlockingCollection<string>();
        /// <summary>
        /// Set when the socket closes from either side, which lets tests wait for the server to
        /// drop the connection.
        /// </summary>
        public readonly System.Threading.ManualResetEventSlim Closed = new System.Threading.ManualResetEventSlim();

        /// <summary>The server's side of this socket.</summary>
        public readonly WebSocketSession Session;

        public Client()
        {
            socket.Log.Output = (data, file) => { };
            // The handlers are attached before Connect, so no message or close that comes right
            // after the handshake is missed.
            socket.OnMessage += (s, e) => messages.Add(e.Data);
            socket.OnClose += (s, e) => Closed.Set();
            socket.Connect();
            // Waits up to 5 seconds for the fixture to queue the server's side of this socket.
            Assert.True(ServerFixture.Sessions.TryTake(out Session, 5000), "no session connected");
        }

        public void Send(object command)
        {
            // A string goes out unchanged, so tests can send text that is not JSON or is only a
            // fragment; anything else is serialized, so new { Command = "X" } becomes
            // {"Command":"X"}.
            socket.Send(command as string ?? new JavaScriptSerializer().Serialize(command));
        }

        /// <summary>The next message that is exactly text, skipping others.</summary>
        public void ExpectText(string text)
        {
            Next(m => m == text);
        }

        /// <summary>The next response to command (with that message, where given), as JSON.</summary>
        public Dictionary<string, object> Expect(string command, string message = null)
        {
            // A message matches only if it starts with "{", its Command equals command and, when
            // message is given, its Message is exactly that text; a null command matches a reply
            // whose Command is null.
            return Json(Next(m => m.StartsWith("{") && (string)Json(m)["Command"] == command
                && (message == null || (Json(m)["Message"] as string) == message)));
        }

        public string Next(Func<string, bool> match, int milliseconds = 8000)
        {
            // There is one deadline for the whole search, and each wait is the time left, clamped
            // at zero; with the default 8000 ms, 3000 ms spent skipping messages leaves at most
            // 5000 ms.
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            while (messages.TryTake(out string message, Math.Max(0, (int)(end - DateTime.Now).TotalMilliseconds)))
            {
                if (match(message))
                {
                    return message;
                }
            }
            throw new Xunit.Sdk.XunitException("no such message came");
        }

        /// <summary>True when no message comes within the time.</summary>
        public bool Quiet(int milliseconds = 1500)
        {
            // A message that does come is consumed, so calling Quiet(0) in a loop drains whatever
            // is already queued.
            return !messages.TryTake(out _, milliseconds);
        }

        public static Dictionary<string, object> Json(string text)
        {
            // The length limit is lifted so large replies deserialize; the cast holds only when
            // the top-level value is a JSON object.
            return (Dictionary<string, object>)new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(text);
        }

        public void Dispose()
        {
            socket.Close();
        }
    }

    /// <summary>The database, as the web application that logs users in writes it.</summary>
    public static class Db
    {
        private static SqliteConnection Open()
        {
            // Each call opens a fresh connection, with the database given by absolute path so it
            // does not depend on the current directory.
            var connection = new SqliteConnection("Data Source=" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ObviVo.db") + ";Version=3;");
            connection.Open();
            return connection;
        }

        public static object Scalar(string sql, params object[] parameters)
        {
            using (SqliteConnection connection = Open())
            using (var command = new SqliteCommand(sql, connection))
            {
                // parameters alternate name and value, so ("@id", x, "@user", y) adds two
                // parameters.
                for (int i = 0; i < parameters.Length; i += 2)
                {
                    command.Parameters.AddWithValue((string)parameters[i], parameters[i + 1]);
                }
                return command.ExecuteScalar();
            }
        }

        public static void Execute(string sql, params object[] parameters)
        {
            Scalar(sql, parameters);
        }

        /// <summary>A session row; its app session ID is the SHA-256 of "id:user" (README).</summary>
        public static string NewSession(string user, out Guid id, bool denied = false, double ageHours = 0)
        {
            id = Guid.NewGuid();
            // ageHours moves the row's time back, so 13 gives a row dated 13 hours before now in
            // the "yyyy-MM-dd HH:mm:ss" form; IsDenied is stored as 1 or 0.
            Execute("INSERT INTO Sessions (ID, UserName, DateTime, IsDenied) VALUES (@id, @user, @time, @denied)",
                "@id", id.ToString(), "@user", user, "@time", DateTime.Now.AddHours(-ageHours).ToString("yyyy-MM-dd HH:mm:ss"), "@denied", denied ? 1 : 0);
            using (SHA256 sha = SHA256.Create())
            {
                // Hashes the UTF-8 bytes of the Guid in its default hyphenated form, a colon and
                // the user, then writes the 32 hash bytes as 64 lowercase hex digits, which tests
                // send as AnySessionID.
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(id + ":" + user)).Select(b => b.ToString("x2")));
            }
        }

        public static void AddUser(string account, bool admin, string email, bool group = false)
        {
            // The account fills Account, DisplayName and GivenName alike, and the flags go in as 1
            // or 0.
            Execute("INSERT INTO Users (Account, DisplayName, GivenName, Email, IsGroup, IsAdmin) VALUES (@a, @a, @a, @e, @g, @admin)",
                "@a", account, "@e", email, "@g", group ? 1 : 0, "@admin", admin ? 1 : 0);
        }

        public static bool SessionExists(Guid id)
        {
            return Convert.ToInt32(Scalar("SELECT COUNT(*) FROM Sessions WHERE ID = @id", "@id", id.ToString())) == 1;
        }
    }

    /// <summary>A service on the bus: what the program publishes to exchange/route, and the replies.</summary>
    public sealed class Bus : IDisposable
    {
        public const string SessionEndExchange = "aspen.ixreRio.service.exchange";
        public const string SessionEndRoute = "service.user.session.termination";
        /// <summary>
        /// One instance is shared by all Bus objects to decode what arrives and to encode replies.
        /// </summary>
        private static readonly MessageUtility messageUtility = new MessageUtility("Tests");
        private readonly IConnection connection;
        private readonly IModel channel;
        /// <summary>
        /// Each delivery's body, copied out together with its properties, waiting for Next.
        /// </summary>
        private readonly BlockingCollection<Tuple<byte[], IBasicProperties>> received = new BlockingCollection<Tuple<byte[], IBasicProperties>>();

        public Bus(string exchange, string route)
        {
            connection = new ConnectionFactory { HostName = "localhost" }.CreateConnection();
            channel = connection.CreateModel();
            channel.ExchangeDeclare(exchange, ExchangeType.Topic);
            // A server-named queue that is exclusive to this connection, so each Bus receives its
            // own copy of every message that matches route.
            string queue = channel.QueueDeclare().QueueName;
            channel.QueueBind(queue, exchange, route);
            var consumer = new EventingBasicConsumer(channel);
            // the body's memory is the client's only while the handler runs
            consumer.Received += (s, e) => received.Add(Tuple.Create(e.Body.ToArray(), e.BasicProperties));
            // Auto-acknowledge: a delivery counts as done as soon as it is handed over.
            channel.BasicConsume(queue, true, consumer);
        }

        /// <summary>The next message of type T (that matches, where given), and its properties.</summary>
        public T Next<T>(out IBasicProperties properties, Func<T, bool> match = null) where T : AspenMessage
        {
            DateTime end = DateTime.Now.AddSeconds(8);
            while (received.TryTake(out Tuple<byte[], IBasicProperties> e, Math.Max(0, (int)(end - DateTime.Now).TotalMilliseconds)))
            {
                // Bodies are decoded as UTF-8 text; those of another type, or that fail match, are
                // skipped and lost.
                if (messageUtility.decode(Encoding.UTF8.GetString(e.Item1)) is T message && (match == null || match(message)))
                {
                    properties = e.Item2;
                    return message;
                }
            }
            throw new Xunit.Sdk.XunitException("no " + typeof(T).Name + " came");
        }

        public T Next<T>(Func<T, bool> match = null) where T : AspenMessage
        {
            return Next<T>(out _, match);
        }

        /// <summary>The lookup service's answer naming services as (name, exchange, route).</summary>
        public static ApplicationRegistrationResponseMessage Services(params string[] nameExchangeRoute)
        {
            // Every three strings make one LookupResult in the order name, exchange, route, so six
            // strings give two results; one or two leftover strings are dropped by the integer
            // division.
            return new ApplicationRegistrationResponseMessage
            {
                LookupResult = Enumerable.Range(0, nameExchangeRoute.Length / 3).Select(i => new LookupResult
                {
                    name = nameExchangeRoute[3 * i], exchange = nameExchangeRoute[3 * i + 1], route = nameExchangeRoute[3 * i + 2]
                }).ToArray()
            };
        }

        /// <summary>The service's reply, to the program's Queue.</summary>
        public void Reply(string correlationID, AspenMessage message, MessageType type)
        {
            // Publishing to the default exchange uses the routing key as a queue name, so the
            // reply goes straight onto the program's Queue, carrying the correlation ID it is
            // matched by.
            IBasicProperties properties = channel.CreateBasicProperties();
            properties.CorrelationId = correlationID;
            channel.BasicPublish("", ConfigurationManager.AppSettings["Queue"], properties,
                Encoding.UTF8.GetBytes(messageUtility.encode(messageUtility.Stamp(message, type))));
        }

        /// <summary>An agent's report, to the admin client's queue.</summary>
        public void Publish(Aspen.ixreRio.Admin.Message.AgentReport report)
        {
            // Encoded with the admin message utility under the name agent-1, the way an agent
            // sends its report.
            var utility = new Aspen.ixreRio.Admin.Message.MessageUtility("agent-1");
            channel.BasicPublish("", ConfigurationManager.AppSettings["clientroute"], null,
                Encoding.UTF8.GetBytes(utility.encode(utility.Stamp(report, Aspen.ixreRio.Admin.Message.MessageType.AgentReport))));
        }

        public uint Consumers(string queue)
        {
            // A passive declare reads the queue's consumer count without creating the queue.
            return channel.QueueDeclarePassive(queue).ConsumerCount;
        }

        public void Dispose()
        {
            connection.Close();
        }
    }
}
