/*
 * Watches a smart-card reader and turns each inserted card into a hex serial-number string that it
 * publishes through events. GetDevices finds a reader and subscribes CardAdded and CardRemoved. On
 * insertion, CardAdded raises CardWasInserted and then runs HandleCard. HandleCard records the
 * ATR, connects, and sends selection commands built by ConstructAPDU; if none of them yields a
 * serial, it falls back to reading the card UID. Each accepted serial is stored in
 * LastSerialNumber and published under NewSerialLock. The card field is shared by HandleCard,
 * CardRemoved, GetSerial and Cleanup, and almost every step swallows exceptions, so a failure
 * shows only as an empty string or an event that never fires.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using WebSSOLib;

namespace MiroFensario
{
    internal class MiteTia_Mifare
    {
        /// <summary>
        /// Raised from CardAdded before any reading starts, so subscribers learn of the insertion
        /// even if no serial is ever found.
        /// </summary>
        public event CardWasInsertedEventHandler CardWasInserted;
        public event CardWasRemovedEventHandler CardWasRemoved;
        public event NewSerialNumberEventHandler NewSerialNumber;
        /// <summary>
        /// Raised through RaiseNewCardSerialNumber immediately after NewSerialNumber, for each
        /// accepted serial.
        /// </summary>
        public event EventHandler<SerialNumberEventArgs> NewCardSerialNumber;

        public delegate void CardWasInsertedEventHandler(MiFare.Devices.SmartCard NewSmartCard, MiFare.Devices.SmartCardReader Reader);
        public delegate void CardWasRemovedEventHandler(MiFare.Devices.SmartCard NewSmartCard, MiFare.Devices.SmartCardReader Reader);
        /// <summary>
        /// In the YubiKey and applet branches of HandleCard the card argument is always null; only
        /// the UID fallback passes a card object.
        /// </summary>
        public delegate void NewSerialNumberEventHandler(string SerialNumber, MiFare.Classic.MiFareCard NewSmartCard, MiFare.Devices.SmartCardReader Reader);

        private MiFare.Devices.SmartCardReader reader;
        /// <summary>
        /// Set only by the UID fallback in HandleCard and read by GetSerial. It is disposed on
        /// removal and at the start of every insertion.
        /// </summary>
        public MiFare.Classic.MiFareCard card;
        /// <summary>
        /// Holds uppercase hex without separators and is overwritten only when a serial that is not
        /// all zeros is accepted.
        /// </summary>
        public string LastSerialNumber = "";
        public string LastATR = "";
        /// <summary>
        /// Serializes the pair of serial events so that two insertions handled at once cannot
        /// interleave their notifications.
        /// </summary>
        private readonly object NewSerialLock = new object();

        /// <summary>
        /// Releases the reader and forgets the card. Any disposal error is ignored, so the fields
        /// may stay set if Dispose throws.
        /// </summary>
        public void Cleanup()
        {
            try
            {
                reader?.Dispose();
                reader = null;
                card = null;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds SerialNumberEventArgs and invokes NewCardSerialNumber. Exceptions from
        /// subscribers are swallowed, so a failing handler never stops the caller.
        /// </summary>
        public void RaiseNewCardSerialNumber(string serialNumber)
        {
            try
            {
                var e = new SerialNumberEventArgs(serialNumber);
                try { NewCardSerialNumber?.Invoke(this, e); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Returns reader names from ScardCache slot 10 and queries the system only when that slot
        /// is null. A null query result is cached as an empty list, so later calls can find a
        /// non-null cached value. Returns null only if reading the cache throws; a failing system
        /// query leaves the result null.
        /// </summary>
        public static IReadOnlyList<string> Allreaders()
        {
            IReadOnlyList<string> readerNames = null;
            try
            {
                readerNames = ScardCache.get_ReaderCache(10);
                try
                {
                    if (readerNames == null)
                    {
                        readerNames = MiFare.CardReader.GetReaderNames();
                        try
                        {
                            if (readerNames != null)
                                ScardCache.set_ReaderCache(10, readerNames);
                            else
                                ScardCache.set_ReaderCache(10, new List<string>());
                        }
                        catch { }
                    }
                }
                catch { }
            }
            catch
            {
                return null;
            }
            return readerNames;
        }

        /// <summary>
        /// A name that is null, empty or whitespace asks FindAsync for any reader by passing null.
        /// Because the method is async void, callers cannot await it, and a failure just leaves
        /// reader unset with no handlers attached.
        /// </summary>
        public async void GetDevices(string Readername = "")
        {
            try
            {
                if ((Readername ?? "").Trim() == (""))
                {
                    this.reader = await MiFare.CardReader.FindAsync(null);
                }
                else
                {
                    this.reader = await MiFare.CardReader.FindAsync(Readername);
                }
                if (this.reader != null)
                {
                    this.reader.CardAdded += CardAdded;
                    this.reader.CardRemoved += CardRemoved;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// If the cast fails, ce stays null and reading ce.SmartCard throws inside its own try, so
        /// CardWasRemoved is skipped. The card is still disposed and cleared either way.
        /// </summary>
        private void CardRemoved(object sender, EventArgs e)
        {
            MiFare.Devices.CardRemovedEventArgs ce = null;
            try { ce = (MiFare.Devices.CardRemovedEventArgs)e; } catch { }
            try { CardWasRemoved?.Invoke(ce.SmartCard, reader); } catch { }
            try { card?.Dispose(); } catch { }
            try { card = null; } catch { }
        }

        /// <summary>
        /// Insertion is announced first, then the serial is read. Errors in HandleCard are
        /// swallowed here because an async void handler cannot report them.
        /// </summary>
        private async void CardAdded(object sender, MiFare.Devices.CardEventArgs args)
        {
            try
            {
                try { CardWasInserted?.Invoke(args.SmartCard, reader); } catch { }
                await HandleCard(args);
            }
            catch { }
        }

        /// <summary>
        /// Converts each UID byte to two hex digits, so bytes 0x04 and 0xA1 become "04A1". Returns
        /// "" when card is null or the read fails.
        /// </summary>
        public async Task<string> GetSerial()
        {
            byte[] puid = new byte[0];
            string Serial = "";

            try
            {
                if (card != null)
                {
                    puid = await card.GetUid();
                    for (int x = 0, loopTo = puid.Length - 1; x <= loopTo; x++)
                        Serial += puid[x].ToString("X2");
                    string s = Serial.ToUpper().Replace(" ", "").Trim();
                    return s;
                }
                else
                {
                    return "";
                }
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Joins the class byte 00 with the hex fields, drops spaces and parses each pair of digits
        /// as one byte. An odd digit count makes the last Substring throw; the Select methods catch
        /// this and return an empty array.
        /// </summary>
        private byte[] ConstructAPDU(string INS, string P1, string P2, string LENGTH, string Data)
        {
            string HEADER = "00";
            string CLA = HEADER;
            var cmd = CLA + INS + P1 + P2 + LENGTH + Data;
            cmd = cmd.Replace(" ", "").Trim();
            // Only even start positions are taken, so each byte comes from exactly two characters.
            return Enumerable.Range(0, cmd.Length).Where(x => x % 2 == 0).Select(x => Convert.ToByte(cmd.Substring(x, 2), 16)).ToArray();

        }

        private byte[] SelectMiteTiaAuthy()
        {
            byte[] APDUCmd = new byte[0];
            try
            {
                // LENGTH "0B" is 11, matching the 22 hex digits of data. The other two selects
                // follow the same rule: 09 gives 18 digits and 0E gives 28.
                APDUCmd = ConstructAPDU("A4", "04", "00", "0B", "436F6465425F4175746879");
            }
            catch { }
            return APDUCmd;
        }

        private byte[] SelectCodeBSMS()
        {
            byte[] APDUCmd = new byte[0];
            try
            {
                APDUCmd = ConstructAPDU("A4", "04", "00", "09", "436F6465425F534D53");
            }
            catch { }
            return APDUCmd;
        }

        private byte[] SelectMiteTiaSignator()
        {
            byte[] APDUCmd = new byte[0];
            try
            {
                APDUCmd = ConstructAPDU("A4", "04", "00", "0E", "436F6465425F5369676E61746F72");
            }
            catch { }
            return APDUCmd;
        }

        private byte[] SelectYubiKey()
        {
            byte[] APDUCmd = new byte[0];
            try
            {
                // With empty LENGTH and Data this yields just four bytes, 00 01 10 00.
                APDUCmd = ConstructAPDU("01", "10", "00", "", "");
            }
            catch { }
            return APDUCmd;
        }

        private byte[] SelectYubiKeyPIV()
        {
            byte[] APDUCmd = new byte[0];
            try
            {
                APDUCmd = ConstructAPDU("F8", "00", "00", "", "");
            }
            catch { }
            return APDUCmd;
        }

        /// <summary>
        /// Succeeds only when the response ends in status bytes 90 00. Data is reset to empty first
        /// and then receives everything before the status. A 6-byte answer ending 90 00 gives 4
        /// data bytes, while a bare 90 00 succeeds with empty data, which later yields no serial.
        /// </summary>
        private bool IsAnswerOK(ref byte[] Answer, ref byte[] Data)
        {
            bool ret = false;
            byte[] empty = new byte[0];
            try
            {
                Data = empty;
                if (Answer != null)
                {
                    if (Answer.Length == 2)
                    {
                        if (Answer[0] == 0x90 && Answer[1] == 0x00)
                            ret = true;
                    }
                    else if (Answer.Length > 2)
                    {
                        if (Answer[Answer.Length - 2] == 0x90 && Answer[Answer.Length - 1] == 0x00)
                        {
                            ret = true;
                            Array.Resize(ref Data, Answer.Length - 2);
                            Array.Copy(Answer, Data, Answer.Length - 2);
                        }
                    }
                }
            }
            catch { }
            return ret;
        }

        /// <summary>
        /// Throws on a null array; HandleCard calls it only after checking that the ATR is
        /// non-empty.
        /// </summary>
        private string ByteArrayToHexString(byte[] bytes)
        {
            var sb = new System.Text.StringBuilder(bytes.Length * 2);
            foreach (var b in bytes)
            {
                sb.AppendFormat("{0:X2}", b);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Tries to identify one serial per insertion in priority order: YubiKey commands, then
        /// three applet selects, then the plain UID. The first branch that produces a serial that
        /// is not all zeros wins.
        /// </summary>
        private async Task HandleCard(MiFare.Devices.CardEventArgs args)
        {
            bool MiteTiaCard = false;
            bool YubiKey = false;
            var ret = new byte[0];
            string Serial = "";
            string LastAtr = "";
            bool isYubiKey = false;
            bool isYubiKeyAtr = false;
            MiFare.Classic.MiFareCard mifareCard = null;

            try
            {
                // The previous card is disposed but not cleared here, so only the UID fallback
                // assigns a fresh object.
                try { card?.Dispose(); } catch { }

                try
                {
                    if (args != null && args.SmartCard != null)
                    {
                        try
                        {
                            // YubiKey detection via reader name
                            try
                            {
                                // Matches the reader name case-insensitively. Only this check, not
                                // the ATR, decides whether the YubiKey commands are sent.
                                if (args.SmartCard.readerName != null && (args.SmartCard.readerName ?? "") != ("" ) && args.SmartCard.readerName.ToLower().Contains("yubikey"))
                                    isYubiKey = true;
                            }
                            catch { }

                            // ATR bytes and known patterns
                            try
                            {
                                var atrBytes = args.SmartCard.AtrBytes;
                                if (atrBytes != null && atrBytes.Length > 0)
                                {
                                    LastAtr = ByteArrayToHexString(atrBytes).ToUpper().Trim();
                                    if ((LastAtr ?? "") != ("" ))
                                    {
                                        // A matching ATR only suppresses the UID fallback. It does
                                        // not by itself send YubiKey commands.
                                        if ((LastAtr ?? "") == ("3B8080010100000000000000000000000000000000000000000000000000000000000000"))
                                            isYubiKeyAtr = true;
                                        if ((LastAtr ?? "") == ("3B88800100000000808174007C0000000000000000000000000000000000000000000000"))
                                            isYubiKeyAtr = true;
                                        LastATR = LastAtr;
                                    }
                                }
                            }
                            catch { }
                            // Blocks on the connection. If it throws, the outer catch skips both
                            // the YubiKey and the applet attempts.
                            var con = args.SmartCard.ConnectAsync().Result;
                            if (con != null)
                            {
                                var recData = new byte[0];
                                var Ans = new byte[0];

                                if (isYubiKey)
                                {
                                    // The second YubiKey command is sent only if this one fails. A
                                    // success whose data is all zeros sends nothing more and
                                    // leaves YubiKey false.
                                    Ans = con.Transceive(SelectYubiKeyPIV());
                                    if (IsAnswerOK(ref Ans, ref recData))
                                    {
                                        for (int x = 0, loopTo = recData.Length - 1; x <= loopTo; x++)
                                            Serial += recData[x].ToString("X2");
                                        // Rejects serials made entirely of zero digits, such as
                                        // "0000", as well as empty ones.
                                        if ((Serial.Replace(" ", "").Replace("0", "") ?? "") != ("" ))
                                        {
                                            this.LastSerialNumber = Serial;
                                            YubiKey = true;
                                            LastATR = LastAtr;
                                            object nsLockVar = this.NewSerialLock;
                                            System.Threading.Monitor.Enter(nsLockVar);
                                            try
                                            {
                                                // If a NewSerialNumber handler throws, the exception
                                                // leaves the lock and RaiseNewCardSerialNumber is
                                                // skipped for this serial.
                                                var handler = NewSerialNumber;
                                                if (handler != null)
                                                    handler(Serial, mifareCard, reader);
                                                try { RaiseNewCardSerialNumber(Serial); } catch { }
                                            }
                                            finally { System.Threading.Monitor.Exit(nsLockVar); }
                                        }
                                    }
                                    else
                                    {
                                        Ans = con.Transceive(SelectYubiKey());
                                        if (IsAnswerOK(ref Ans, ref recData))
                                        {
                                            for (int x = 0, loopTo = recData.Length - 1; x <= loopTo; x++)
                                                Serial += recData[x].ToString("X2");
                                            if ((Serial.Replace(" ", "").Replace("0", "") ?? "") != ("" ))
                                            {
                                                this.LastSerialNumber = Serial;
                                                YubiKey = true;
                                                LastATR = LastAtr;
                                                object nsLockVar2 = this.NewSerialLock;
                                                System.Threading.Monitor.Enter(nsLockVar2);
                                                try
                                                {
                                                    var handler = NewSerialNumber;
                                                    if (handler != null)
                                                        handler(Serial, mifareCard, reader);
                                                    try { RaiseNewCardSerialNumber(Serial); } catch { }
                                                }
                                                finally { System.Threading.Monitor.Exit(nsLockVar2); }
                                            }
                                        }
                                    }
                                }

                                // Also runs when a YubiKey answered with an all-zero serial.
                                // Serial is cleared before it is rebuilt below.
                                if (YubiKey != true)
                                {
                                    // Each select is sent only if the previous answer failed. The
                                    // checks re-test the same Ans, so once one select succeeds,
                                    // the later checks pass without sending anything more.
                                    Ans = con.Transceive(SelectMiteTiaAuthy());
                                    if (IsAnswerOK(ref Ans, ref recData) != true)
                                        Ans = con.Transceive(SelectCodeBSMS());
                                    if (IsAnswerOK(ref Ans, ref recData) != true)
                                        Ans = con.Transceive(SelectMiteTiaSignator());
                                    if (IsAnswerOK(ref Ans, ref recData) == true)
                                    {
                                        Serial = "";
                                        for (int x = 0, loopTo = recData.Length - 1; x <= loopTo; x++)
                                            Serial += recData[x].ToString("X2");
                                        if ((Serial.Replace(" ", "").Replace("0", "") ?? "") != ("" ))
                                        {
                                            this.LastSerialNumber = Serial;
                                            MiteTiaCard = true;
                                            LastATR = LastAtr;
                                            object nsLockVar3 = this.NewSerialLock;
                                            System.Threading.Monitor.Enter(nsLockVar3);
                                            try
                                            {
                                                var handler2 = NewSerialNumber;
                                                if (handler2 != null)
                                                    handler2(Serial, mifareCard, reader);
                                                try { RaiseNewCardSerialNumber(Serial); } catch { }
                                            }
                                            finally { System.Threading.Monitor.Exit(nsLockVar3); }
                                        }
                                    }
                                }
                            }
                        }
                        catch
                        {
                        }
                    }
                }
                catch { }

                // Reading the UID is skipped for a card that yielded an applet or YubiKey serial,
                // and for a YubiKey ATR even when no serial was found.
                if (! (MiteTiaCard | YubiKey | isYubiKeyAtr))
                {
                    // Fallback: read the UID if present
                    try
                    {
                        // This is the only place card is set, so GetSerial works only for cards
                        // that reached this fallback.
                        card = MiFare.Classic.FactoryMethods.CreateMiFareCard(args.SmartCard);
                        mifareCard = card;
                        if (mifareCard != null)
                        {
                            await mifareCard.GetCardInfo();
                        }
                    }
                    catch { }

                    try
                    {
                        if (mifareCard != null)
                        {
                            ret = await mifareCard.GetUid();
                        }
                        // If no card object could be created, ret stays empty and the serial stays
                        // empty, so no event fires. An all-zero applet answer read above is dropped.
                        Serial = "";
                        for (int x = 0, loopTo1 = ret.Length - 1; x <= loopTo1; x++)
                            Serial += ret[x].ToString("X2");
                        if ((Serial.Replace(" ", "").Replace("0", "") ?? "") != ("" ))
                        {
                            this.LastSerialNumber = Serial;
                            LastATR = LastAtr;
                            object nsLockVar4 = this.NewSerialLock;
                            System.Threading.Monitor.Enter(nsLockVar4);
                            try
                            {
                                var handler = NewSerialNumber;
                                if (handler != null)
                                    handler(Serial, mifareCard, reader);
                                try { RaiseNewCardSerialNumber(Serial); } catch { }
                            }
                            finally { System.Threading.Monitor.Exit(nsLockVar4); }
                        }
                    }
                    catch { }
                }

                // Keeps LastATR in step with the ATR read for this insertion whenever one was
                // available.
                try
                {
                    if (LastAtr != null && (LastAtr ?? "") != ("" ))
                        LastATR = LastAtr;
                }
                catch { }
            }
            catch (Exception)
            {
            }
        }
    }
}
