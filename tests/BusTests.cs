/*
 * End-to-end xUnit tests of the server's bus traffic: each test drives the server through a
 * websocket Client and uses Bus objects, each on one exchange and route, to play the services that
 * would answer. A Bus takes the message the server published with Next, exposing its properties,
 * and answers with Reply on the same correlation ID; the test then checks what the client receives
 * and, through Db and Log, what the server stored. The last two tests call the no-user resource
 * check directly.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using Aspen.ixreRio.Message;
using ObviVo.WebSocket;
using RabbitMQ.Client;
using Xunit;

namespace ObviVo.Tests
{
    /// <summary>Jobs that go onto the bus; each test plays the service that would answer.</summary>
    public class BusTests : ServerTest
    {
        [Fact]
        public void ESBRequestGoesOnTheBusAndTheReplyComesBackOnItsChannel()
        {
            // The test plays the service on test.service/service.route: it takes the published
            // request, checks it, then replies twice on the same correlation ID.
            using (var service = new Bus("test.service", "service.route"))
            using (var client = new Client())
            {
                Connection connection = Admit(client, "CORP\\ann");
                string channel = OpenChannel(client);
                client.Send(new { Command = "ESB", ChannelID = channel, Message = "{\"run\":1}", Exchange = "test.service", Route = "service.route" });
                // The request must keep the client's JSON unchanged, carry the connection's
                // AppSessionID, hold the client's address in the first extra metadata element,
                // name the configured queue as ReplyTo and use identityKey:channel as
                // CorrelationId, so key "k" with channel "c1" gives "k:c1".
                WebsocketMessage request = service.Next<WebsocketMessage>(out IBasicProperties properties);
                Assert.Equal("{\"run\":1}", request.JsonMessage);
                Assert.Equal(connection.AppSessionID, request.AppSessionID);
                Assert.Equal("127.0.0.1", request.Metadata.Any[0].InnerText);
                Assert.Equal(ConfigurationManager.AppSettings["Queue"], properties.ReplyTo);
                Assert.Equal(client.Session.IdentityKey + ":" + channel, properties.CorrelationId);

                string bound = "{\"Type\":\"Bind\",\"Message\":\"Successful\"}";
                // A Bind reply reaches the client with its channel and adds a history row keyed
                // appSessionID:channel, not by the socket's identity key used in the correlation
                // ID.
                service.Reply(properties.CorrelationId, new WebsocketMessage { JsonMessage = bound }, MessageType.userMessage);
                Assert.Equal(channel, client.Expect("ESB", bound)["ChannelID"]);
                Eventually(() => (string)Db.Scalar("SELECT CombinedID FROM ResourceHistory") == connection.AppSessionID + ":" + channel);

                string unbound = "{\"Type\":\"UnBind\",\"Message\":\"Successful\"}";
                // An UnBind reply on the same correlation ID is passed on too and empties the
                // history again.
                service.Reply(properties.CorrelationId, new WebsocketMessage { JsonMessage = unbound }, MessageType.userMessage);
                client.Expect("ESB", unbound);
                Eventually(() => Convert.ToInt32(Db.Scalar("SELECT COUNT(*) FROM ResourceHistory")) == 0);
            }
        }

        [Fact]
        public void AReplyToAClosedChannelIsNotSent()
        {
            using (var client = new Client())
            using (var service = new Bus("test.service", "service.route"))
            {
                Connection connection = Admit(client, "CORP\\ann");
                string channel = OpenChannel(client);
                client.Send(new { Command = "CloseChannel", ChannelID = channel });
                client.Expect("CloseChannel");
                // The reply uses the correlation ID the closed channel had; it must reach no
                // client and only leave a line in the log named by the app session ID.
                service.Reply(client.Session.IdentityKey + ":" + channel, new WebsocketMessage { JsonMessage = "late" }, MessageType.userMessage);
                Assert.True(client.Quiet());
                Eventually(() => Log(connection.AppSessionID).Contains("channel id: " + channel + " already be closed"));
            }
        }

        [Fact]
        public void LookUpAnswerComesBackAsJsonAndTheMailRouteIsKept()
        {
            using (var lookup = new Bus("test.lookup", "lookup.route"))
            using (var client = new Client())
            {
                Connection connection = Admit(client, "CORP\\ann");
                client.Send(new { Command = "LookUp", Exchange = "test.lookup", Route = "lookup.route" });
                // The server first publishes a sessions lookup; the answer names MailService at
                // test.mail/mail.route.
                Assert.Equal(LookupType.sessions, lookup.Next<LookupMessage>(out IBasicProperties properties).LookupType);
                lookup.Reply(properties.CorrelationId, Bus.Services("MailService", "test.mail", "mail.route"), MessageType.applicationRegistrationResponse);
                string json = (string)client.Expect("LookUp")["Message"];
                // Keys keep the q1: prefix because LookupResult's fields are in the types
                // namespace that the message encoder binds to q1; the connection must also keep
                // MailService's exchange and route.
                Assert.Contains("\"q1:name\":\"MailService\"", json);
                Assert.Equal("test.mail", connection.MailExchange);
                Assert.Equal("mail.route", connection.MailRoute);
            }
        }

        [Fact]
        public void UnregisterAppSendsAnUnregistration()
        {
            using (var registry = new Bus("test.registry", "registry.route"))
            using (var client = new Client())
            {
                Admit(client, "CORP\\ann");
                client.Send(new { Command = "UnregisterApp", Message = "app-7", Exchange = "test.registry", Route = "registry.route" });
                ApplicationRegistrationMessage message = registry.Next<ApplicationRegistrationMessage>();
                Assert.Equal(RegistrationType.unregister, message.RegistrationType);
                Assert.Equal("app-7", message.Application);
            }
        }

        [Fact]
        public void LoadFileSendsLocalAndSharedFilesAsBase64()
        {
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["FileFolder"]);
            string file = Path.Combine(Directory.CreateDirectory(folder).FullName, "model.bin");
            File.WriteAllBytes(file, new byte[] { 1, 2, 3 });
            using (var lookup = new Bus("test.lookup", "lookup.route"))
            using (var share = new Bus("test.share", "share.route"))
            using (var client = new Client())
            {
                Admit(client, "CORP\\ann");
                client.Send(new { Command = "LoadFile", Message = file });
                Assert.Equal("AQID", client.Expect("LoadFile")["Message"]);
                // a file outside the folder is not served
                client.Send(new { Command = "LoadFile", Message = Path.Combine(folder, "..", "ObviVo.db") });
                Assert.True(client.Quiet());
                client.Send(new { Command = "LoadFile", Message = "/no/such/file" });
                // A path that does not exist answers "Error", unlike one outside the folder, which
                // gets no answer at all.
                Assert.Equal("Error", client.Expect("LoadFile")["Message"]);

                string channel = OpenChannel(client);
                // With the [Share] prefix the file comes over the bus: a lookup finds
                // ShareService, the server sends it the whole FileID, and the bytes 4, 5 reach the
                // client as "BAU=" with the channel ID.
                client.Send(new { Command = "LoadFile", ChannelID = channel, Message = "[Share]model-7", Exchange = "test.lookup", Route = "lookup.route" });
                lookup.Next<LookupMessage>(out IBasicProperties properties);
                lookup.Reply(properties.CorrelationId, Bus.Services("ShareService", "test.share", "share.route"), MessageType.applicationRegistrationResponse);
                Assert.Equal("[Share]model-7", share.Next<GetSharedDataMessage>(out properties).FileID);
                share.Reply(properties.CorrelationId, new GetSharedDataResultsMessage
                {
                    GetSharedDataStatusIndicator = GetSharedDataStatusIndicator.Successful,
                    FileContent = new byte[] { 4, 5 }
                }, MessageType.getSharedDataResponse);
                var response = client.Expect("LoadFile");
                Assert.Equal("BAU=", response["Message"]);
                Assert.Equal(channel, response["ChannelID"]);
            }
        }

        [Fact]
        public void EmailAdminMailsEachAdminThenEndsTheDeniedSession()
        {
            byte[] logo = { 9, 8, 7 };
            Db.AddUser("CORP\\boss", true, "boss@example.com");
            // Only boss and the group account are added with true, and those two are the mail
            // recipients expected below; dan's session is denied.
            Db.AddUser("admins@example.com", true, null, group: true);
            Db.AddUser("CORP\\dan", false, "dan@example.com");
            string appSessionID = Db.NewSession("CORP\\dan", out Guid sessionID, denied: true);
            using (Serve("http://localhost:80/ixreRioCore/", logo))
            using (var lookup = new Bus("test.lookup", "lookup.route"))
            using (var mail = new Bus("test.mail", "mail.route"))
            using (var client = new Client())
            {
                client.Send(new { Command = "EmailAdmin", AnySessionID = appSessionID, Exchange = "test.lookup", Route = "lookup.route" });
                lookup.Next<LookupMessage>(out IBasicProperties properties);
                lookup.Reply(properties.CorrelationId, Bus.Services("MailService", "test.mail", "mail.route"), MessageType.applicationRegistrationResponse);
                // Exactly one mail per admin is read; their order is not fixed, so To and CC are
                // sorted before comparing, and one of the two mails must have an empty CC.
                MailMessage[] mails = { mail.Next<MailMessage>(), mail.Next<MailMessage>() };
                Assert.Equal(new[] { "admins@example.com", "boss@example.com" }, mails.Select(m => m.To).OrderBy(to => to));
                Assert.Equal(new[] { "", "dan@example.com" }, mails.Select(m => m.CC).OrderBy(cc => cc));
                // The bytes Serve returns from the local URL must be the first attachment of every
                // mail; afterwards the server must close the socket within five seconds and delete
                // the denied session.
                Assert.All(mails, m => Assert.Equal(logo, m.Attachments[0].Data));
                Assert.Contains("CORP\\dan has requested access", mails[0].Subject);
                Assert.True(client.Closed.Wait(5000));
                Assert.False(Db.SessionExists(sessionID));
            }
        }

        [Fact]
        public void UnreleasedResourcesOfAGoneSessionAreEndedOnTheBus()
        {
            // ann's session gives the check a session to read; the history row's SessionID "gone"
            // matches none.
            Db.NewSession("CORP\\ann", out _);
            Db.Execute("INSERT INTO ResourceHistory (CombinedID, SessionID, ConnectionKey, ChannelID, UserName) VALUES ('gone:ch', 'gone', 'key', 'ch', 'CORP\\old')");
            using (var sessionEnd = new Bus(Bus.SessionEndExchange, Bus.SessionEndRoute))
            {
                ServerFixture.Handler.OnNoUserResourceCheckTimer(null, null);
                // Other messages may reach the session-end bus, so only the one for AppSessionID
                // "gone" is taken; its correlation ID is ConnectionKey:ChannelID, here "key:ch".
                UserSessionTerminatedMessage end = sessionEnd.Next<UserSessionTerminatedMessage>(out IBasicProperties properties, m => m.AppSessionID == "gone");
                Assert.Equal(TerminationType.adapterNoUser, end.TerminationType);
                Assert.Equal("key:ch", properties.CorrelationId);
                Assert.Equal(0, Convert.ToInt32(Db.Scalar("SELECT COUNT(*) FROM ResourceHistory")));
            }
        }

        [Fact]
        public void ResourcesAreKeptWhileNoSessionCanBeRead()
        {
            Db.Execute("INSERT INTO ResourceHistory (CombinedID, SessionID, ConnectionKey, ChannelID, UserName) VALUES ('gone:ch', 'gone', 'key', 'ch', 'CORP\\old')");
            // With no session rows to read, the check must leave the history row in place;
            // ReadSessions also returns an empty list when its read fails.
            ServerFixture.Handler.OnNoUserResourceCheckTimer(null, null);
            Assert.Equal(1, Convert.ToInt32(Db.Scalar("SELECT COUNT(*) FROM ResourceHistory")));
        }
    }
}
