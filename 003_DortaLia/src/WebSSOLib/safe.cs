/*
 * Stores vault domains in an encrypted JSON file and answers credential requests for a
 * relying-party ID. It releases an account's username, password and current TOTP only when the
 * request path passes the domain's allowed-path rules and, for an account bound to an NFC card,
 * that card's serial is currently seen on a reader. MiteTia_Mifare reader events keep CardSerials
 * (reader name to card serial) up to date, which HasSerial searches; serial events also signal
 * _lateInitEvent so a lookup can wait briefly for the first card. The constructor sets the default
 * file path and builds one reader object per reader name; UnloadCardStack tears this down and
 * checkCardstack rebuilds it on demand. Static helpers compute and verify TOTP codes with OtpNet.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using MiFare.Classic;
using MiFare.Devices;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using Microsoft.VisualBasic.FileIO;
using Newtonsoft.Json;
using OtpNet;
using VB = Microsoft.VisualBasic;
using MiroFensario;
using DortaLia;

namespace WebSSOLib
{
    internal partial class safe
    {
        /// <summary>
        /// Backing delegate for NewCardSerial; mifare_NewSerialNumber invokes it with each accepted
        /// hex serial.
        /// </summary>
        private NewCardSerialEventHandler NewCardSerialEvent;

        public delegate void NewCardSerialEventHandler(string CardSerial);

        /// <summary>
        /// The add and remove accessors use a compare-and-swap loop so two threads subscribing at
        /// once cannot overwrite each other's handler list: each pass builds a new list from a
        /// snapshot and retries if the field changed in between.
        /// </summary>
        public event NewCardSerialEventHandler NewCardSerial
        {
            add
            {
                NewCardSerialEventHandler newCardSerialEvent = this.NewCardSerialEvent;
                NewCardSerialEventHandler newCardSerialEventHandler;
                do
                {
                    newCardSerialEventHandler = newCardSerialEvent;
                    NewCardSerialEventHandler value2 = (NewCardSerialEventHandler)Delegate.Combine(newCardSerialEventHandler, value);
                    // CompareExchange returns the value it actually found; if that is not the
                    // snapshot the new list was built from, nothing was stored and the loop runs
                    // again against the newer list.
                    newCardSerialEvent = Interlocked.CompareExchange<NewCardSerialEventHandler>(ref this.NewCardSerialEvent, value2, newCardSerialEventHandler);
                }
                while (newCardSerialEvent != newCardSerialEventHandler);
            }
            remove
            {
                NewCardSerialEventHandler newCardSerialEvent = this.NewCardSerialEvent;
                NewCardSerialEventHandler newCardSerialEventHandler;
                do
                {
                    newCardSerialEventHandler = newCardSerialEvent;
                    // Same retry loop for removal; removing a handler that is not in the list
                    // produces the same list, so the exchange succeeds and the loop ends after one
                    // pass.
                    NewCardSerialEventHandler value2 = (NewCardSerialEventHandler)Delegate.Remove(newCardSerialEventHandler, value);
                    newCardSerialEvent = Interlocked.CompareExchange<NewCardSerialEventHandler>(ref this.NewCardSerialEvent, value2, newCardSerialEventHandler);
                }
                while (newCardSerialEvent != newCardSerialEventHandler);
            }
        }

        /// <summary>
        /// Backing delegate for CardRemoved; mifare_CardWasRemoved invokes it with the trimmed
        /// serial that was stored for the reader the card left.
        /// </summary>
        private CardRemovedEventHandler CardRemovedEvent;

        public delegate void CardRemovedEventHandler(string CardSerial);

        /// <summary>
        /// Uses the same lock-free compare-and-swap subscription pattern as NewCardSerial.
        /// </summary>
        public event CardRemovedEventHandler CardRemoved
        {
            add
            {
                CardRemovedEventHandler cardRemovedEvent = this.CardRemovedEvent;
                CardRemovedEventHandler cardRemovedEventHandler;
                do
                {
                    cardRemovedEventHandler = cardRemovedEvent;
                    CardRemovedEventHandler value2 = (CardRemovedEventHandler)Delegate.Combine(cardRemovedEventHandler, value);
                    cardRemovedEvent = Interlocked.CompareExchange<CardRemovedEventHandler>(ref this.CardRemovedEvent, value2, cardRemovedEventHandler);
                }
                while (cardRemovedEvent != cardRemovedEventHandler);
            }
            remove
            {
                CardRemovedEventHandler cardRemovedEvent = this.CardRemovedEvent;
                CardRemovedEventHandler cardRemovedEventHandler;
                do
                {
                    cardRemovedEventHandler = cardRemovedEvent;
                    CardRemovedEventHandler value2 = (CardRemovedEventHandler)Delegate.Remove(cardRemovedEventHandler, value);
                    cardRemovedEvent = Interlocked.CompareExchange<CardRemovedEventHandler>(ref this.CardRemovedEvent, value2, cardRemovedEventHandler);
                }
                while (cardRemovedEvent != cardRemovedEventHandler);
            }
        }

        /// <summary>
        /// Reader name to the last card serial seen on that reader, with at most one entry per
        /// reader. Entries are replaced on each new serial and removed when the card leaves the
        /// reader. HasSerial compares only the values, so the key matters only for replacement and
        /// removal.
        /// </summary>
        public readonly ConcurrentDictionary<string, string> CardSerials = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// Auto-reset wait handle signalled by SetInitialised. FindUserNamePassword waits on it for
        /// at most WaitForInitMillisec when no serial has arrived yet, so a request made right
        /// after start-up can still see a card. Because it is auto-reset, each Set releases one
        /// waiter.
        /// </summary>
        private readonly AutoResetEvent _lateInitEvent = new AutoResetEvent(false);


        /// <summary>
        /// The loaded vault; AskForCredentials loads it from DataFilePath when it is empty, and
        /// LoadDataFromFile replaces it as a whole.
        /// </summary>
        private List<VaultDomain> _DataSafe;

        public List<VaultDomain> DataSafe 
        {
            get
            {
                return this._DataSafe;
            }
            set
            {
                this._DataSafe = value;
            }
        }

        /// <summary>
        /// Filled by SetDefaultDatafilePath in the constructor; LoadDataFromFile falls back to it
        /// for a blank path, and both load and save accept only a path containing a backslash.
        /// </summary>
        public string DataFilePath = "";

        /// <summary>
        /// Parallel to ConnectedReaders: index i in both arrays refers to the same reader, which is
        /// how fillSerials finds the name under which to store a serial.
        /// </summary>
        private string[] ReaderNames = new string[0];

        private string[] ReaderSerial = new string[0];

        [AccessedThroughProperty("mifare")]

        private MiteTia_Mifare _mifare;
        /// <summary>
        /// The setter moves the four event handlers from the old instance to the new one, so
        /// assigning null only detaches. The handler delegates are created anew on each call;
        /// removal still works because delegates for the same method and target compare equal.
        /// </summary>
        private MiteTia_Mifare mifare
        {
            get
            {
                return this._mifare;
            }
            // Synchronized so two assignments cannot interleave their detach and attach steps.
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                MiteTia_Mifare.CardWasInsertedEventHandler obj0 = new MiteTia_Mifare.CardWasInsertedEventHandler(mifare_CardWasInserted);
                MiteTia_Mifare.CardWasRemovedEventHandler obj1 = new MiteTia_Mifare.CardWasRemovedEventHandler(mifare_CardWasRemoved);
                EventHandler<SerialNumberEventArgs> serial2 = new EventHandler<SerialNumberEventArgs>(mifare_NewCardSerialNumber);
                MiteTia_Mifare.NewSerialNumberEventHandler obj3 = new MiteTia_Mifare.NewSerialNumberEventHandler(mifare_NewSerialNumber);
                MiteTia_Mifare mifare = this._mifare;
                if (mifare != null)
                {
                    mifare.CardWasInserted -= obj0;
                    mifare.CardWasRemoved -= obj1;
                    mifare.NewCardSerialNumber -= serial2;
                    mifare.NewSerialNumber -= obj3;
                }
                this._mifare = value;
                mifare = this._mifare;
                if (mifare != null)
                {
                    mifare.CardWasInserted += obj0;
                    mifare.CardWasRemoved += obj1;
                    mifare.NewCardSerialNumber += serial2;
                    mifare.NewSerialNumber += obj3;
                }
            }
        }
        /// <summary>
        /// One MiteTia_Mifare per reader name, created and subscribed by FillReader and emptied by
        /// removeReader.
        /// </summary>
        private MiteTia_Mifare[] ConnectedReaders = new MiteTia_Mifare[0];
        /// <summary>
        /// Most recent hex-shaped serial reported by any reader; it is not cleared when a card is
        /// removed.
        /// </summary>
        public string LastCardSerial = "";
        /// <summary>
        /// Set once any serial event or successful poll has called SetInitialised; lookups skip the
        /// start-up wait once it is true, and UnloadCardStack sets it back to false.
        /// </summary>
        private bool IsInitialized = false;
        /// <summary>
        /// Upper bound in milliseconds on the one-time wait for a first card serial during a
        /// lookup.
        /// </summary>
        private int WaitForInitMillisec = 555;
        /// <summary>
        /// Signals the wait handle, then marks the instance as initialised; a failing Set is
        /// swallowed so the flag is still set.
        /// </summary>
        private void SetInitialised()
        {
            try
            {
                this._lateInitEvent.Set();
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                ProjectData.ClearProjectError();
            }
            this.IsInitialized = true;
        }
        /// <summary>
        /// Shuts down the reader stack step by step, each step in its own try so a failure does not
        /// skip the later ones. Per-reader handlers are detached, the reader cache is emptied, the
        /// main instance is cleaned up and released, and the initialised state is cleared.
        /// Afterwards mifare is null, so the next card-bound lookup rebuilds the stack through
        /// checkCardstack.
        /// </summary>
        public void UnloadCardStack()
        {
            try
            {
                this.removeReader();
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                ProjectData.ClearProjectError();
            }

            try
            {
                // Stores an empty reader list in the shared cache.
                SCCache.SetReaderCache(new List<string>());
            }
            catch (Exception ex3)
            {
                ProjectData.SetProjectError(ex3);
                Exception ex4 = ex3;
                ProjectData.ClearProjectError();
            }

            try
            {
                // Cleanup runs before the field is cleared so it still acts on the live instance.
                if (this.mifare != null)
                    this.mifare.Cleanup();
            }
            catch (Exception ex5)
            {
                ProjectData.SetProjectError(ex5);
                Exception ex6 = ex5;
                ProjectData.ClearProjectError();
            }

            try
            {
                // Assigning null through the property also detaches this class's handlers from the
                // released instance.
                if (this.mifare != null)
                    this.mifare = null;
            }
            catch (Exception ex7)
            {
                ProjectData.SetProjectError(ex7);
                Exception ex8 = ex7;
                ProjectData.ClearProjectError();
            }

            try
            {
                // Clears any pending signal and the flag so a lookup after reloading waits again
                // for a first serial.
                this._lateInitEvent.Reset();
                this.IsInitialized = false;
            }
            catch (Exception ex9)
            {
                ProjectData.SetProjectError(ex9);
                Exception ex10 = ex9;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// mifare is assigned before FillReader so the main instance's handlers are already
        /// attached. The null check in the second block creates an instance only if the first
        /// assignment left none. Failures while setting the path or enumerating readers are
        /// swallowed, leaving an instance with no readers.
        /// </summary>
        public safe()
        {
            this.DataSafe = new List<VaultDomain>();
            // Goes through the property setter, which subscribes this class's four handlers.
            this.mifare = new MiteTia_Mifare();

            try
            {
                this.SetDefaultDatafilePath();
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                ProjectData.ClearProjectError();
            }

            try
            {
                // Creates a reader object only if the first assignment left the field null.
                if (this.mifare == null)
                    this.mifare = new MiteTia_Mifare();
            }
            catch (Exception ex3)
            {
                ProjectData.SetProjectError(ex3);
                Exception ex4 = ex3;
                ProjectData.ClearProjectError();
            }

            try
            {
                // Readers are enumerated only when the main reader object exists.
                if (this.mifare != null)
                    this.FillReader();
            }
            catch (Exception ex5)
            {
                ProjectData.SetProjectError(ex5);
                Exception ex6 = ex5;
                ProjectData.ClearProjectError();
            }
        }
        /// <summary>
        /// Returns how many readers are known, preferring the cached list and asking MiteTia_Mifare
        /// only when the cache does not return an IReadOnlyList. A positive count is written back
        /// to the cache; otherwise the cache is emptied and 0 is returned. Any failure also yields
        /// 0.
        /// </summary>
        public int ReaderCount()
        {
            int output = 0;
            try
            {
                // The as cast gives null when the cache result is not an IReadOnlyList, which is
                // what triggers the live query below.
                IReadOnlyList<string> AllReaders = SCCache.GetReaderCache() as IReadOnlyList<string>;
                try
                {
                    if (AllReaders == null)
                        AllReaders = (IReadOnlyList<string>)MiteTia_Mifare.Allreaders();
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    Exception ex2 = ex;
                    ProjectData.ClearProjectError();
                }

                // Both a missing and an empty list store an empty cache and keep output at 0.
                if (AllReaders != null)
                {
                    if (AllReaders.Count > 0)
                    {
                        output = AllReaders.Count;
                        SCCache.SetReaderCache(AllReaders as List<string>);
                    }
                    else
                        SCCache.SetReaderCache(new List<string>());
                }
                else
                    SCCache.SetReaderCache(new List<string>());
            }
            catch (Exception ex3)
            {
                ProjectData.SetProjectError(ex3);
                Exception ex4 = ex3;
                ProjectData.ClearProjectError();
            }

            return output;
        }
        /// <summary>
        /// Detaches the handlers from every per-reader object and clears the three reader arrays.
        /// This only happens when the cache or a live query reports at least one reader; otherwise
        /// the arrays are left as they are and the cache is emptied.
        /// </summary>
        private void removeReader()
        {
            try
            {
                // The cache is read first; a live query is made only when it yields no
                // IReadOnlyList.
                IReadOnlyList<string> PreviousReaders = SCCache.GetReaderCache() as IReadOnlyList<string>;
                try
                {
                    if (PreviousReaders == null)
                        PreviousReaders = (IReadOnlyList<string>)MiteTia_Mifare.Allreaders();
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    Exception ex2 = ex;
                    ProjectData.ClearProjectError();
                }

                // Any failure inside is caught by the outermost handler, so the method never
                // throws.
                if (PreviousReaders != null)
                {
                    if (PreviousReaders.Count > 0)
                    {
                        if (ReaderNames.Count() > 0)
                        {
                            try
                            {
                                SCCache.SetReaderCache(PreviousReaders as List<string>);
                                // Last index to visit, for example 3 reader names give indices 0
                                // to 2. Each handler removal has its own try, so a null slot only
                                // skips that step and the loop carries on.
                                int num2 = (int)Math.Round(unchecked((double)ReaderNames.Count() - 1.0));
                                int i = 0;
                                while (i <= num2)
                                {
                                    try
                                    {
                                        this.ConnectedReaders[i].CardWasInserted -= new MiteTia_Mifare.CardWasInsertedEventHandler(mifare_CardWasInserted);
                                    }
                                    catch (Exception ex)
                                    {
                                        ProjectData.SetProjectError(ex);
                                        Exception ex2 = ex;
                                        ProjectData.ClearProjectError();
                                    }

                                    try
                                    {
                                        this.ConnectedReaders[i].CardWasRemoved -= new MiteTia_Mifare.CardWasRemovedEventHandler(mifare_CardWasRemoved);
                                    }
                                    catch (Exception ex3)
                                    {
                                        ProjectData.SetProjectError(ex3);
                                        Exception ex4 = ex3;
                                        ProjectData.ClearProjectError();
                                    }

                                    try
                                    {
                                        this.ConnectedReaders[i].NewSerialNumber -= new MiteTia_Mifare.NewSerialNumberEventHandler(mifare_NewSerialNumber);
                                    }
                                    catch (Exception ex5)
                                    {
                                        ProjectData.SetProjectError(ex5);
                                        Exception ex6 = ex5;
                                        ProjectData.ClearProjectError();
                                    }

                                    try
                                    {
                                        // Drops the reference so the reader object is no longer
                                        // held by this class.
                                        this.ConnectedReaders[i] = null;
                                    }
                                    catch (Exception ex7)
                                    {
                                        ProjectData.SetProjectError(ex7);
                                        Exception ex8 = ex7;
                                        ProjectData.ClearProjectError();
                                    }

                                    checked
                                    {
                                        ++i;
                                    }
                                }
                            }
                            catch (Exception ex9)
                            {
                                ProjectData.SetProjectError(ex9);
                                Exception ex10 = ex9;
                                ProjectData.ClearProjectError();
                            }
                        }

                        // Resizing to zero leaves fillSerials with nothing to poll until
                        // FillReader runs again.
                        Array.Resize(ref this.ReaderNames, 0);
                        Array.Resize(ref this.ReaderSerial, 0);
                        Array.Resize(ref this.ConnectedReaders, 0);
                    }
                    else
                        SCCache.SetReaderCache(new List<string>());
                }
                else
                    SCCache.SetReaderCache(new List<string>());
            }
            catch (Exception ex11)
            {
                ProjectData.SetProjectError(ex11);
                Exception ex12 = ex11;
                ProjectData.ClearProjectError();
            }
        }
        /// <summary>
        /// Builds one MiteTia_Mifare per reader name from a live query and attaches the insert,
        /// remove and serial handlers to each, so events from every reader reach this class. The
        /// name and reader arrays are resized to the reader count and filled index by index,
        /// keeping them parallel. With no readers, or on any error, the arrays stay as they were.
        /// </summary>
        private void FillReader()
        {
            try
            {
                IReadOnlyList<string> AllReaders = MiteTia_Mifare.Allreaders();
                if (AllReaders != null && AllReaders.Count > 0)
                {
                    // The live list replaces the cached one so later ReaderCount calls see the
                    // same readers.
                    SCCache.SetReaderCache(AllReaders);
                    Array.Resize(ref this.ReaderNames, AllReaders.Count);
                    Array.Resize(ref this.ConnectedReaders, AllReaders.Count);
                    for (int i = 0; i < AllReaders.Count; i++)
                    {
                        this.ReaderNames[i] = AllReaders[i];
                        this.ConnectedReaders[i] = new MiteTia_Mifare();
                        this.ConnectedReaders[i].CardWasInserted += new MiteTia_Mifare.CardWasInsertedEventHandler(mifare_CardWasInserted);
                        this.ConnectedReaders[i].CardWasRemoved += new MiteTia_Mifare.CardWasRemovedEventHandler(mifare_CardWasRemoved);
                        this.ConnectedReaders[i].NewSerialNumber += new MiteTia_Mifare.NewSerialNumberEventHandler(mifare_NewSerialNumber);
                        // Handlers are attached before GetDevices so any event raised once the
                        // device is opened already has a receiver.
                        this.ConnectedReaders[i].GetDevices(AllReaders[i]);
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                ProjectData.ClearProjectError();
            }
        }
        /// <summary>
        /// Asks every connected reader for its current card serial, waiting on each GetSerial task
        /// with Result, and stores each non-empty serial under that reader's name, replacing an
        /// earlier one. Every stored serial signals initialisation. A reader with no card keeps its
        /// old entry, and an error on one reader, such as a null slot or a failed task, skips only
        /// that reader.
        /// </summary>
        private void fillSerials()
        {
            try
            {
                if (this.ConnectedReaders != null && this.ConnectedReaders.Count() > 0)
                {
                    // Last index, for example 2 readers give 0 and 1; ReaderNames is indexed with
                    // the same i, which FillReader keeps the same length.
                    int num2 = (int)Math.Round(unchecked((double)this.ConnectedReaders.Count() - 1.0));
                    int i = 0;
                    while (i <= num2)
                    {
                        try
                        {
                            string ReaderName = this.ReaderNames[i];
                            // Blocks the calling thread, which may be a reader event thread, until
                            // the serial task finishes.
                            string ReaderSerial = this.ConnectedReaders[i].GetSerial().Result;
                            if (ReaderSerial != null && !string.Equals(ReaderSerial, ""))
                            {
                                // Remove then add leaves exactly one entry holding the newest
                                // serial; between the two calls another thread can briefly find no
                                // entry for this reader.
                                if (CardSerials.ContainsKey(ReaderName))
                                {
                                    string story = null;
                                    this.CardSerials.TryRemove(ReaderName, out story);
                                }
                                this.CardSerials.TryAdd(ReaderName, ReaderSerial);
                                // Releases a lookup that may be waiting for a first card.
                                this.SetInitialised();
                            }
                        }
                        catch (Exception ex)
                        {
                            ProjectData.SetProjectError(ex);
                            Exception ex2 = ex;
                            ProjectData.ClearProjectError();
                        }

                        checked
                        {
                            ++i;
                        }
                    }
                }
            }
            catch (Exception ex3)
            {
                ProjectData.SetProjectError(ex3);
                Exception ex4 = ex3;
                ProjectData.ClearProjectError();
            }
        }
        /// <summary>
        /// A card insertion on any reader triggers a poll of all readers, not only the reader named
        /// in the event.
        /// </summary>
        private void mifare_CardWasInserted(SmartCard NewSmartCard, SmartCardReader Reader)
        {
            try
            {
                // Exceptions are also swallowed inside fillSerials; this catch is an extra guard
                // around the event handler.
                this.fillSerials();
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                ProjectData.ClearProjectError();
            }
        }
        /// <summary>
        /// Looks up the serial stored for the reader the card left, raises CardRemoved with it
        /// trimmed when it is not blank, and then removes the entry so HasSerial stops matching
        /// that card. Handlers run before the removal, so a handler that calls HasSerial still sees
        /// the card as present.
        /// </summary>
        private void mifare_CardWasRemoved(SmartCard NewSmartCard, SmartCardReader Reader)
        {

            try
            {
                try
                {
                    // Requires a non-empty reader name that already has an entry; removal events
                    // for unknown readers are ignored.
                    if (Reader != null && Reader.Name != null && Reader.Name.ToString() != null && !string.Equals(Conversions.ToString(Reader.Name), "", StringComparison.Ordinal) && this.CardSerials.ContainsKey(Conversions.ToString(Reader.Name)) && CardSerials.ContainsKey(Conversions.ToString(Reader.Name)) == (true))
                    {
                        string serial = null;
                        try
                        {
                            // The indexer throws if the entry vanished after the check; the inner
                            // catch absorbs that and the removal step below still runs.
                            serial = this.CardSerials[Reader.Name];
                            if (serial != null)
                            {
                                if (!string.Equals(serial.Trim(), "", StringComparison.Ordinal))
                                {
                                    // The trimmed serial is passed on, for example " 04A1B2"
                                    // becomes "04A1B2".
                                    this.CardRemovedEvent?.Invoke(serial.Trim());
                                }
                            }

                        }
                        catch (Exception ex)
                        {
                            ProjectData.SetProjectError(ex);
                            Exception exc = ex;
                            ProjectData.ClearProjectError();
                        }

                        // Runs in its own try so the entry is removed even if raising the event
                        // failed.
                        try
                        {
                            string story = null;
                            this.CardSerials.TryRemove(Reader.Name, out story);
                        }
                        catch (Exception ex33)
                        {
                            ProjectData.SetProjectError(ex33);
                            Exception ex44 = ex33;
                            ProjectData.ClearProjectError();
                        }

                    }
                }
                catch (Exception ex4)
                {
                    ProjectData.SetProjectError(ex4);
                    Exception ex5 = ex4;
                    ProjectData.ClearProjectError();
                }
            }
            catch (Exception ex6)
            {
                ProjectData.SetProjectError(ex6);
                Exception ex7 = ex6;
                ProjectData.ClearProjectError();
            }
        }
        /// <summary>
        /// Triggers the same all-reader poll as a card insertion.
        /// </summary>
        private void mifare_NewCardSerialNumber(object sender, SerialNumberEventArgs e)
        {
            try
            {
                this.fillSerials();
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Checks that a serial looks like hex bytes: spaces and commas are removed, then the rest
        /// must have even length and contain only 0-9, A-F or a-f. For example "04 A1 B2" becomes
        /// "04A1B2", six characters, and is accepted; "4A1" has odd length and "0G" holds a non-hex
        /// character, so both are rejected. Null or whitespace gives false.
        /// </summary>
        public bool IsHexString(string value)
        {
            bool IsSerialFormat;
            if (string.IsNullOrWhiteSpace(value))
            {
                IsSerialFormat = false;
            }
            else
            {
                unchecked
                {
                    // Separators are removed before the length check, so "04,A1" is counted as
                    // four characters.
                    value = value.Replace(" ", "").Trim();
                    value = value.Replace(",", "").Trim();
                }

                if (value.Length % 2 != 0) // must be even number strlen
                {
                    IsSerialFormat = false;
                }
                else
                {
                    // Starts true and is cleared at the first non-hex character, which also ends
                    // the scan.
                    IsSerialFormat = true;
                    string Text = value;
                    for (int NumCh = 0; NumCh < Text.Length; NumCh = NumCh + 1)
                    {
                        char Ch = Text[NumCh];
                        bool NumB = Ch >= '0' && Ch <= '9';
                        // UpperB
                        bool UpperB = Ch >= 'A' && Ch <= 'F';
                        // LowerB
                        bool LowerB = Ch >= 'a' && Ch <= 'f';

                        if ((!NumB) && (!UpperB) && (!LowerB))
                        {
                            IsSerialFormat = false;
                            break;
                        }
                    }
                }
            }

            return IsSerialFormat;
        }

        /// <summary>
        /// Accepts one serial or a comma-separated list and returns true when any entry, trimmed
        /// and lower-cased, equals any non-blank stored serial normalised the same way. For example
        /// "11AA, 04c3d4" matches a stored "04C3D4". Separators inside a stored serial are not
        /// removed, so a stored "04 A1" only matches "04 a1". An empty dictionary, blank input or
        /// any exception gives false.
        /// </summary>
        public bool HasSerial(string SerialNumber)
        {
            bool foundSerial = false;
            try
            {
                // & binds tighter than &&, so the Trim on SerialNumber only runs after both null
                // checks have passed.
                if (this.CardSerials != null & SerialNumber != null && this.CardSerials.Count > 0 & !string.Equals(SerialNumber.Trim(), "", StringComparison.Ordinal))
                {
                    // The keys are copied first so a reader event changing the dictionary cannot
                    // break the loop; a key removed after the copy makes the indexer throw, which
                    // the outer catch turns into the current result.
                    var serials = CardSerials.Keys.ToArray();
                    if (serials != null && serials.Count() > 0)
                    {
                        string[] SearchSerials = new string[0];
                        // A list is split on commas; each piece is trimmed and lower-cased in the
                        // loop below.
                        if (SerialNumber.Contains(","))
                            SearchSerials = VB.Strings.Split(SerialNumber.Trim(), ",");
                        else
                        {
                            // A single serial becomes a one-item array so both cases share the
                            // same loop.
                            Array.Resize(ref SearchSerials, 1);
                            SearchSerials[0] = SerialNumber;
                        }

                        foreach (string item in SearchSerials)
                        {
                            // Blank entries, such as one produced by a trailing comma, become ""
                            // and can never match, because blank stored serials are skipped.
                            string curSearchSerial = item.Trim().ToLower();

                            foreach (string curSerial in serials)
                            {
                                var key = curSerial;
                                var curDeviceSerial = this.CardSerials[key];
                                // Entries left blank by a reader are skipped, not matched.
                                if (curDeviceSerial != null && !string.Equals(curDeviceSerial.Trim(), "", StringComparison.Ordinal))
                                {
                                    if (string.Equals(curDeviceSerial.ToLower().Trim(), curSearchSerial, StringComparison.Ordinal))
                                    {
                                        foundSerial = true;
                                        break;
                                    }
                                }

                                if (foundSerial)
                                    break;
                            }
                            if (foundSerial)
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                ProjectData.ClearProjectError();
            }
            return foundSerial;
        }
        /// <summary>
        /// Handles a serial reported by a reader object. Only non-blank, hex-shaped serials are
        /// accepted: the serial becomes LastCardSerial, is stored under the reader's name, and
        /// NewCardSerial is raised. SetInitialised runs at the end of every call, even for a
        /// rejected serial, so any serial event releases a waiting lookup.
        /// </summary>
        private void mifare_NewSerialNumber(string SerialNumber, MiFareCard NewSmartCard, SmartCardReader Reader)
        {
            try
            {
                // IsHexString also rejects blank input; the explicit check keeps a null away from
                // Trim inside the call.
                if (SerialNumber != null && !string.Equals(SerialNumber.Trim(), "", StringComparison.Ordinal) && this.IsHexString(SerialNumber))
                {
                    // Remember serial
                    this.LastCardSerial = SerialNumber;
                    try
                    {
                        if (Reader != null && Reader.Name != null && !string.Equals(Reader.Name, "", StringComparison.Ordinal))
                        {
                            if (this.CardSerials.ContainsKey(Reader.Name))
                            {
                                string story = null;
                                this.CardSerials.TryRemove(Reader.Name, out story);
                            }
                            // Remove then add leaves one entry per reader holding the newest
                            // serial.
                            this.CardSerials.TryAdd(Reader.Name, SerialNumber);
                        }
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        Exception exc = ex;
                        ProjectData.ClearProjectError();
                    }
                    // Raised even when the reader had no name and nothing was stored.
                    this.NewCardSerialEvent?.Invoke(SerialNumber);
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                ProjectData.ClearProjectError();
            }

            // Outside the try so initialisation is signalled even when handling threw.
            SetInitialised();
        }
        /// <summary>
        /// Falls back to a default store path when DataFilePath is blank: the folder MiteTia under
        /// the user's local application data is created if needed and WebSSOStore.json is placed in
        /// it. If the folder cannot be created, the exception is caught and the path stays blank,
        /// so loading and saving then do nothing.
        /// </summary>
        private void SetDefaultDatafilePath()
        {
            if (this.DataFilePath == null)
                this.DataFilePath = "";

            // A value without a backslash, such as "store.json", is treated as unset and replaced
            // by the default.
            if (!this.DataFilePath.Contains("\\"))
                this.DataFilePath = "";

            try
            {
                // Only a blank path is replaced; a caller-set absolute path is kept.
                if (string.Equals(DataFilePath.Trim(), "", StringComparison.Ordinal))
                {
                    // set the file path to MiteTia AppData - make sure that it exists
                    var storedir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    string resFolder = Path.Combine(storedir, "MiteTia");
                    if (!Directory.Exists(resFolder))
                        Directory.CreateDirectory(resFolder);

                    if (Directory.Exists(resFolder))
                    {
                        // Path.Combine gives no trailing separator, so one is added before the
                        // file name.
                        if (!resFolder.EndsWith("\\"))
                            resFolder = resFolder + "\\";

                        resFolder = resFolder + "WebSSOStore.json";
                        this.DataFilePath = resFolder;
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                ProjectData.ClearProjectError();
            }
        }
        /// <summary>
        /// Parses the request JSON and, when action is exactly "getCredentials" with a non-blank
        /// rpId, loads the store if it is empty, finds the domain for rpId and lets
        /// FindUserNamePassword choose an account for the request url. Returns true only when an
        /// account was released. On return OutputUsername and OutputPassword are never null; when
        /// the domain has accounts but none qualifies, all three outputs are blanked, otherwise
        /// they keep the caller's values.
        /// </summary>
        public bool AskForCredentials(string requestJson, ref string OutputUsername, ref string OutputPassword, ref bool allowAutosubmit, [Optional][DefaultParameterValue("")]
  ref string TOTPKey)
        {
            bool CredentialsFound = false;
            try
            {
                // checking the request json

                if (requestJson == null)
                    requestJson = "";

                // Empty or null input skips everything and returns false with only the null
                // outputs normalised.
                if (!string.Equals(requestJson, "", StringComparison.Ordinal))
                {
                    this.TryLog(requestJson);
                    // The JSON is deserialized without a type so GetVariableContent can index it
                    // by key through late binding; input with no such keys makes each lookup
                    // return "", which ends the request with false.
                    object requestObj = RuntimeHelpers.GetObjectValue(JsonConvert.DeserializeObject<object>(requestJson));
                    if (requestObj != null)
                    {
                        // get action
                        string ActionItem = this.GetVariableContent(ref requestObj, "action");
                        // A missing action key yields "", which stops processing here.
                        if (!string.Equals(ActionItem, "", StringComparison.Ordinal))
                        {
                            this.TryLog("action: " + ActionItem);
                            // Ordinal comparison, so the action must match case exactly, e.g.
                            // "getcredentials" is not accepted.
                            if (string.Equals(ActionItem, "getCredentials", StringComparison.Ordinal))
                            {
                                // get ID
                                string DomainID = this.GetVariableContent(ref requestObj, "rpId");
                                // rpId selects the domain; without it nothing is looked up.
                                if (DomainID != null && !string.Equals(DomainID, "", StringComparison.Ordinal))
                                {
                                    this.TryLog("rpId: " + DomainID);

                                    // Origin
                                    string Origin = this.GetVariableContent(ref requestObj, "origin");
                                    // action
                                    string action = this.GetVariableContent(ref requestObj, "action");
                                    // url
                                    string url = this.GetVariableContent(ref requestObj, "url");

                                    // The store is loaded lazily, so a file holding no domains is
                                    // re-read on every request.
                                    try
                                    {
                                        // Check if the program is in memory - if not open it!

                                        if (this.DataSafe.Count < 1)
                                            this.LoadDataFromFile(DataFilePath);

                                        // DataSafe
                                        if (this.DataSafe.Count > 0)
                                        {
                                            // Returns an empty VaultDomain instead of null when
                                            // nothing matches, so the Accounts check below is what
                                            // ends an unmatched request.
                                            VaultDomain DomainData = GetDomainData(DomainID);
                                            if (DomainData != null)
                                            {
                                                if (DomainData.Accounts != null && DomainData.Accounts.Count > 0)
                                                {
                                                    // The domain is passed by reference to the in-memory
                                                    // entry, so a defaulted OTP period written there
                                                    // stays in DataSafe and is saved by the next
                                                    // SaveDataToFile.
                                                    if (!this.FindUserNamePassword(ref DomainData, ref OutputUsername, ref OutputPassword, ref TOTPKey, ref allowAutosubmit, url))
                                                    {
                                                        OutputUsername = "";
                                                        OutputPassword = "";
                                                        TOTPKey = "";
                                                        this.TryLog("Could not find username");
                                                    }
                                                    else
                                                    {
                                                        // Outputs are made non-null so callers can use them
                                                        // without checks.
                                                        if (TOTPKey == null)
                                                            TOTPKey = "";
                                                        if (OutputPassword == null)
                                                            OutputPassword = "";
                                                        if (OutputUsername == null)
                                                            OutputUsername = "";

                                                        this.TryLog("OutputUsername: " + OutputUsername);
                                                        CredentialsFound = true;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        ProjectData.SetProjectError(ex);
                                        Exception exc = ex;
                                        ProjectData.ClearProjectError();
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex3)
            {
                ProjectData.SetProjectError(ex3);
                Exception ex4 = ex3;
                ProjectData.ClearProjectError();
            }

            // Runs on every path, including after exceptions, so the username and password outputs
            // are never null on return.
            try
            {
                if (OutputUsername == null)
                    OutputUsername = "";

                if (OutputPassword == null)
                    OutputPassword = "";
            }
            catch (Exception ex5)
            {
                ProjectData.SetProjectError(ex5);
                Exception exc = ex5;
                ProjectData.ClearProjectError();
            }

            return CredentialsFound;
        }



        /// <summary>
        /// Rebuilds the reader stack only when mifare is null, which happens after UnloadCardStack;
        /// otherwise existing reader objects are kept.
        /// </summary>
        private void checkCardstack()
        {
            try
            {
                if (this.mifare == null)
                {
                    this.mifare = new MiteTia_Mifare();
                    if (this.mifare != null)
                        this.FillReader();
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception exc = ex;
                ProjectData.ClearProjectError();
            }

        }


        private bool FindUserNamePassword(ref VaultDomain domaindata, ref string Username, ref string UserPassword, ref string OTPkey, ref bool allowAutosubmit, string URLpath = "")
        {
            bool IsUserFound = false;
            try
            {
                if (domaindata != null && domaindata.Accounts != null && domaindata.Accounts.Count > 0)
                {
                    try
                    {
                        if (URLpath == null)
                            URLpath = "";

                        // Holds the path after the host; URLpath is replaced with it only when a
                        // host part was found.
                        string suburl = "";
                        if (URLpath.Contains("//"))
                        {
                            // Keeps the text after the first "//"; for "a//b//c" only "b" is kept.
                            URLpath = VB.Strings.Split(URLpath, "//")[1];
                        }

                        if (URLpath.Contains("/"))
                        {
                            // The host is everything before the first "/".
                            string shortURLpath = VB.Strings.Split(URLpath, "/")[0];
                            if (shortURLpath == null)
                                shortURLpath = "";
                            if (!string.Equals(shortURLpath, "", StringComparison.Ordinal))
                            {
                                // Takes everything after the host, so the path keeps its leading
                                // "/".
                                suburl = VB.Strings.Right(URLpath, URLpath.Length - shortURLpath.Length);

                                if (suburl.Contains("?"))
                                {
                                    suburl = VB.Strings.Split(suburl, "?")[0];
                                }
                                URLpath = suburl;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        Exception ex2 = ex;
                        ProjectData.ClearProjectError();
                    }

                    try
                    {
                        this.TryLog(URLpath);
                    }
                    catch (Exception ex3)
                    {
                        ProjectData.SetProjectError(ex3);
                        Exception ex4 = ex3;
                        ProjectData.ClearProjectError();
                    }

                    // Starts true so an account without an assigned card is not blocked; for a
                    // card-bound account it is replaced by whether that card is present.
                    bool OnlyInsertWhenCardAvailable = true;

                    // A single account is used whether or not it is marked default.
                    if (domaindata.Accounts.Count == 1)
                    {
                        // check for allowed paths
                        bool IsPathAllowed = false;

                        // For a card-bound account the reader stack is rebuilt if needed, and if
                        // no serial has arrived yet and no initialisation was signalled, the
                        // lookup waits once for at most WaitForInitMillisec.
                        if (domaindata.Accounts[0].AssignedNFCCard != null && !string.Equals(domaindata.Accounts[0].AssignedNFCCard.Trim(), "", StringComparison.Ordinal))
                        {
                            checkCardstack();
                            if (this.CardSerials != null)
                            {
                                // Waits only when the dictionary is empty; with serials already
                                // present the card check runs at once.
                                if (this.CardSerials.Count == 0 && this.IsInitialized==false)
                                {
                                    // The wait result is ignored; after a timeout HasSerial simply
                                    // finds no card.
                                    this._lateInitEvent.WaitOne(WaitForInitMillisec);
                                }
                            }
                            else
                            {
                                if(this.IsInitialized == false)
                                    this._lateInitEvent.WaitOne(WaitForInitMillisec);
                            }

                            // The account is allowed only if its assigned card (or one of a
                            // comma-separated list) is on a reader now.
                            OnlyInsertWhenCardAvailable = false;
                            OnlyInsertWhenCardAvailable = this.HasSerial(domaindata.Accounts[0].AssignedNFCCard.Trim());
                        }
                        if (OnlyInsertWhenCardAvailable)
                        {
                            // A null or empty rule list allows every path; otherwise the first
                            // matching rule allows it. Match types are compared lower-case:
                            // "startswith", "equals", "contains", and anything else acts as
                            // starts-with. Path and pattern are both trimmed and lower-cased, so
                            // pattern "/Login" with StartsWith accepts "/login/form", while Equals
                            // needs "/login" exactly.
                            if (domaindata.AllowedPaths != null)
                            {
                                if (domaindata.AllowedPaths.Count > 0)
                                {
                                    int num = domaindata.AllowedPaths.Count - 1;
                                    for (int i = 0; i <= num; i = checked(i + 1))
                                    {
                                        // A null MatchType or Pattern throws here, and the outer
                                        // catch then returns false.
                                        string PathMatchType = domaindata.AllowedPaths[i].MatchType.ToLower();

                                        // Comparing against the lower-cased literal makes the
                                        // match type case-insensitive, e.g. "STARTSWITH" works.
                                        if (string.Equals(PathMatchType, "StartsWith".ToLower(), StringComparison.Ordinal))
                                        {
                                            // check if string starts with the allowed path
                                            if (URLpath.ToLower().Trim().StartsWith(domaindata.AllowedPaths[i].Pattern.ToLower().Trim()))
                                            {
                                                IsPathAllowed = true;
                                                break;
                                            }
                                            else
                                                continue;
                                        }

                                        if (string.Equals(PathMatchType, "Equals".ToLower(), StringComparison.Ordinal))
                                        {
                                            // check if string equals the allowed path
                                            if (string.Equals(URLpath.ToLower().Trim(), domaindata.AllowedPaths[i].Pattern.ToLower().Trim(), StringComparison.Ordinal))
                                            {
                                                IsPathAllowed = true;
                                                break;
                                            }
                                            else
                                                continue;
                                        }

                                        if (string.Equals(PathMatchType, "Contains".ToLower(), StringComparison.Ordinal))
                                        {
                                            // check if string contains the allowed path
                                            if (URLpath.ToLower().Trim().Contains(domaindata.AllowedPaths[i].Pattern.ToLower().Trim()))
                                            {
                                                IsPathAllowed = true;
                                                break;
                                            }
                                            else
                                                continue;
                                        }

                                        // Everything else should be starts with


                                        // check if string starts with the allowed path
                                        if (URLpath.ToLower().Trim().StartsWith(domaindata.AllowedPaths[i].Pattern.ToLower().Trim()))
                                        {
                                            IsPathAllowed = true;
                                            break;
                                        }
                                    }
                                }
                                else
                                {
                                    IsPathAllowed = true;
                                }
                            }
                            else
                            {
                                IsPathAllowed = true;
                            }


                            // proceed
                            if (IsPathAllowed)
                            {
                                // Both values are trimmed, so surrounding spaces stored in the
                                // vault are not passed on.
                                Username = domaindata.Accounts[0].Username.Trim();
                                UserPassword = domaindata.Accounts[0].Password.Trim();
                                try
                                {
                                    // A period below 1 becomes 30 seconds and is written back to
                                    // the account.
                                    if (domaindata.Accounts[0].OTPPeriod < 1)
                                        domaindata.Accounts[0].OTPPeriod = 30;
                                    // Any failure, such as a missing or undecodable OTP key,
                                    // leaves OTPkey empty while the login itself still succeeds.
                                    OTPkey = CalcultatTOTPString(domaindata.Accounts[0].OTPKey.Trim(), domaindata.Accounts[0].OTPPeriod, domaindata.Accounts[0].OTPAlgo, domaindata.Accounts[0].OTPDigits);
                                    if (OTPkey == null)
                                        OTPkey = "";
                                }
                                catch (Exception ex)
                                {
                                    ProjectData.SetProjectError(ex);
                                    Exception ex2 = ex;
                                    OTPkey = "";
                                    ProjectData.ClearProjectError();
                                }
                                // Autosubmit comes from the domain, not from the account.
                                allowAutosubmit = domaindata.AllowAutoSubmit;
                                IsUserFound = true;
                            }
                            else
                            {
                                IsUserFound = false;
                            }
                        }
                        else
                        {
                            IsUserFound = false;
                        }
                    }
                    else
                    {
                        // With several accounts there are three passes. The first waits once for a
                        // first card serial if any account is card-bound. The second finds the
                        // first card-bound account whose card is present and narrows the
                        // candidates to it. The third takes that candidate, or else walks all
                        // accounts for defaults, and releases the first that passes the path rules
                        // and its own card check. For example, with A bound to card X and B
                        // default without a card, X present gives A; X absent gives B.
                        int Max = domaindata.Accounts.Count;
                        VaultAccount Account = null;
                        var IndexDefault = 0;
                        // Last account index; the third pass runs up to here unless a card-bound
                        // account narrows the range.
                        var IndexMax = (int)Math.Round(unchecked((double)Max - 1.0));
                        bool priorityusersearch = false;
                        // check if the user has designated login cards
                        int num = (int)Math.Round(unchecked((double)Max - 1.0));
                        // Stops at the first card-bound account when no serial is known: it either
                        // returns at once because initialisation was already signalled or waits
                        // once, so there is at most one wait per request.
                        for (int i = 0; i <= num; i = checked(i + 1))
                        {
                            Account = domaindata.Accounts[i];
                            if (Account.AssignedNFCCard != null && !string.Equals(Account.AssignedNFCCard.Trim(), "", StringComparison.Ordinal))
                            {
                                checkCardstack();
                                if (CardSerials != null)
                                {
                                    // When serials are already present no wait is needed and the
                                    // scan just continues.
                                    if (CardSerials.Count == 0)
                                    {
                                        if (IsInitialized)
                                            break;
                                        this._lateInitEvent.WaitOne(WaitForInitMillisec);
                                        break;
                                    }
                                }
                                else
                                {
                                    if(IsInitialized)
                                        break;
                                    this._lateInitEvent.WaitOne(WaitForInitMillisec);
                                    break;
                                }
                            }
                        }
                        // Without any stored serial no card-bound account can be preferred, so the
                        // third pass looks at all accounts.
                        if (CardSerials != null && CardSerials.Count > 0)
                        {
                            int num7 = (int)Math.Round(unchecked((double)Max - 1.0));
                            // Finds the first card-bound account whose card is present; that index
                            // becomes both start and end of the third pass.
                            for (int i2 = 0; i2 <= num7; i2 = checked(i2 + 1))
                            {
                                Account = domaindata.Accounts[i2];
                                if (Account.AssignedNFCCard != null && !string.Equals(Account.AssignedNFCCard.Trim(), "", StringComparison.Ordinal))
                                {
                                    checkCardstack();
                                    // found card
                                    OnlyInsertWhenCardAvailable = false;
                                    // Overwritten for each card-bound account, so it ends true
                                    // only for the account where the loop breaks.
                                    priorityusersearch = HasSerial(Account.AssignedNFCCard.Trim());
                                    if (priorityusersearch)
                                    {
                                        IndexDefault = i2;
                                        IndexMax = i2;
                                        // we have the best candidate
                                    }
                                }

                                // Stops at the first account whose card is on a reader, so earlier
                                // accounts take precedence.
                                if (priorityusersearch)
                                    break;
                            }
                        }

                        int IndexLow = IndexDefault; // start at the priority item or the first one

                        // more than one account default - check for default
                        int num8 = IndexMax;
                        // Without a card match the range covers every account; with one it covers
                        // only that account.
                        for (int i = IndexLow; i <= num8; i = checked(i + 1))
                        {
                            Account = domaindata.Accounts[i];
                            // The card-matched account is taken even when it is not marked
                            // default.
                            if (Account.IsDefault || priorityusersearch)
                            {
                                // check if path is allowed
                                // check for allowed paths
                                bool IsPathAllowed = false;
                                // Same path rules as for a single account: no rules or an empty
                                // list allow every path.
                                if (domaindata.AllowedPaths != null)
                                {
                                    if (domaindata.AllowedPaths.Count > 0)
                                    {
                                        int num3 = domaindata.AllowedPaths.Count - 1;
                                        for (int j = 0; j <= num3; j = checked(j + 1))
                                        {
                                            string PathMatchType = domaindata.AllowedPaths[j].MatchType.ToLower();

                                            if (string.Equals(PathMatchType, "StartsWith".ToLower(), StringComparison.Ordinal))
                                            {
                                                // check if string starts with the allowed path
                                                if (URLpath.ToLower().Trim().StartsWith(domaindata.AllowedPaths[j].Pattern.ToLower().Trim()))
                                                {
                                                    IsPathAllowed = true;
                                                    break;
                                                }
                                                else
                                                    continue;
                                            }

                                            if (string.Equals(PathMatchType, "Equals".ToLower(), StringComparison.Ordinal))
                                            {
                                                // check if string equals the allowed path
                                                if (string.Equals(URLpath.ToLower().Trim(), domaindata.AllowedPaths[j].Pattern.ToLower().Trim(), StringComparison.Ordinal))
                                                {
                                                    IsPathAllowed = true;
                                                    break;
                                                }
                                                else
                                                    continue;
                                            }

                                            if (string.Equals(PathMatchType, "Contains".ToLower(), StringComparison.Ordinal))
                                            {
                                                // check if string contains the allowed path
                                                if (URLpath.ToLower().Trim().Contains(domaindata.AllowedPaths[j].Pattern.ToLower().Trim()))
                                                {
                                                    IsPathAllowed = true;
                                                    break;
                                                }
                                                else
                                                    continue;
                                            }

                                            // Everything else should be starts with


                                            // check if string starts with the allowed path
                                            if (URLpath.ToLower().Trim().StartsWith(domaindata.AllowedPaths[j].Pattern.ToLower().Trim()))
                                            {
                                                IsPathAllowed = true;
                                                break;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        IsPathAllowed = true;
                                    }
                                }
                                else
                                {
                                    IsPathAllowed = true;
                                }

                                if (IsPathAllowed)
                                {
                                    // A card-bound candidate also needs its card to be present; if
                                    // not, the loop moves on to later default accounts.
                                    if (Account.AssignedNFCCard != null && !string.Equals(Account.AssignedNFCCard.Trim(), "", StringComparison.Ordinal))
                                    {
                                        IsPathAllowed = false;
                                        OnlyInsertWhenCardAvailable = false;
                                        // check if the card is available
                                        IsPathAllowed = HasSerial(Account.AssignedNFCCard);
                                        OnlyInsertWhenCardAvailable = IsPathAllowed;
                                    }

                                    // proceed
                                    if (IsPathAllowed)
                                    {
                                        Username = Account.Username.Trim();
                                        UserPassword = Account.Password.Trim();
                                        try
                                        {
                                            if (Account.OTPPeriod < 1)
                                                Account.OTPPeriod = 30;
                                            OTPkey = CalcultatTOTPString(Account.OTPKey.Trim(), Account.OTPPeriod, Account.OTPAlgo, Account.OTPDigits);
                                            if (OTPkey == null)
                                                OTPkey = "";
                                        }
                                        catch (Exception ex3)
                                        {
                                            ProjectData.SetProjectError(ex3);
                                            Exception ex4 = ex3;
                                            OTPkey = "";
                                            ProjectData.ClearProjectError();
                                        }
                                        allowAutosubmit = domaindata.AllowAutoSubmit;
                                        IsUserFound = true;
                                        // The first account that passes all checks is used.
                                        break;
                                    }
                                    else
                                    {
                                        IsUserFound = false;
                                    }
                                }
                                else
                                {
                                    IsUserFound = false;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex5)
            {
                ProjectData.SetProjectError(ex5);
                Exception ex6 = ex5;
                ProjectData.ClearProjectError();
            }
            return IsUserFound;
        }


        /// <summary>
        /// Finds the first domain whose DomainRule, trimmed and lower-cased, equals rpId normalised
        /// the same way, so "Example.COM " matches "example.com". A blank rpId, an empty store or
        /// no match returns a new empty VaultDomain; a domain with a null DomainRule throws, and
        /// the catch returns whatever was found so far.
        /// </summary>
        private VaultDomain GetDomainData(string rpId)
        {
            var Domain = new VaultDomain();
            try
            {
                if (rpId == null)
                    rpId = "";

                if (!string.Equals(rpId, "", StringComparison.Ordinal) && DataSafe.Count > 0)
                {
                    foreach (VaultDomain DomainData in DataSafe)
                    {
                        // The first matching domain wins when several share a rule.
                        if (string.Equals(DomainData.DomainRule.Trim().ToLower(), rpId.ToLower().Trim(), StringComparison.Ordinal))
                        {
                            Domain = DomainData;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception exc = ex;
                ProjectData.ClearProjectError();
            }

            return Domain;
        }
        /// <summary>
        /// Reads a top-level value from the late-bound request object, trying the name as given,
        /// then lower-case, then upper-case, each only if the previous result was blank. For "rpId"
        /// the keys "rpId", "rpid" and "RPID" are tried in turn. Values are turned into text with
        /// ToString; a missing key or failed lookup gives "".
        /// </summary>
        private string GetVariableContent(ref object req, string VariableName)
        {
            string TempVar = "";
            try
            {
                TempVar = NewLateBinding.LateIndexGet(req, new object[] { VariableName }, null)?.ToString();
                if (TempVar == null)
                    TempVar = "";
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception exc = ex;
                TempVar = "";
                ProjectData.ClearProjectError();
            }

            // A blank or whitespace-only value triggers the lower-case retry.
            if (string.Equals(TempVar.Trim(), "", StringComparison.Ordinal))
            {
                try
                {
                    TempVar = NewLateBinding.LateIndexGet(req, new object[] { VariableName.ToLower() }, null)?.ToString();
                    if (TempVar == null)
                        TempVar = "";
                }
                catch (Exception ex2)
                {
                    ProjectData.SetProjectError(ex2);
                    Exception exc = ex2;
                    TempVar = "";
                    ProjectData.ClearProjectError();
                }
            }

            // Last fallback; if this is blank too the caller gets "" or the whitespace found.
            if (string.Equals(TempVar.Trim(), "", StringComparison.Ordinal))
            {
                try
                {
                    TempVar = NewLateBinding.LateIndexGet(req, new object[] { VariableName.ToUpper() }, null)?.ToString();
                    if (TempVar == null)
                        TempVar = "";
                }
                catch (Exception ex3)
                {
                    ProjectData.SetProjectError(ex3);
                    Exception exc = ex3;
                    TempVar = "";
                    ProjectData.ClearProjectError();
                }
            }

            return TempVar;
        }

        /// <summary>
        /// Replaces DataSafe with the domains in the file and returns true if at least one was
        /// read. The list is cleared first, so any failure leaves it empty. A null or blank path
        /// falls back to DataFilePath, and the file must exist at a path containing a backslash.
        /// The bytes are decrypted with the same passphrase SaveDataToFile uses; if decryption
        /// fails or yields 10 bytes or fewer, the raw bytes are read as plain JSON, so unencrypted
        /// files load too.
        /// </summary>
        public bool LoadDataFromFile(string FilePath)
        {
            bool Result = false;
            try
            {
                this.DataSafe = new List<VaultDomain>();
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception exc = ex;
                ProjectData.ClearProjectError();
            }

            // The fallback applies when the caller passes null or a blank string.
            if (FilePath == null)
                FilePath = this.DataFilePath;
            if (string.Equals(FilePath.Trim(), "", StringComparison.Ordinal))
                FilePath = this.DataFilePath;


            // Exit quickly if the path is wrong
            if (FilePath != null && FilePath.Contains("\\") && File.Exists(FilePath))
            {
                // try to open the file
                byte[] OpenBuffer = new byte[0];
                string MyJSON = "";
                try
                {
                    OpenBuffer = File.ReadAllBytes(FilePath);
                    byte[] temp = new byte[0];
                    try
                    {
                        // Decrypted bytes replace the file bytes only when more than 10 bytes come
                        // back.
                        temp = PlainHelper.AES_DecryptBA(OpenBuffer, "YOUR_STORE_PASSPHRASE");
                        if (temp != null && temp.Length > 10)
                            OpenBuffer = temp;
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        Exception exc = ex;
                        temp = new byte[0];
                        ProjectData.ClearProjectError();
                    }
                }
                catch (Exception ex2)
                {
                    ProjectData.SetProjectError(ex2);
                    Exception exc = ex2;
                    OpenBuffer = new byte[0];
                    ProjectData.ClearProjectError();
                }

                // An unreadable or empty file leaves MyJSON empty and the result false.
                if (OpenBuffer != null && OpenBuffer.Length > 0)
                {
                    MyJSON = Encoding.UTF8.GetString(OpenBuffer);
                }

                try
                {
                    if (MyJSON != null && !string.Equals(MyJSON.Trim(), "", StringComparison.Ordinal))
                    {
                        // JSON "null" gives a null list; the Count call then throws and the catch
                        // restores an empty list.
                        DataSafe = JsonConvert.DeserializeObject<List<VaultDomain>>(MyJSON);
                        if (DataSafe.Count > 0)
                            Result = true;
                    }
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    Exception exc = ex;
                    DataSafe = new List<VaultDomain>();
                    ProjectData.ClearProjectError();
                }
            }
            return Result;
        }

        /// <summary>
        /// Serializes DataSafe as indented JSON, encrypts it and writes it to FilePath through a
        /// temporary file. Nothing is written when the list is empty, the path lacks a backslash,
        /// or DoOverwrite is false, and the result is then false. Otherwise true means the
        /// temporary file was written and a file exists at FilePath afterwards.
        /// </summary>
        public bool SaveDataToFile(string FilePath, bool DoOverwrite = true)
        {
            bool Result = false;

            // An empty vault is never written, so this method cannot empty an existing store file.
            if (DataSafe != null && DataSafe.Count > 0 && FilePath != null && FilePath.Contains("\\"))
            {
                if (DoOverwrite == true)
                {
                    string JSON = "";
                    try
                    {
                        JSON = JsonConvert.SerializeObject(DataSafe, Newtonsoft.Json.Formatting.Indented);
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        Exception exc = ex;
                        JSON = "";
                        ProjectData.ClearProjectError();
                    }
                    // Serialization failure leaves JSON empty and skips writing.
                    if (!string.Equals(JSON.Trim(), "", StringComparison.Ordinal))
                    {
                        byte[] Bytes = Encoding.UTF8.GetBytes(JSON);
                        byte[] temp = new byte[0];
                        try
                        {
                            temp = PlainHelper.AES_EncryptBA(Bytes, "YOUR_STORE_PASSPHRASE");
                        }
                        catch (Exception ex)
                        {
                            ProjectData.SetProjectError(ex);
                            Exception exc = ex;
                            temp = new byte[0];
                            ProjectData.ClearProjectError();
                        }
                        try
                        {
                            // The encrypted bytes replace the plain JSON only when they are at
                            // least as long; otherwise the plain JSON is what gets written.
                            if (temp != null && temp.Length >= Bytes.Length)
                                Bytes = temp;
                        }
                        catch (Exception ex3)
                        {
                            ProjectData.SetProjectError(ex3);
                            Exception exc = ex3;
                            ProjectData.ClearProjectError();
                        }

                        if (Bytes != null && Bytes.Length > 0)
                        {
                            // Writing to a ".tmp" file first means a failed write leaves the
                            // existing store untouched.
                            string TempPath = FilePath + ".tmp";
                            bool TempWritten = false;
                            try
                            {
                                File.WriteAllBytes(TempPath, Bytes);
                                TempWritten = true;
                            }
                            catch (Exception ex4)
                            {
                                ProjectData.SetProjectError(ex4);
                                Exception exc = ex4;
                                ProjectData.ClearProjectError();
                            }

                            // The old file is deleted only after the new content is safely on
                            // disk.
                            if (TempWritten && File.Exists(FilePath))
                            {
                                try
                                {
                                    File.Delete(FilePath);
                                }
                                catch (Exception ex2)
                                {
                                    ProjectData.SetProjectError(ex2);
                                    Exception exc = ex2;
                                    ProjectData.ClearProjectError();
                                }
                            }

                            try
                            {
                                // The move happens only once the target name is free.
                                if (TempWritten && !File.Exists(FilePath))
                                {
                                    File.Move(TempPath, FilePath);
                                }
                                Result = TempWritten && File.Exists(FilePath);
                            }
                            catch (Exception ex3)
                            {
                                ProjectData.SetProjectError(ex3);
                                Exception exc = ex3;
                                ProjectData.ClearProjectError();
                            }
                        }
                    }
                }
            }
            return Result;
        }

        private void TryLog(string msg)
        {
            try
            {
            }
            catch(Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Maps HashAlgo 0, 1 and 2 to SHA-1, SHA-256 and SHA-512; any other value stays SHA-1.
        /// Verification is delegated to the private overload, and any exception gives false.
        /// </summary>
        public static bool VerifyTOTP(string Secret, string TOTPToken, int step = 30, int HashAlgo = 0, int totpSize = 6, int WindowCount = 1)
        {
            bool Result = false;
            OtpHashMode _mode = OtpHashMode.Sha1;
            // Unlisted values keep the SHA-1 default set just above.
            switch (HashAlgo)
            {
                case 0:
                    {
                        _mode = OtpHashMode.Sha1;
                        break;
                    }

                case 1:
                    {
                        _mode = OtpHashMode.Sha256;
                        break;
                    }

                case 2:
                    {
                        _mode = OtpHashMode.Sha512;
                        break;
                    }
            }
            try
            {
                Result = VerifyTOTP(Secret, TOTPToken, step, _mode, totpSize, WindowCount);
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception exc = ex;
                Result = false;
                ProjectData.ClearProjectError();
            }
            return Result;
        }

        /// <summary>
        /// Decodes the Base32 secret, builds a Totp with the given step and digit count, and
        /// accepts the token if it matches any step within WindowCount steps before or after now.
        /// With step 30 and WindowCount 1, codes from the previous, current and next 30-second
        /// steps are accepted. A null secret or bad Base32 throws inside the try and gives false.
        /// </summary>
        private static bool VerifyTOTP(string Secret, string TOTPToken, int step = 30, OtpHashMode mode = OtpHashMode.Sha1, int totpSize = 6, int WindowCount = 1)
        {
            bool Result = false;
            try
            {
                long timeWindowUsed;

                // The secret is trimmed so surrounding spaces do not break Base32 decoding.
                byte[] bytes = Base32Encoding.ToBytes(Secret.Trim());
                var totp = new Totp(bytes, step, mode, totpSize);

                // The same count is used on both sides, so the window is symmetric around the
                // current step.
                var window = new VerificationWindow(WindowCount, WindowCount);

                // The matched time step is written to timeWindowUsed but not used further.
                Result = totp.VerifyTotp(TOTPToken, out timeWindowUsed, window);
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception exc = ex;
                ProjectData.ClearProjectError();
            }
            return Result;
        }

        /// <summary>
        /// Computes the current TOTP code for a Base32 secret, mapping HashAlgo as VerifyTOTP does.
        /// Decoding the secret and building the Totp happen outside the try, so a null or invalid
        /// secret throws to the caller; FindUserNamePassword catches that and uses "". Only a
        /// failure in ComputeTotp itself returns "".
        /// </summary>
        public static string CalcultatTOTPString(string Secret, int step = 30, int HashAlgo = 0, int totpSize = 6)
        {
            string TOTPStr = "";
            // Trimming keeps stray spaces from the vault out of the decoder.
            var bytes = Base32Encoding.ToBytes(Secret.Trim());
            OtpHashMode mode = OtpHashMode.Sha1;
            switch (HashAlgo)
            {
                case 0:
                    {
                        mode = OtpHashMode.Sha1;
                        break;
                    }

                case 1:
                    {
                        mode = OtpHashMode.Sha256;
                        break;
                    }

                case 2:
                    {
                        mode = OtpHashMode.Sha512;
                        break;
                    }
            }
            // step is the code lifetime in seconds and totpSize the number of digits, e.g. 30 and
            // 6 give a six-digit code that changes every 30 seconds.
            var totp = new Totp(bytes, step, mode, totpSize);
            try
            {
                // Computed for the current time; leading zeros are kept, so the result always has
                // totpSize characters.
                TOTPStr = totp.ComputeTotp();
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception exc = ex;
                TOTPStr = "";
                ProjectData.ClearProjectError();
            }
            return TOTPStr;
        }
    }
}
