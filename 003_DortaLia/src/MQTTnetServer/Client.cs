/*
 * Keeps the connection settings for two managed MQTTnet clients, one for publishing and one for
 * subscribing, and exposes each through a property. Each property's setter moves a fixed set of
 * six event handlers from the old client instance to the new one. Because of that, swapping a
 * client never leaves callbacks attached to a discarded instance. BuildMessage hands every
 * argument to helper.BuildMessage and returns its string unchanged.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using MQTTnet;
using MQTTnet.Client;
using MQTTnet.Diagnostics;
using MQTTnet.Exceptions;
using MQTTnet.Extensions.ManagedClient;
using Newtonsoft.Json;

namespace MQTTnetServer
{
    internal partial class Client
    {
		public event PublisherStartedEventHandler PublisherStarted;

		public event SubscriberStartedEventHandler SubscriberStarted;

		public event PublisherStoppedEventHandler PublisherStopped;

		public event SubscriberStoppedEventHandler SubscriberStopped;

		public event PublisherConnectedEventHandler PublisherConnected;

		public event SubscriberConnectedEventHandler SubscriberConnected;

		public event MSGReceivedEventHandler MSGReceived;

        /// <summary>
        /// No initial values are given here, so the bools start false, the strings null and Port 0
        /// until they are assigned.
        /// </summary>
        private bool PublisherRunning;
        private bool SubscriberRunning;
        private bool UseTls;
        private string Username;
        private string Password;
        private string ServerAddress;
        private string Topic;
        private int Port;
        /// <summary>
        /// Backing fields for the two properties below. Assign through the properties, not these
        /// fields, or the event handlers are neither detached from the old client nor attached to
        /// the new one.
        /// </summary>
        private ManagedMqttClient _managedMqttClientPublisher;
        private ManagedMqttClient _managedMqttClientSubscriber;

        private X509Certificate2 cert;

        /// <summary>
        /// Both the single certificate and the list stay null until they are assigned.
        /// </summary>
        private List<X509Certificate> certs;
        /// <summary>
        /// These start as empty strings rather than null, so reading them before the first
        /// assignment yields "" and not a null reference.
        /// </summary>
        private string LastMsgReceivedC = "";
        private string LastMsgReceivedP = "";
        /// <summary>
        /// The non-generic Queue stores items as object, so anything taken out must be cast back to
        /// its real type.
        /// </summary>
        private Queue qC = new Queue();
        private Queue qP = new Queue();
        /// <summary>
        /// Built once per instance by joining a data URI prefix, a base64 body and a trailing
        /// semicolon.
        /// </summary>
        private string SampleBitmap =  "data:image/png;base64," + "iVBORw0KGgoAAAANSUhEUgAAAB4AAAA0CAYAAACOxwNgAAAG10lEQVRoQ9WX/VFTQRDAd59AB0oFhApEW8BUIFaAVEBSAVJBSAWGCgIViFYAVIBUQOiA3Hb7Lu9lkgy5Pzg/6M2bl7e3H/ux77bCJS6VYgUkrMAZsj0O5NPaqzSphh3gANgBrh2OEDmDHzAHFAZxmn7a3xpAej97xkWDMAYQA6BVidLzLwGkQJygllpp9NnhNeIU8D12qrYBkQTS3qeAe6LKOk6AD9ECWg3ls3t9BP7cywIuiwC9ApjGCSpRugK+/42ilbgAPO/HJgAyCxgvABzgRBpAqgHmQcpdR6cF90NuLhdlzf6Tz9EKcGzXChmHo3ekAGTuJcBsiKK573fOzeaNnWNazmLBNIBQusAykOetCEDGphfQfABSPUENQGAB0wHkuZYByLXrwjIAKRbS+Z3jGQGIdYXMk09dP/fZp8zgwimAGgCdKATIt2KYgMTSqKVFA9Yagld1AUi5EeBAu42LagCyL5LzoxeMF3cP3JJfSb7ODgkgOyr5iMqMSsBHAPJMil0qgJQTAR7++tOFI+ORf9ScHAisyXOukYwDhCtglDC4ALMs6gWQcyzQg63PAAMT+5S5JmB0YXKpBkArvwLYBMh32aOxlwBkzyTPpc1hUchwCkw7PwDieA/A7+pHTXKBNfH1EsCgIPm+eDjtcsPzALQ4QdVKV8CwgDiAc3Y9uZ38rXjN946A76qCCWUAwwhiAcZlR292PWnLOoIqsN8b2AKsdzSCtgKGDrQSYCz8a7uMbwuhKOQeORcaQOjAXUcHVYw1SLmLwj0jPxuoE+9+uQuAiFu4WM4N1sS0d9zz8UgDqC1BY+FC71zAK8BFpHjCF//PwAh93STQHgCSbY4CKAGY9rS+JyCg9qUAMtVVGwD/tRCg7EQwEFhjPgHQC+Qsw3CAdBxgOUApgN5xuYTaJMw86pMEmDfTGWbVmgBY+0LyMZW+72jkD7XBum+41dej2VyAaVfT7mSwueYaALUq6VOA9Y4mZRNAP9bTWSYHkGbovZIURwgj4B4wl35L8AXikZ2T2dA/GcTyRWVGnZBeC/DkxkAYVuldAgyicYBSgPHCAURu/zwoCJsTk79ECaA6/KLsGEAPgO4o4o/FQ2YQ1I9yn7WfTaoACj/yII4EBExolAD6YRUALdVp/SgBaBEqCTBTHRYQM9X17YK/WyicVmulOcmAAMitMdyLnIfKakSQxRNncdJeMP0g9k53LcC0U/uK5gJ+AD7ETbgLgHTX3gXwF9iFBZrBwjShAAAAAElFTkSuQmCC" + ";";

        /// <summary>
        /// Assigning a client moves the six publisher handlers: old instance, then field, then new
        /// instance. Reassigning the same instance first removes and then re-adds each handler, so
        /// each stays attached exactly once.
        /// </summary>
        private ManagedMqttClient managedMqttClientPublisher
        {
            get { return _managedMqttClientPublisher; }
            // For an instance member, Synchronized locks on this Client object, so two concurrent
            // assignments cannot interleave their detach and attach steps. The getter takes no
            // lock.
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                // A null check guards the first assignment, when there is no previous client to
                // detach from.
                if (_managedMqttClientPublisher != null)
                {
                    _managedMqttClientPublisher.ConnectingFailedAsync -= managedMqttClientPublisher_ConnectingFailedAsync;
                    _managedMqttClientPublisher.ConnectedAsync -= managedMqttClientPublisher_ConnectedAsync;
                    _managedMqttClientPublisher.ApplicationMessageReceivedAsync -= managedMqttClientPublisher_ApplicationMessageReceivedAsync;
                    _managedMqttClientPublisher.ApplicationMessageSkippedAsync -= managedMqttClientPublisher_ApplicationMessageSkippedAsync;
                    _managedMqttClientPublisher.SynchronizingSubscriptionsFailedAsync -= managedMqttClientPublisher_SynchronizingSubscriptionsFailedAsync;
                    _managedMqttClientPublisher.ApplicationMessageProcessedAsync -= managedMqttClientPublisher_ApplicationMessageProcessedAsync;
                }
                // The field is replaced between the two blocks, so the detach block acts on the
                // old instance and the attach block on the new one.
                _managedMqttClientPublisher = value;
                // Assigning null detaches the old handlers and leaves no client wired up.
                if (_managedMqttClientPublisher != null)
                {
                    _managedMqttClientPublisher.ConnectingFailedAsync += managedMqttClientPublisher_ConnectingFailedAsync;
                    _managedMqttClientPublisher.ConnectedAsync += managedMqttClientPublisher_ConnectedAsync;
                    _managedMqttClientPublisher.ApplicationMessageReceivedAsync += managedMqttClientPublisher_ApplicationMessageReceivedAsync;
                    _managedMqttClientPublisher.ApplicationMessageSkippedAsync += managedMqttClientPublisher_ApplicationMessageSkippedAsync;
                    _managedMqttClientPublisher.SynchronizingSubscriptionsFailedAsync += managedMqttClientPublisher_SynchronizingSubscriptionsFailedAsync;
                    _managedMqttClientPublisher.ApplicationMessageProcessedAsync += managedMqttClientPublisher_ApplicationMessageProcessedAsync;
                }
            }
        }

        /// <summary>
        /// Does the same as the publisher property, using the subscriber handlers. The handlers are
        /// listed in a different order, but each of the six is still removed from the old client
        /// and added to the new one.
        /// </summary>
        private ManagedMqttClient managedMqttClientSubscriber
        {
            get { return _managedMqttClientSubscriber; }
            // This lock is also on this Client object, so a publisher assignment and a subscriber
            // assignment wait for each other.
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                if (_managedMqttClientSubscriber != null)
                {
                    _managedMqttClientSubscriber.ConnectingFailedAsync -= managedMqttClientSubscriber_ConnectingFailedAsync;
                    _managedMqttClientSubscriber.ConnectedAsync -= managedMqttClientSubscriber_ConnectedAsync;
                    _managedMqttClientSubscriber.SynchronizingSubscriptionsFailedAsync -= managedMqttClientSubscriber_SynchronizingSubscriptionsFailedAsync;
                    _managedMqttClientSubscriber.ApplicationMessageReceivedAsync -= managedMqttClientSubscriber_ApplicationMessageReceivedAsync;
                    _managedMqttClientSubscriber.ApplicationMessageSkippedAsync -= managedMqttClientSubscriber_ApplicationMessageSkippedAsync;
                    _managedMqttClientSubscriber.ApplicationMessageProcessedAsync -= managedMqttClientSubscriber_ApplicationMessageProcessedAsync;
                }
                _managedMqttClientSubscriber = value;
                if (_managedMqttClientSubscriber != null)
                {
                    _managedMqttClientSubscriber.ConnectingFailedAsync += managedMqttClientSubscriber_ConnectingFailedAsync;
                    _managedMqttClientSubscriber.ConnectedAsync += managedMqttClientSubscriber_ConnectedAsync;
                    _managedMqttClientSubscriber.SynchronizingSubscriptionsFailedAsync += managedMqttClientSubscriber_SynchronizingSubscriptionsFailedAsync;
                    _managedMqttClientSubscriber.ApplicationMessageReceivedAsync += managedMqttClientSubscriber_ApplicationMessageReceivedAsync;
                    _managedMqttClientSubscriber.ApplicationMessageSkippedAsync += managedMqttClientSubscriber_ApplicationMessageSkippedAsync;
                    _managedMqttClientSubscriber.ApplicationMessageProcessedAsync += managedMqttClientSubscriber_ApplicationMessageProcessedAsync;
                }
            }
        }

        /// <summary>
        /// Defaults apply only to arguments left out. An explicit null is passed through as null.
        /// The Topic parameter hides the Topic field, so the field is not used here.
        /// </summary>
        public string BuildMessage(string Message, string sender = "MiteTia", string mtype = "sms", string InfoText = "", string Topic = "", string BitmapB64 = "")
        {
            return helper.BuildMessage(Message, sender, mtype, InfoText, Topic, BitmapB64);
        }
    }
}
