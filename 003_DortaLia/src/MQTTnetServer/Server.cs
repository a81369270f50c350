/*
 * Runs an MQTTnet broker that keeps its retained messages in a JSON file, records connected client
 * IDs and per-topic subscription counters, and hosts an in-process client that relays SMS
 * forwarding requests. The constructor resolves the storage directory from the registry.
 * StartMqttServer builds the endpoint options, assigns the broker through the mqttServer property
 * so that all fourteen event handlers are attached, and starts it. When the broker reports that it
 * has started, the internal Client is created, and once it connects it subscribes to
 * helper.DefaultTopic. Each message it then receives is de-duplicated and parsed as a string
 * dictionary. That step updates the number-to-channel maps and republishes "forwardsms" requests
 * as "sms" payloads to the channel that matches the recipient number. StopAll and the broker's
 * Stopped handler both dismantle the internal client and write the registry running flag back to
 * "0".
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using MQTTnet;
using MQTTnet.Exceptions;
using Microsoft.VisualBasic;


using MQTTnet.Protocol;
using MQTTnet.Diagnostics;

using MQTTnet.Server;

using MQTTnet.Implementations;

using MQTTnet.Adapter;

using MQTTnet.Formatter;

using MQTTnet.Formatter.V3;

using MQTTnet.Packets;

using Newtonsoft.Json;
using DortaLia;


namespace MQTTnetServer
{

    /// <summary>
    /// Broker event handlers and the internal client's callback all read and write the dictionaries
    /// and the queue below without locking; only the two property setters are marked Synchronized.
    /// </summary>
    class Server
    {

        /// <summary>
        /// Raised from mqttServer_StartedAsync after ServerRunning becomes true and before the
        /// internal client is created.
        /// </summary>
        public delegate void ServerStartedEventHandler();
        public event ServerStartedEventHandler ServerStarted;

        /// <summary>
        /// Raised from mqttServer_StoppedAsync after ServerRunning becomes false and before the
        /// internal client is stopped.
        /// </summary>
        public delegate void ServerStoppedEventHandler();
        public event ServerStoppedEventHandler ServerStopped;


        /// <summary>
        /// Backing field only; assign through the mqttServer property so that the handlers are
        /// moved onto the new instance.
        /// </summary>
        private MqttServer _mqttServer;

        private Client _Publisher;

        /// <summary>
        /// Set by the Started and Stopped handlers, and cleared in StartMqttServer when starting
        /// fails.
        /// </summary>
        private bool ServerRunning;

        /// <summary>
        /// Used as a set of client IDs, where the value is always true: added on successful
        /// validation and on subscription, removed on disconnect.
        /// </summary>
        private Dictionary<string, bool> Connections;
        /// <summary>
        /// Topic filter mapped to a counter that RegisterTopic and RemoveTopic keep; the first
        /// subscription stores 0, so the value is one less than the number of subscriptions.
        /// </summary>
        private Dictionary<string, long> Topics;

        /// <summary>
        /// Either a directory ending in a backslash or "" when none could be resolved; every
        /// persistence handler checks for a backslash before it touches the disk.
        /// </summary>
        private string MessagesPath;
        /// <summary>
        /// Full path of RetainedMessages.json inside MessagesPath, or "" when MessagesPath is
        /// unusable.
        /// </summary>
        private string storePath;

        /// <summary>
        /// ClientId concatenated with the payload of the last message that Publisher_MSGReceived
        /// accepted, used to drop an immediate repeat.
        /// </summary>
        private string LastMsgReceived;

        /// <summary>
        /// Holds recent ClientId+payload strings for de-duplication; Publisher_MSGReceived trims it
        /// whenever it grows past 30.
        /// </summary>
        private Queue qP;

        /// <summary>
        /// These four maps are filled in ProcessMsg from the "s", "clid" and "chid" fields;
        /// FindChannelByNumber reads Number2ChannelID to choose where an SMS is sent.
        /// </summary>
        private Dictionary<string, string> Number2ClientID;
        private Dictionary<string, string> ClientID2Number;
        private Dictionary<string, string> Number2ChannelID;
        private Dictionary<string, string> ChannelID2Number;


        /// <summary>
        /// The setter removes all fourteen handlers from the previous broker and adds them to the
        /// new one. The -= calls work with freshly created delegates because method-group delegates
        /// for the same instance method compare equal. Assigning null therefore unhooks everything.
        /// </summary>
        private MqttServer mqttServer
        {
            get
            {
                return _mqttServer;
            }
            // Synchronized locks on this instance, so two concurrent assignments cannot interleave
            // their detach and attach steps.
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                Func<EventArgs, Task> handler = mqttServer_StartedAsync;
                Func<EventArgs, Task> handler2 = mqttServer_StoppedAsync;
                Func<ValidatingConnectionEventArgs, Task> handler3 = mqttServer_ValidatingConnectionAsync;
                Func<ClientConnectedEventArgs, Task> handler4 = mqttServer_ClientConnectedAsync;
                Func<ClientAcknowledgedPublishPacketEventArgs, Task> handler5 = mqttServer_ClientAcknowledgedPublishPacketAsync;
                Func<ApplicationMessageNotConsumedEventArgs, Task> handler6 = mqttServer_ApplicationMessageNotConsumedAsync;
                Func<ClientDisconnectedEventArgs, Task> handler7 = mqttServer_ClientDisconnectedAsync;
                Func<SessionDeletedEventArgs, Task> handler8 = mqttServer_SessionDeletedAsync;
                Func<RetainedMessageChangedEventArgs, Task> handler9 = mqttServer_RetainedMessageChangedAsync;
                Func<EventArgs, Task> handler10 = mqttServer_RetainedMessagesClearedAsync;
                Func<LoadingRetainedMessagesEventArgs, Task> handler11 = mqttServer_LoadingRetainedMessageAsync;
                Func<ClientSubscribedTopicEventArgs, Task> handler12 = mqttServer_ClientSubscribedTopicAsync;
                Func<InterceptingUnsubscriptionEventArgs, Task> handler13 = mqttServer_InterceptingUnsubscriptionAsync;
                Func<InterceptingPacketEventArgs, Task> handler14 = mqttServer_InterceptingOutboundPacketAsync;
                // This local shadows the property name and holds the old instance whose handlers
                // are removed.
                MqttServer mqttServer = _mqttServer;
                if (mqttServer != null)
                {
                    mqttServer.StartedAsync -= handler;
                    mqttServer.StoppedAsync -= handler2;
                    mqttServer.ValidatingConnectionAsync -= handler3;
                    mqttServer.ClientConnectedAsync -= handler4;
                    mqttServer.ClientAcknowledgedPublishPacketAsync -= handler5;
                    mqttServer.ApplicationMessageNotConsumedAsync -= handler6;
                    mqttServer.ClientDisconnectedAsync -= handler7;
                    mqttServer.SessionDeletedAsync -= handler8;
                    mqttServer.RetainedMessageChangedAsync -= handler9;
                    mqttServer.RetainedMessagesClearedAsync -= handler10;
                    mqttServer.LoadingRetainedMessageAsync -= handler11;
                    mqttServer.ClientSubscribedTopicAsync -= handler12;
                    mqttServer.InterceptingUnsubscriptionAsync -= handler13;
                    mqttServer.InterceptingOutboundPacketAsync -= handler14;
                }
                // The field is stored before the handlers are attached, so a null assignment
                // leaves nothing hooked.
                _mqttServer = value;
                mqttServer = _mqttServer;
                if (mqttServer != null)
                {
                    mqttServer.StartedAsync += handler;
                    mqttServer.StoppedAsync += handler2;
                    mqttServer.ValidatingConnectionAsync += handler3;
                    mqttServer.ClientConnectedAsync += handler4;
                    mqttServer.ClientAcknowledgedPublishPacketAsync += handler5;
                    mqttServer.ApplicationMessageNotConsumedAsync += handler6;
                    mqttServer.ClientDisconnectedAsync += handler7;
                    mqttServer.SessionDeletedAsync += handler8;
                    mqttServer.RetainedMessageChangedAsync += handler9;
                    mqttServer.RetainedMessagesClearedAsync += handler10;
                    mqttServer.LoadingRetainedMessageAsync += handler11;
                    mqttServer.ClientSubscribedTopicAsync += handler12;
                    mqttServer.InterceptingUnsubscriptionAsync += handler13;
                    mqttServer.InterceptingOutboundPacketAsync += handler14;
                }
            }
        }

        /// <summary>
        /// Same detach/attach pattern as mqttServer, for the internal client's SubscriberConnected
        /// and MSGReceived events.
        /// </summary>
        private Client Publisher
        {
            get
            {
                return _Publisher;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                Client.SubscriberConnectedEventHandler handler = Publisher_SubscriberConnected;
                Client.MSGReceivedEventHandler handler2 = Publisher_MSGReceived;
                // This local shadows the property and holds the old client whose events are
                // unhooked.
                Client Publisher = _Publisher;
                if (Publisher != null)
                {
                    Publisher.SubscriberConnected -= handler;
                    Publisher.MSGReceived -= handler2;
                }
                _Publisher = value;
                Publisher = _Publisher;
                if (Publisher != null)
                {
                    Publisher.SubscriberConnected += handler;
                    Publisher.MSGReceived += handler2;
                }
            }
        }



        /// <summary>
        /// Sets up empty state, then resolves MessagesPath in two stages and derives storePath from
        /// it. Example: if the MQTT key holds no usable path and UserPath is "D:\Data",
        /// MessagesPath becomes "D:\Data\MQTT\" and storePath becomes
        /// "D:\Data\MQTT\RetainedMessages.json".
        /// </summary>
        public Server()
        {

            // Assigning null through the properties runs the setters, which find nothing to detach
            // or attach.
            this.mqttServer = null;
            this.Publisher = null;

            this.ServerRunning = false;

            this.Connections = new Dictionary<string, bool>();
            this.Topics = new Dictionary<string, long>();

            this.MessagesPath = "";
            this.storePath = "";

            this.LastMsgReceived = "";

            this.qP = new Queue();

            this.Number2ClientID = new Dictionary<string, string>();
            this.ClientID2Number = new Dictionary<string, string>();
            this.Number2ChannelID = new Dictionary<string, string>();
            this.ChannelID2Number = new Dictionary<string, string>();

            try
            {
                // ServicePointManager is process-wide, so this callback also governs outbound TLS
                // made through ServicePointManager-based APIs elsewhere in the process, not just
                // in this class.
                System.Net.ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(AcceptAllCertifications);
            }
            catch (Exception ex)
            {
            }

            try
            {

                MessagesPath = PlainHelper.get_RegistryRW_STR("HKLM\\SOFTWARE\\Selravio\\MQTT\\MessagesPath", true, false);

                // A missing registry value is normalized to "", so the Contains checks below
                // cannot throw.
                if (MessagesPath == null)
                {
                    MessagesPath = "";
                }
                // A value without a backslash, such as a bare folder name, counts as no path at
                // all.
                if (!MessagesPath.Contains("\\"))
                {
                    MessagesPath = "";
                }
                if (MessagesPath.Contains("\\"))
                {

                    // A failed directory creation is ignored and the path is kept; later file
                    // writes then fail inside the handlers' own catch blocks.
                    try
                    {
                        if (Directory.Exists(MessagesPath) == false)
                        {
                            Directory.CreateDirectory(MessagesPath);
                        }
                    }
                    catch (Exception ex)
                    {
                    }


                    // Normalizes the path to a trailing backslash, the same form the fallback
                    // branch produces.
                    if (MessagesPath.EndsWith("\\") == false)
                    {
                        MessagesPath += "\\";
                    }

                }

            }
            catch (Exception ex)
            {
                // Any failure while reading the registry leaves storage disabled.
                MessagesPath = "";
            }

            try
            {

                // The fallback is used only when the first lookup produced nothing usable.
                if (MessagesPath.Contains("\\") == false)
                {

                    string tmpUserPath = "";

                    tmpUserPath = PlainHelper.get_RegistryRW_STR("HKLM\\SOFTWARE\\Selravio\\Chain\\UserPath", true, false);

                    // If the registry read returns null, Contains throws, the outer catch runs,
                    // and MessagesPath stays "".
                    if (tmpUserPath.Contains("\\"))
                    {
                        // Unlike the first branch, the fallback requires the base user directory
                        // to exist already; only the MQTT subfolder gets created.
                        if (Directory.Exists(tmpUserPath))
                        {
                            if (tmpUserPath.EndsWith("\\") == false)
                            {
                                tmpUserPath += "\\";
                            }
                            MessagesPath = tmpUserPath + "MQTT\\";

                            try
                            {
                                if (Directory.Exists(MessagesPath) == false)
                                {
                                    Directory.CreateDirectory(MessagesPath);
                                }
                            }
                            catch (Exception ex)
                            {
                            }

                            if (MessagesPath.EndsWith("\\") == false)
                            {
                                MessagesPath += "\\";
                            }

                            // Writes the derived path back, so the next construction takes the
                            // first branch directly.
                            PlainHelper.set_RegistryRW_STR("HKLM\\SOFTWARE\\Selravio\\MQTT\\MessagesPath", true, false, MessagesPath);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
            }

            try
            {

                // storePath is set only when a directory was found; otherwise it stays "" and the
                // retained-message handlers skip all file work.
                if (MessagesPath.Contains("\\"))
                {
                    storePath = Path.Combine(MessagesPath, "RetainedMessages.json");
                }

            }
            catch (Exception ex)
            {
            }


        }


        /// <summary>
        /// Used both as the process-wide ServicePointManager callback and as the broker's TLS
        /// client-certificate callback. Checks run in order: a null certificate is rejected, a
        /// certificate with no policy errors is accepted, and a missing remote certificate is
        /// rejected. Any other error, such as a name mismatch or an untrusted self-signed chain, is
        /// accepted only when the subject contains the fixed domain string.
        /// </summary>
        public bool AcceptAllCertifications(object sender, X509Certificate certification, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {

            bool Result = false;

            if (certification == null)
            {
                Result = false;
            }
            else if (sslPolicyErrors == SslPolicyErrors.None)
            {
                Result = true;
            }
            else if ((sslPolicyErrors & SslPolicyErrors.RemoteCertificateNotAvailable) != 0)
            {
                Result = false;
            }
            else
            {

                try
                {
                    // Lowercasing the subject makes the match case-insensitive, because the
                    // literal is already lowercase; an exception here counts as a rejection.
                    if (certification.Subject.ToLower().Contains("com.mitetia.sms"))
                    {
                        Result = true;
                    }
                    else
                    {
                        Result = false;
                    }

                }
                catch (Exception ex)
                {
                    Result = false;
                }

            }

            return Result;

        }



        /// <summary>
        /// Example: with the defaults (1883, 0) only the plain endpoint opens, on all interfaces at
        /// port 1883. With UseSSLPort 8883, a TLS endpoint opens on all interfaces at 8883 and the
        /// plain endpoint is limited to loopback.
        /// </summary>
        public void StartMqttServer(int UsePort = 1883, int UseSSLPort = 0, string SSLDomain = "com.mitetia.sms")
        {

            bool ContainError = false;

            System.Net.IPAddress IpAny = null;
            System.Net.IPAddress loopBackIp = null;

            X509Certificate2 SSLCert = null;
            bool SSLIsRequestedSwitch = false;

            MqttServerOptions tmpServerOptions = new MqttServerOptions();

            MqttFactory tmpFactory = new MqttFactory();


            IpAny = System.Net.IPAddress.Any;
            loopBackIp = System.Net.IPAddress.Loopback;


            // Any port of 1024 or below, including 0 and negative values, is replaced by
            // helper.MQTT_port; the default 1883 is used as given.
            if (UsePort < 1025)
            {
                UsePort = helper.MQTT_port;
            }

    
            // TLS is turned on only by an SSL port above 1024, so the default of 0 keeps it off.
            if (UseSSLPort > 1024)
            {
                SSLIsRequestedSwitch = true;
            }


            try
            {

                if (SSLIsRequestedSwitch == true)
                {

                    // Maps "localhost" to the default domain, so the generated certificate carries
                    // the same name as the default.
                    if (SSLDomain.Trim().ToLower() == "localhost")
                    {
                        SSLDomain = "com.mitetia.sms";
                    }


                    // 1.3.6.1.5.5.7.3.1 is the standard server-authentication extended key usage
                    // OID.
                    SSLCert = NewCertBuilder.CreateSelfSignedCertificateNew(SSLDomain, "1.3.6.1.5.5.7.3.1", false);

                    // If no certificate comes back, the default-constructed options from above
                    // remain and no TLS endpoint is enabled. SSLIsRequestedSwitch is still true,
                    // though, so the plain endpoint is bound to loopback only.
                    if (!(SSLCert == null))
                    {

                        // The builder returns a new options object that replaces the default one,
                        // so every TLS setting below must be applied to this instance.
                        tmpServerOptions = new MqttServerOptionsBuilder().WithEncryptionCertificate(SSLCert).WithEncryptedEndpoint().Build();

                        tmpServerOptions.TlsEndpointOptions.BoundInterNetworkAddress = IpAny;

                        tmpServerOptions.TlsEndpointOptions.Port = UseSSLPort;

                        tmpServerOptions.TlsEndpointOptions.CheckCertificateRevocation = false;

                        // TLS clients must present a certificate, and AcceptAllCertifications and
                        // the subject check in validation then judge it.
                        tmpServerOptions.TlsEndpointOptions.ClientCertificateRequired = true;

                        tmpServerOptions.TlsEndpointOptions.RemoteCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(AcceptAllCertifications);

                        tmpServerOptions.TlsEndpointOptions.IsEnabled = true;

                        tmpServerOptions.TlsEndpointOptions.ConnectionBacklog = 100;



                    }

                }

            }
            catch (Exception ex)
            {
            }



            // The plain endpoint is always configured and enabled, with or without TLS; the
            // internal client connects through it on localhost.
            tmpServerOptions.DefaultEndpointOptions.Port = UsePort;

            if (SSLIsRequestedSwitch == false)
            {
                tmpServerOptions.DefaultEndpointOptions.BoundInterNetworkAddress = IpAny;
            }
            else
            {
                // With TLS requested, unencrypted connections are possible only from the local
                // machine.
                tmpServerOptions.DefaultEndpointOptions.BoundInterNetworkAddress = loopBackIp;
            }

            tmpServerOptions.DefaultEndpointOptions.IsEnabled = true;

            tmpServerOptions.EnablePersistentSessions = true;

            // The keep-alive monitor runs once per hour.
            tmpServerOptions.KeepAliveMonitorInterval = new TimeSpan(1, 0, 0);

            // Each client can have at most 100 pending messages queued; when more arrive, the
            // oldest queued one is dropped.
            tmpServerOptions.MaxPendingMessagesPerClient = 100;
            tmpServerOptions.PendingMessagesOverflowStrategy = MqttPendingMessagesOverflowStrategy.DropOldestQueuedMessage;

            tmpServerOptions.DefaultEndpointOptions.ConnectionBacklog = 100;


            // Assigning through the property attaches the handlers before StartAsync, so events
            // raised during start-up already reach this class.
            mqttServer = tmpFactory.CreateMqttServer(tmpServerOptions);


            try
            {
                // Blocks the calling thread until the broker has started or has failed to start.
                mqttServer.StartAsync().GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                ContainError = true;
            }


            // After a failed start, the broker is stopped, and assigning null unhooks every
            // handler before the instance is discarded.
            if (ContainError == true)
            {

                try
                {
                    mqttServer.StopAsync().GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                }

                try
                {
                    mqttServer = null;
                }
                catch (Exception ex)
                {
                }

                ServerRunning = false;

            }


        }


        /// <summary>
        /// Sets the running state, notifies subscribers, launches the internal client, and sets the
        /// registry running flag to "1". If a ServerStarted subscriber throws, StartMasterClient is
        /// skipped because both share the first try block, but the registry write still happens.
        /// </summary>
        private System.Threading.Tasks.Task mqttServer_StartedAsync(EventArgs arg)
        {

            try
            {
                ServerRunning = true;

                ServerStartedEventHandler ServerStartedEvent = this.ServerStarted;
                if (ServerStartedEvent != null)
                {
                    ServerStartedEvent();
                }

                // Runs inside the broker's start event; the client connects back to localhost on
                // helper.MQTT_port.
                StartMasterClient();
            }
            catch (Exception ex)
            {
            }


            try
            {
                PlainHelper.set_RegistryRW_STR("HKLM\\SOFTWARE\\Selravio\\MQTT\\MQTT_running", true, false, "1");
            }
            catch (Exception ex)
            {
            }


            return Task.CompletedTask;
        }


        /// <summary>
        /// The user name and password match the ones ValidatingConnection requires, and the client
        /// ID is longer than the ten-character minimum. Assigning Publisher before SubscriberStart
        /// wires SubscriberConnected first, so the subscribe-on-connect callback is not missed.
        /// </summary>
        private void StartMasterClient()
        {


            try
            {
                Publisher = new Client("com.mitetia.sms", "<MQTT_PASSWORD>", helper.MQTT_port, false, "localhost", "MiteTia_Master");

                Publisher.SubscriberStart("MiteTia_Master", true);
            }
            catch (Exception ex)
            {
            }


        }



        /// <summary>
        /// Stops the internal client and assigns null, which unhooks its events; if SubscriberStop
        /// throws, Publisher stays assigned.
        /// </summary>
        public void StopMasterClient()
        {

            try
            {
                if (Publisher != null)
                {

                    Publisher.SubscriberStop("");

                    Publisher = null;
                }
            }
            catch (Exception ex)
            {
            }

        }


        /// <summary>
        /// The internal client stops first, then the broker. The broker's Stopped handler calls
        /// StopMasterClient again, but that does nothing because Publisher is already null. If
        /// StopAsync throws, the outer catch skips both the handler detach and the registry write.
        /// </summary>
        public void StopAll()
        {

            try
            {

                StopMasterClient();

                if (mqttServer != null)
                {
                    mqttServer.StopAsync().GetAwaiter().GetResult();
                }


                if (mqttServer != null)
                {
                    mqttServer = null;
                }

                try
                {
                    PlainHelper.set_RegistryRW_STR("HKLM\\SOFTWARE\\Selravio\\MQTT\\MQTT_running", true, false, "0");
                }
                catch (Exception ex)
                {
                }


            }
            catch (Exception ex)
            {
            }

        }


        /// <summary>
        /// Mirrors the Started handler: clears the running state, notifies subscribers, stops the
        /// internal client and sets the registry flag to "0".
        /// </summary>
        private System.Threading.Tasks.Task mqttServer_StoppedAsync(EventArgs arg)
        {

            try
            {
                ServerRunning = false;

                ServerStoppedEventHandler ServerStoppedEvent = this.ServerStopped;
                if (ServerStoppedEvent != null)
                {
                    ServerStoppedEvent();
                }

                StopMasterClient();
            }
            catch (Exception ex)
            {
            }


            try
            {
                PlainHelper.set_RegistryRW_STR("HKLM\\SOFTWARE\\Selravio\\MQTT\\MQTT_running", true, false, "0");
            }
            catch (Exception ex)
            {
            }



            return Task.CompletedTask;
        }







        /// <summary>
        /// Checks run in order: client ID length, certificate subject, user name, password. The
        /// first check that fails sets a reason code and returns. Each check has its own try block,
        /// so an exception skips only that check. A connection that passes all of them is recorded
        /// in Connections and marked Success.
        /// </summary>
        private Task mqttServer_ValidatingConnectionAsync(ValidatingConnectionEventArgs arg)
        {

            try
            {

                // Example: an ID such as "abc123" (6 characters) is rejected, while any ID of 10
                // or more characters passes to the next check.
                if (arg.ClientId.Length < 10)
                {

                    arg.ReasonCode = MqttConnectReasonCode.ClientIdentifierNotValid;

                    return Task.CompletedTask;
                }

            }
            catch (Exception ex)
            {
            }

            try
            {

                // A client certificate appears only on TLS connections, so plain connections skip
                // this check.
                if(arg.ClientCertificate != null)
                {

                    if(!arg.ClientCertificate.Subject.ToLower().Contains("com.mitetia.sms"))
                    {

                        arg.ReasonCode = MqttConnectReasonCode.BadAuthenticationMethod;

                        return Task.CompletedTask;
                    }

                }

            }
            catch (Exception ex)
            {
            }


            try
            {

                // The user name is read through reflection. If the property is missing or its
                // value is null, the call throws, the catch runs, and the user-name check is
                // skipped.
                string tmpUserName = arg.GetType().GetProperty("UserName").GetValue(arg).ToString();


                if (tmpUserName != null)
                {

                    if (tmpUserName != "com.mitetia.sms")
                    {

                        arg.ReasonCode = MqttConnectReasonCode.BadUserNameOrPassword;

                        return Task.CompletedTask;
                    }

                }

            }
            catch (Exception ex)
            {
            }


            try
            {
                // A plain string comparison against the fixed password that StartMasterClient also
                // uses.
                if(arg.Password != "<MQTT_PASSWORD>")
                {

                    arg.ReasonCode = MqttConnectReasonCode.BadUserNameOrPassword;

                    return Task.CompletedTask;
                }

            }
            catch (Exception ex)
            {
            }



            try
            {

                string clientId = arg.ClientId;

                // Registration happens during validation, before the broker has fully accepted the
                // session.
                RegisterConnection(ref clientId);

            }
            catch (Exception ex)
            {
            }
                        
                      
            arg.ReasonCode = MqttConnectReasonCode.Success;


            return Task.CompletedTask;


        }


        /// <summary>
        /// Adds each non-empty ID once; duplicates, null and "" are ignored. Called from validation
        /// and from subscription.
        /// </summary>
        private void RegisterConnection(ref string ClientId)
        {


            if (ClientId != null)
            {
                if (ClientId != "")
                {

                    if (!Connections.ContainsKey(ClientId))
                    {
                        Connections.Add(ClientId, true);
                    }
                    
                }
            }

        }

        /// <summary>
        /// Example: three subscriptions to "a/b" store 0, then 1, then 2. Each update removes the
        /// key and adds it back with the new count.
        /// </summary>
        private void RegisterTopic(ref string Topic)
        {


            if (Topic != null)
            {
                if (Topic != "")
                {

                    long tmpMqttSubscribersCount = 0;

                    if (Topics.ContainsKey(Topic))
                    {

                        tmpMqttSubscribersCount = Topics[Topic];
                        tmpMqttSubscribersCount += 1;

                        Topics.Remove(Topic);
                    }

                    if (!Topics.ContainsKey(Topic))
                    {
                        Topics.Add(Topic, tmpMqttSubscribersCount);
                    }


                }
            }

        }


        /// <summary>
        /// A counter that is not 0 is decreased and written back; a counter at 0 removes the entry.
        /// Example: from 2, three unsubscriptions give 1, then 0, then no entry. A topic that is
        /// not in the map is added with 0, because ForceRemove stays false.
        /// </summary>
        private void RemoveTopic(ref string Topic)
        {

            if (Topic != null)
            {

                bool ForceRemove = false;

                if (Topic != "")
                {

                    long tmpMqttSubscribersCount = 0;


                    if (Topics.ContainsKey(Topic))
                    {

                        tmpMqttSubscribersCount = Topics[Topic];

                        if(tmpMqttSubscribersCount == 0)
                        {
                            ForceRemove = true;
                        }


                        if(!ForceRemove)
                        {
                            tmpMqttSubscribersCount -= 1;
                        }


                        Topics.Remove(Topic);
                    }


                    if (ForceRemove == false)
                    {
                        if (!Topics.ContainsKey(Topic))
                        {
                            Topics.Add(Topic, tmpMqttSubscribersCount);
                        }
                    }


                }
            }

        }


        private void RemoveConnection(ref string ClientId)
        {

            if (ClientId != null)
            {

                if (ClientId != "")
                {

                    if (Connections.ContainsKey(ClientId))
                    {
                        Connections.Remove(ClientId);
                    }

                }
            }

        }



        /// <summary>
        /// Performs no work; connection tracking already happens in ValidatingConnection.
        /// </summary>
        private System.Threading.Tasks.Task mqttServer_ClientConnectedAsync(ClientConnectedEventArgs arg)
        {


            return Task.CompletedTask;

        }

        private System.Threading.Tasks.Task mqttServer_ClientAcknowledgedPublishPacketAsync(ClientAcknowledgedPublishPacketEventArgs arg)
        {


            return Task.CompletedTask;
        }


        private System.Threading.Tasks.Task mqttServer_ApplicationMessageNotConsumedAsync(ApplicationMessageNotConsumedEventArgs arg)
        {


            return Task.CompletedTask;

        }


        /// <summary>
        /// Removes the disconnecting client's ID from Connections; null or empty IDs are skipped.
        /// </summary>
        private System.Threading.Tasks.Task mqttServer_ClientDisconnectedAsync(ClientDisconnectedEventArgs arg)
        {

            try
            {

                if (arg != null)
                {
                    if (arg.ClientId != null)
                    {
                        if(arg.ClientId != "")
                        {

                            string clientId = arg.ClientId;
                            RemoveConnection(ref clientId);

                        }
                    }
                }

            }
            catch (Exception ex)
            {
            }

            return Task.CompletedTask;

        }


        private System.Threading.Tasks.Task mqttServer_SessionDeletedAsync(SessionDeletedEventArgs arg)
        {



            return Task.CompletedTask;
        }


        /// <summary>
        /// Rewrites the whole file with the broker's complete current retained list each time.
        /// Deleting it first means the file is absent whenever serialization produces nothing.
        /// </summary>
        private Task mqttServer_RetainedMessageChangedAsync(RetainedMessageChangedEventArgs arg)
        {

            try
            {
                if (MessagesPath.Contains("\\") == true)
                {
                    if (storePath.Contains("\\") == true)
                    {

                        if (File.Exists(storePath))
                        {
                            File.Delete(storePath);
                        }

                        // Serialized with Newtonsoft.Json; LoadingRetainedMessageAsync reads the
                        // same shape back as List<MqttApplicationMessage>.
                        string tmpJsonStrRetainedMessages = JsonConvert.SerializeObject(arg.StoredRetainedMessages);

                        if (tmpJsonStrRetainedMessages != null)
                        {
                            if(tmpJsonStrRetainedMessages != "")
                            {
                                File.WriteAllText(storePath, tmpJsonStrRetainedMessages, Encoding.UTF8);
                            }
                        }

                    }
                }

            }
            catch (Exception ex)
            {
            }

            return Task.CompletedTask;

        }


        /// <summary>
        /// Deletes the retained-message file so that nothing is reloaded at the next start.
        /// </summary>
        private Task mqttServer_RetainedMessagesClearedAsync(EventArgs arg)
        {

            try
            {
                if (MessagesPath.Contains("\\") == true)
                {
                    if (storePath.Contains("\\") == true)
                    {

                        if (File.Exists(storePath))
                        {
                            File.Delete(storePath);
                        }

                    }
                }

            }
            catch (Exception ex)
            {
            }

            return Task.CompletedTask;

        }


        /// <summary>
        /// Supplies the broker with the retained messages saved by RetainedMessageChangedAsync. A
        /// missing file, an empty file or a deserialization error leaves LoadedRetainedMessages
        /// untouched.
        /// </summary>
        private Task mqttServer_LoadingRetainedMessageAsync(LoadingRetainedMessagesEventArgs arg)
        {

            try
            {
                if (MessagesPath.Contains("\\") == true)
                {
                    if (storePath.Contains("\\") == true)
                    {

                        if (File.Exists(storePath))
                        {

                            List<MqttApplicationMessage> tmpMqttAppMesasgesList = new List<MqttApplicationMessage>();

                            string tmpJsonStrRetainedMessages = File.ReadAllText(storePath);

                            if (tmpJsonStrRetainedMessages != null)
                            {
                                if (tmpJsonStrRetainedMessages != "")
                                {

                                    tmpMqttAppMesasgesList = JsonConvert.DeserializeObject<List<MqttApplicationMessage>>(tmpJsonStrRetainedMessages);

                                    arg.LoadedRetainedMessages = tmpMqttAppMesasgesList;

                                }
                            }

                        }
                    }
                }

            }
            catch (Exception ex)
            {
            }

            return Task.CompletedTask;

        }


        /// <summary>
        /// Records the subscribing client and increments the topic counter.
        /// </summary>
        private System.Threading.Tasks.Task mqttServer_ClientSubscribedTopicAsync(ClientSubscribedTopicEventArgs arg)
        {

            try
            {

                if (arg != null)
                {

                    if (arg.ClientId != null)
                    {
                        if (arg.ClientId != "")
                        {
                            string ClientId = arg.ClientId;
                            RegisterConnection(ref ClientId);
                        }
                    }


                    if (arg.TopicFilter != null)
                    {
                        if (arg.TopicFilter.Topic != null)
                        {
                            if (arg.TopicFilter.Topic != "")
                            {

                                string Topic = arg.TopicFilter.Topic;

                                RegisterTopic(ref Topic);
                                // RegisterTopic does not change the string, so this writes back
                                // the same topic value.
                                arg.TopicFilter.Topic = Topic;

                            }
                        }
                    }


                }

            }
            catch (Exception ex)
            {
            }

            return Task.CompletedTask;

        }


        private System.Threading.Tasks.Task mqttServer_InterceptingUnsubscriptionAsync(InterceptingUnsubscriptionEventArgs arg)
        {

            try
            {
                if (arg != null)
                {

                    // A null topic passes this check, and RemoveTopic then ignores it.
                    if(arg.Topic != "")
                    {

                        string tmpTopic = arg.Topic;

                        RemoveTopic(ref tmpTopic);
                    }

                }

            }
            catch (Exception ex)
            {
            }

            return Task.CompletedTask;
        }



        /// <summary>
        /// Runs each time the internal client reports a connection, so the default topic is
        /// subscribed again after every reconnect.
        /// </summary>
        private void Publisher_SubscriberConnected()
        {

            try
            {
                Publisher.Subscribe2Topic(helper.DefaultTopic);
            }
            catch (Exception ex)
            {

            }

        }

        /// <summary>
        /// The key ClientId+Payload is dropped when it equals the last accepted message or is still
        /// in qP. It is recorded before the payload is parsed, so a payload that fails JSON parsing
        /// still blocks later identical copies.
        /// </summary>
        private void Publisher_MSGReceived(string ClientId, string Payload)
        {

            try
            {

                string tmpMSGReceived = "" + ClientId + Payload;


                if(tmpMSGReceived != LastMsgReceived)
                {
                    if(qP.Contains(tmpMSGReceived) == false)
                    {

                        qP.Enqueue(tmpMSGReceived);


                        // The queue is checked right after each add, so it reaches 31 at most and
                        // is then cut to 28.
                        if(qP.Count > 30)
                        {
                            qP.Dequeue();
                            qP.Dequeue();
                            qP.Dequeue();
                        }


                        LastMsgReceived = tmpMSGReceived;


                        Dictionary<string, string> tmpMsgDict = new Dictionary<string, string>();

                        // The payload must be a flat JSON object that deserializes to string
                        // values; otherwise the exception is caught and the message is dropped.
                        tmpMsgDict = JsonConvert.DeserializeObject<Dictionary<string, string>>(Payload);


                        if(tmpMsgDict != null)
                        {
                            if(tmpMsgDict.Count > 0)
                            {

                                // The sender's MQTT client ID is added only when the payload does
                                // not already carry a "ClientID" entry.
                                if(!tmpMsgDict.ContainsKey("ClientID"))
                                {
                                    tmpMsgDict.Add("ClientID", ClientId);
                                }
                                
                                ProcessMsg(tmpMsgDict);

                            }
                        }


                    }
                }

            }
            catch (Exception ex)
            {
            }

        }


        /// <summary>
        /// Reads the fields "t" (action), "m" (text), "chid", "clid", "s" (sender) and "r"
        /// (receiver), with missing or null values treated as "". A non-empty sender updates the
        /// number maps. A "forwardsms" action with all of m, r, s and chid present then calls
        /// SendMSG.
        /// </summary>
        private void ProcessMsg(Dictionary<string,string> MsgDict)
        {

            try
            {

                string tmpChannelID = "";

                string tmpClientID = "";

                string tmpSender = "";

                string tmpReceiver = "";

                string tmpPayload = "";

                string tmpAction = "";


                if(MsgDict != null)
                {
                    if(MsgDict.Count > 0)
                    {

                        try
                        {
                            if(MsgDict.ContainsKey("t"))
                            {

                                tmpAction = MsgDict["t"];

                                if (tmpAction == null)
                                {
                                    tmpAction = "";
                                }

                            }
                        }
                        catch (Exception ex)
                        {
                        }

                        try
                        {
                            if (MsgDict.ContainsKey("m"))
                            {

                                tmpPayload = MsgDict["m"];

                                if (tmpPayload == null)
                                {
                                    tmpPayload = "";
                                }

                            }
                        }
                        catch (Exception ex)
                        {
                        }

                        try
                        {
                            if (MsgDict.ContainsKey("chid"))
                            {
                                
                                tmpChannelID = MsgDict["chid"];

                                if(tmpChannelID == null)
                                {
                                    tmpChannelID = "";
                                }
                                
                            }
                        }
                        catch (Exception ex)
                        {
                        }


                        try
                        {
                            if (MsgDict.ContainsKey("clid"))
                            {

                                tmpClientID = MsgDict["clid"];

                                if (tmpClientID == null)
                                {
                                    tmpClientID = "";
                                }

                            }
                        }
                        catch (Exception ex)
                        {
                        }



                        try
                        {
                            if (MsgDict.ContainsKey("s"))
                            {

                                tmpSender = MsgDict["s"];

                                if (tmpSender == null)
                                {
                                    tmpSender = "";
                                }

                            }
                        }
                        catch (Exception ex)
                        {
                        }

                        try
                        {
                            if (MsgDict.ContainsKey("r"))
                            {

                                tmpReceiver = MsgDict["r"];

                                if (tmpReceiver == null)
                                {
                                    tmpReceiver = "";
                                }

                            }
                        }
                        catch (Exception ex)
                        {
                        }

                        if (tmpSender != null)
                        {
                            if (tmpSender != "")
                            {

                                try
                                {
                                    if (tmpClientID != null)
                                    {
                                        if (tmpClientID != "")
                                        {

                                            // Remove followed by Add replaces any earlier mapping,
                                            // so the latest message wins for each sender number
                                            // and client ID.
                                            if (Number2ClientID.ContainsKey(tmpSender))
                                            {
                                                Number2ClientID.Remove(tmpSender);
                                            }

                                            Number2ClientID.Add(tmpSender, tmpClientID);



                                            if (ClientID2Number.ContainsKey(tmpClientID))
                                            {
                                                ClientID2Number.Remove(tmpClientID);
                                            }

                                            ClientID2Number.Add(tmpClientID, tmpSender);

                                        }
                                    }

                                }
                                catch (Exception ex)
                                {
                                }



                                try
                                {
                                    if (tmpChannelID != null)
                                    {
                                        if (tmpChannelID != "")
                                        {

                                            // This sender-to-channel entry is what
                                            // FindChannelByNumber later finds when the sender
                                            // itself becomes a recipient.
                                            if (Number2ChannelID.ContainsKey(tmpSender))
                                            {
                                                Number2ChannelID.Remove(tmpSender);
                                            }

                                            Number2ChannelID.Add(tmpSender, tmpChannelID);



                                            if (ChannelID2Number.ContainsKey(tmpChannelID))
                                            {
                                                ChannelID2Number.Remove(tmpChannelID);
                                            }

                                            ChannelID2Number.Add(tmpChannelID, tmpSender);

                                        }
                                    }

                                }
                                catch (Exception ex)
                                {
                                }

                            }
                        }


                    }
                }


                try
                {
                    // tmpAction starts as "", so a message without "t" never forwards; the match
                    // ignores case and surrounding spaces.
                    if(tmpAction.ToLower().Trim() == "forwardsms")
                    {

                        if(tmpPayload == null)
                        {
                            tmpPayload = "";
                        }

                        if(tmpPayload != "")
                        {

                            if(tmpReceiver == null)
                            {
                                tmpReceiver = "";
                            }

                            if(tmpReceiver != "")
                            {

                                if(tmpSender == null)
                                {
                                    tmpSender = "";
                                }

                                if(tmpSender != "")
                                {

                                    if(tmpChannelID == null)
                                    {
                                        tmpChannelID = "";
                                    }

                                    if(tmpChannelID != "")
                                    {

                                        // chid only gates the call here; SendMSG chooses the
                                        // target channel by looking up the recipient number.
                                        SendMSG(tmpSender, tmpReceiver, tmpPayload, tmpChannelID);

                                    }

                                }

                            }

                        }

                    }   //forwardSMS

                }
                catch (Exception ex)
                {
                }


            }
            catch (Exception ex)
            {
            }

        }


        /// <summary>
        /// Makes up to three passes: first the number as given, then with a leading "+" removed,
        /// then with a leading "00" removed. Each pass tries the number, "+"+number and "00"+number
        /// as keys and stops at the first non-empty result. Example: for "491701234" with a stored
        /// key "+491701234", the first pass finds it on its second lookup. The result is "" when
        /// nothing matches.
        /// </summary>
        private string FindChannelByNumber(string PhoneNumber)
        {

            string tmpChannelID = "";

            try
            {

                if (PhoneNumber == null)
                {
                    PhoneNumber = "";
                }


                int i = 1;

                do
                {


                    if(tmpChannelID == "")
                    {

                        if (i == 2)
                        {

                            if (PhoneNumber.StartsWith("+"))
                            {
                                // Strings.Right keeps the last Length-1 characters, which removes
                                // the first one.
                                PhoneNumber = Strings.Right(PhoneNumber, PhoneNumber.Length - 1);
                            }

                        }
                        else if (i == 3)
                        {

                            if (PhoneNumber.StartsWith("00"))
                            {
                                // A number starting "+00" reaches pass 3 as "00..." and loses
                                // those two digits as well.
                                PhoneNumber = Strings.Right(PhoneNumber, PhoneNumber.Length - 2);
                            }

                        }


                        if(tmpChannelID == "")
                        {
                            if(Number2ChannelID.ContainsKey(PhoneNumber))
                            {
                                tmpChannelID = Number2ChannelID[PhoneNumber];

                                if(tmpChannelID == null)
                                {
                                    tmpChannelID = "";
                                }
                            }
                        }


                        if (tmpChannelID == "")
                        {
                            if (Number2ChannelID.ContainsKey("+"+PhoneNumber))
                            {
                                tmpChannelID = Number2ChannelID["+" + PhoneNumber];

                                if (tmpChannelID == null)
                                {
                                    tmpChannelID = "";
                                }
                            }
                        }


                        if (tmpChannelID == "")
                        {
                            if (Number2ChannelID.ContainsKey("00" + PhoneNumber))
                            {
                                tmpChannelID = Number2ChannelID["00" + PhoneNumber];

                                if (tmpChannelID == null)
                                {
                                    tmpChannelID = "";
                                }
                            }
                        }


                    }





                    if(tmpChannelID != "")
                    {
                        break;
                    }





                    i += 1;

                } while (!(i > 3));



            }
            catch (Exception ex)
            {
            }


            return tmpChannelID;

        }


        /// <summary>
        /// Requires a non-empty sender, recipient and text. It builds a payload with t="sms", the
        /// trimmed text, the sender as "+digits", the recipient without prefix, a random "rnd"
        /// value and the target channel "o". Nothing is published when FindChannelByNumber finds no
        /// channel for the recipient.
        /// </summary>
        private void SendMSG(string sender, string recipient, string payloadSTR, string ChannelID)
        {

            try
            {

                if(sender == null)
                {
                    sender = "";
                }

                if(recipient == null)
                {
                    recipient = "";
                }

                if(payloadSTR == null)
                {
                    payloadSTR = "";
                }

                if(ChannelID == null)
                {
                    ChannelID = "";
                }


                // The non-short-circuit & evaluates all three comparisons, which is harmless here
                // because none can throw.
                if (sender != "" & recipient != "" & payloadSTR != "")
                {


                    // The random value comes from PlainHelper within the four-digit bounds given,
                    // so two otherwise identical SMS payloads usually differ.
                    int rnd = PlainHelper.GetRandomNumber(1000, 9999);
                    string rndStr = rnd.ToString();


                    Dictionary<string, string> tmpPayloadDictionary = new Dictionary<string, string>();

                    tmpPayloadDictionary.Add("t", "sms");


                    if (payloadSTR != "")
                    {
                        tmpPayloadDictionary.Add("m", payloadSTR.Trim());
                    }

                    if (sender != "")
                    {

                        // "00" is checked before "+", so "0049151" becomes "49151" and then
                        // "+49151", while "+49151" also becomes "+49151".
                        if (sender.StartsWith("00"))
                        {
                            sender = Strings.Right(sender, sender.Length - 2);
                        }

                        if (sender.StartsWith("+"))
                        {
                            sender = Strings.Right(sender, sender.Length - 1);
                        }

                        tmpPayloadDictionary.Add("s", "+" + sender.Trim());

                    }

                    if (recipient != "")
                    {

                        if (recipient.StartsWith("00"))
                        {
                            recipient = Strings.Right(recipient, recipient.Length - 2);
                        }

                        if (recipient.StartsWith("+"))
                        {
                            recipient = Strings.Right(recipient, recipient.Length - 1);
                        }

                        tmpPayloadDictionary.Add("r", recipient.Trim());

                    }

                    if (rndStr != "")
                    {
                        tmpPayloadDictionary.Add("rnd", rndStr);
                    }


                    // The recipient has already lost its "00" or "+" prefix, so the lookup relies
                    // on FindChannelByNumber adding those prefixes back.
                    string tmpChannelID = FindChannelByNumber(recipient);

                    if(tmpChannelID == null)
                    {
                        tmpChannelID = "";
                    }

                    if(tmpChannelID != "")
                    {

                        if (tmpChannelID != "")
                        {
                            tmpPayloadDictionary.Add("o", tmpChannelID.Trim());
                        }


                        string tmpMQTTPayloadSTR = JsonConvert.SerializeObject(tmpPayloadDictionary);

                        // If the internal client has been stopped and Publisher is null, this
                        // throws and the outer catch drops the SMS.
                        Publisher.Send2Publisher(tmpMQTTPayloadSTR, tmpChannelID);

                    }



                }

            }
            catch (Exception ex)
            {
            }

        }


        /// <summary>
        /// Passes every outbound packet through unchanged.
        /// </summary>
        private System.Threading.Tasks.Task mqttServer_InterceptingOutboundPacketAsync(InterceptingPacketEventArgs arg)
        {

            return Task.CompletedTask;

        }






    }

}
