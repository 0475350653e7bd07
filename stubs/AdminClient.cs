// Stand-in for the platform's admin client (Aspen.aspenONE.ESB.AdminClient), a client of the resource
// manager, controller and agents, which are not rebuilt here. It computes what it can from what it
// sees: the latest AgentReport each agent publishes to the clientRoute queue. No resource manager or
// controller runs here, so RMActive and SystemActive are false.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Aspen.ixreRio.Admin.Message;
using Aspen.ixreRio.ESBCommon;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;

namespace Aspen.aspenONE.ESB.AdminClient
{
    public class aspenONEAdminClient
    {
        private readonly Dictionary<string, string> settings;
        private readonly MessageUtility messageUtility;
        private readonly ConcurrentDictionary<string, AgentReport> reports = new ConcurrentDictionary<string, AgentReport>();
        private IConnection connection;

        public aspenONEAdminClient(Dictionary<string, string> settings)
        {
            this.settings = settings;
            messageUtility = new MessageUtility(settings["parentID"]);
        }

        public void initialize()
        {
            connection = Broker.Connect(settings);
            IModel channel = connection.CreateModel();
            string queue = settings["clientRoute"];
            channel.QueueDeclare(queue, false, false, false, null);
            var consumer = new EventingBasicConsumer(channel);
            consumer.Received += (sender, ea) =>
            {
                try
                {
                    if (messageUtility.decode(Encoding.UTF8.GetString(ea.Body.ToArray())) is AgentReport report)
                    {
                        reports[report.Metadata.ParentID] = report;
                    }
                }
                catch
                {
                    // not an admin message: nothing to keep
                }
            };
            channel.BasicConsume(queue, true, consumer);
        }

        public bool ESBActive
        {
            get { return connection != null && connection.IsOpen; }
        }

        public bool RMActive
        {
            get { return false; }
        }

        public bool SystemActive
        {
            get { return false; }
        }

        public bool AgentActive
        {
            get { return !reports.IsEmpty; }
        }

        public List<string> Agents
        {
            get { return reports.Keys.ToList(); }
        }

        public AgentReport getAgentReport(string agent)
        {
            return reports[agent];
        }

        /// <summary>The resources of that type in the agents' latest reports.</summary>
        public int getRMTotalAdapterCount(string resourceType)
        {
            return reports.Values.Where(r => r.ResourceStatus != null)
                .SelectMany(r => r.ResourceStatus).Count(r => r.ResourceType == resourceType);
        }
    }
}
