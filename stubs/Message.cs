// Stand-in for the platform's message library Aspen.ixreRio.Message (the maker's; cannot be had):
// the messages ObviVo creates and reads, as XML in the namespace http://www.belnelia.com/messages.
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using Aspen.ixreRio.ESBCommon;

namespace Aspen.ixreRio.Message
{
    public enum MessageType
    {
        lookup,
        applicationRegistration,
        applicationRegistrationResponse,
        userMessage,
        mail,
        getSharedData,
        getSharedDataResponse,
        userSessionTerminated
    }

    public enum LookupType { sessions }

    public enum RegistrationType { unregister }

    public enum TerminationType { logout, browserClosed, browserDisconnected, clientTimeout, serverShutdown, adapterNoUser }

    public enum GetSharedDataStatusIndicator { Successful, Failed }

    [XmlType(Namespace = MessageUtility.Ns)]
    public class Metadata
    {
        public string MessageType { get; set; }
        public string ParentID { get; set; }

        [XmlAnyElement]
        public XmlElement[] Any { get; set; }
    }

    [XmlType(Namespace = MessageUtility.Ns)]
    public abstract class AspenMessage
    {
        public Metadata Metadata { get; set; }
    }

    [XmlRoot(Namespace = MessageUtility.Ns)]
    public class LookupMessage : AspenMessage
    {
        public LookupType LookupType { get; set; }
        public string Name { get; set; }
    }

    [XmlRoot(Namespace = MessageUtility.Ns)]
    public class ApplicationRegistrationMessage : AspenMessage
    {
        public string Application { get; set; }
        public RegistrationType RegistrationType { get; set; }
        public string Exchange { get; set; }
        public string Route { get; set; }
        public string[] Services { get; set; }
        public string[] Lookups { get; set; }
        public bool Persistent { get; set; }
        public string Description { get; set; }
        public int MinInstances { get; set; }
        public int MaxInstances { get; set; }
        public int TimeoutSeconds { get; set; }
        public string[] Properties { get; set; }
    }

    /// <summary>The lookup service's answer: one LookupResult for each service it knows.</summary>
    [XmlRoot(Namespace = MessageUtility.Ns)]
    public class ApplicationRegistrationResponseMessage : AspenMessage
    {
        [XmlElement("LookupResult")]
        public LookupResult[] LookupResult { get; set; }
    }

    /// <summary>Its fields are written as q1:name, q1:exchange and q1:route.</summary>
    [XmlType(Namespace = MessageUtility.Ns)]
    public class LookupResult
    {
        [XmlElement(Namespace = MessageUtility.TypesNs)]
        public string name { get; set; }
        [XmlElement(Namespace = MessageUtility.TypesNs)]
        public string exchange { get; set; }
        [XmlElement(Namespace = MessageUtility.TypesNs)]
        public string route { get; set; }
    }

    [XmlRoot(Namespace = MessageUtility.Ns)]
    public class WebsocketMessage : AspenMessage
    {
        public string ChannelID { get; set; }
        public string AppSessionID { get; set; }
        public string JsonMessage { get; set; }
        public string UserName { get; set; }
    }

    [XmlType(Namespace = MessageUtility.Ns)]
    public class MailAttachment
    {
        public string Name { get; set; }
        public byte[] Data { get; set; }
        public string ContentID { get; set; }
    }

    [XmlRoot(Namespace = MessageUtility.Ns)]
    public class MailMessage : AspenMessage
    {
        public bool IsBodyHtml { get; set; }
        public string ReplyTo { get; set; }
        public string To { get; set; }
        public string Subject { get; set; }
        public string From { get; set; }
        public string CC { get; set; }
        public string Body { get; set; }
        public MailAttachment[] Attachments { get; set; }
    }

    [XmlRoot(Namespace = MessageUtility.Ns)]
    public class GetSharedDataMessage : AspenMessage
    {
        public string FileID { get; set; }
        public string AppSessionID { get; set; }
        public string UserName { get; set; }
    }

    [XmlRoot(Namespace = MessageUtility.Ns)]
    public class GetSharedDataResultsMessage : AspenMessage
    {
        public GetSharedDataStatusIndicator GetSharedDataStatusIndicator { get; set; }
        public byte[] FileContent { get; set; }
    }

    [XmlRoot(Namespace = MessageUtility.Ns)]
    public class UserSessionTerminatedMessage : AspenMessage
    {
        public string ChannelID { get; set; }
        public string AppSessionID { get; set; }
        public TerminationType TerminationType { get; set; }
    }

    public class MessageUtility
    {
        public const string Ns = "http://www.belnelia.com/messages";
        public const string TypesNs = "http://www.belnelia.com/types";

        private static readonly Dictionary<MessageType, Type> classes = new Dictionary<MessageType, Type>
        {
            { MessageType.lookup, typeof(LookupMessage) },
            { MessageType.applicationRegistration, typeof(ApplicationRegistrationMessage) },
            { MessageType.applicationRegistrationResponse, typeof(ApplicationRegistrationResponseMessage) },
            { MessageType.userMessage, typeof(WebsocketMessage) },
            { MessageType.mail, typeof(MailMessage) },
            { MessageType.getSharedData, typeof(GetSharedDataMessage) },
            { MessageType.getSharedDataResponse, typeof(GetSharedDataResultsMessage) },
            { MessageType.userSessionTerminated, typeof(UserSessionTerminatedMessage) }
        };

        private readonly string parentID;

        public MessageUtility(string parentID)
        {
            this.parentID = parentID;
        }

        public string encode(AspenMessage message)
        {
            var namespaces = new XmlSerializerNamespaces();
            namespaces.Add("", Ns);
            namespaces.Add("q1", TypesNs);
            return XmlCodec.Encode(message, namespaces);
        }

        public AspenMessage decode(string message)
        {
            return XmlCodec.Decode<AspenMessage>(message, Ns,
                type => classes[(MessageType)Enum.Parse(typeof(MessageType), type)]);
        }

        /// <summary>Sets the metadata of a new message: its type and this utility's parent ID.</summary>
        public T Stamp<T>(T message, MessageType type) where T : AspenMessage
        {
            message.Metadata = new Metadata { MessageType = type.ToString(), ParentID = parentID };
            return message;
        }

        public AspenMessage createLookupMessage(LookupType lookupType, string name)
        {
            return Stamp(new LookupMessage { LookupType = lookupType, Name = name }, MessageType.lookup);
        }

        public AspenMessage createApplicationRegistrationMessage(string application, RegistrationType registrationType,
            string exchange, string route, string[] services, string[] lookups, bool persistent, string description,
            int minInstances, int maxInstances, int timeoutSeconds, string[] properties)
        {
            return Stamp(new ApplicationRegistrationMessage
            {
                Application = application, RegistrationType = registrationType, Exchange = exchange, Route = route,
                Services = services, Lookups = lookups, Persistent = persistent, Description = description,
                MinInstances = minInstances, MaxInstances = maxInstances, TimeoutSeconds = timeoutSeconds, Properties = properties
            }, MessageType.applicationRegistration);
        }

        public AspenMessage createWebsocketMessage(string channelID, string appSessionID, string jsonMessage, string userName)
        {
            return Stamp(new WebsocketMessage { ChannelID = channelID, AppSessionID = appSessionID, JsonMessage = jsonMessage, UserName = userName },
                MessageType.userMessage);
        }

        public AspenMessage createMailMessage(bool isBodyHtml, string replyTo, string to, string subject, string from,
            string cc, string body, MailAttachment[] attachments)
        {
            return Stamp(new MailMessage
            {
                IsBodyHtml = isBodyHtml, ReplyTo = replyTo, To = to, Subject = subject, From = from, CC = cc,
                Body = body, Attachments = attachments
            }, MessageType.mail);
        }

        public AspenMessage createGetSharedDataMessage(string fileID, string appSessionID, string userName)
        {
            return Stamp(new GetSharedDataMessage { FileID = fileID, AppSessionID = appSessionID, UserName = userName },
                MessageType.getSharedData);
        }

        public AspenMessage createUserSessionTerminatedMessage(string channelID, string appSessionID, TerminationType terminationType)
        {
            return Stamp(new UserSessionTerminatedMessage { ChannelID = channelID, AppSessionID = appSessionID, TerminationType = terminationType },
                MessageType.userSessionTerminated);
        }
    }
}
