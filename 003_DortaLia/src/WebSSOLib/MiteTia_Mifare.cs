/*
 * Watches a smart-card reader through the MiFare library and turns each card insertion into a hex
 * serial-number string that is published to subscribers. GetDevices finds a reader and hooks its
 * CardAdded and CardRemoved events. CardAdded raises CardWasInserted and then runs HandleCard,
 * which reads the ATR, sends SELECT-style APDUs built by ConstructAPDU and checked by IsAnswerOK,
 * and falls back to the MiFare Classic UID when no command yields a usable serial. A serial is
 * stored in LastSerialNumber and raised through both NewSerialNumber and NewCardSerialNumber under
 * NewSerialLock, while the reader and card fields are shared by all handlers. Exceptions are
 * caught and discarded throughout, so failures show up only as missing events or empty strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace WebSSOLib
{
  internal class MiteTia_Mifare

  {
    public delegate void CardWasInsertedEventHandler(MiFare.Devices.SmartCard NewSmartCard, MiFare.Devices.SmartCardReader Reader);

    /// <summary>
    /// Backing delegate for CardWasInserted; CardAdded invokes it before any serial-number work
    /// starts.
    /// </summary>
    private CardWasInsertedEventHandler CardWasInsertedEvent;

    public delegate void CardWasRemovedEventHandler(MiFare.Devices.SmartCard NewSmartCard, MiFare.Devices.SmartCardReader Reader);

    private CardWasRemovedEventHandler CardWasRemovedEvent;

    public delegate void NewSerialNumberEventHandler(string SerialNumber, MiFare.Classic.MiFareCard NewSmartCard, MiFare.Devices.SmartCardReader Reader);

    private NewSerialNumberEventHandler NewSerialNumberEvent;
    /// <summary>
    /// Backing delegate for NewCardSerialNumber; it is raised only through
    /// RaiseNewCardSerialNumber, always right after NewSerialNumberEvent for the same serial.
    /// </summary>
    private EventHandler<SerialNumberEventArgs> NewCardSerialNumberEvent;
    private MiFare.Devices.SmartCardReader reader;
    /// <summary>
    /// Assigned only by the MiFare Classic fallback in HandleCard; GetSerial reads it, and
    /// CardRemoved disposes and clears it.
    /// </summary>
    public MiFare.Classic.MiFareCard card;
    /// <summary>
    /// Overwritten on each insertion that yields a serial with at least one nonzero hex digit;
    /// removal does not clear it.
    /// </summary>
    public string LastSerialNumber;
    /// <summary>
    /// Uppercase hex of the most recent non-empty ATR, which HandleCard updates even when no serial
    /// was read.
    /// </summary>
    public string LastATR;

    /// <summary>
    /// Taken around each pair of serial events so the two raises for one card are not interleaved
    /// with those of another insertion handled concurrently.
    /// </summary>
    private readonly object NewSerialLock;

    public MiteTia_Mifare()
    {
      LastSerialNumber = "";
      LastATR = "";
      this.NewSerialLock = new object();
    }

    public event CardWasInsertedEventHandler CardWasInserted
    {
      add
      {
        // Lock-free subscribe: snapshot the delegate, combine it with the new handler, and store
        // the result only if the field still holds the snapshot; if another thread changed it,
        // CompareExchange returns the newer value and the loop retries from there, so no
        // concurrent subscription is lost. The other three events use the same loop.
        CardWasInsertedEventHandler cardWasInsertedEventHandler = CardWasInsertedEvent;
        CardWasInsertedEventHandler cardWasInsertedEventHandler2;
        do
        {
          cardWasInsertedEventHandler2 = cardWasInsertedEventHandler;
          var value2 = (CardWasInsertedEventHandler)Delegate.Combine(cardWasInsertedEventHandler2, value);
          cardWasInsertedEventHandler = Interlocked.CompareExchange(ref CardWasInsertedEvent, value2, cardWasInsertedEventHandler2);
        } while (cardWasInsertedEventHandler != cardWasInsertedEventHandler2);
      }
      remove
      {
        // Same retry loop with Delegate.Remove; removing a handler that was never added leaves the
        // list unchanged, so the first exchange succeeds and the loop ends.
        CardWasInsertedEventHandler cardWasInsertedEventHandler = CardWasInsertedEvent;
        CardWasInsertedEventHandler cardWasInsertedEventHandler2;
        do
        {
          cardWasInsertedEventHandler2 = cardWasInsertedEventHandler;
          var value2 = (CardWasInsertedEventHandler)Delegate.Remove(cardWasInsertedEventHandler2, value);
          cardWasInsertedEventHandler = Interlocked.CompareExchange(ref CardWasInsertedEvent, value2, cardWasInsertedEventHandler2);
        } while (cardWasInsertedEventHandler != cardWasInsertedEventHandler2);
      }
    }

    public event CardWasRemovedEventHandler CardWasRemoved
    {
      add
      {
        CardWasRemovedEventHandler cardWasRemovedEventHandler = CardWasRemovedEvent;
        CardWasRemovedEventHandler cardWasRemovedEventHandler2;
        do
        {
          cardWasRemovedEventHandler2 = cardWasRemovedEventHandler;
          var value2 = (CardWasRemovedEventHandler)Delegate.Combine(cardWasRemovedEventHandler2, value);
          cardWasRemovedEventHandler = Interlocked.CompareExchange(ref CardWasRemovedEvent, value2, cardWasRemovedEventHandler2);
        } while (cardWasRemovedEventHandler != cardWasRemovedEventHandler2);
      }
      remove
      {
        CardWasRemovedEventHandler cardWasRemovedEventHandler = CardWasRemovedEvent;
        CardWasRemovedEventHandler cardWasRemovedEventHandler2;
        do
        {
          cardWasRemovedEventHandler2 = cardWasRemovedEventHandler;
          var value2 = (CardWasRemovedEventHandler)Delegate.Remove(cardWasRemovedEventHandler2, value);
          cardWasRemovedEventHandler = Interlocked.CompareExchange(ref CardWasRemovedEvent, value2, cardWasRemovedEventHandler2);
        } while (cardWasRemovedEventHandler != cardWasRemovedEventHandler2);
      }
    }

    public event NewSerialNumberEventHandler NewSerialNumber
    {
      add
      {
        NewSerialNumberEventHandler newSerialNumberEventHandler = NewSerialNumberEvent;
        NewSerialNumberEventHandler newSerialNumberEventHandler2;
        do
        {
          newSerialNumberEventHandler2 = newSerialNumberEventHandler;
          var value2 = (NewSerialNumberEventHandler)Delegate.Combine(newSerialNumberEventHandler2, value);
          newSerialNumberEventHandler = Interlocked.CompareExchange(ref NewSerialNumberEvent, value2, newSerialNumberEventHandler2);
        } while (newSerialNumberEventHandler != newSerialNumberEventHandler2);
      }
      remove
      {
        NewSerialNumberEventHandler newSerialNumberEventHandler = NewSerialNumberEvent;
        NewSerialNumberEventHandler newSerialNumberEventHandler2;
        do
        {
          newSerialNumberEventHandler2 = newSerialNumberEventHandler;
          var value2 = (NewSerialNumberEventHandler)Delegate.Remove(newSerialNumberEventHandler2, value);
          newSerialNumberEventHandler = Interlocked.CompareExchange(ref NewSerialNumberEvent, value2, newSerialNumberEventHandler2);
        } while (newSerialNumberEventHandler != newSerialNumberEventHandler2);
      }
    }

    public event EventHandler<SerialNumberEventArgs> NewCardSerialNumber
    {
      add
      {
        var eventHandler = NewCardSerialNumberEvent;
        EventHandler<SerialNumberEventArgs> eventHandler2;
        do
        {
          eventHandler2 = eventHandler;
          var value2 = (EventHandler<SerialNumberEventArgs>)Delegate.Combine(eventHandler2, value);
          eventHandler = Interlocked.CompareExchange(ref NewCardSerialNumberEvent, value2, eventHandler2);
        } while (eventHandler != eventHandler2);
      }
      remove
      {
        var eventHandler = NewCardSerialNumberEvent;
        EventHandler<SerialNumberEventArgs> eventHandler2;
        do
        {
          eventHandler2 = eventHandler;
          var value2 = (EventHandler<SerialNumberEventArgs>)Delegate.Remove(eventHandler2, value);
          eventHandler = Interlocked.CompareExchange(ref NewCardSerialNumberEvent, value2, eventHandler2);
        } while (eventHandler != eventHandler2);
      }
    }

    /// <summary>
    /// Disposes the reader and drops both references; the card is only dereferenced here, not
    /// disposed, and any exception is discarded.
    /// </summary>
    public void Cleanup()
    {
      try
      {
        reader?.Dispose();

        if (reader != null)
        {
          reader = null;
        }

        if (card != null)
        {
          card = null;
        }
      }
      catch (Exception exception)
      {
        _ = exception.Message;
      }
    }


    /// <summary>
    /// Wraps the serial in SerialNumberEventArgs and raises it with this instance as sender; if a
    /// subscriber throws, the remaining subscribers in the multicast list are skipped, but the
    /// exception is swallowed so HandleCard carries on.
    /// </summary>
    public void RaiseNewCardSerialNumber(string serialNumber)
    {
      try
      {
        var args = new SerialNumberEventArgs(serialNumber);

        try
        {
          // Copying to a local means a concurrent unsubscribe between the null check and the call
          // cannot leave a null delegate to invoke.
          var eventHandler = NewCardSerialNumberEvent;
          eventHandler?.Invoke(this, args);
        }
        catch (Exception exception)
        {
          _ = exception.Message;
        }
      }
      catch (Exception exception)
      {
        _ = exception.Message;
      }
    }

    /// <summary>
    /// Returns reader names, checking ScardCache first and enumerating through the MiFare library
    /// only when the cache returns null; returns null if the outer try fails.
    /// </summary>
    public static IReadOnlyList<string> Allreaders()
    {
      IReadOnlyList<string> reader = null;
      try
      {
        reader = ScardCache.ReaderCache(10);
        try
        {
          if (reader == null)
          {
            // Cache miss: enumerate the readers and store the result back into the cache.
            reader = MiFare.CardReader.GetReaderNames();

            try
            {
              if (reader != null)
              {
                ScardCache.ReaderCache(10, reader);
              }
              else
              {
                // A null enumeration is cached as an empty list, yet this call still returns null,
                // because the local reader variable stays null.
                ScardCache.ReaderCache(10, new List<string>());
              }
            }
            catch (Exception exception)
            {
              _ = exception.Message;
            }
          }
        }
        catch (Exception exception)
        {
          _ = exception.Message;
        }
      }
      catch (Exception exception)
      {
        _ = exception.Message;
        return null;
      }

      return reader;
    }

    /// <summary>
    /// async void, so callers cannot await it and the reader field is set some time after the call
    /// returns. A blank or whitespace-only name passes null to FindAsync; card handlers are
    /// attached only when a reader is found.
    /// </summary>
    public async void GetDevices(string Readername = "")
    {
      try
      {
        if (String.IsNullOrWhiteSpace(Readername))
        {
          this.reader = await MiFare.CardReader.FindAsync(null);
        }
        else
        {
          this.reader = await MiFare.CardReader.FindAsync(Readername);
        }

        if (this.reader != null)
        {
          this.reader.CardAdded += (CardAdded);
          this.reader.CardRemoved += (CardRemoved);
        }
      }
      catch (Exception exception)
      {
        _ = exception.Message;
      }
    }


    /// <summary>
    /// The EventArgs is cast to CardRemovedEventArgs before CardWasRemoved is raised with its card
    /// and the current reader. The card field is then disposed and cleared, so GetSerial returns an
    /// empty string until a later fallback sets it again. Each step has its own try, so a throwing
    /// subscriber does not stop the disposal.
    /// </summary>
    private void CardRemoved(object sender, EventArgs e)
    {
      MiFare.Devices.CardRemovedEventArgs iArgs = null;

      try
      {
        iArgs = (MiFare.Devices.CardRemovedEventArgs)e;
      }
      catch (Exception exception)
      {
        _ = exception.Message;
      }

      try
      {
        var cardWasRemovedEventEvent = CardWasRemovedEvent;
        cardWasRemovedEventEvent?.Invoke(iArgs.SmartCard, reader);
      }
      catch (Exception exception)
      {
        _ = exception.Message;
      }

      try
      {
        card?.Dispose();
      }
      catch (Exception exception)
      {
        _ = exception.Message;
      }

      try
      {
        card = null;
      }
      catch (Exception exception)
      {
        _ = exception.Message;
      }
    }

    /// <summary>
    /// Subscribers always see CardWasInserted before any serial event for the same card, because
    /// HandleCard is awaited only after that raise.
    /// </summary>
    private async void CardAdded(object sender, MiFare.Devices.CardEventArgs args)
    {
      try
      {
        var cardWasInsertedEvent = CardWasInsertedEvent;
        cardWasInsertedEvent?.Invoke(args.SmartCard, reader);
      }
      catch (Exception exception)
      {
        _ = exception.Message;
      }

      try
      {
        await HandleCard(args);
      }
      catch (Exception exception)
      {
        _ = exception.Message;
      }
    }

    /// <summary>
    /// Hex-encodes the card field's UID, two uppercase digits per byte; for example the bytes 04 A1
    /// give "04A1". Returns an empty string when card is null or any step throws.
    /// </summary>
    public async Task<string> GetSerial()
    {
      try
      {
        var iUid = new byte[0];
        string sout3 = "";

        if (card != null)
        {
          iUid = await card.GetUid();

          // For an empty UID, loopTo is -1, so the loop is skipped and an empty string is
          // returned.
          for (int i0 = 0, loopTo = checked(iUid.Length - 1); i0 <= loopTo; i0++)
          {
            sout3 += iUid[i0].ToString("X2");
          }

          string cUID = sout3.ToUpper().Replace(" ", "").Trim();
          return cUID;
        }

        return "";
      }
      catch (Exception exception)
      {
        _ = exception.Message;
        return "";
      }
    }

    /// <summary>
    /// Prefixes class byte 00, joins the hex fields, strips spaces and parses each pair of digits
    /// into a byte. For example, INS A4, P1 04, P2 00, Lc 0B and 11 data bytes give 16 bytes. An
    /// odd digit count makes the last Substring throw and a non-hex pair throws FormatException;
    /// every caller catches these and falls back to an empty array.
    /// </summary>
    private byte[] ConstructAPDU(string INS, string P1, string P2, string LENGTH, string Data)
    {
      string CLASS = "00";
      string APDUString = CLASS + INS + P1 + P2 + LENGTH + Data;
      APDUString = APDUString.Replace(" ", "").Trim();
      return Enumerable.Range(0, APDUString.Length).Where(x => x % 2 == 0).Select(x => Convert.ToByte(APDUString.Substring(x, 2), 16)).ToArray();
    }

    /// <summary>
    /// SELECT by name (INS A4, P1 04); Lc 0B is 11, which matches the 22 hex digits of data.
    /// </summary>
    private byte[] SelectMiteTiaAuthy()
    {
      var iResult = new byte[0];

      try
      {
        iResult = ConstructAPDU("A4", "04", "00", "0B", "436F6465425F4175746879");
      }
      catch (Exception exception)
      {
        _ = exception.Message;
      }

      return iResult;
    }

    /// <summary>
    /// Same SELECT form; Lc 09 is 9 bytes, which matches the 18 data digits.
    /// </summary>
    private byte[] SelectCodeBSMS()
    {
      var iResult = new byte[0];

      try
      {
        iResult = ConstructAPDU("A4", "04", "00", "09", "436F6465425F534D53");
      }
      catch (Exception exception)
      {
        _ = exception.Message;
      }

      return iResult;
    }

    /// <summary>
    /// Same SELECT form; Lc 0E is 14 bytes, which matches the 28 data digits.
    /// </summary>
    private byte[] SelectMiteTiaSignator()
    {
      var iResult = new byte[0];

      try
      {
        iResult = ConstructAPDU("A4", "04", "00", "0E", "436F6465425F5369676E61746F72");
      }
      catch (Exception exception)
      {
        _ = exception.Message;
      }

      return iResult;
    }

    /// <summary>
    /// Builds the four-byte command 00 01 10 00 with no Lc and no data; it is sent only after the
    /// F8 command fails.
    /// </summary>
    private byte[] SelectYubiKey()
    {
      var iResult = new byte[0];
      try
      {
        iResult = ConstructAPDU("01", "10", "00", "", "");
      }
      catch (Exception exception)
      {
        _ = exception.Message;
      }
      return iResult;
    }
    /// <summary>
    /// Builds the four-byte command 00 F8 00 00; this is the first command tried on readers that
    /// pass the name check in HandleCard.
    /// </summary>
    private byte[] SelectYubiKeyPIV()
    {
      var iResult = new byte[0];

      try
      {
        iResult = ConstructAPDU("F8", "00", "00", "", "");
      }
      catch (Exception exception)
      {
        _ = exception.Message;
      }
      return iResult;
    }

    /// <summary>
    /// Succeeds only when the response ends in status word 90 00. Data is reset to an empty array
    /// first, so callers see empty data on failure. A bare 90 00 succeeds with empty data; for
    /// example, 12 34 90 00 succeeds with Data = 12 34. Null, one-byte answers and any other status
    /// give false.
    /// </summary>
    private bool IsAnswerOK(ref byte[] Answer, ref byte[] Data)
    {
      bool iResult = false;

      try
      {
        var iData = new byte[0];
        Data = iData;

        if (Answer != null)
        {
          if (Answer.Length == 2)
          {
            if (Answer[0] == 0x90 && Answer[1] == 0x00)
            {
              iResult = true;
            }
          }
          else if (Answer.Length > 2)
          {
            if (Answer[checked(Answer.Length - 2)] == 0x90 && Answer[checked(Answer.Length - 1)] == 0x00)
            {
              iResult = true;
              Array.Resize(ref Data, checked(Answer.Length - 2));
              Array.Copy(Answer, Data, checked(Answer.Length - 2));
            }
          }
        }
      }
      catch (Exception exception)
      {
        _ = exception.Message;
      }

      return iResult;
    }

    /// <summary>
    /// Capacity is two characters per byte; for example, 3B 80 gives "3B80". A null array throws,
    /// and HandleCard's catch absorbs that.
    /// </summary>
    private string ByteArrayToHexString(byte[] bytes)
    {
      var hex = new StringBuilder(checked(bytes.Length * 2));

      foreach (byte ba in bytes)
      {
        hex.AppendFormat("{0:X2}", ba);
      }

      return hex.ToString();
    }

    /// <summary>
    /// Identifies the inserted card in stages. First it reads the ATR, then connects and tries the
    /// reader-specific commands when the reader name matched, then the three SELECT commands. Only
    /// when no ok flag is set does it create a MiFare Classic card and use its UID. Each stage that
    /// yields a non-zero serial updates LastSerialNumber and raises both serial events.
    /// </summary>
    private async Task HandleCard(MiFare.Devices.CardEventArgs args)
    {
      MiFare.PcSc.IccDetection deviceInfo = null;
      MiFare.Classic.MiFareCard tempCard = null;
      byte[] tempUID = new byte[0];
      string tempSerial = "";
      bool ok1 = false;
      bool ok2 = false;
      var Answer = new byte[0];
      string tempATR = "";
      bool aYb = false;

      try
      {
        // Releases the previous card before handling the new one; the field keeps its old
        // reference unless the fallback below replaces it.
        card?.Dispose();
      }
      catch (Exception exception)
      {
        _ = exception.Message;
      }

      try
      {
        if (args != null)
        {
          if (args.SmartCard != null)
          {
            try
            {
              // Case-insensitive substring test on the reader name; a match sets aYb, which routes
              // the card to the F8 and 01 10 commands before the SELECT commands.
              if (args.SmartCard.readerName != null && !String.IsNullOrWhiteSpace(args.SmartCard.readerName))
              {
                if (args.SmartCard.readerName.ToLower().Contains("yubikey"))
                {
                  aYb = true;
                }
              }
            }
            catch (Exception exception)
            {
              _ = exception.Message;
            }

            try
            {
              Answer = args.SmartCard.AtrBytes;

              if (Answer != null)
              {
                if (Answer.Length > 0) 
                {
                  // The ATR is compared ordinally against two fixed values; a match sets ok1,
                  // which skips the MiFare Classic fallback even if no APDU later yields a serial,
                  // so such a card can produce no serial event at all.
                  tempATR = ByteArrayToHexString(Answer).ToUpper().Trim();
                

                  if (!String.IsNullOrWhiteSpace(tempATR))
                  {
                    if (string.CompareOrdinal(tempATR, "3B8080010100000000000000000000000000000000000000000000000000000000000000") == 0)
                    {
                      ok1 = true;
                    }

                    if (string.CompareOrdinal(tempATR, "3B88800100000000808174007C0000000000000000000000000000000000000000000000") == 0)
                    {
                      ok1 = true;
                    }

                    LastATR = tempATR;
                  }
                }
              }
            }
            catch (Exception exception)
            {
              _ = exception.Message;
            }

            // Connects by blocking on the task result; a failure here or in any transceive goes to
            // the outer catch with the ok flags as they were.
            var icc = args.SmartCard.ConnectAsync().Result;

            if (icc != null)
            {
              var buffer0 = new byte[0];
              var buffer1 = new byte[0];

              if (aYb)
              {
                buffer1 = icc.Transceive(SelectYubiKeyPIV());

                if (IsAnswerOK(ref buffer1, ref buffer0))
                {
                  for (int i = 0, loopTo = checked(buffer0.Length - 1); i <= loopTo; i++)

                  {
                    tempSerial += buffer0[i].ToString("X2");
                  }
                  // Rejects serials that are empty or made only of zeros: "0000" becomes blank and
                  // is ignored, while "00A0" leaves "A" and is accepted.
                  if (!string.IsNullOrWhiteSpace(tempSerial.Replace(" ", "").Replace("0", "")))
                  {
                    LastSerialNumber = tempSerial;
                    ok2 = true;
                    LastATR = tempATR;

                    lock (NewSerialLock)
                    {
                      var iMonitor = NewSerialNumberEvent;
                      // tempCard is still null on the APDU paths, because it is assigned only in
                      // the fallback, so subscribers receive a null card here.
                      iMonitor?.Invoke(tempSerial, tempCard, reader);
                      RaiseNewCardSerialNumber(tempSerial);
                    }
                  }
                }
                else
                {
                  buffer1 = icc.Transceive(SelectYubiKey());

                  if (IsAnswerOK(ref buffer1, ref buffer0))
                  {
                    for (int i = 0, loopTo = checked(buffer0.Length - 1); i <= loopTo; i++)
                    {
                      tempSerial += buffer0[i].ToString("X2");
                    }
                    if (!string.IsNullOrWhiteSpace(tempSerial.Replace(" ", "").Replace("0", "")))
                    {
                      LastSerialNumber = tempSerial;
                      ok2 = true;
                      LastATR = tempATR;

                      lock (NewSerialLock)
                      {
                        var iMonitor = NewSerialNumberEvent;
                        iMonitor?.Invoke(tempSerial, tempCard, reader);
                        RaiseNewCardSerialNumber(tempSerial);
                      }
                    }
                  }
                }
              }
              // Tries the three SELECT commands in order, each only if the previous answer was not
              // OK; the final IsAnswerOK checks whichever answer was received last.
              if (!ok2)
              {
                buffer1 = icc.Transceive(SelectMiteTiaAuthy());

                if (!IsAnswerOK(ref buffer1, ref buffer0))
                {
                  buffer1 = icc.Transceive(SelectCodeBSMS());
                }

                if (!IsAnswerOK(ref buffer1, ref buffer0))
                {
                  buffer1 = icc.Transceive(SelectMiteTiaSignator());
                }

                if (IsAnswerOK(ref buffer1, ref buffer0))
                {
                  for (int i = 0, loopTo = checked(buffer0.Length - 1); i <= loopTo; i++)

                  {
                    tempSerial += buffer0[i].ToString("X2");
                  }
                  if (!string.IsNullOrWhiteSpace(tempSerial.Replace(" ", "").Replace("0", "")))
                  {
                    LastSerialNumber = tempSerial;
                    // Setting ok1 here keeps the MiFare Classic fallback below from running for
                    // this card.
                    ok1 = true;
                    LastATR = tempATR;

                    lock (NewSerialLock)
                    {
                      var iMonitor = NewSerialNumberEvent;
                      iMonitor?.Invoke(tempSerial, tempCard, reader);
                      RaiseNewCardSerialNumber(tempSerial);
                    }
                  }
                }
              }
            }
          }
        }
      }
      catch (Exception exception)
      {
        _ = exception.Message;
      }

      // Reached when neither flag was set, including when the APDU stage threw. The factory result
      // becomes both the shared card field and the card passed to subscribers.
      if (!ok1 && !ok2 && !ok2)
      {
        try
        {
          card = MiFare.Classic.FactoryMethods.CreateMiFareCard(args.SmartCard);
          tempCard = card;

          if (tempCard != null)
          {
            deviceInfo = await tempCard.GetCardInfo();
          }
        }
        catch (Exception exception)
        {
          _ = exception.Message;
        }

        try
        {
          if (tempCard != null)
          {
            tempUID = await tempCard.GetUid();
          }

          // If no card was created, tempUID stays empty, the loop is skipped and no serial event
          // is raised.
          for (int i = 0, loopTo = checked(tempUID.Length - 1); i <= loopTo; i++)
          {
            tempSerial += tempUID[i].ToString("X2");
          }

          if (!string.IsNullOrWhiteSpace(tempSerial.Replace(" ", "").Replace("0", "")))
          {
            LastSerialNumber = tempSerial;
            LastATR = tempATR;

            lock (NewSerialLock)
            {
              var iMonitor = NewSerialNumberEvent;
              iMonitor?.Invoke(tempSerial, tempCard, reader);
              RaiseNewCardSerialNumber(tempSerial);
            }
          }
        }
        catch (Exception exception)
        {
          _ = exception.Message;
        }
      }

      // Stores the ATR whether or not a serial was found, so LastATR can describe a newer card
      // than LastSerialNumber.
      try
      {
        if (tempATR != null && !string.IsNullOrWhiteSpace(tempATR))
        {
          LastATR = tempATR;
        }
      }
      catch (Exception exception)
      {
        _ = exception.Message;
      }
    }
  }
}
