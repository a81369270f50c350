// Stand-in for the PC/SC card-reader library's device classes (MiFare.Devices) and for the reader
// device with its cards. A SmartCardReader watches the description file (see CardReader.cs) by
// reading it every 200 ms: when the card entry of its reader appears, disappears or changes, it
// raises CardRemoved for the old card and CardAdded for the new one. A handler that subscribes to
// CardAdded while a card lies in the reader is told of that card at the next poll, as a reader
// reports the present card when one starts watching it. A card answers each command listed in its
// "apdus" with the reply given there, and any other command with 6A 82.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MiFare.Devices
{
    public sealed class SmartCardReader : IDisposable
    {
        private const int PollMilliseconds = 200;
        private readonly object gate = new object();
        private readonly Timer timer;
        private bool disposed;
        private string cardText;
        private SmartCard card;
        private EventHandler<CardEventArgs> cardAdded;
        private EventHandler<CardRemovedEventArgs> cardRemoved;
        private List<EventHandler<CardEventArgs>> newcomers = new List<EventHandler<CardEventArgs>>();

        internal SmartCardReader(string name, JObject cardDescription)
        {
            Name = name;
            SetCard(cardDescription);
            timer = new Timer(Poll, null, PollMilliseconds, Timeout.Infinite);
        }

        public string Name { get; }

        public event EventHandler<CardEventArgs> CardAdded
        {
            add { lock (gate) { cardAdded += value; newcomers.Add(value); } }
            remove { lock (gate) { cardAdded -= value; newcomers.Remove(value); } }
        }

        public event EventHandler<CardRemovedEventArgs> CardRemoved
        {
            add { lock (gate) cardRemoved += value; }
            remove { lock (gate) cardRemoved -= value; }
        }

        public void Dispose()
        {
            lock (gate)
            {
                disposed = true;
                timer.Dispose();
            }
        }

        private SmartCard SetCard(JObject cardDescription)
        {
            var old = card;
            cardText = cardDescription?.ToString(Formatting.None);
            card = cardDescription == null ? null : new SmartCard(Name, cardDescription);
            if (old != null)
                old.Removed = true;
            return old;
        }

        private void Poll(object state)
        {
            try
            {
                List<EventHandler<CardEventArgs>> joined;
                SmartCard present;
                lock (gate)
                {
                    if (disposed)
                        return;
                    joined = newcomers;
                    newcomers = new List<EventHandler<CardEventArgs>>();
                    present = card;
                }
                if (present != null)
                    foreach (var handler in joined)
                        handler(this, new CardEventArgs(present));

                var entry = ReaderFile.Readers(ReaderFile.ReadText()).FirstOrDefault(r => (string)r["name"] == Name);
                var description = entry?["card"] as JObject;
                SmartCard removed, added;
                EventHandler<CardEventArgs> onAdded;
                EventHandler<CardRemovedEventArgs> onRemoved;
                lock (gate)
                {
                    if (disposed || description?.ToString(Formatting.None) == cardText)
                        return;
                    removed = SetCard(description);
                    added = card;
                    onAdded = cardAdded;
                    onRemoved = cardRemoved;
                }
                if (removed != null)
                    onRemoved?.Invoke(this, new CardRemovedEventArgs(removed));
                if (added != null)
                    onAdded?.Invoke(this, new CardEventArgs(added));
            }
            catch (Exception)
            {
                // A file caught half-written (or a failing handler): look again at the next poll.
            }
            finally
            {
                lock (gate)
                {
                    if (!disposed)
                        timer.Change(PollMilliseconds, Timeout.Infinite);
                }
            }
        }
    }

    public sealed class SmartCard
    {
        private readonly Dictionary<string, byte[]> replies = new Dictionary<string, byte[]>();

        internal SmartCard(string reader, JObject description)
        {
            readerName = reader;
            AtrBytes = ReaderFile.ToBytes((string)description["atr"]);
            Uid = ReaderFile.ToBytes((string)description["uid"]);
            if (description["apdus"] is JObject apdus)
                foreach (var apdu in apdus.Properties())
                    replies[apdu.Name.Replace(" ", "").ToUpperInvariant()] = ReaderFile.ToBytes((string)apdu.Value);
        }

        public string readerName { get; }

        public byte[] AtrBytes { get; }

        internal byte[] Uid { get; }

        /// <summary>Set once the card has left its reader; it then answers nothing.</summary>
        internal volatile bool Removed;

        public Task<SmartCardConnection> ConnectAsync()
        {
            CheckPresent();
            return Task.FromResult(new SmartCardConnection(this));
        }

        internal void CheckPresent()
        {
            if (Removed)
                throw new InvalidOperationException("The card has been removed from " + readerName + ".");
        }

        internal byte[] Answer(byte[] command)
        {
            CheckPresent();
            return replies.TryGetValue(ReaderFile.ToHex(command), out var reply)
                ? (byte[])reply.Clone()
                : new byte[] { 0x6A, 0x82 };
        }
    }

    public sealed class SmartCardConnection
    {
        private readonly SmartCard card;

        internal SmartCardConnection(SmartCard card)
        {
            this.card = card;
        }

        public byte[] Transceive(byte[] command)
        {
            return card.Answer(command);
        }
    }

    public class CardEventArgs : EventArgs
    {
        internal CardEventArgs(SmartCard card)
        {
            SmartCard = card;
        }

        public SmartCard SmartCard { get; }
    }

    public class CardRemovedEventArgs : EventArgs
    {
        internal CardRemovedEventArgs(SmartCard card)
        {
            SmartCard = card;
        }

        public SmartCard SmartCard { get; }
    }
}
