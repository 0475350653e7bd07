/*
 * Runs a named-pipe listener where agents register their own pipe names, and pushes status text
 * out to those agent pipes. Each connection to the listener is read as one message and decoded. A
 * registration message adds the agent's pipe name to `registeredAgents` and gets the current
 * status from `WebsocketServerStatus` as its reply. After that, the pipe is closed and a new one
 * is created for the next agent. `sendStatusToAgent` writes to every registered pipe and drops
 * each pipe that fails. `startup` must run first because it creates the agent list. `agentLock`
 * keeps the listener callback, `sendStatusToAgent` and `shutdown` from acting on the list or the
 * pipe at the same time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.Remoting.Messaging;
using System.Text;
using log4net;
using ObviVo.ESB;
using Aspen.ixreRio.ESBCommon;

namespace ObviVo.Admin
{
    using Admin = Aspen.ixreRio.Admin.Message;

    class AdminWorker
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(AdminWorker));
        /// <summary>
        /// Built from the process id, so an id of 4242 gives "obviVo_4242", and the same name is
        /// reused for every new listener.
        /// </summary>
        private string pipeName;
        private Admin.MessageUtility adminMessageUtility;
        /// <summary>
        /// The single listener that is current; it is replaced after every connection, and it is
        /// null between closing and re-creating, and after shutdown.
        /// </summary>
        private NamedPipeServerStream pipeServer;
        private WebsocketServerStatus status;
        /// <summary>
        /// Read by the listener callback to decide whether to arm the next wait, and cleared by
        /// `shutdown` while it holds `agentLock`.
        /// </summary>
        private bool running;
        /// <summary>
        /// Pipe names of the agents that receive status; the list is created in `startup` and set
        /// to null in `shutdown`.
        /// </summary>
        private List<string> registeredAgents;
        private Object agentLock = new Object();

        public WebsocketServerStatus ServerStatus
        {
            get { return this.status; }
        }

        public AdminWorker(WebsocketServerStatus statusWorker, string parentID)
        {
            logger.Debug("Creating an admin worker.");
            this.pipeName = "obviVo_" + Process.GetCurrentProcess().Id;
            // The parent id goes to the admin message utility, which decodes the messages agents
            // send to this listener.
            this.adminMessageUtility = new Admin.MessageUtility(parentID);
            this.status = statusWorker;
        }

        internal void startup(string parentProcessID)
        {
            // A parent process id of "17" seeds the list with "ixreRio_Agent_17"; a null or empty
            // id leaves the list empty until agents register.
            this.registeredAgents = new List<string>();
            if (!string.IsNullOrEmpty(parentProcessID))
            {
                logger.Debug("Adding registered agent for ixreRio_Agent_" + parentProcessID + ".");
                this.registeredAgents.Add("ixreRio_Agent_" + parentProcessID);
            }
            // Set before the listener starts because the callback checks it; if it were still
            // false, the first connection would close the pipe without listening again.
            this.running = true;
            this.startAgentListener();
        }

        internal void shutdown()
        {
            // Under the agent lock, so the listener callback cannot make a new pipe after this.
            lock (this.agentLock)
            {
                this.running = false;
                if (this.pipeServer != null)
                {
                    // Disconnect is called only while a client is attached; closing the pipe also
                    // ends any wait that is still pending.
                    if (this.pipeServer.IsConnected)
                    {
                        this.pipeServer.Disconnect();
                    }
                    this.pipeServer.Close();
                    this.pipeServer = null;
                }
                this.registeredAgents = null;
            }
        }

        /// <summary>
        /// The whole send runs under `agentLock`, so a registration waits until it finishes. Each
        /// agent that cannot be reached costs up to 200 ms of connect timeout while the lock is
        /// held.
        /// </summary>
        internal void sendStatusToAgent(string messageString)
        {
            lock (this.agentLock)
            {
                logger.Debug("Sending status to " + registeredAgents.Count + " agents.");
                if (this.running && registeredAgents.Count > 0)
                {
                    // Failed names are collected and removed after the loop, because removing from
                    // a `List` while `foreach` enumerates it throws an
                    // `InvalidOperationException`.
                    List<string> badAgents = new List<string>();
                    foreach (string agent in this.registeredAgents)
                    {
                        try
                        {
                            NamedPipeClientStream pipeClient = new NamedPipeClientStream(".", agent,
                                PipeDirection.InOut, PipeOptions.None);

                            // Throws `TimeoutException` when the agent pipe cannot be reached
                            // within 200 ms, which lands in the catch and marks the agent as bad.
                            pipeClient.Connect(200);
                            pipeClient.ReadMode = PipeTransmissionMode.Message;
                            // Disposing the writer flushes the line, which `WriteLine` ends with a
                            // newline, and closes the client stream as well.
                            using (StreamWriter sw = new StreamWriter(pipeClient))
                            {
                                sw.WriteLine(messageString);
                            }
                            pipeClient.Close();
                        }
                        catch (Exception e)
                        {
                            // Any failure, such as a timeout or a broken write, drops the agent,
                            // so it gets no more status until it registers again.
                            logger.Debug("Deadpooling agent: " + agent + ".", e);
                            badAgents.Add(agent);
                        }
                    }

                    if (badAgents.Count > 0)
                    {
                        foreach (string agent in badAgents)
                        {
                            this.registeredAgents.Remove(agent);
                        }
                    }
                }
            }
        }

        private void startAgentListener()
        {
            try
            {
                // The server allows at most one instance of the name, so the old pipe must be
                // closed before a new one with the same name can be created. `pipeServer` is
                // passed as the async state.
                pipeServer = new NamedPipeServerStream(pipeName,
                    PipeDirection.InOut, 1, PipeTransmissionMode.Message, PipeOptions.Asynchronous);
                pipeServer.ReadMode = PipeTransmissionMode.Message;
                // Wait for a client to connect
                pipeServer.BeginWaitForConnection(new AsyncCallback(listenForAgent), pipeServer);
            }
            catch (Exception e)
            {
                logger.Warn("Failed to start listener for agent connections at: " + pipeName + ".", e);
            }
        }

        /// <summary>
        /// Callback for each finished wait. It reads and decodes one message and handles only
        /// registration messages; any other type is read and ignored. It then closes the pipe and,
        /// while still running, listens again.
        /// </summary>
        private void listenForAgent(IAsyncResult result)
        {
            try
            {
                // Once `shutdown` has set the field to null, the wait is not ended here, and the
                // running check below stops the handler.
                if (this.pipeServer != null)
                {
                    pipeServer.EndWaitForConnection(result);
                }

                if (this.running)
                {
                    string messageString = null;
                    if (this.pipeServer != null)
                    {
                        try
                        {
                            messageString = this.readMessage(pipeServer);

                            Admin.AspenAdminMessage message = this.adminMessageUtility.decode(messageString);
                            // Compares the decoded type string with the enum member's name.
                            if (message.Metadata.MessageType == Admin.MessageType.RegistrationMessage.ToString())
                            {
                                // If the decoded object is not an `AgentRegistrationMessage`, the
                                // cast throws, and the catch below logs it.
                                Admin.AgentRegistrationMessage agentMessage = (Admin.AgentRegistrationMessage)message;

                                // Locked because `sendStatusToAgent` enumerates this list on
                                // another thread.
                                lock (this.agentLock)
                                {
                                    registeredAgents.Add(agentMessage.agentPipe);
                                }

                                // The reply goes back over the same connection, so a newly
                                // registered agent gets the current status at once.
                                string response = this.status.createAdminStatusMessage();
                                StreamWriter sw = null;
                                try
                                {
                                    sw = new StreamWriter(pipeServer);
                                    sw.WriteLine(response);
                                    sw.Close();
                                }
                                catch (Exception e)
                                {
                                    logger.Warn("Failed to write response: " + messageString + ".", e);
                                    if (sw != null)
                                    {
                                        sw.Close();
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            logger.Warn("Failed to handle received message: " + messageString + ".", e);
                        }

                        // Disconnecting and closing frees the single-instance pipe name for the
                        // replacement server created below.
                        if (pipeServer.IsConnected)
                        {
                            pipeServer.Disconnect();
                        }
                        pipeServer.Close();
                        pipeServer = null;
                    }

                    // start over, unless shutdown has run meanwhile.
                    lock (this.agentLock)
                    {
                        if (this.running)
                        {
                            pipeServer = new NamedPipeServerStream(pipeName,
                               PipeDirection.InOut, 1, PipeTransmissionMode.Message, PipeOptions.Asynchronous);
                            pipeServer.ReadMode = PipeTransmissionMode.Message;
                            // Each callback arms the next wait itself, so listening goes on one
                            // connection at a time until `running` is false.
                            pipeServer.BeginWaitForConnection(new AsyncCallback(listenForAgent), pipeServer);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logger.Warn("Failed to start listener for agent connections at: " + pipeName + ".", e);
                // A failed wait or reset closes this pipe and listens again, so agents can still
                // register.
                lock (this.agentLock)
                {
                    if (this.running)
                    {
                        // The failed pipe is closed before `startAgentListener` so that the name
                        // is free again; the lock keeps this from racing `shutdown`.
                        if (this.pipeServer != null)
                        {
                            this.pipeServer.Close();
                        }
                        this.startAgentListener();
                    }
                }
            }
        }

        /// <summary>
        /// Reads one whole pipe message in 256-byte chunks, looping while the message is
        /// incomplete.
        /// </summary>
        private string readMessage(PipeStream pipeServer)
        {
            // One decoder is used for all chunks, so a multibyte character split at a 256-byte
            // boundary can be completed by the next read.
            Decoder d = Encoding.Default.GetDecoder();
            StringBuilder messageString = new StringBuilder();

            //set up the stuff to read data
            int read = 0;
            int BUFFER_SIZE = 256;
            byte[] buff = new byte[BUFFER_SIZE];//intermediate buffer for the data.
            char[] chars = new char[BUFFER_SIZE];//place the data into a char[] as the stringbuilder accepts that instead of raw bytes
            // A 600-byte message is read as 256, 256 and then 88 bytes, and `IsMessageComplete`
            // turns true after the third read. A read of 0 bytes also ends the loop.
            do
            {
                read = pipeServer.Read(buff, 0, BUFFER_SIZE);
                if (read > 0)
                {
                    int charLen = d.GetCharCount(buff, 0, read);
                    d.GetChars(buff, 0, read, chars, 0, false);
                    messageString.Append(chars, 0, charLen);
                }
            }
            while (read > 0 && !pipeServer.IsMessageComplete);

            // Discards any incomplete byte sequence left in the decoder.
            d.Reset();

            return messageString.ToString();
        }
    }
}
