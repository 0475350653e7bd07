/*
 * Tests what happens when the program shuts down, when its cleanup timer deletes session rows, and
 * while an admin watches the admin page, and checks the status it reports to monitoring agents.
 * Shutdown is driven by calling the process-exit handler directly. Afterwards the test restarts
 * the socket servers and the bus client, because every later test uses the same fixture server.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading;
using Aspen.ixreRio.Admin.Message;
using Aspen.ixreRio.Message;
using ObviVo.ESB;
using ObviVo.WebSocket;
using SuperSocket.SocketEngine;
using Xunit;

namespace ObviVo.Tests
{
    public class LifecycleTests : ServerTest
    {
        [Fact]
        public void ShutdownTellsClientsEndsSessionsAndEndsTheBusClient()
        {
            // The program's bus client consumes from the queue named by the Queue setting; one
            // consumer before shutdown and none after shows that shutdown ended it.
            string queue = ConfigurationManager.AppSettings["Queue"];
            using (var sessionEnd = new Bus(Bus.SessionEndExchange, Bus.SessionEndRoute))
            using (var client = new Client())
            using (var other = new Client())
            {
                Assert.Equal(1u, sessionEnd.Consumers(queue));
                Connection connection = Admit(client, "CORP\\ann", out Guid sessionID);
                // A second user whose logout will fail, showing that shutdown carries on past one
                // failure.
                Connection kept = Admit(other, "CORP\\kept");
                // one user's logout fails: its row cannot be deleted
                Db.Execute("CREATE TRIGGER KeepRow BEFORE DELETE ON Sessions WHEN old.UserName = 'CORP\\kept' BEGIN SELECT RAISE(ABORT, 'row kept'); END");
                try
                {
                    // what Ctrl+C leads to (Environment.Exit raises ProcessExit)
                    ServerFixture.Program("CurrentDomain_ProcessExit", null, EventArgs.Empty);
                    client.Expect("ServerStop", "ServerStop");
                    other.Expect("ServerStop", "ServerStop");
                    // The filter picks the first user's session-end message out of any others.
                    Assert.Equal(TerminationType.serverShutdown,
                        sessionEnd.Next<UserSessionTerminatedMessage>(m => m.AppSessionID == connection.AppSessionID).TerminationType);
                    Assert.False(Db.SessionExists(sessionID));
                    Assert.True(client.Closed.Wait(5000));
                    Assert.Equal(0u, sessionEnd.Consumers(queue));
                    Assert.Contains("App Exit", Log("WebSocketAppLog"));
                    Assert.Contains("row kept", Log(kept.AppSessionID));
                }
                finally
                {
                    // This runs even when an assertion fails, so the trigger is gone and the
                    // server and bus client are running again for later tests.
                    Db.Execute("DROP TRIGGER KeepRow");
                    SocketServerManager.Start();
                    ServerFixture.Handler.InitESBClient();
                }
            }
        }

        [Fact]
        public void AbandonedSessionRowsAreDeleted()
        {
            Db.NewSession("CORP\\gone", out Guid abandoned);
            Db.NewSession("CORP\\dan", out Guid denied, denied: true);
            using (var client = new Client())
            {
                Admit(client, "CORP\\ann", out Guid live);
                // One tick of the cleanup timer, called directly: the row with no live connection
                // goes, while the denied row and the admitted user's row stay.
                ServerFixture.Handler.OnUnRegisterUserCheckTimer(null, null);
                Assert.False(Db.SessionExists(abandoned));
                Assert.True(Db.SessionExists(live));
                Assert.True(Db.SessionExists(denied));
            }
        }

        [Fact]
        public void AdminPageShowsUsersAdaptersAndResourcesUntilLeft()
        {
            // An admin row, since only admins get answers about the admin page.
            Db.AddUser("CORP\\boss", true, "boss@example.com");
            using (var agent = new Bus("test.service", "service.route"))
            using (var client = new Client())
            {
                Connection connection = Admit(client, "CORP\\boss");
                // an admin client that failed to start is started again when the page is opened
                ServerFixture.CloseAdminClient();
                ServerFixture.AdminData.AdminClient = null;
                // Two sessions under this connection's app session ID, on channel c0 with binding
                // b0 and on c with b1; AP1 is bound through b1 to model.bkp, and HY1 is unbound.
                agent.Publish(new AgentReport
                {
                    ServiceStatus = new[] { new ServiceStatus { Sessions = new[]
                    {
                        new ServiceSession { SessionKey = connection.AppSessionID, ChannelID = "c0", BindingID = new[] { "b0" } },
                        new ServiceSession { SessionKey = connection.AppSessionID, ChannelID = "c", BindingID = new[] { "b1" } }
                    } } },
                    ResourceStatus = new[]
                    {
                        new ResourceStatus { resourceID = "agent-1:AP1", ResourceType = "ASPEN_PLUS", bound = "b1", resourceTarget = "model.bkp",
                            host = "host1", uptime = "10", ResourceAllocationStatus = ResourceAllocationStatus.Bound, HealthCode = HealthCode.Good },
                        new ResourceStatus { resourceID = "agent-1:HY1", ResourceType = "HYSYS", host = "host1", uptime = "10" }
                    }
                });
                client.Send(new { Command = "GetAdminPageInfo" });
                // This first request only brings the admin client back; its content is not
                // checked.
                client.Expect("GetAdminPageInfo");
                // Waits until the new admin client counts an agent as active.
                Eventually(() => ServerFixture.AdminData.AdminClient.AgentActive);

                client.Send(new { Command = "GetAdminPageInfo" });
                var page = (Dictionary<string, object>)client.Expect("GetAdminPageInfo")["adminPageInfoCollection"];
                var user = (Dictionary<string, object>)((IList)page["userBoundInfoList"])[0];
                Assert.Equal("CORP\\boss", user["UserName"]);
                Assert.Equal("TRUE", user["BoundStatus"]);
                Assert.Equal("model.bkp", user["BoundModel"]);
                var totals = (Dictionary<string, object>)page["totalAdapterInfo"];
                Assert.Equal(1, totals["AspenPlusTotal"]);
                Assert.Equal(1, totals["HysysTotal"]);
                var resources = (Dictionary<string, object>)page["resourceStatusInfo"];
                Assert.Equal("ok", resources["esbStatus"]);
                Assert.Equal("ok", resources["agentStatus"]);
                Assert.Equal("error", resources["resourceManagerStatus"]);
                Assert.True(long.Parse((string)resources["freeDisk"]) > 0);
                Assert.Equal("Green", resources["underLimit"]);
                // The test expects the adapter ID AP1 for the resource agent-1:AP1, shown as owned
                // by the admitted user.
                var adapter = ((IList)page["adapterInfoList"]).Cast<Dictionary<string, object>>().Single(a => (string)a["adapterId"] == "AP1");
                Assert.Equal("CORP\\boss", adapter["userName"]);

                client.Expect("RefreshAdminPageInfo");
                client.Send(new { Command = "LeaveAdminPage" });
                Eventually(() => !connection.onAdminPage);
                // Gives a refresh already on its way time to arrive and then drains the queue, so
                // the 2.5-second quiet check sees only what comes after leaving the page.
                Thread.Sleep(1100);
                while (!client.Quiet(0))
                {
                }
                Assert.True(client.Quiet(2500));
            }
        }

        [Fact]
        public void StatusForMonitoringAgentsNamesTheServerAndItsAddress()
        {
            // The component name reported is the first field of this colon-separated identity.
            var status = new WebsocketServerStatus("WebSocketServer:1.0:host:1");
            var message = (ServiceStatusMessage)new Aspen.ixreRio.Admin.Message.MessageUtility("agent").decode(status.createAdminStatusMessage());
            Assert.Equal("WebSocketServer", message.ServiceStatus.componentName);
            // The status text ends with the port and path that clients connect to.
            Assert.EndsWith(":4502/sample", message.ServiceStatus.StatusCode[0].status);
            Assert.Equal(int.Parse(ConfigurationManager.AppSettings["HeartbeatSeconds"]), message.ServiceStatus.heartbeatSeconds);
        }
    }
}
