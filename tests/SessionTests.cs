/*
 * Drives the websocket commands a browser sends and checks the replies, the socket closes, the
 * session rows and the log lines. Each test admits its connections through ServerTest.Admit. The
 * handler's timer callbacks are called directly to play idle minutes and licence rechecks without
 * waiting. Session-end messages on the bus show how logout, disconnect and timeout each end a
 * session.
 */
using System;
using System.Configuration;
using Aspen.ixreRio.Message;
using ObviVo.Objects;
using ObviVo.Utilities;
using ObviVo.WebSocket;
using Xunit;

namespace ObviVo.Tests
{
    public class SessionTests : ServerTest
    {
        [Fact]
        public void NewSessionIsRefusedByTheLicenceAndBadRequestsAreAnswered()
        {
            using (var client = new Client())
            {
                string appSessionID = Db.NewSession("CORP\\ann", out _);
                client.Send(new { Command = "StartSession", AnySessionID = appSessionID });
                client.Expect("StartSession", "Validation check failded.");
                // The refusal is logged under the app session ID; an unknown ID is refused the
                // same way but logged as missing from the database.
                Assert.Contains("licence server refused", Log(appSessionID));

                client.Send(new { Command = "StartSession", AnySessionID = "unknown" });
                client.Expect("StartSession", "Validation check failded.");
                Assert.Contains("no session in the database", Log("unknown"));

                client.Send("not json");
                // Raw text that is not JSON gets the syntax-error reply, whose Command is null.
                Assert.Equal("Request syntax error", client.Expect(null)["Message"]);

                // A connection that was never admitted and sends no ID gets this answer and then
                // has its socket closed.
                client.Send(new { Command = "StartSession" });
                client.Expect("StartSession", "Need Application Session ID for new connection.");
                Assert.True(client.Closed.Wait(5000));
            }
        }

        [Fact]
        public void StartSessionOnAnAdmittedConnectionTakesTheAdminRoleAndWritesTheIP()
        {
            Db.AddUser("CORP\\boss", true, "boss@example.com");
            using (var client = new Client())
            {
                Connection connection = Admit(client, "CORP\\boss", out Guid sessionID);
                // On an admitted connection StartSession needs no ID and succeeds.
                client.Send(new { Command = "StartSession" });
                client.Expect("StartSession", "Session Started.");
                Assert.True(connection.userInAdminGroup);
                // The client connects from this machine, so the loopback address is written.
                Assert.Equal("127.0.0.1", Db.Scalar("SELECT IPAddress FROM Sessions WHERE ID = @id", "@id", sessionID.ToString()));
            }
        }

        [Fact]
        public void ReopenFromAnotherBrowserTakesTheConnectionOver()
        {
            using (var first = new Client())
            using (var second = new Client())
            {
                Connection connection = Admit(first, "CORP\\ann", out Guid sessionID);
                string oldKey = first.Session.IdentityKey;
                // A message stored for the connection before the takeover, which the new browser
                // must receive.
                connection.messageStore.Add(new ResponseMessage { Command = "ESB", Type = "Message", Message = "stored" });
                // Overwritten so the later check shows that the takeover writes the new browser's
                // address.
                Db.Execute("UPDATE Sessions SET IPAddress = 'elsewhere'");
                var info = new ConnectionInfo
                {
                    Session = second.Session,
                    Request = new WebSocketRequest { RequestCommand = "StartSession", SessionID = connection.AppSessionID },
                    UserID = "CORP\\ann",
                    SessionGuid = sessionID,
                    DateTime = DateTime.Now
                };

                // ChangeConnection keeps the same Connection object and moves it onto the second
                // browser's session.
                Assert.Same(connection, ServerFixture.Call(typeof(ConnectionPool), null, "ChangeConnection", info));
                // The old browser gets these two texts, in this order, and is then closed.
                first.ExpectText("User open other Browser using same account, please Close this browser");
                first.ExpectText("SERVER_CLOSE_BROWSER");
                Assert.True(first.Closed.Wait(5000));
                second.Expect("ESB", "stored");
                Assert.Same(connection, ConnectionPool.GetClientConnectionByConnectionKey(second.Session.IdentityKey));
                Assert.Equal("127.0.0.1", Db.Scalar("SELECT IPAddress FROM Sessions"));
                // closing the old browser does not log the user out
                Eventually(() => !ConnectionPool.oldConnectionKeyOnBrowserReopen.ContainsKey(oldKey));
                // After the old key's entry is gone, the session row and the connection still
                // stand.
                Assert.True(Db.SessionExists(sessionID));
                Assert.False(connection.isDisconnect);
            }
        }

        [Fact]
        public void ARequestOnAClosedChannelIsDropped()
        {
            using (var client = new Client())
            {
                Connection connection = Admit(client, "CORP\\ann");
                string channel = OpenChannel(client);
                Assert.Contains(channel, connection.channelIDList);
                client.Send(new { Command = "CloseChannel", ChannelID = channel });
                Assert.Equal("True", client.Expect("CloseChannel")["Message"]);

                // Reopening a closed channel ID gets no reply, only a log line.
                client.Send(new { Command = "OpenChannel", ChannelID = channel });
                Assert.True(client.Quiet());
                Assert.Contains("channel id: " + channel + " already be closed", Log(connection.AppSessionID));
            }
        }

        [Fact]
        public void AdminTerminatesAnotherUsersSession()
        {
            Db.AddUser("CORP\\boss", true, "boss@example.com");
            using (var admin = new Client())
            using (var user = new Client())
            {
                Admit(admin, "CORP\\boss");
                Connection target = Admit(user, "CORP\\ann", out Guid sessionID);
                // Without a Message naming the target's app session ID, the request is refused.
                admin.Send(new { Command = "TerminateUser" });
                admin.Expect("TerminateUser", "User AppSessionId is needed");

                admin.Send(new { Command = "TerminateUser", Message = target.AppSessionID });
                // The target is told and closed, the admin gets a confirmation, and the target's
                // row is deleted.
                user.Expect("TerminateUser", "Admin end the session.");
                admin.Expect("TerminateUser", "User session closed.");
                Assert.True(user.Closed.Wait(5000));
                Assert.False(Db.SessionExists(sessionID));
            }
        }

        [Fact]
        public void OnlyAnAdminMayTerminateOrSeeTheAdminPage()
        {
            using (var other = new Client())
            using (var user = new Client())
            {
                // Neither user has a Users row, so neither is an admin.
                Connection connection = Admit(other, "CORP\\bob");
                Connection target = Admit(user, "CORP\\ann", out Guid sessionID);
                other.Send(new { Command = "TerminateUser", Message = target.AppSessionID });
                other.Send(new { Command = "GetAdminPageInfo" });
                // Both admin commands go unanswered, the target's row stays and the page flag
                // stays off.
                Assert.True(other.Quiet());
                Assert.True(Db.SessionExists(sessionID));
                Assert.False(connection.onAdminPage);
            }
        }

        [Fact]
        public void LogoutEndsTheSessionOnTheBusAndClosesTheSocket()
        {
            using (var sessionEnd = new Bus(Bus.SessionEndExchange, Bus.SessionEndRoute))
            using (var client = new Client())
            {
                Connection connection = Admit(client, "CORP\\ann", out Guid sessionID);
                client.Send(new { Command = "Logout" });
                Assert.Equal(TerminationType.logout, sessionEnd.Next<UserSessionTerminatedMessage>(m => m.AppSessionID == connection.AppSessionID).TerminationType);
                client.Expect("Logout", "Client connection will been terminated");
                Assert.True(client.Closed.Wait(5000));
                Assert.False(Db.SessionExists(sessionID));
                Assert.Empty(ConnectionPool.connections);
            }
        }

        [Fact]
        public void BrowserDisconnectWithoutLogoutLogsTheUserOut()
        {
            using (var sessionEnd = new Bus(Bus.SessionEndExchange, Bus.SessionEndRoute))
            {
                // Not in a using block, because disposing it partway through the test is the
                // browser going away.
                var client = new Client();
                Connection connection = Admit(client, "CORP\\ann", out Guid sessionID);
                client.Dispose();
                Assert.Equal(TerminationType.browserDisconnected,
                    sessionEnd.Next<UserSessionTerminatedMessage>(m => m.AppSessionID == connection.AppSessionID).TerminationType);
                // Awaited, because the row and the pool entry are removed some time after the
                // disconnect.
                Eventually(() => !Db.SessionExists(sessionID) && ConnectionPool.connections.IsEmpty);
            }
        }

        [Fact]
        public void IdleTimeoutEndsTheSession()
        {
            using (var sessionEnd = new Bus(Bus.SessionEndExchange, Bus.SessionEndRoute))
            using (var client = new Client())
            {
                Connection connection = Admit(client, "CORP\\ann", out Guid sessionID);
                // Exactly Timeout ticks end the session with a TimeOut message and a clientTimeout
                // session-end message.
                IdleMinutes(Timeout);
                client.Expect("TimeOut", "TimeOut");
                Assert.Equal(TerminationType.clientTimeout, sessionEnd.Next<UserSessionTerminatedMessage>(m => m.AppSessionID == connection.AppSessionID).TerminationType);
                Assert.True(client.Closed.Wait(5000));
                Assert.False(Db.SessionExists(sessionID));
            }
        }

        [Fact]
        public void ARequestRestartsTheIdleCount()
        {
            using (var client = new Client())
            {
                Connection connection = Admit(client, "CORP\\ann");
                // Timeout−1 ticks, then a request, then Timeout−1 more: with a Timeout of 5 that
                // makes 8 ticks in all, yet no TimeOut comes, because the request restarted the
                // count.
                IdleMinutes(Timeout - 1);
                client.Send(new { Command = "UserRefresh" });
                // Waits for the request's log line, so it has been handled before the next ticks.
                Eventually(() => Log(connection.AppSessionID).Contains("UserRefresh"));
                IdleMinutes(Timeout - 1);
                Assert.True(client.Quiet());
            }
        }

        [Fact]
        public void LicenceRecheckEndsASessionWhoseLicenceIsRefused()
        {
            using (var client = new Client())
            {
                Connection connection = Admit(client, "CORP\\ann", out Guid sessionID);
                // One licence recheck, called directly; the refusal ends the admitted session with
                // a message, a close, the row's deletion and a log line.
                ServerFixture.Handler.OnLicenseCheckEvent(null, null);
                client.Expect("LicenseInvalid", "LicenseInvalid");
                Assert.True(client.Closed.Wait(5000));
                Assert.False(Db.SessionExists(sessionID));
                Assert.Contains("licence server refused", Log(connection.AppSessionID));
            }
        }

        [Fact]
        public void LargeMessagePartsAreJoinedPerChannelThenHandled()
        {
            using (var client = new Client())
            {
                Admit(client, "CORP\\ann");
                // Parts prefixed "largemessage:<channel>:" build up per channel, and a
                // "largemessageend:<channel>:" part completes one: b ends first, and a's two parts
                // join to {"Command":"OpenChannel","Message":"A"}.
                client.Send("largemessage:a:{\"Command\":\"Open");
                client.Send("largemessage:b:{\"Command\":\"OpenChannel\",");
                client.Send("largemessageend:b:\"Message\":\"B\"}");
                client.Send("largemessageend:a:Channel\",\"Message\":\"A\"}");
                // Expect discards whatever does not match, so if A arrived before B the second
                // Expect would fail; the order is checked.
                client.Expect("OpenChannel", "B");
                client.Expect("OpenChannel", "A");
            }
        }

        [Fact]
        public void UnknownCommandIsRefusedAndUserRefreshDoesNothing()
        {
            using (var client = new Client())
            {
                Admit(client, "CORP\\ann");
                client.Send(new { Command = "UserRefresh" });
                Assert.True(client.Quiet());
                client.Send(new { Command = "Dance" });
                // An unknown command is answered under its own name as Command.
                client.Expect("Dance", "Command is not valid");
            }
        }

        /// <summary>The idle timer's ticks, one a minute.</summary>
        private static void IdleMinutes(int minutes)
        {
            for (int minute = 0; minute < minutes; minute++)
            {
                // Calls the idle timer's callback directly, once per minute, with a null sender
                // and null arguments.
                ServerFixture.Handler.OnTimeoutEvent(null, null);
            }
        }

        private static int Timeout
        {
            // The number of idle minutes allowed, read from the Timeout setting.
            get { return int.Parse(ConfigurationManager.AppSettings["Timeout"]); }
        }
    }
}
