using System;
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
                Assert.Contains("licence server refused", Log(appSessionID));

                client.Send(new { Command = "StartSession", AnySessionID = "unknown" });
                client.Expect("StartSession", "Validation check failded.");
                Assert.Contains("no session in the database", Log("unknown"));

                client.Send("not json");
                Assert.Equal("Request syntax error", client.Expect(null)["Message"]);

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
                client.Send(new { Command = "StartSession" });
                client.Expect("StartSession", "Session Started.");
                Assert.True(connection.userInAdminGroup);
                Assert.Equal("127.0.0.1", Db.Scalar("SELECT IPAddress FROM Sessions WHERE ID = @id", "@id", sessionID.ToString()));
            }
        }
    }
}
