/*
 * Wraps an MQTTnet managed client that both subscribes to topics and publishes UTF-8 text messages
 * to one broker, with optional TLS. The constructor and the setter properties fix the broker,
 * port, credentials and topics; SubscriberStart then builds the client, and the
 * managedMqttClientSubscriber property wires its events to the handlers at the bottom of the
 * class. Incoming JSON payloads are parsed into dictionaries and passed to DictReceived
 * subscribers. Send2Publisher4Result publishes and then blocks on m_Event until a reply of a known
 * type arrives, the timeout fires or StopWaiting is called. That request/reply path shares
 * EventResult and m_Event with the message handler.
 */
using Microsoft.VisualBasic.CompilerServices;
using MQTTnet;
using MQTTnet.Client;
using MQTTnet.Extensions.ManagedClient;
using MQTTnet.Formatter;
using MQTTnet.Packets;
using MQTTnet.Protocol;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MQTTnetServer
{

    /// <summary>
    /// Holds the connection settings in private fields that SubscriberStart reads, so settings
    /// changed after the client has started only take effect on the next SubscriberStart.
    /// </summary>
    class SimpleClient
{
    /// <summary>
    /// Both arguments are passed by reference, so a handler can replace the parsed dictionary or
    /// the topic string, and the message handler then reads its "t" key from the replaced
    /// dictionary.
    /// </summary>
    public delegate void DictReceivedEventHandler(ref Dictionary<string, object> Dict, ref string topic);
    public event DictReceivedEventHandler DictReceived;
    private bool UseTls;
    private string Username;
    private string Password;
    private string ServerAddress;
    /// <summary>
    /// One-shot topic that the connected handler subscribes to on the next connection and then
    /// clears; an empty value means no subscription on connect.
    /// </summary>
    private string StartUpTopic;
    private string Topic;
    private int Port;
    System.Security.Cryptography.X509Certificates.X509Certificate2 cert;
    private List<System.Security.Cryptography.X509Certificates.X509Certificate> certs;
    /// <summary>
    /// SubscriberStarted, SubscriberStopped and SubscriberConnected take no arguments and are
    /// raised from SubscriberStart, SubscriberStop and the connected handler respectively.
    /// </summary>
    public delegate void SubscriberStartedEventHandler();
    public event SubscriberStartedEventHandler SubscriberStarted;
    public delegate void SubscriberStoppedEventHandler();
    public event SubscriberStoppedEventHandler SubscriberStopped;
    public delegate void SubscriberConnectedEventHandler();
    public event SubscriberConnectedEventHandler SubscriberConnected;

    /// <summary>
    /// The parameter defaults mirror the field defaults. The only exception is _Topic, whose
    /// default is the literal text "null" rather than helper.DefaultTopic, so callers that omit it
    /// end up with a topic named "null".
    /// </summary>
    public SimpleClient(string _Username = "", string _Password = "", int _UsePort = 1883, bool _UseTls = false, string _ServerAddress = "localhost", string _Topic = "null")
    {
        // The field assignments below are overwritten by the parameters a few lines later, except
        // StartUpTopic, cert, certs, the client, the running flag, the wait handle and
        // EventResult.
        UseTls = false;
        Username = "com.mitetia.sms";
        Password = "<MQTT_PASSWORD>";
        ServerAddress = "localhost";
        StartUpTopic = "";
        Topic = helper.DefaultTopic;
        Port = helper.MQTT_port;
        cert = null;
        certs = null;
        managedMqttClientSubscriber = null;
        SubscriberRunning = false;
        m_Event = new AutoResetEvent(false);
        EventResult = "";
        ServerAddress = _ServerAddress;
        Topic = _Topic;
        Username = _Username;
        Password = _Password;
        Port = _UsePort;
        UseTls = _UseTls;
        // A null or empty user name or password makes both fall back to the built-in default
        // credential pair, so a half-filled pair is never sent to the broker.
        if (Username == null)
            Username = "";
        if (Password == null)
            Password = "";
        if (Username == "" | Password == "")
        {
            Username = "com.mitetia.sms";
            Password = "<MQTT_PASSWORD>";
        }

        // Only the standard plain port is swapped for the TLS port; an explicitly chosen custom
        // port is kept. For example, a port of 1883 (if that is helper.MQTT_port) becomes
        // helper.MQTTSSL_port, while 8884 stays 8884.
        if (_UseTls) {
            if (Port == helper.MQTT_port) Port = helper.MQTTSSL_port;
        }

        try
        {
            // ServicePointManager.ServerCertificateValidationCallback is static, so this replaces
            // the certificate check for every HTTP or WebRequest connection in the whole process,
            // not just for this instance.
            ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(AcceptAllCertifications);
        }
        catch (Exception ex)
        {
        }
    }

    /// <summary>
    /// Write-only setter; a null or empty value is ignored and keeps the current broker address.
    /// </summary>
    public string NodeServerAddress
    {
        set
        {
            if (value != null & value != "")
                ServerAddress = value;
        }
    }
    /// <summary>
    /// Write-only setter; a null or empty value leaves any pending startup topic unchanged.
    /// </summary>
    public string TheStartupTopic
    {
        set
        {
            if (value != null & value != "")
                StartUpTopic = value;
        }
    }
    /// <summary>
    /// Zero or negative values are ignored, so the port stays as it was.
    /// </summary>
    public int NodeServerPort
    {
        set
        {
            if (value > 0)
                Port = value;
        }
    }
    /// <summary>
    /// Has to be called before SubscriberStart, because the TLS flag and the port are only read
    /// when the client options are built.
    /// </summary>
    public void EnableTLS()
    {
        UseTls = true;
        if (Port == helper.MQTT_port) Port = helper.MQTTSSL_port;
    }
    /// <summary>
    /// Process-wide validation callback registered in the constructor. It returns true only when
    /// the platform reports no SSL policy errors; every other path, including a null certificate or
    /// an exception, yields false.
    /// </summary>
    public bool AcceptAllCertifications(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certification, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
    {
        bool ret = false;
        if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
        {
            ret = true;
        }
        else if (certification is null)
        {
            ret = false;
        }
        else
        {
            try
            {
                if (certification.Subject.ToLower().Contains("com.mitetia.sms"))
                {
                    ret = false;
                }
                else
                {
                    ret = false;
                }
            }
            catch (Exception ex)
            {
                ret = false;
            }
        }
        return ret;
    }
    /// <summary>
    /// MQTT TLS validation used by SubscriberStart. It accepts a certificate with no policy errors,
    /// or one with errors whose subject contains the fixed text (compared in lower case). A null
    /// argument, a null certificate or any exception rejects it.
    /// </summary>
    public bool Accept_AllCertifications(MqttClientCertificateValidationEventArgs senderrgs)
    {
        bool ret = false;
        try
        {
            if (senderrgs is null)
            {
                return false;
            }
            if (senderrgs.SslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
            {
                return true;
            }
            if (senderrgs.Certificate is null)
            {
                return false;
            }
            if (senderrgs.Certificate.Subject.ToLower().Contains("com.mitetia.sms"))
            {
                ret = true;
            }
            else
            {
                ret = false;
            }
        }
        catch (Exception ex)
        {
            ret = false;
        }
        return ret;
    }

    /// <summary>
    /// Set only after StartAsync succeeds and cleared on stop or failure; Send2Publisher will not
    /// enqueue while it is false.
    /// </summary>
    private bool SubscriberRunning;
    /// <summary>
    /// Connects synchronously by blocking on StartAsync. Every failure is swallowed, so callers
    /// learn the outcome only through the SubscriberStarted event. Calling it again replaces the
    /// current client through the property setter, which detaches the old client's handlers.
    /// </summary>
    public void SubscriberStart(string ClientID = "ClientSubscriber", bool ShortKeepAlivePeriod = false, bool _CleanSession = false)
    {
        bool OK = false;
        MqttFactory factory = new MqttFactory();
        // The keep-alive is one hour by default and one minute when ShortKeepAlivePeriod is true.
        TimeSpan MykeepAlivePeriod = new TimeSpan(1, 0, 0);
        if (ClientID == null)
            ClientID = "ClientSubscriber";
        if (ClientID.Trim() == "")
        {
            ClientID = "ClientSubscriber";
        }
        if (Username == null)
            Username = "";
        if (Username == "")
        {
            Username = "com.mitetia.sms";
            Password = "<MQTT_PASSWORD>";
        }
        try
        {
            if (ShortKeepAlivePeriod)
            {
                MykeepAlivePeriod = new TimeSpan(0, 1, 0);
            }
        }
        catch (Exception ex)
        {
        }
        try
        {
            // The chain, revocation and trust checks are all relaxed here, so the final decision
            // rests with Accept_AllCertifications.
            var tlsOptions = new MqttClientTlsOptions
            {
                UseTls = UseTls,
                CertificateValidationHandler = delegate (MqttClientCertificateValidationEventArgs MqttClientCertificateValidationEventArgs)
                {
                    return Accept_AllCertifications(MqttClientCertificateValidationEventArgs);
                },
                IgnoreCertificateChainErrors = true,
                IgnoreCertificateRevocationErrors = true,
                RevocationMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.NoCheck,
                AllowUntrustedCertificates = true


            };

            // Uses MQTT 3.1.1 over TCP with the address and port as they stand at this moment.
            var options = new MqttClientOptions
            {
                ClientId = ClientID,
                CleanSession = _CleanSession,
                KeepAlivePeriod = MykeepAlivePeriod,
                ProtocolVersion = MqttProtocolVersion.V311,
                ChannelOptions = new MqttClientTcpOptions
                {
                    Server = ServerAddress,
                    Port = Port,
                    TlsOptions = tlsOptions
                }
            };
            if (options.ChannelOptions != null)
            {
                // The password is sent as its UTF-8 bytes.
                options.Credentials = new MqttClientCredentials(Username, System.Text.Encoding.UTF8.GetBytes(Password));
                options.CleanSession = _CleanSession;
                options.KeepAlivePeriod = MykeepAlivePeriod;
                // Assigning through the property attaches all six event handlers before the client
                // is started, so no connect or message event is missed.
                managedMqttClientSubscriber = (ManagedMqttClient)factory.CreateManagedMqttClient();

                try
                {
                    // Blocks the calling thread until the managed client has started. The managed
                    // client keeps reconnecting in the background, and a connect failure is
                    // reported through ConnectingFailedAsync.
                    managedMqttClientSubscriber.StartAsync(
                        new ManagedMqttClientOptions
                        {
                            ClientOptions = options
                        }
                        ).GetAwaiter().GetResult();
                    OK = true;
                    SubscriberRunning = true;
                }
                catch (Exception ex)
                {
                    OK = false;
                    SubscriberRunning = false;
                }
            }

            // On failure the half-built client is stopped and released; setting the property to
            // null also unhooks its handlers.
            if (!OK)
            {
                try
                {
                    if (managedMqttClientSubscriber != null)
                    {
                        managedMqttClientSubscriber.StopAsync().GetAwaiter().GetResult();
                    }
                    if (managedMqttClientSubscriber != null)
                    {
                        managedMqttClientSubscriber = null;
                    }
                    SubscriberRunning = false;
                }
                catch (Exception ex)
                {
                }
            }
            else
            {
                // Only a successful start raises SubscriberStarted.
                SubscriberRunning = true;
                if (SubscriberStarted != null)
                {
                    SubscriberStarted();
                }
            }

        }
        catch (Exception ex)
        {
            OK = false;
            SubscriberRunning = false;
        }
    }
    /// <summary>
    /// The unsubscribe and the stop are both fire-and-forget, since their tasks are not awaited;
    /// the client reference is dropped right after. SubscriberStopped is raised even when no client
    /// was running.
    /// </summary>
    public void SubscriberStop(string UnSubscribeTopic = "")
    {
        try
        {
            // A null or empty topic skips the unsubscribe, so calling SubscriberStop() with no
            // argument only stops the client.
            if (managedMqttClientSubscriber != null & UnSubscribeTopic != null && UnSubscribeTopic != "")
            {
                var topicFilter = new MqttTopicFilter
                {
                    Topic = UnSubscribeTopic.Trim()
                };
                managedMqttClientSubscriber.UnsubscribeAsync(new List<string> { topicFilter.Topic });
            }
        }
        catch (Exception ex)
        {
        }
        try
        {
            if (managedMqttClientSubscriber != null)
            {
                // The task is not awaited, so stopping may still be in progress when the reference
                // is cleared below.
                managedMqttClientSubscriber.StopAsync();
            }
        }
        catch (Exception ex)
        {
        }
        try
        {
            if (managedMqttClientSubscriber != null)
            {
                managedMqttClientSubscriber = null;
            }
        }
        catch (Exception ex)
        {
        }
        // Clearing the flag makes any later Send2Publisher call drop its message until
        // SubscriberStart runs again.
        SubscriberRunning = false;

        try
        {
            if (SubscriberStopped != null)
            {
                SubscriberStopped();
            }
        }
        catch (Exception ex)
        {
        }
    }

    /// <summary>
    /// Returns an empty string when normalization gives null or an empty value. Otherwise it
    /// returns the hash of the normalized number, and any error text from the hash is written back
    /// through ErrorStr.
    /// </summary>
    public string PhoneNumber2ID(ref string PhoneNumber, [Optional, DefaultParameterValue("")] ref string ErrorStr)
    {
        string ret = "";
        string normalizedphonenumber = helper.PhoneNumberNormalizer(PhoneNumber);
        if (normalizedphonenumber != null && normalizedphonenumber != "")
        {
            ret = helper.PhoneNumberHash(ref normalizedphonenumber, ref ErrorStr);
        }
        return ret;
    }
    /// <summary>
    /// Same unsubscribe step as in SubscriberStop, but the client keeps running; the task is not
    /// awaited and errors are swallowed.
    /// </summary>
    public void UnsubscribeFromTopic(string UnSubscribeTopic)
    {
        try
        {
            if (managedMqttClientSubscriber != null & UnSubscribeTopic != null && UnSubscribeTopic != "")
            {
                var topicFilter = new MqttTopicFilter
                {
                    Topic = UnSubscribeTopic.Trim()
                };
                managedMqttClientSubscriber.UnsubscribeAsync(new List<string> { topicFilter.Topic });
            }
        }
        catch (Exception ex)
        {
        }


    }
    /// <summary>
    /// Like SubscriberStop without the unsubscribe step, the running flag reset or the
    /// SubscriberStopped event, so SubscriberRunning stays true after this call.
    /// </summary>
    public void StopClient()
    {
        try
        {
            if (managedMqttClientSubscriber != null)
            {
                managedMqttClientSubscriber.StopAsync();
            }
        }
        catch (Exception ex)
        {
        }
        try
        {
            if (managedMqttClientSubscriber != null)
            {
                managedMqttClientSubscriber = null;
            }
        }
        catch (Exception ex)
        {
        }
    }
    /// <summary>
    /// Subscribes synchronously to the trimmed NewTopic. If that is null or blank, it subscribes to
    /// the Topic field instead. Nothing happens when no client exists, and subscribe errors are
    /// swallowed.
    /// </summary>
    public void Subscribe2Topic(string NewTopic = "")
    {
        try
        {

            try
            {
                if (NewTopic == null)
                    NewTopic = "";
                NewTopic = NewTopic.Trim();
            }
            catch (Exception ex)
            {
            }

            // A blank argument falls through to the stored Topic. With the constructor's default
            // of "null", that subscribes to a topic literally named "null".
            if (NewTopic != "")
            {
                if (managedMqttClientSubscriber != null)
                {
                    var topicFilter = new MqttTopicFilter
                    {
                        Topic = NewTopic.Trim()
                    };
                    try
                    {
                        managedMqttClientSubscriber.SubscribeAsync(new List<MqttTopicFilter> { topicFilter }).GetAwaiter().GetResult();
                    }
                    catch (Exception ex)
                    {
                        string ttt = ex.Message;
                    }
                }
            }
            else if (Topic != "" && managedMqttClientSubscriber != null)
            {
                // Fallback subscription to the topic given at construction.
                var topicFilter = new MqttTopicFilter
                {
                    Topic = Topic.Trim()
                };
                try
                {
                    managedMqttClientSubscriber.SubscribeAsync(new List<MqttTopicFilter> { topicFilter }).GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    string ttt = ex.Message;
                }
            }
        }
        catch (Exception ex)
        {
        }
    }
    /// <summary>
    /// Fire-and-forget publish. Unless SendRaw is true, the body is first wrapped by
    /// helper.BuildMessage together with the sender name, and an empty or null sender becomes
    /// "null". The topic passed on is the caller's original NewTopic, so a null topic reaches
    /// Send2Publisher as null.
    /// </summary>
    public void Send_2_Publisher(string Body, bool SendRaw = false, string NewTopic = "null", string Sender = "null", MQTTnet.Protocol.MqttQualityOfServiceLevel QoS = MQTTnet.Protocol.MqttQualityOfServiceLevel.ExactlyOnce)
    {
        string actualTopic = NewTopic;
        if (Sender == null)
            Sender = "";
        if (Sender == "")
            Sender = "null";
        if (NewTopic == null)
            NewTopic = "";
        if (NewTopic == null)
            NewTopic = "null";
        try
        {
            if (SendRaw)
                Send2Publisher(Body, actualTopic);
            else
                Send2Publisher(helper.BuildMessage(Body, Sender), actualTopic);
        }
        catch (Exception ex)
        {
            
        }

    }
    /// <summary>
    /// Request/reply call. It publishes like Send_2_Publisher and then blocks the calling thread
    /// until m_Event is set. It returns the raw JSON of the next receipt, sms or oidcresult
    /// message, or an empty string on timeout or StopWaiting.
    /// </summary>
    public string Send2Publisher4Result(string Body, bool SendRaw = false, string NewTopic = "null", string Sender = "null", MQTTnet.Protocol.MqttQualityOfServiceLevel QoS = MQTTnet.Protocol.MqttQualityOfServiceLevel.ExactlyOnce, int timeout = 5000)
    {
        string ret = "";
        string actualTopic = NewTopic;
        if (Sender == null)
            Sender = "";
        if (Sender == "")
            Sender = "null";
        if (NewTopic == null)
            NewTopic = "";
        if (NewTopic == null)
            NewTopic = "null";
        // Timeouts below one second are raised to it; for example, timeout 200 becomes a 1000 ms
        // wait.
        if (timeout < 1000) timeout = 1000;
        try
        {
            // Cleared before publishing so that a timeout or StopWaiting returns an empty string
            // rather than an earlier reply.
            EventResult = "";
            if (SendRaw)
                Send2Publisher(Body, actualTopic);
            else
                Send2Publisher(helper.BuildMessage(Body, Sender), actualTopic);
            // One-shot timer whose OnTimedEvent handler sets m_Event, so the WaitOne below cannot
            // block longer than the timeout.
            var TiMeOuT = new System.Timers.Timer(timeout);
            TiMeOuT.Elapsed += OnTimedEvent;
            TiMeOuT.AutoReset = false; // makes it fire only once
            TiMeOuT.Enabled = true;
            // WaitOne has no own timeout and is released only by OnTimedEvent, a matching incoming
            // message or StopWaiting.
            m_Event.WaitOne();
            TiMeOuT.Stop();
            TiMeOuT.Dispose();
            // Holds the reply text if a matching message set the event. If the timer fired,
            // OnTimedEvent has already emptied it.
            ret = EventResult;
        }
        catch (Exception ex)
        {
            
        }

        return ret;
    }
    /// <summary>
    /// Runs on a thread-pool thread when the request timer elapses. It empties EventResult and
    /// releases the waiting Send2Publisher4Result.
    /// </summary>
    private void OnTimedEvent(object source, System.Timers.ElapsedEventArgs e)
    {
        try
        {
            EventResult = "";
            m_Event.Set();
        }
        catch (Exception ex)
        {
            
        }
    }
    /// <summary>
    /// Shared publish step. A null body becomes empty, a null topic becomes "null" and an empty
    /// topic falls back to the Topic field. An empty body is never sent, and the message is only
    /// enqueued while the client exists and is marked running.
    /// </summary>
    private void Send2Publisher(string Body, string NewTopic = "null", MQTTnet.Protocol.MqttQualityOfServiceLevel QoS = MQTTnet.Protocol.MqttQualityOfServiceLevel.ExactlyOnce)
    {
        try
        {
            if (Body == null)
                Body = "";
            if (NewTopic == null)
                NewTopic = "null";
        }
        catch (Exception ex)
        {
        }
        try
        {

            // Only an empty string reaches this fallback; a null topic was already turned into
            // "null" above.
            if (NewTopic == "")
            {
                NewTopic = Topic;
            }
        }
        catch (Exception ex)
        {
        }
        try
        {
            // Both topic and body are trimmed before use, so a body of spaces turns into an empty
            // payload but is still sent.
            if (NewTopic != "" & Body != "")
            {
                byte[] cv = new byte[0];
                MQTTnet.MqttApplicationMessage message = null;
                cv = Encoding.UTF8.GetBytes(Body.Trim());
                message = new MqttApplicationMessageBuilder()
                .WithTopic(NewTopic.Trim())
                .WithPayload(cv)
                .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.ExactlyOnce)
                .Build();
                message.Retain = false;
                // The builder's ExactlyOnce setting is overwritten here by the QoS parameter,
                // which itself defaults to ExactlyOnce.
                message.QualityOfServiceLevel = QoS;
                // EnqueueAsync hands the message to the managed client's queue, which delivers it
                // once connected; awaiting it only waits for the enqueue.
                if (managedMqttClientSubscriber != null && SubscriberRunning)
                {
                    managedMqttClientSubscriber.EnqueueAsync(message).GetAwaiter().GetResult();
                }
            }
        }
        catch (Exception ex)
        {
        }

    }
    /// <summary>
    /// Backing field for the client; always assign through managedMqttClientSubscriber so handlers
    /// stay attached to exactly one client.
    /// </summary>
    private ManagedMqttClient withEventsField_managedMqttClientSubscriber;
    /// <summary>
    /// Every assignment detaches the six handlers from the previous client and attaches them to the
    /// new one, so a replaced client can no longer raise events into this object.
    /// </summary>
    private ManagedMqttClient managedMqttClientSubscriber
    {
        get
        {
            return withEventsField_managedMqttClientSubscriber;
        }

        // Synchronized locks this instance, so concurrent assignments, such as SubscriberStop from
        // the connect-failure handler and one from the caller, swap the handlers one at a time.
        [MethodImpl(MethodImplOptions.Synchronized)]
        set
        {
            if (withEventsField_managedMqttClientSubscriber != null)
            {
                withEventsField_managedMqttClientSubscriber.ApplicationMessageSkippedAsync -= managedMqttClientSubscriber_ApplicationMessageSkippedAsync;
                withEventsField_managedMqttClientSubscriber.SynchronizingSubscriptionsFailedAsync -= managedMqttClientSubscriber_SynchronizingSubscriptionsFailedAsync;
                withEventsField_managedMqttClientSubscriber.ConnectingFailedAsync -= managedMqttClientSubscriber_ConnectingFailedAsync;
                withEventsField_managedMqttClientSubscriber.ConnectedAsync -= managedMqttClientSubscriber_ConnectedAsync;
                withEventsField_managedMqttClientSubscriber.ApplicationMessageProcessedAsync -= managedMqttClientSubscriber_ApplicationMessageProcessedAsync;
                withEventsField_managedMqttClientSubscriber.ApplicationMessageReceivedAsync -= managedMqttClientSubscriber_ApplicationMessageReceivedAsync;
            }

            withEventsField_managedMqttClientSubscriber = value;
            if (withEventsField_managedMqttClientSubscriber != null)
            {
                withEventsField_managedMqttClientSubscriber.ApplicationMessageSkippedAsync += managedMqttClientSubscriber_ApplicationMessageSkippedAsync;
                withEventsField_managedMqttClientSubscriber.SynchronizingSubscriptionsFailedAsync += managedMqttClientSubscriber_SynchronizingSubscriptionsFailedAsync;
                withEventsField_managedMqttClientSubscriber.ConnectingFailedAsync += managedMqttClientSubscriber_ConnectingFailedAsync;
                withEventsField_managedMqttClientSubscriber.ConnectedAsync += managedMqttClientSubscriber_ConnectedAsync;
                withEventsField_managedMqttClientSubscriber.ApplicationMessageProcessedAsync += managedMqttClientSubscriber_ApplicationMessageProcessedAsync;
                withEventsField_managedMqttClientSubscriber.ApplicationMessageReceivedAsync += managedMqttClientSubscriber_ApplicationMessageReceivedAsync;
            }
        }
    }

    /// <summary>
    /// Skipped messages are ignored.
    /// </summary>
    private Task managedMqttClientSubscriber_ApplicationMessageSkippedAsync(ApplicationMessageSkippedEventArgs arg)
    {
        return Task.CompletedTask;
    }

    private Task managedMqttClientSubscriber_SynchronizingSubscriptionsFailedAsync(ManagedProcessFailedEventArgs arg)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Any failed connection attempt stops and discards the whole client and raises
    /// SubscriberStopped, so the managed client does not keep retrying; SubscriberStart must be
    /// called again.
    /// </summary>
    private Task managedMqttClientSubscriber_ConnectingFailedAsync(ConnectingFailedEventArgs arg)
    {
        try
        {
            SubscriberStop();
        }
        catch (Exception ex)
        {
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Subscribes the pending startup topic, if any, and then raises SubscriberConnected. It runs
    /// on the client's own thread on every connect or reconnect.
    /// </summary>
    private Task managedMqttClientSubscriber_ConnectedAsync(MqttClientConnectedEventArgs arg)
    {
        try
        {
            if (StartUpTopic != "")
            {
                string ttp;
                ttp = StartUpTopic;
                // The topic is cleared before subscribing, so it is subscribed only on the first
                // connection after being set, and a reconnect does not subscribe it again.
                StartUpTopic = "";
                Subscribe2Topic(ttp);
            }
            if (SubscriberConnected != null)
            {
                SubscriberConnected();
            }
        }
        catch (Exception ex)
        {
        }
        return Task.CompletedTask;
    }

    private Task managedMqttClientSubscriber_ApplicationMessageProcessedAsync(ApplicationMessageProcessedEventArgs arg)
    {
        return Task.CompletedTask;
    }
    /// <summary>
    /// Auto-reset wait handle that releases one Send2Publisher4Result caller per Set.
    /// </summary>
    private AutoResetEvent m_Event;
    /// <summary>
    /// Reply text shared between the message handler, the timer handler and Send2Publisher4Result.
    /// </summary>
    private string EventResult = "";

    /// <summary>
    /// Turns each incoming payload into a dictionary for DictReceived subscribers and completes a
    /// pending request when the message type matches. Every failure, including invalid JSON, is
    /// swallowed, and the message still counts as handled.
    /// </summary>
    private Task managedMqttClientSubscriber_ApplicationMessageReceivedAsync(MqttApplicationMessageReceivedEventArgs arg)
    {
        string tmp = "";
        Dictionary<string, object> Udict = new Dictionary<string, object>();
        string MsgType = "";
        string topic_ = "";
        try
        {
            // Decodes only the valid part of the payload segment as UTF-8, using its offset and
            // count, rather than the whole backing array.
            tmp = System.Text.Encoding.UTF8.GetString(arg.ApplicationMessage.PayloadSegment.Array, arg.ApplicationMessage.PayloadSegment.Offset, arg.ApplicationMessage.PayloadSegment.Count);
        }
        catch (Exception ex)
        {
        }

        try
        {
            topic_ = arg.ApplicationMessage.Topic;
        }
        catch (Exception ex)
        {
        }

        try
        {
            if (tmp != null)
            {
                if (tmp != "")
                {
                    // Only text containing both braces is parsed. Plain text payloads are dropped
                    // without raising any event, and an empty object {} is parsed but ignored
                    // because Count is zero.
                    if (tmp.Contains("{") && tmp.Contains("}"))
                    {
                        // Values come back as Newtonsoft types, for example strings, longs or
                        // JObject for nested objects.
                        Udict = JsonConvert.DeserializeObject<Dictionary<string, object>>(tmp);
                        if (Udict != null)
                        {
                            if (Udict.Count > 0)
                            {
                                try
                                {
                                    // Runs before the type check, so subscribers see every
                                    // non-empty JSON object, including request replies.
                                    if (DictReceived != null)
                                        DictReceived(ref Udict, ref topic_);
                                }
                                catch (Exception ex)
                                {
                                }

                                try
                                {
                                    // A missing "t" key throws KeyNotFoundException, which is
                                    // caught and leaves MsgType empty, so the message then only
                                    // reaches DictReceived.
                                    MsgType = Conversions.ToString(Udict["t"]);
                                    if (MsgType == null)
                                        MsgType = "";
                                }
                                catch (Exception ex)
                                {
                                    MsgType = "";
                                }
                                if (MsgType != "")
                                {
                                    bool doset = false;
                                    // Case-insensitive and trimmed, so {"t":" Receipt "} matches
                                    // "receipt"; any other type leaves any pending request
                                    // waiting.
                                    switch (MsgType.ToLower().Trim ())
                                    {
                                        case "receipt":
                                            {
                                                EventResult = tmp;
                                                doset = true;
                                                break;
                                            }

                                        case "sms":
                                            {
                                                EventResult = tmp;
                       
                                                doset = true;
                                                break;
                                            }

                                        case "oidcresult":
                                            {
                                                EventResult = tmp;
                                                doset = true;
                                                break;
                                            }
                                    }
                                    // Stores the raw payload text, not the dictionary, as the
                                    // reply and wakes the waiting request.
                                    if (doset)
                                    {
                                        m_Event.Set();
                                    }
                                }
                                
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
    /// Lets another thread cancel a pending Send2Publisher4Result, which then returns whatever
    /// EventResult holds, normally an empty string.
    /// </summary>
    public void StopWaiting()
    {
        try
        {
            m_Event.Set();
        }
        catch (Exception ex)
        {
        }
    }
    }
}
