// Stand-in for the platform's admin message library Aspen.ixreRio.Admin.Message (the maker's; cannot
// be had): the status, registration and agent-report messages, as XML.
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Aspen.ixreRio.ESBCommon;

namespace Aspen.ixreRio.Admin.Message
{
    public enum MessageType { RegistrationMessage, ServiceStatusMessage, AgentReport }

    public enum HealthCode { Unknown, Good }

    public enum ResourceAllocationStatus { Free, Bound }

    [XmlType(Namespace = MessageUtility.Ns)]
    public class Metadata
    {
        public string MessageType { get; set; }
        public string ParentID { get; set; }
    }

    [XmlType(Namespace = MessageUtility.Ns)]
    public abstract class AspenAdminMessage
    {
        public Metadata Metadata { get; set; }
    }

    /// <summary>An agent asks for status; later status goes to its pipe.</summary>
    [XmlRoot(Namespace = MessageUtility.Ns)]
    public class AgentRegistrationMessage : AspenAdminMessage
    {
        public string agentPipe { get; set; }
    }

    [XmlRoot(Namespace = MessageUtility.Ns)]
    public class ServiceStatusMessage : AspenAdminMessage
    {
        public ServiceStatus ServiceStatus { get; set; }
    }

    /// <summary>What one agent reports: the services it runs and the resources (adapters) it holds.</summary>
    [XmlRoot(Namespace = MessageUtility.Ns)]
    public class AgentReport : AspenAdminMessage
    {
        public ServiceStatus[] ServiceStatus { get; set; }
        public ResourceStatus[] ResourceStatus { get; set; }
    }

    [XmlType(Namespace = MessageUtility.Ns)]
    public class ServiceStatus
    {
        public string componentName { get; set; }
        public HealthCode HealthCode { get; set; }
        public StatusCode[] StatusCode { get; set; }
        public string statusMessage { get; set; }
        public string componentVersion { get; set; }
        public ServiceSession[] Sessions { get; set; }
        public int heartbeatHours { get; set; }
        public int heartbeatMinutes { get; set; }
        public int heartbeatSeconds { get; set; }
    }

    [XmlType(Namespace = MessageUtility.Ns)]
    public class ServiceSession
    {
        public string ChannelID { get; set; }
        public string SessionKey { get; set; }
        public string[] BindingID { get; set; }
    }

    [XmlType(Namespace = MessageUtility.Ns)]
    public class StatusCode
    {
        public string codeType { get; set; }
        public string status { get; set; }
    }

    [XmlType(Namespace = MessageUtility.Ns)]
    public class ResourceStatus
    {
        public string resourceID { get; set; }
        public ResourceAllocationStatus ResourceAllocationStatus { get; set; }
        public HealthCode HealthCode { get; set; }
        public string ResourceType { get; set; }
        public string host { get; set; }
        public string uptime { get; set; }
        public string resourceTarget { get; set; }
        public string bound { get; set; }
    }

    public class MessageUtility
    {
        public const string Ns = "http://www.belnelia.com/admin";

        private static readonly Dictionary<MessageType, Type> classes = new Dictionary<MessageType, Type>
        {
            { MessageType.RegistrationMessage, typeof(AgentRegistrationMessage) },
            { MessageType.ServiceStatusMessage, typeof(ServiceStatusMessage) },
            { MessageType.AgentReport, typeof(AgentReport) }
        };

        private readonly string parentID;

        public MessageUtility(string parentID)
        {
            this.parentID = parentID;
        }

        public string encode(AspenAdminMessage message)
        {
            var namespaces = new XmlSerializerNamespaces();
            namespaces.Add("", Ns);
            return XmlCodec.Encode(message, namespaces);
        }

        public AspenAdminMessage decode(string message)
        {
            return XmlCodec.Decode<AspenAdminMessage>(message, Ns,
                type => classes[(MessageType)Enum.Parse(typeof(MessageType), type)]);
        }

        /// <summary>Sets the metadata of a new message: its type and this utility's parent ID.</summary>
        public T Stamp<T>(T message, MessageType type) where T : AspenAdminMessage
        {
            message.Metadata = new Metadata { MessageType = type.ToString(), ParentID = parentID };
            return message;
        }

        public AspenAdminMessage createServiceStatusMessage(string componentName, HealthCode healthCode, StatusCode[] statusCodes,
            string statusMessage, string componentVersion, ServiceSession[] sessions, int heartbeatHours, int heartbeatMinutes, int heartbeatSeconds)
        {
            return Stamp(new ServiceStatusMessage
            {
                ServiceStatus = new ServiceStatus
                {
                    componentName = componentName, HealthCode = healthCode, StatusCode = statusCodes, statusMessage = statusMessage,
                    componentVersion = componentVersion, Sessions = sessions, heartbeatHours = heartbeatHours,
                    heartbeatMinutes = heartbeatMinutes, heartbeatSeconds = heartbeatSeconds
                }
            }, MessageType.ServiceStatusMessage);
        }
    }
}
