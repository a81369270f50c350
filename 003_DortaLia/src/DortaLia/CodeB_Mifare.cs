/*
 * Watches a PC/SC smart-card reader and turns each inserted card into a serial-number string,
 * which it publishes through events and keeps in LastSerialNumber and LastATR. GetDevices finds a
 * reader and subscribes CardAdded and CardRemoved. On insertion, CardAdded raises CardWasInserted
 * and then runs HandleCard, which reads the ATR, tries a chain of APDUs over a connection, and
 * falls back to a MiFare card object and its UID when no APDU yields a usable answer. The card
 * field is shared by HandleCard, GetSerial, CardRemoved and Cleanup, and is replaced or cleared as
 * cards come and go. Most steps swallow their own exceptions, so failures show up only as missing
 * events or empty strings.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;




using MiFare.Devices;
using MiFare;
using MiFare.Classic;
using MiFare.PcSc;

namespace DortaLia
{
    /// <summary>
    /// Holds one reader and at most one MiFare card object at a time. Card events are handled only
    /// after GetDevices has subscribed to a reader, so that call must come first.
    /// </summary>
    class CodeB_Mifare
    {

        /// <summary>
        /// Signature for CardWasInserted, given the library's SmartCard and the reader it arrived
        /// on.
        /// </summary>
        public delegate void CardWasInsertedEventHandler(SmartCard NewSmartCard, SmartCardReader Reader);
        private CardWasInsertedEventHandler CardWasInsertedEvent;
        /// <summary>
        /// These accessors keep the handler list in CardWasInsertedEvent without a lock. Each add
        /// reads the current list, builds a combined one, and swaps it in with
        /// Interlocked.CompareExchange only if the field still holds what was read. If another
        /// thread changed it meanwhile, the loop retries with the newer value, so no subscription
        /// is lost. The other three events repeat this pattern.
        /// </summary>
        public event CardWasInsertedEventHandler CardWasInserted
        {
            add
            {
                CardWasInsertedEventHandler cardWasInsertedEventHandler = CardWasInsertedEvent;
                CardWasInsertedEventHandler cardWasInsertedEventHandler2;
                do
                {
                    cardWasInsertedEventHandler2 = cardWasInsertedEventHandler;
                    CardWasInsertedEventHandler value2 = (CardWasInsertedEventHandler)Delegate.Combine(cardWasInsertedEventHandler2, value);
                    cardWasInsertedEventHandler = Interlocked.CompareExchange(ref CardWasInsertedEvent, value2, cardWasInsertedEventHandler2);
                }
                while (cardWasInsertedEventHandler != cardWasInsertedEventHandler2);
            }
            // Same compare-and-swap loop, using Delegate.Remove. Removing a handler that isn't
            // subscribed leaves the list unchanged, and the loop ends after one pass.
            remove
            {
                CardWasInsertedEventHandler cardWasInsertedEventHandler = CardWasInsertedEvent;
                CardWasInsertedEventHandler cardWasInsertedEventHandler2;
                do
                {
                    cardWasInsertedEventHandler2 = cardWasInsertedEventHandler;
                    CardWasInsertedEventHandler value2 = (CardWasInsertedEventHandler)Delegate.Remove(cardWasInsertedEventHandler2, value);
                    cardWasInsertedEventHandler = Interlocked.CompareExchange(ref CardWasInsertedEvent, value2, cardWasInsertedEventHandler2);
                }
                while (cardWasInsertedEventHandler != cardWasInsertedEventHandler2);
            }
        }
        /// <summary>
        /// Raised from CardRemoved with the removed card and the current reader; despite the
        /// parameter's name, it carries the card that left.
        /// </summary>
        public delegate void CardWasRemovedEventHandler(SmartCard NewSmartCard, SmartCardReader Reader);
        private CardWasRemovedEventHandler CardWasRemovedEvent;
        public event CardWasRemovedEventHandler CardWasRemoved
        {
            add
            {
                CardWasRemovedEventHandler cardWasRemovedEventHandler = CardWasRemovedEvent;
                CardWasRemovedEventHandler cardWasRemovedEventHandler2;
                do
                {
                    cardWasRemovedEventHandler2 = cardWasRemovedEventHandler;
                    CardWasRemovedEventHandler value2 = (CardWasRemovedEventHandler)Delegate.Combine(cardWasRemovedEventHandler2, value);
                    cardWasRemovedEventHandler = Interlocked.CompareExchange(ref CardWasRemovedEvent, value2, cardWasRemovedEventHandler2);
                }
                while (cardWasRemovedEventHandler != cardWasRemovedEventHandler2);
            }
            remove
            {
                CardWasRemovedEventHandler cardWasRemovedEventHandler = CardWasRemovedEvent;
                CardWasRemovedEventHandler cardWasRemovedEventHandler2;
                do
                {
                    cardWasRemovedEventHandler2 = cardWasRemovedEventHandler;
                    CardWasRemovedEventHandler value2 = (CardWasRemovedEventHandler)Delegate.Remove(cardWasRemovedEventHandler2, value);
                    cardWasRemovedEventHandler = Interlocked.CompareExchange(ref CardWasRemovedEvent, value2, cardWasRemovedEventHandler2);
                }
                while (cardWasRemovedEventHandler != cardWasRemovedEventHandler2);
            }
        }
        /// <summary>
        /// Carries the serial as an uppercase hex string. The MiFareCard argument is null when the
        /// serial came from an APDU answer rather than from the MiFare UID step in HandleCard.
        /// </summary>
        public delegate void NewSerialNumberEventHandler(string SerialNumber, MiFare.Classic.MiFareCard NewSmartCard, MiFare.Devices.SmartCardReader Reader);
        private NewSerialNumberEventHandler NewSerialNumberEvent;
        public event NewSerialNumberEventHandler NewSerialNumber
        {
            add
            {
                NewSerialNumberEventHandler newSerialNumberEventHandler = NewSerialNumberEvent;
                NewSerialNumberEventHandler newSerialNumberEventHandler2;
                do
                {
                    newSerialNumberEventHandler2 = newSerialNumberEventHandler;
                    NewSerialNumberEventHandler value2 = (NewSerialNumberEventHandler)Delegate.Combine(newSerialNumberEventHandler2, value);
                    newSerialNumberEventHandler = Interlocked.CompareExchange(ref NewSerialNumberEvent, value2, newSerialNumberEventHandler2);
                }
                while (newSerialNumberEventHandler != newSerialNumberEventHandler2);
            }
            remove
            {
                NewSerialNumberEventHandler newSerialNumberEventHandler = NewSerialNumberEvent;
                NewSerialNumberEventHandler newSerialNumberEventHandler2;
                do
                {
                    newSerialNumberEventHandler2 = newSerialNumberEventHandler;
                    NewSerialNumberEventHandler value2 = (NewSerialNumberEventHandler)Delegate.Remove(newSerialNumberEventHandler2, value);
                    newSerialNumberEventHandler = Interlocked.CompareExchange(ref NewSerialNumberEvent, value2, newSerialNumberEventHandler2);
                }
                while (newSerialNumberEventHandler != newSerialNumberEventHandler2);
            }
        }
        /// <summary>
        /// Second notification channel for the same serial, in standard EventHandler form, raised
        /// by RaiseNewCardSerialNumber right after NewSerialNumber.
        /// </summary>
        private EventHandler<SerialNumberEventArgs> NewCardSerialNumberEvent;
        public event EventHandler<SerialNumberEventArgs> NewCardSerialNumber
        {
            add
            {
                EventHandler<SerialNumberEventArgs> eventHandler = NewCardSerialNumberEvent;
                EventHandler<SerialNumberEventArgs> eventHandler2;
                do
                {
                    eventHandler2 = eventHandler;
                    EventHandler<SerialNumberEventArgs> value2 = (EventHandler<SerialNumberEventArgs>)Delegate.Combine(eventHandler2, value);
                    eventHandler = Interlocked.CompareExchange(ref NewCardSerialNumberEvent, value2, eventHandler2);
                }
                while (eventHandler != eventHandler2);
            }
            remove
            {
                EventHandler<SerialNumberEventArgs> eventHandler = NewCardSerialNumberEvent;
                EventHandler<SerialNumberEventArgs> eventHandler2;
                do
                {
                    eventHandler2 = eventHandler;
                    EventHandler<SerialNumberEventArgs> value2 = (EventHandler<SerialNumberEventArgs>)Delegate.Remove(eventHandler2, value);
                    eventHandler = Interlocked.CompareExchange(ref NewCardSerialNumberEvent, value2, eventHandler2);
                }
                while (eventHandler != eventHandler2);
            }
        }
        /// <summary>
        /// Set by GetDevices and disposed by Cleanup; passed along as the reader argument of the
        /// card events.
        /// </summary>
        private SmartCardReader reader;
        /// <summary>
        /// Created in HandleCard only when no APDU produced a serial. It is disposed at the start
        /// of the next HandleCard and on removal, and read by GetSerial.
        /// </summary>
        public MiFareCard card = null;
        /// <summary>
        /// Updated only when a serial that isn't all zeros is found, so it keeps the previous
        /// card's value otherwise.
        /// </summary>
        public string LastSerialNumber = "";
        /// <summary>
        /// Hex form of the latest non-empty ATR; an insertion whose ATR can't be read leaves the
        /// old value.
        /// </summary>
        public string LastATR = "";
        /// <summary>
        /// Held while the two serial events are raised, so the pairs of notifications from
        /// overlapping HandleCard runs don't interleave.
        /// </summary>
        private readonly object NewSerialLock = new object();

        /// <summary>
        /// Disposes the reader and drops both references; the card reference is dropped without
        /// calling Dispose. An exception from the reader's Dispose is discarded, and the nulling
        /// steps after it are then skipped.
        /// </summary>
        public void Cleanup()
        {
            try
            {
                if (reader != null)
                {
                    reader.Dispose();
                }

                if (reader != null)
                {
                    reader = null;
                }

                if (card != null)
                {
                    card = null;
                }
            }
            catch (Exception ex)
            {
                // SetProjectError and ClearProjectError set and then reset the Visual Basic
                // runtime's error state, so the exception ends here; every catch in this class
                // uses the same pair.
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Wraps the serial in SerialNumberEventArgs and raises NewCardSerialNumber with this
        /// object as sender. A handler that throws ends the invocation there, so later handlers in
        /// the list are not called, and the exception is discarded.
        /// </summary>
        public void RaiseNewCardSerialNumber(string serialNumber)
        {
            try
            {
                SerialNumberEventArgs e = new SerialNumberEventArgs(serialNumber);

                try
                {
                    NewCardSerialNumberEvent?.Invoke(this, e);
                }
                catch (Exception ex2)
                {
                    ProjectData.SetProjectError(ex2);
                    Exception ex3 = ex2;
                    ProjectData.ClearProjectError();
                }
            }
            catch (Exception ex4)
            {
                ProjectData.SetProjectError(ex4);
                Exception ex5 = ex4;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Returns reader names, taking them from ScardCache entry 10 when that entry is present,
        /// and otherwise asking CardReader.GetReaderNames and writing the answer back under the
        /// same key. It returns null if reading the cache throws, or if the name lookup throws
        /// before anything is cached.
        /// </summary>
        public static IReadOnlyList<string> Allreaders()
        {
            IReadOnlyList<string> readerCache;
            try
            {
                readerCache = ScardCache.get_ReaderCache(10);

                try
                {
                    if (readerCache == null)
                    {
                        readerCache = CardReader.GetReaderNames();

                        try
                        {
                            if (readerCache != null)
                            {
                                ScardCache.set_ReaderCache(10, readerCache);
                            }
                            else
                            {
                                // An empty list, not null, is cached when the lookup returns
                                // nothing, but this call still returns the null it received.
                                ScardCache.set_ReaderCache(10, new List<string>());
                            }
                        }
                        catch (Exception ex)
                        {
                            ProjectData.SetProjectError(ex);
                            Exception ex2 = ex;
                            ProjectData.ClearProjectError();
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
            catch (Exception ex5)
            {
                ProjectData.SetProjectError(ex5);
                Exception ex6 = ex5;
                readerCache = null;
                ProjectData.ClearProjectError();
                return readerCache;
            }

            return readerCache;
        }

        /// <summary>
        /// Because this is async void, callers can't await it or see its errors: reader is assigned
        /// only once FindAsync completes, and anything thrown is discarded. A null, empty or
        /// whitespace-only name searches with null; any other name is passed unchanged. Each
        /// successful call replaces reader and subscribes this object's handlers to the new one.
        /// </summary>
        public async void GetDevices(string Readername = "")
        {
            try
            {
                if (string.Compare((Readername ?? "").Trim(), "", false) == 0)
                {
                    reader = await CardReader.FindAsync(null);
                }
                else
                {
                    reader = await CardReader.FindAsync(Readername);
                }

                if (reader != null)
                {
                    // Without these subscriptions, CardAdded and CardRemoved never run and no card
                    // is handled.
                    reader.CardAdded += CardAdded;
                    reader.CardRemoved += CardRemoved;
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
        /// Reports the removal, then disposes and clears the card field, so GetSerial returns an
        /// empty string until the next card is handled. Each step has its own try, so a failure in
        /// one still lets the later ones run.
        /// </summary>
        private void CardRemoved(object sender, EventArgs e)
        {
            CardRemovedEventArgs cardRemovedEventArgs = null;
            try
            {
                // If e isn't a CardRemovedEventArgs, the cast throws and the variable stays null.
                // With subscribers present, the raise below then fails inside its own try, and
                // disposal still happens.
                cardRemovedEventArgs = (CardRemovedEventArgs)e;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                ProjectData.ClearProjectError();
            }

            try
            {
                CardWasRemovedEvent?.Invoke(cardRemovedEventArgs.SmartCard, reader);
            }
            catch (Exception ex3)
            {
                ProjectData.SetProjectError(ex3);
                Exception ex4 = ex3;
                ProjectData.ClearProjectError();
            }

            try
            {
                card?.Dispose();
            }
            catch (Exception ex5)
            {
                ProjectData.SetProjectError(ex5);
                Exception ex6 = ex5;
                ProjectData.ClearProjectError();
            }

            try
            {
                card = null;
            }
            catch (Exception ex7)
            {
                ProjectData.SetProjectError(ex7);
                Exception ex8 = ex7;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// CardWasInserted is raised first, so subscribers hear of the card before any serial is
        /// read; HandleCard is then awaited. Exceptions from both the subscribers and HandleCard
        /// are discarded.
        /// </summary>
        private async void CardAdded(object sender, CardEventArgs args)
        {
            try
            {
                CardWasInsertedEvent?.Invoke(args.SmartCard, reader);
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                ProjectData.ClearProjectError();
            }

            try
            {
                await HandleCard(args);
            }
            catch (Exception ex3)
            {
                ProjectData.SetProjectError(ex3);
                Exception ex4 = ex3;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Reads the UID of the card field and returns it as uppercase hex, two digits per byte;
        /// for example, bytes 04 A1 3C become "04A13C". It returns an empty string when no card is
        /// held, when the UID is empty, or when reading it throws.
        /// </summary>
        public async Task<string> GetSerial()
        {
            byte[] array = new byte[0];
            string text = "";
            string result;

            try
            {
                if (card != null)
                {
                    array = await card.GetUid();

                    for (int i = 0; i <= array.Length - 1; i++)
                    {
                        text += array[i].ToString("X2");
                    }

                    string value = text.ToUpper().Replace(" ", "").Trim();
                    string text2 = string.Compare(value, "", false) == 0 ? "" : value;
                    result = text2;
                }
                else
                {
                    result = "";
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                result = "";
                ProjectData.ClearProjectError();
            }

            return result;
        }

        /// <summary>
        /// Builds a command APDU from hex text with class byte 00: the parts are joined, spaces are
        /// removed, and each pair of characters is parsed as one byte. For example, INS A4, P1 04,
        /// P2 00, length 0B and 22 hex digits of data give 32 characters, and so 16 bytes. An odd
        /// character count makes the last Substring run past the end and throw, as do non-hex
        /// characters; the Select methods catch this and return an empty array.
        /// </summary>
        private byte[] ConstructAPDU(string INS, string P1, string P2, string LENGTH, string Data)
        {
            string CLA = "00"; // Class CLA
            string apdu = CLA + INS + P1 + P2 + LENGTH + Data;
            apdu = apdu.Replace(" ", "").Trim();
            return Enumerable.Range(0, apdu.Length).Where((int x) => x % 2 == 0).Select(x => Convert.ToByte(apdu.Substring(x, 2), 16)).ToArray();
        }

        /// <summary>
        /// ISO 7816-4 SELECT by name (INS A4, P1 04). LENGTH must equal the byte count of Data:
        /// here 0B, that is 11 bytes from 22 hex digits.
        /// </summary>
        private byte[] SelectCodeBAuthy()
        {
            byte[] result = new byte[0];
            string INS = "A4";
            string P1 = "04";
            string P2 = "00";
            string LENGTH = "0B";
            string Data = "436F6465425F4175746879";

            try
            {
                result = ConstructAPDU(INS, P1, P2, LENGTH, Data);
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                ProjectData.ClearProjectError();
            }

            return result;
        }

        /// <summary>
        /// Same SELECT form with a 9-byte name, so LENGTH is 09 to match its 18 hex digits.
        /// </summary>
        private byte[] SelectCodeBSMS()
        {
            byte[] result = new byte[0];
            string INS = "A4"; // Instruction code
            string P1 = "04"; // INS dependent
            string P2 = "00"; // INS dependent
            string LENGTH = "09"; // Length
            string Data = "436F6465425F534D53"; // Data field
            try
            {
                result = ConstructAPDU(INS, P1, P2, LENGTH, Data);
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                ProjectData.ClearProjectError();
            }

            return result;
        }

        /// <summary>
        /// Same SELECT form with a 14-byte name, matching LENGTH 0E and its 28 hex digits.
        /// </summary>
        private byte[] SelectCodeBSignator()
        {
            byte[] result = new byte[0];
            string INS = "A4"; // Instruction code
            string P1 = "04"; // INS dependent
            string P2 = "00"; // INS dependent
            string LENGTH = "0E"; // Length
            string Data = "436F6465425F5369676E61746F72"; // Data field
            try
            {
                result = ConstructAPDU(INS, P1, P2, LENGTH, Data);
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                ProjectData.ClearProjectError();
            }

            return result;
        }

        /// <summary>
        /// Has no length or data field, so the APDU is just the four header bytes 00 01 10 00;
        /// HandleCard sends it only after SelectYubiKeyPIV fails.
        /// </summary>
        private byte[] SelectYubiKey()
        {
            byte[] result = new byte[0];
            string INS = "01"; // Instruction code
            string P1 = "10"; // INS dependent
            string P2 = "00"; // INS dependent
            string LENGTH = ""; // Length
            string Data = ""; // Data field;

            try
            {
                result = ConstructAPDU(INS, P1, P2, LENGTH, Data);
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                ProjectData.ClearProjectError();
            }

            return result;
        }

        /// <summary>
        /// Four header bytes only, 00 F8 00 00; HandleCard sends this one first to a reader whose
        /// name matches.
        /// </summary>
        private byte[] SelectYubiKeyPIV()
        {
            byte[] result = new byte[0];
            string INS = "F8"; // Instruction code
            string P1 = "00"; // INS dependent
            string P2 = "00"; // INS dependent
            string LENGTH = ""; // Length
            string Data = ""; // Data field;

            try
            {
                result = ConstructAPDU(INS, P1, P2, LENGTH, Data);
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                ProjectData.ClearProjectError();
            }

            return result;
        }

        /// <summary>
        /// Checks for the success status word 90 00 (bytes 144 and 0) at the end of a response and
        /// hands back the payload before it. Data is reset to an empty array first, so it is empty
        /// whenever the result is false or the answer is only the status word. For example, 12 34
        /// 90 00 gives true with Data 12 34, while a null answer, one shorter than two bytes, or
        /// any other ending gives false.
        /// </summary>
        private bool IsAnswerOK(ref byte[] Answer, [Optional, DefaultParameterValue(null)] ref byte[] Data)
        {
            bool result = false;
            byte[] array = new byte[0];

            try
            {
                Data = array;
                if (Answer != null)
                {
                    if (Answer.Length == 2)
                    {
                        if (Answer[0] == 144 && Answer[1] == 0)
                        {
                            result = true;
                        }
                    }
                    else if (Answer.Length > 2 && Answer[Answer.Length - 2] == 144 && Answer[Answer.Length - 1] == 0)
                    {
                        result = true;
                        Array.Resize(ref Data, Answer.Length - 2);
                        Array.Copy(Answer, Data, Answer.Length - 2);
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                ProjectData.ClearProjectError();
            }

            return result;
        }

        /// <summary>
        /// Writes each byte as two uppercase hex digits, so 3B 8F becomes "3B8F". A null array
        /// throws, so the caller checks for null first.
        /// </summary>
        private string ByteArrayToHexString(byte[] bytes)
        {
            StringBuilder stringBuilder = new StringBuilder(bytes.Length * 2);
            byte[] array = bytes;
            foreach (byte b in array)
            {
                stringBuilder.AppendFormat("{0:X2}", b);
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Reads a serial from a newly inserted card, trying in order: two APDUs when the reader's
        /// name contains "yubikey", then three SELECT commands, and last the MiFare UID. The UID
        /// step runs only when neither APDU path produced a serial and the ATR is not one of two
        /// listed values. The first source giving a hex string that isn't all zeros goes into
        /// LastSerialNumber, and both serial events are raised under NewSerialLock. flag2 marks a
        /// YubiKey serial, flag a SELECT serial, flag3 a listed ATR, and flag4 a matching reader
        /// name.
        /// </summary>
        private async Task HandleCard(CardEventArgs args)
        {
            string text = "";
            byte[] array = new byte[0];
            IccDetection iccDetection = default(IccDetection);
            MiFareCard miFareCard = null;
            bool flag = false;
            bool flag2 = false;
            byte[] data = new byte[0];
            string text2 = "";
            bool flag3 = false;
            bool flag4 = false;

            try
            {
                // The previous card object is disposed before this card is examined; the field
                // itself is reassigned only in the MiFare step below.
                card?.Dispose();
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                ProjectData.ClearProjectError();
            }

            try
            {
                if (args != null && args.SmartCard != null)
                {
                    try
                    {
                        // A case-insensitive match on the reader's name, not on the card, selects
                        // the YubiKey path.
                        if (string.IsNullOrEmpty(args.SmartCard.readerName) == false 
                            && string.Compare(args.SmartCard.readerName, "", false) != 0
                            && args.SmartCard.readerName.ToLower().Contains("yubikey"))
                        {
                            flag4 = true;
                        }
                    }
                    catch (Exception ex5)
                    {
                        ProjectData.SetProjectError(ex5);
                        Exception ex6 = ex5;
                        ProjectData.ClearProjectError();
                    }

                    try
                    {
                        // The ATR bytes become uppercase hex. An ATR equal to either listed string
                        // sets flag3, which skips only the MiFare step, not the APDU attempts.
                        data = args.SmartCard.AtrBytes;
                        if (data != null && data.Length > 0)
                        {
                            text2 = ByteArrayToHexString(data).ToUpper().Trim();
                            if (string.Compare(text2, "", false) != 0)
                            {
                                if (string.Compare(text2, "3B8080010100000000000000000000000000000000000000000000000000000000000000", false) == 0 || string.Compare(text2, "3B88800100000000808174007C0000000000000000000000000000000000000000000000", false) == 0)
                                {
                                    flag3 = true;
                                }

                                LastATR = text2;
                            }
                        }
                    }
                    catch (Exception ex7)
                    {
                        ProjectData.SetProjectError(ex7);
                        Exception ex8 = ex7;
                        ProjectData.ClearProjectError();
                    }

                    // .Result blocks until the connection is open. If connecting throws, the outer
                    // catch ends this block, and the MiFare step still runs unless flag3 was set.
                    SmartCardConnection smartCardConnection = args.SmartCard.ConnectAsync().Result;
                    if (smartCardConnection != null)
                    {
                        byte[] Data = new byte[0];
                        byte[] Answer = new byte[0];

                        if (flag4) //this is a YubiKey !
                        {
                            // The answer to the first APDU decides the path: a success status
                            // means the second APDU is never tried, even when its payload turns
                            // out to be all zeros.
                            Answer = smartCardConnection.Transceive(SelectYubiKeyPIV());
                            if (IsAnswerOK(ref Answer, ref Data))
                            {
                                for (int j = 0; j <= Data.Length - 1; j++)
                                {
                                    text += Data[j].ToString("X2");
                                }

                                // Removing every '0' leaves an empty string for an empty or
                                // all-zero payload, so "0000" is ignored while "00A1" is published
                                // whole as "00A1".
                                if (string.Compare(text.Replace(" ", "").Replace("0", ""), "", false) != 0)
                                {
                                    LastSerialNumber = text;
                                    flag2 = true;

                                    LastATR = text2;

                                    lock (NewSerialLock)
                                    {
                                        // miFareCard is still null here, so subscribers get no
                                        // card object for serials read by APDU.
                                        NewSerialNumberEvent?.Invoke(text, miFareCard, reader);
                                        RaiseNewCardSerialNumber(text);
                                    }
                                }
                            }
                            else
                            {
                                // Tried only when the first APDU's answer lacked the 90 00 ending.
                                Answer = smartCardConnection.Transceive(SelectYubiKey());
                                if (IsAnswerOK(ref Answer, ref Data))
                                {
                                    for (int k = 0; k <= Data.Length - 1; k++)
                                    {
                                        text += Data[k].ToString("X2");
                                    }

                                    if (string.Compare(text.Replace(" ", "").Replace("0", ""), "", false) != 0)
                                    {
                                        LastSerialNumber = text;
                                        flag2 = true;

                                        LastATR = text2;

                                        lock (NewSerialLock)
                                        {
                                            NewSerialNumberEvent?.Invoke(text, miFareCard, reader);
                                            RaiseNewCardSerialNumber(text);
                                        }
                                    }
                                }
                            }
                        }

                        // Runs for every card unless a YubiKey serial was found. Each later SELECT
                        // is sent only while IsAnswerOK still reports failure, so the first
                        // success stops the chain, and its Data is what gets converted.
                        if (flag2 == false)
                        {
                            Answer = smartCardConnection.Transceive(SelectCodeBAuthy());
                            if (IsAnswerOK(ref Answer, ref Data) == false)
                            {
                                Answer = smartCardConnection.Transceive(SelectCodeBSMS());
                            }

                            if (IsAnswerOK(ref Answer, ref Data) == false)
                            {
                                Answer = smartCardConnection.Transceive(SelectCodeBSignator());
                            }

                            if (IsAnswerOK(ref Answer, ref Data))
                            {
                                // text may still hold digits from an all-zero YubiKey payload, so
                                // it is cleared before converting.
                                text = "";
                                for (int l = 0; l <= Data.Length - 1; l++)
                                {
                                    text += Data[l].ToString("X2");
                                }

                                if (string.Compare(text.Replace(" ", "").Replace("0", ""), "", false) != 0)
                                {
                                    LastSerialNumber = text;
                                    flag = true;

                                    LastATR = text2;

                                    lock (NewSerialLock)
                                    {
                                        NewSerialNumberEvent?.Invoke(text, miFareCard, reader);
                                        RaiseNewCardSerialNumber(text);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex11)
            {
                ProjectData.SetProjectError(ex11);
                Exception ex12 = ex11;
                string message = ex12.Message;
                ProjectData.ClearProjectError();
            }

            // Fallback for when no APDU gave a serial and the ATR was not one of the two listed.
            // It also runs after the connection or a transceive threw.
            if (!flag && !flag3 && !flag2)
            {
                try
                {
                    // The new card object is kept in the card field, so GetSerial and CardRemoved
                    // work on it afterwards.
                    card = FactoryMethods.CreateMiFareCard(args.SmartCard);
                    miFareCard = card;
                    if (miFareCard != null)
                    {
                        iccDetection = await miFareCard.GetCardInfo();
                    }
                }
                catch (Exception ex3)
                {
                    ProjectData.SetProjectError(ex3);
                    Exception ex4 = ex3;
                    ProjectData.ClearProjectError();
                }

                try
                {
                    if (miFareCard != null)
                    {
                        // When no card object was created, array stays empty, text becomes empty,
                        // and no event is raised.
                        array = await miFareCard.GetUid();
                    }

                    text = "";
                    for (int m = 0; m <= array.Length - 1; m++)
                    {
                        text += array[m].ToString("X2");
                    }

                    if (string.Compare(text.Replace(" ", "").Replace("0", ""), "", false) != 0)
                    {
                        LastSerialNumber = text;
                        LastATR = text2;

                        lock (NewSerialLock)
                        {
                            NewSerialNumberEvent?.Invoke(text, miFareCard, reader);
                            RaiseNewCardSerialNumber(text);
                        }
                    }
                }
                catch (Exception ex15)
                {
                    ProjectData.SetProjectError(ex15);
                    Exception ex16 = ex15;
                    ProjectData.ClearProjectError();
                }
            }

            // Whatever path ran, a non-empty ATR from this card ends up in LastATR, even when no
            // serial was found.
            try
            {
                if (text2 != null && string.Compare(text2, "", false) != 0)
                {
                    LastATR = text2;
                }
            }
            catch (Exception ex13)
            {
                ProjectData.SetProjectError(ex13);
                Exception ex14 = ex13;
                ProjectData.ClearProjectError();
            }
        }
    }
}
