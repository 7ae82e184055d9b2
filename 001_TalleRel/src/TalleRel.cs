/*
 * Drives a card payment terminal over one TCP connection and exposes its operations to COM clients
 * as methods that return text. Verbinden must run first. It stores the address, port and three
 * password bytes, opens the connection and sends the login message. The later operations reuse the
 * client and stream fields it sets and do nothing while isconnected is false. Zahlung, Storno,
 * Tagesabschluss and Belegwiederholung each send one request, then poll the stream until a
 * completion or error message arrives or a time limit passes, acknowledging terminal messages with
 * 80-00-00. Each returns either the hex text of a received receipt message or a status string.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace TalleRel
{
    /// <summary>
    /// AutoDual generates a dual class interface, so COM clients can call the public methods
    /// early-bound or through IDispatch. The ProgId is the name they create the object by. COM
    /// activation relies on the implicit public parameterless constructor, which exists because the
    /// class declares no constructor.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ProgId("TALLEREL")] // PROG-ID in Registry

    [ComVisible(true)]

    public class TALLEREL
    {
        /// <summary>
        /// Gate for every Logging call. Verbinden overwrites it from its logging argument, so the
        /// value used by later calls is whatever the last Verbinden passed.
        /// </summary>
        private bool logaktiv = true;

        /// <summary>
        /// Kept after Verbinden so the write-failure paths in the other methods can open a fresh
        /// TcpClient to the same endpoint without the caller passing it again.
        /// </summary>
        private string terminalip;
        private Int32 terminalport;
        /// <summary>
        /// Shared by all operations. Verbinden and the reconnect paths replace the client, and most
        /// methods reassign stream from it before writing. Tagesabschluss and Belegwiederholung
        /// write to stream directly, so they depend on it already having been set.
        /// </summary>
        private TcpClient client;
        private NetworkStream stream;
        /// <summary>
        /// Set true as soon as the TCP connect succeeds, before the login reply is checked, so a
        /// rejected login still leaves it true. Tagesabschluss sets it false after a receipt or
        /// update notice, and Trennen sets it false, so Verbinden must run again before the next
        /// operation.
        /// </summary>
        private bool isconnected = false;
        /// <summary>
        /// Set by Tagesabschluss when the completion message flags a software update. Verbinden
        /// reads it only to choose the wording of a connection error, and clears it once a connect
        /// succeeds.
        /// </summary>
        private bool softwareupdate = false;
        /// <summary>
        /// The three bytes parsed from the six hex characters of the password. They are inserted at
        /// offsets 3 to 5 of the login, Storno, Tagesabschluss and Belegwiederholung requests.
        /// </summary>
        private byte zvtpassw1;
        private byte zvtpassw2;
        private byte zvtpassw3;

        /// <summary>
        /// Replaces any previous connection, sends the login request, and returns a status string:
        /// a success text, or a message starting with FEHLER. The terminal has 3 seconds to
        /// acknowledge, then 2 more seconds to send a follow-up message, which is acknowledged with
        /// 80-00-00. The password must have at least six hex characters. Shorter input makes
        /// Substring throw before anything is opened, and non-hex pairs make Convert.ToByte throw.
        /// Neither is caught here.
        /// </summary>
        public string Verbinden(string myIpAdresse, Int32 myPort, bool logging, string myZVTPassword)
        {

            // A null or empty password falls back to the built-in six-digit default, so the
            // parsing below always has input to work on.
            if (string.IsNullOrEmpty(myZVTPassword))
            {
                myZVTPassword = "123456";

            }
            // Each two-character slice is read as one hex byte. For example "A1B2C3" gives 0xA1,
            // 0xB2 and 0xC3. Characters after the sixth are ignored.
            string passwstr1 = "0x" + myZVTPassword.Substring(0, 2);
            string passwstr2 = "0x" + myZVTPassword.Substring(2, 2);
            string passwstr3 = "0x" + myZVTPassword.Substring(4, 2);
            zvtpassw1 = Convert.ToByte(passwstr1, 16);
            zvtpassw2 = Convert.ToByte(passwstr2, 16);
            zvtpassw3 = Convert.ToByte(passwstr3, 16);

            // Stored before connecting so that reconnects in other methods use the same endpoint,
            // even when this connect attempt fails.
            terminalip = myIpAdresse;
            terminalport = myPort;

            logaktiv = logging;

            string returnmessage = "";

            if (logaktiv)
            {
                Logging("VERBINDUNGSAUFBAU ZUM TERMINAL WIRD GESTARTET V13.06");
            }

            // Closes the old stream and client before opening new ones, so that calling Verbinden
            // twice does not leave the first socket open. Close errors are ignored because the old
            // objects are discarded either way.
            if (stream != null)
            {
                try
                {
                    stream.Close();
                }
                catch
                {

                }
            }
            if (client != null)
            {
                try
                {
                    client.Close();
                }
                catch
                {

                }
            }

            // Cleared here so that a failed connect below leaves the object marked as
            // disconnected, which blocks the other operations.
            isconnected = false;

            try
            {
                // This TcpClient constructor resolves the host and connects synchronously. It
                // throws on failure, so the catch below is the only path that leaves isconnected
                // false.
                client = new TcpClient(terminalip, terminalport);
                isconnected = true;
                // A successful connect ends any update state recorded by an earlier
                // Tagesabschluss.
                softwareupdate = false;
            }
            catch (Exception err)
            {
                // The softwareupdate flag is still the value from before this call here, because
                // only a successful connect clears it. After an update notice, the error text
                // therefore mentions the running update.
                if (softwareupdate)
                {
                    returnmessage = "FEHLER Verbindungsfehler: Softwareupdate läuft - " + err.Message;
                }
                else
                {
                    returnmessage = "FEHLER Verbindungsfehler: " + err.Message;
                }
            }

            if (isconnected)
            {
                try
                {
                    // Fixed 19-byte login request. Bytes 3 to 5 are the password, and the other
                    // bytes are constants sent unchanged.
                    byte[] sendbytes = new byte[19];
                    sendbytes[0] = 0x06;
                    sendbytes[1] = 0x00;
                    sendbytes[2] = 0x10;
                    sendbytes[3] = zvtpassw1;
                    sendbytes[4] = zvtpassw2;
                    sendbytes[5] = zvtpassw3;
                    sendbytes[6] = 0xBE;
                    sendbytes[7] = 0x09;
                    sendbytes[8] = 0x78;
                    sendbytes[9] = 0x03;
                    sendbytes[10] = 0x01;
                    sendbytes[11] = 0x06;
                    sendbytes[12] = 0x06;
                    sendbytes[13] = 0x26;
                    sendbytes[14] = 0x04;
                    sendbytes[15] = 0x0A;
                    sendbytes[16] = 0x02;
                    sendbytes[17] = 0x06;
                    sendbytes[18] = 0xD3;

                    // The stream is taken from the new client and kept in the field, where the
                    // later operations use it.
                    stream = client.GetStream();
                    stream.Write(sendbytes, 0, sendbytes.Length);

                    if (logaktiv)
                    {
                        // Offset 3 matches where the password bytes sit in the request, so the log
                        // shows "**" in their place.
                        Logging(MaskedHex(sendbytes, 3));
                    }

                    // Busy-waits up to 3 seconds for the first reply, checking the clock on each
                    // pass. If nothing arrives, the branch below reports that no data is
                    // available.
                    DateTime starttime = DateTime.Now;
                    TimeSpan difference;

                    while (!stream.DataAvailable)
                    {
                        difference = DateTime.Now.Subtract(starttime);
                        if (difference.TotalSeconds >= 3)
                            break;
                    }

                    // 32 bytes is enough here because the first read takes only 3 bytes and the
                    // second read is capped at the buffer length.
                    byte[] readbytes = new Byte[32];

                    if (stream.DataAvailable)
                    {
                        // Only the 3-byte acknowledgment is read here. A completion that came in
                        // the same packet stays in the stream for the second read below.
                        Int32 readcount = stream.Read(readbytes, 0, 3);

                        // BitConverter.ToString gives uppercase hex pairs joined by dashes, for
                        // example "80-00-00". Byte n therefore starts at character 3n, which is
                        // how all the prefix checks in this class address bytes.
                        string rData = BitConverter.ToString(readbytes, 0, readcount);

                        // Only the first two bytes decide the result, so "80-00-00" counts as a
                        // successful login and anything else counts as rejected. A reply of fewer
                        // than two bytes gives a string shorter than five characters, which makes
                        // Substring throw.
                        if (rData.Substring(0, 5) == "80-00")
                        {
                            returnmessage = "Anmeldung erfolgreich";
                        }
                        else
                        {
                            returnmessage = "FEHLER Anmeldung fehlerhaft!";
                        }

                        if (logaktiv)
                        {
                            Logging(rData);
                        }




                    }
                    else
                    {
                        // The method does not return early here. It still waits for a second
                        // message below, which can overwrite this text only with the same "no
                        // data" message.
                        returnmessage = "FEHLER Keine Daten vorhanden!";

                    }

                    // The second message gets its own 2 seconds from the first reply on.
                    starttime = DateTime.Now;
                    while (!stream.DataAvailable)
                    {
                        difference = DateTime.Now.Subtract(starttime);
                        if (difference.TotalSeconds >= 2)
                            break;
                    }
                    // If a second message arrives, it is read whole, logged and acknowledged. The
                    // status text from the first reply is kept unchanged.
                    if (stream.DataAvailable)
                    {
                        readbytes = new Byte[32];

                        Int32 readcount = stream.Read(readbytes, 0, readbytes.Length);
                        string rData = BitConverter.ToString(readbytes, 0, readcount);
                        if (logaktiv)
                        {
                            Logging(rData);
                        }
                        // Three-byte acknowledgment. The same 80-00-00 pattern is sent for every
                        // terminal message this class acknowledges.
                        byte[] sendbytes2 = new byte[3];
                        sendbytes2[0] = 0x80;
                        sendbytes2[1] = 0x00;
                        sendbytes2[2] = 0x00;

                        stream.Write(sendbytes2, 0, sendbytes2.Length);

                        if (logaktiv)
                        {
                            Logging(BitConverter.ToString(sendbytes2));
                        }
                    }
                    else
                    {
                        returnmessage = "FEHLER Keine Daten vorhanden!";

                    }
                }
                catch (ArgumentNullException err)
                {
                    // Only these three exception types are turned into a FEHLER text. Any other
                    // exception, for example from Substring on a short reply, propagates to the
                    // COM caller.
                    returnmessage = "FEHLER: " + err.Message;

                }
                catch (SocketException err)
                {
                    returnmessage = "FEHLER: " + err.Message;
                }
                catch (IOException err)
                {
                    returnmessage = "FEHLER: " + err.Message;
                }
            }

            // The final status is logged once per call, whichever path produced it.
            if (logaktiv)
            {
                Logging(returnmessage);
            }

            return returnmessage;
        }
        /// <summary>
        /// Sends a payment request for the given amount and follows the terminal's messages until
        /// completion, an error message, or 140 seconds without an intermediate status. Each
        /// intermediate status restarts both the 140-second limit and the 80-second abort point.
        /// The return is the hex text of the last receipt-print message. If none was kept, it is
        /// the last status text, which can start with FEHLER even after a normal completion.
        /// </summary>
        public string Zahlung(decimal meinbetrag)
        {
            string returnmessage = "";
            string kassenbelegtext = "";

            // Becomes true only when a 04-0F status carries 27-F0 in bytes 3 and 4. It makes the
            // final result text ask for an end-of-day close when no receipt was received.
            bool norecipte = false;
            // Without a prior successful Verbinden, no bytes are sent and the call returns the
            // not-connected text.
            if (isconnected)
            {
                try
                {
                    if (logaktiv)
                    {
                        Logging("ZAHLUNG BEGINNT");
                    }

                    //Auftrag Zahlung senden           
                    byte[] sendbytes = new byte[4];
                    // Constant four-byte header. The amount bytes are appended after it.
                    sendbytes[0] = 0x06;
                    sendbytes[1] = 0x01;
                    sendbytes[2] = 0x07;
                    sendbytes[3] = 0x04;

                    // Six BCD bytes holding the amount in cents. For example, 12.35 becomes
                    // 00-00-00-00-12-35, so the full request is 10 bytes long.
                    byte[] bytebetrag = DecimalToBcd(meinbetrag);
                    byte[] concatarray = sendbytes.Concat(bytebetrag).ToArray();

                    // The stream is fetched again so this method works on whatever client
                    // Verbinden or an earlier reconnect left in the field.
                    stream = client.GetStream();

                    try
                    {
                        stream.Write(concatarray, 0, concatarray.Length);

                        if (logaktiv)
                        {
                            Logging(BitConverter.ToString(concatarray));
                        }
                    }
                    catch
                    {
                        // On a write failure, a reconnect happens only if the client reports
                        // itself disconnected. If it still reports connected, the failure is just
                        // logged and the method goes on to wait for a reply that may never come.
                        if (client.Connected)
                        {
                            if (logaktiv)
                            {
                                Logging("FEHLER obwohl Client aktiv:");
                            }
                        }
                        else
                        {
                            if (logaktiv)
                            {
                                Logging("FEHLER Client inaktiv - Neuverbindung:");
                            }
                            client.Close();
                            // A reconnect opens a plain TCP connection and resends the same
                            // request, without repeating the login. If this connect throws, the
                            // outer catch turns it into the returned FEHLER text.
                            client = new TcpClient(terminalip, terminalport);
                            stream = client.GetStream();
                            stream.Write(concatarray, 0, concatarray.Length);

                            if (logaktiv)
                            {
                                Logging(BitConverter.ToString(concatarray));
                            }
                        }

                    }
                    // The terminal has 5 seconds to acknowledge the request before the method
                    // gives up on it.
                    DateTime starttime = DateTime.Now;
                    TimeSpan difference;

                    while (!stream.DataAvailable)
                    {
                        difference = DateTime.Now.Subtract(starttime);
                        if (difference.TotalSeconds >= 5)
                            break;
                    }

                    byte[] readbytes = new Byte[128];

                    bool weiter = true;
                    // The weiter test is always true at this point, so the branch depends only on
                    // whether data arrived.
                    if (stream.DataAvailable && weiter != false)
                    {
                        readbytes = new Byte[128];

                        // Only the 3-byte acknowledgment; a message sent with it is left for the loop.
                        Int32 readcount = stream.Read(readbytes, 0, 3);

                        string rData = BitConverter.ToString(readbytes, 0, readcount);

                        if (logaktiv)
                        {
                            Logging(rData);
                        }
                        // Anything other than 80-00 at the start clears weiter. The main
                        // loop then reads nothing and runs until the 140-second limit, firing the
                        // 80-second abort on the way.
                        if (rData.Substring(0, 5) != "80-00")
                        {
                            returnmessage = "FEHLER Zahlungsanforderung fehlerhaft!";
                            weiter = false;
                            if (logaktiv)
                            {
                                Logging(returnmessage);
                            }
                        }




                        if (logaktiv)
                        {
                            Logging(rData);
                        }
                    }
                    else
                    {
                        // With weiter false, the do-while loop below makes exactly one pass. It
                        // reads nothing, and the 80-second abort cannot fire because the time
                        // difference is near zero.
                        returnmessage = "FEHLER Zahlungsanforderung keine Antwort erhalten! Bitte wiederholen.";
                        weiter = false;
                        if (logaktiv)
                        {
                            Logging(returnmessage);
                        }

                    }
                    // The 140-second limit and the 80-second abort point are measured from here,
                    // not from when the request was sent.
                    starttime = DateTime.Now;

                    // Records that the abort has been sent once, so it is not repeated. It also
                    // changes the text of a later 6C error, so a customer cancel can be told apart
                    // from an abort triggered by this code.
                    bool timeout = false;
                    norecipte = false;

                    // The loop polls without sleeping. It ends once weiter is false or 140 seconds
                    // pass since the last restart, and the body always runs at least once. The
                    // time difference is taken before the read, so a restart by an intermediate
                    // status takes effect in the loop condition only from the next pass.
                    do
                    {
                        difference = DateTime.Now.Subtract(starttime);

                        // Once weiter is false, incoming data is no longer read or acknowledged.
                        // The loop then only checks the time and exits at its next condition test.
                        if (stream.DataAvailable)
                        {
                            if (weiter)
                            {
                                // One Read takes whatever is buffered, up to 2048 bytes. Only the
                                // first two bytes of that chunk choose the branch below, even if
                                // several messages arrived together.
                                readbytes = new Byte[2048];

                                Int32 readcount = stream.Read(readbytes, 0, readbytes.Length);

                                string rData = BitConverter.ToString(readbytes, 0, readcount);

                                if (logaktiv)
                                {
                                    Logging(rData);
                                }

                                // An intermediate status restarts the timer, so each status
                                // extends the wait by up to 140 seconds and moves the abort window
                                // as well.
                                if (rData.Substring(0, 5) == "04-FF")//Zwischenstatus:
                                {
                                    starttime = DateTime.Now;
                                    returnmessage = "FEHLER Zwischenstatus - Bestätigung:";
                                    byte[] sendbytes2 = new byte[3];
                                    sendbytes2[0] = 0x80;
                                    sendbytes2[1] = 0x00;
                                    sendbytes2[2] = 0x00;

                                    stream.Write(sendbytes2, 0, sendbytes2.Length);
                                    if (logaktiv)
                                    {
                                        Logging(BitConverter.ToString(sendbytes2));
                                    }
                                }

                                // Besides being acknowledged, this status is checked for a
                                // response code. Only the specific code 27-F0 changes the outcome.
                                if (rData.Substring(0, 5) == "04-0F")//Beleg
                                {
                                    returnmessage = "FEHLER Beleg - Bestätigung:";
                                    byte[] sendbytes2 = new byte[3];
                                    sendbytes2[0] = 0x80;
                                    sendbytes2[1] = 0x00;
                                    sendbytes2[2] = 0x00;

                                    stream.Write(sendbytes2, 0, sendbytes2.Length);
                                    if (logaktiv)
                                    {
                                        Logging(BitConverter.ToString(sendbytes2));
                                    }
                                    string responsecode = "";
                                    try
                                    {
                                        // Characters 9 to 13 are bytes 3 and 4. For example,
                                        // "04-0F-02-27-F0" gives "27-F0".
                                        responsecode = rData.Substring(9, 5);
                                    }
                                    catch
                                    {
                                        // A status shorter than five bytes makes Substring throw.
                                        // The placeholder "xx-xx" then cannot equal any real code.
                                        responsecode = "xx-xx";
                                    }

                                    // The status text is set here, but the final result text is
                                    // replaced at the end by the stronger end-of-day message when
                                    // no receipt was kept.
                                    if (responsecode == "27-F0")
                                    {
                                        norecipte = true;
                                        returnmessage = "FEHLER Tagesabschluss durchführen!";
                                        if (logaktiv)
                                        {
                                            Logging(returnmessage);
                                        }
                                    }
                                }
                                // The whole read chunk is kept as hex text and becomes the return
                                // value unless a later error clears it. If several such messages
                                // arrive, only the last one is kept.
                                if (rData.Substring(0, 5) == "06-D3")//Beleg
                                {
                                    returnmessage = "FEHLER Beleg - Druck:";
                                    byte[] sendbytes2 = new byte[3];
                                    sendbytes2[0] = 0x80;
                                    sendbytes2[1] = 0x00;
                                    sendbytes2[2] = 0x00;

                                    stream.Write(sendbytes2, 0, sendbytes2.Length);
                                    kassenbelegtext = rData;
                                    if (logaktiv)
                                    {
                                        Logging(BitConverter.ToString(sendbytes2));
                                    }
                                }
                                // A completion message ends the loop after it is acknowledged. The
                                // status text keeps its FEHLER wording, but it is returned only
                                // when no receipt was kept.
                                if (rData.Substring(0, 5) == "06-0F")//Abschluss
                                {
                                    returnmessage = "FEHLER Bestätigung:";
                                    byte[] sendbytes2 = new byte[3];
                                    sendbytes2[0] = 0x80;
                                    sendbytes2[1] = 0x00;
                                    sendbytes2[2] = 0x00;

                                    stream.Write(sendbytes2, 0, sendbytes2.Length);
                                    if (logaktiv)
                                    {
                                        Logging(BitConverter.ToString(sendbytes2));
                                    }

                                    weiter = false;
                                }
                                // An error message discards any receipt kept so far, so the caller
                                // gets the error text instead of a receipt. The loop ends after
                                // the acknowledgment.
                                if (rData.Substring(0, 5) == "06-1E")//Fehlercodes
                                {
                                    // Byte 3 holds the error code. For example, "06-1E-01-6C"
                                    // gives "6C". A message shorter than four bytes makes
                                    // Substring throw ArgumentOutOfRangeException, which none of
                                    // the catches below handle.
                                    string fehlercode = rData.Substring(9, 2);
                                    switch (fehlercode)
                                    {
                                        case "6C":
                                            returnmessage = "FEHLER Abbruch durch Kunden!";
                                            kassenbelegtext = "";
                                            // A 6C that follows the abort sent by this code is
                                            // reported as a cashier timeout, not as a customer
                                            // cancel.
                                            if (timeout)
                                            {
                                                returnmessage = "FEHLER Abbruch durch Kassatimeout!";
                                            }


                                            break;
                                        case "72":
                                            kassenbelegtext = "";
                                            returnmessage = "FEHLER Chip-Kartenfehler!";
                                            break;
                                        case "78":
                                            kassenbelegtext = "";
                                            returnmessage = "FEHLER Karte Abgelaufen!";
                                            break;
                                        case "C3":
                                            kassenbelegtext = "";
                                            returnmessage = "FEHLER Limit überschritten!";
                                            break;
                                        case "F0":
                                            kassenbelegtext = "";
                                            returnmessage = "FEHLER Tagesabschluss durchführen! (F0)";
                                            break;



                                        // Unknown codes are passed through as their two hex
                                        // digits, so the caller still sees the raw value.
                                        default:
                                            kassenbelegtext = "";
                                            returnmessage = "FEHLER Fehlercode: " + fehlercode;
                                            break;
                                    }

                                    if (logaktiv)
                                    {
                                        Logging(returnmessage);
                                    }

                                    if (logaktiv)
                                    {
                                        Logging("BESTÄTIGUNG NACH ERHALTENEM FEHLER:");
                                    }

                                    // Unlike the other acknowledgments in this loop, this write is
                                    // wrapped in a try, so a dropped connection triggers a
                                    // reconnect instead of ending the method.
                                    byte[] sendbytes2 = new byte[3];
                                    sendbytes2[0] = 0x80;
                                    sendbytes2[1] = 0x00;
                                    sendbytes2[2] = 0x00;

                                    try
                                    {
                                        stream.Write(sendbytes2, 0, sendbytes2.Length);
                                        if (logaktiv)
                                        {
                                            Logging(BitConverter.ToString(sendbytes2));
                                        }
                                    }
                                    catch
                                    {
                                        // As with the request write, a reconnect happens only when
                                        // the client reports itself disconnected. The resent
                                        // acknowledgment is not logged.
                                        if (client.Connected)
                                        {
                                            if (logaktiv)
                                            {
                                                Logging("FEHLER obwohl Client aktiv:");
                                            }
                                        }
                                        else
                                        {
                                            if (logaktiv)
                                            {
                                                Logging("FEHLER Client inaktiv - Neuverbindung:");
                                            }
                                            client.Close();
                                            client = new TcpClient(terminalip, terminalport);
                                            stream = client.GetStream();
                                            stream.Write(sendbytes2, 0, sendbytes2.Length);

                                        }
                                    }

                                    // Ends the loop even though the reconnect path may have
                                    // replaced the client.
                                    weiter = false;
                                }
                            }
                        }
                        // The two-second window starting at 80 seconds is where the abort is sent.
                        // The polling loop spins fast enough to land in it, and the timeout flag
                        // keeps it to a single send.
                        if (difference.TotalSeconds > 80 && difference.TotalSeconds < 82)
                        {
                            // Without this guard, every pass through the window would send the
                            // abort again.
                            if (!timeout)
                            {
                                timeout = true;
                                returnmessage = "FEHLER Abbruch durch Kassa(Timeout):";
                                if (logaktiv)
                                {
                                    Logging(returnmessage);
                                }
                                // Three-byte message 06-B0-00, written to the terminal before the
                                // acknowledgment below.
                                byte[] sendbytes2 = new byte[3];
                                sendbytes2[0] = 0x06;
                                sendbytes2[1] = 0xB0;
                                sendbytes2[2] = 0x00;

                                try
                                {
                                    stream.Write(sendbytes2, 0, sendbytes2.Length);
                                    if (logaktiv)
                                    {
                                        Logging(BitConverter.ToString(sendbytes2));
                                    }
                                }
                                catch
                                {
                                    if (client.Connected)
                                    {
                                        if (logaktiv)
                                        {
                                            Logging("FEHLER obwohl Client aktiv:");
                                        }
                                    }
                                    else
                                    {
                                        if (logaktiv)
                                        {
                                            Logging("FEHLER Client inaktiv - Neuverbindung:");
                                        }
                                        client.Close();
                                        client = new TcpClient(terminalip, terminalport);
                                        stream = client.GetStream();
                                        stream.Write(sendbytes2, 0, sendbytes2.Length);

                                    }
                                }

                                // The acknowledgment goes out right after the abort, with the same
                                // reconnect handling. The loop then keeps waiting for the
                                // terminal's reply, usually a 6C error message.
                                sendbytes2 = new byte[3];
                                sendbytes2[0] = 0x80;
                                sendbytes2[1] = 0x00;
                                sendbytes2[2] = 0x00;

                                try
                                {
                                    stream.Write(sendbytes2, 0, sendbytes2.Length);
                                    if (logaktiv)
                                    {
                                        Logging(BitConverter.ToString(sendbytes2));
                                    }
                                }
                                catch
                                {
                                    if (client.Connected)
                                    {
                                        if (logaktiv)
                                        {
                                            Logging("FEHLER obwohl Client aktiv:");
                                        }
                                    }
                                    else
                                    {
                                        if (logaktiv)
                                        {
                                            Logging("FEHLER Client inaktiv - Neuverbindung:");
                                        }
                                        client.Close();
                                        client = new TcpClient(terminalip, terminalport);
                                        stream = client.GetStream();
                                        stream.Write(sendbytes2, 0, sendbytes2.Length);

                                        if (logaktiv)
                                        {
                                            Logging(BitConverter.ToString(sendbytes2));
                                        }

                                    }
                                }
                            }
                        }

                    } while (difference.TotalSeconds < 140 && weiter != false);
                }
                catch (ArgumentNullException err)
                {
                    // These catches turn communication failures into a FEHLER result. Any receipt
                    // already kept is still returned by the code below.
                    returnmessage = "FEHLER: " + err.Message;
                }

                catch (SocketException err)
                {
                    returnmessage = "FEHLER: " + err.Message;

                }
                catch (IOException err)
                {
                    returnmessage = "FEHLER: " + err.Message;
                }
                catch (InvalidOperationException err)
                {
                    // InvalidOperationException comes, for example, from GetStream on a client
                    // that is no longer connected.
                    returnmessage = "FEHLER: " + err.Message;
                }
            }
            else
            {
                // Reached when Verbinden was never called, failed to connect, or was cancelled by
                // Tagesabschluss or Trennen.
                returnmessage = "FEHLER Terminal nicht verbunden!";
            }

            // A kept receipt always takes priority over the status text. An empty receipt means an
            // error, a timeout or a normal completion without a print message.
            if (string.IsNullOrEmpty(kassenbelegtext))
            {
                if (norecipte)
                {
                    returnmessage = "FEHLER Tagesabschluss muss durchgeführt werden!";
                }
                if (logaktiv)
                {
                    Logging(returnmessage);
                }
                return returnmessage;
            }
            else
            {
                if (logaktiv)
                {
                    Logging("ZAHLUNG ENDE");
                }

                // The receipt is returned as the dash-separated hex of the whole chunk read,
                // including its leading bytes, so the caller must decode it.
                return kassenbelegtext;
            }
        }
        /// <summary>
        /// Sends a reversal request for the receipt number and follows the terminal's messages with
        /// the same loop, limits and abort logic as Zahlung. The first four characters of the
        /// number are read as two hex bytes, for example "0042" gives 0x00 and 0x42. This parsing
        /// runs before the connection check and outside any try, so a null, short or non-hex number
        /// throws to the caller even when nothing is connected.
        /// </summary>
        public string Storno(string RecipeNos)
        {

            string returnmessage = "";
            string kassenbelegtext = "";

            bool norecipte = false;

            string belegnrstr1 = "0x" + RecipeNos.Substring(0, 2);
            string belegnrstr2 = "0x" + RecipeNos.Substring(2, 2);
            byte recipteNos1 = Convert.ToByte(belegnrstr1, 16);
            byte recipteNos2 = Convert.ToByte(belegnrstr2, 16);

            if (isconnected)
            {
                try
                {
                    if (logaktiv)
                    {
                        Logging("STORNO BEGINNT");
                    }

                    // Constant header with the password at offsets 3 to 5. The two receipt-number
                    // bytes are appended to make a 9-byte request.
                    byte[] sendbytesstart = new byte[7];
                    sendbytesstart[0] = 0x06;
                    sendbytesstart[1] = 0x30;
                    sendbytesstart[2] = 0x06;
                    sendbytesstart[3] = zvtpassw1;
                    sendbytesstart[4] = zvtpassw2;
                    sendbytesstart[5] = zvtpassw3;
                    sendbytesstart[6] = 0x87;

                    byte[] sendbytes = new byte[2];
                    sendbytes[0] = recipteNos1;
                    sendbytes[1] = recipteNos2;
                    byte[] concatarray = sendbytesstart.Concat(sendbytes).ToArray();

                    stream = client.GetStream();

                    try
                    {
                        stream.Write(concatarray, 0, concatarray.Length);

                        if (logaktiv)
                        {
                            // The password bytes are masked at offsets 3 to 5. The receipt-number
                            // bytes after them stay visible in the log.
                            Logging(MaskedHex(concatarray, 3));
                        }
                    }
                    catch
                    {
                        if (client.Connected)
                        {
                            if (logaktiv)
                            {
                                Logging("FEHLER obwohl Client aktiv:");
                            }
                        }
                        else
                        {
                            if (logaktiv)
                            {
                                Logging("FEHLER Client inaktiv - Neuverbindung:");
                            }
                            client.Close();
                            client = new TcpClient(terminalip, terminalport);
                            stream = client.GetStream();
                            stream.Write(concatarray, 0, concatarray.Length);

                            if (logaktiv)
                            {
                                Logging(MaskedHex(concatarray, 3));
                            }
                        }

                    }
                    // The terminal has 5 seconds to acknowledge the reversal request.
                    DateTime starttime = DateTime.Now;
                    TimeSpan difference;

                    while (!stream.DataAvailable)
                    {
                        difference = DateTime.Now.Subtract(starttime);
                        if (difference.TotalSeconds >= 5)
                            break;
                    }

                    byte[] readbytes = new Byte[128];

                    bool weiter = true;

                    if (stream.DataAvailable && weiter != false)
                    {
                        readbytes = new Byte[128];

                        // Only the 3-byte acknowledgment; a message sent with it is left for the loop.
                        Int32 readcount = stream.Read(readbytes, 0, 3);

                        string rData = BitConverter.ToString(readbytes, 0, readcount);

                        if (logaktiv)
                        {
                            Logging(rData);
                        }
                        // A rejected acknowledgment sets weiter false, so the loop below makes a
                        // single pass without reading.
                        if (rData.Substring(0, 5) != "80-00")
                        {
                            returnmessage = "FEHLER Stornoanforderung fehlerhaft!";
                            weiter = false;
                            if (logaktiv)
                            {
                                Logging(returnmessage);
                            }
                        }




                        if (logaktiv)
                        {
                            Logging(rData);
                        }
                    }
                    else
                    {
                        // Unlike Zahlung, a missing first reply leaves weiter set, so the
                        // loop below still listens for late messages.
                        returnmessage = "FEHLER Keine Daten vorhanden!";
                    }
                    // The 140-second limit and 80-second abort window start here. An intermediate
                    // status restarts them, exactly as in Zahlung.
                    starttime = DateTime.Now;

                    bool timeout = false;
                    norecipte = false;

                    do
                    {
                        difference = DateTime.Now.Subtract(starttime);

                        if (stream.DataAvailable)
                        {
                            if (weiter)
                            {
                                readbytes = new Byte[2048];

                                Int32 readcount = stream.Read(readbytes, 0, readbytes.Length);

                                string rData = BitConverter.ToString(readbytes, 0, readcount);

                                if (logaktiv)
                                {
                                    Logging(rData);
                                }

                                // Message handling matches Zahlung branch for branch. Only the
                                // error acknowledgment below differs in how it handles write
                                // failures.
                                if (rData.Substring(0, 5) == "04-FF")//Zwischenstatus:
                                {
                                    starttime = DateTime.Now;
                                    returnmessage = "FEHLER Zwischenstatus - Bestätigung:";
                                    byte[] sendbytes2 = new byte[3];
                                    sendbytes2[0] = 0x80;
                                    sendbytes2[1] = 0x00;
                                    sendbytes2[2] = 0x00;

                                    stream.Write(sendbytes2, 0, sendbytes2.Length);
                                    if (logaktiv)
                                    {
                                        Logging(BitConverter.ToString(sendbytes2));
                                    }
                                }

                                if (rData.Substring(0, 5) == "04-0F")//Beleg
                                {
                                    returnmessage = "FEHLER Beleg - Bestätigung:";
                                    byte[] sendbytes2 = new byte[3];
                                    sendbytes2[0] = 0x80;
                                    sendbytes2[1] = 0x00;
                                    sendbytes2[2] = 0x00;

                                    stream.Write(sendbytes2, 0, sendbytes2.Length);
                                    if (logaktiv)
                                    {
                                        Logging(BitConverter.ToString(sendbytes2));
                                    }
                                    string responsecode = "";
                                    try
                                    {
                                        responsecode = rData.Substring(9, 5);
                                    }
                                    catch
                                    {
                                        responsecode = "xx-xx";
                                    }

                                    if (responsecode == "27-F0")
                                    {
                                        norecipte = true;
                                        returnmessage = "FEHLER Tagesabschluss durchführen!";
                                        if (logaktiv)
                                        {
                                            Logging(returnmessage);
                                        }
                                    }
                                }
                                // The reversal receipt is kept as hex text and returned unless a
                                // later error message clears it.
                                if (rData.Substring(0, 5) == "06-D3")//Beleg
                                {
                                    returnmessage = "FEHLER Beleg - Druck:";
                                    byte[] sendbytes2 = new byte[3];
                                    sendbytes2[0] = 0x80;
                                    sendbytes2[1] = 0x00;
                                    sendbytes2[2] = 0x00;

                                    stream.Write(sendbytes2, 0, sendbytes2.Length);
                                    kassenbelegtext = rData;
                                    if (logaktiv)
                                    {
                                        Logging(BitConverter.ToString(sendbytes2));
                                    }
                                }
                                if (rData.Substring(0, 5) == "06-0F")//Abschluss
                                {
                                    returnmessage = "FEHLER Bestätigung:";
                                    byte[] sendbytes2 = new byte[3];
                                    sendbytes2[0] = 0x80;
                                    sendbytes2[1] = 0x00;
                                    sendbytes2[2] = 0x00;

                                    stream.Write(sendbytes2, 0, sendbytes2.Length);
                                    if (logaktiv)
                                    {
                                        Logging(BitConverter.ToString(sendbytes2));
                                    }

                                    weiter = false;
                                }
                                // As in Zahlung, the error message is acknowledged with 80-00-00.
                                if (rData.Substring(0, 5) == "06-1E")//Fehlercodes
                                {
                                    // Byte 3 of the error message, taken the same way as in
                                    // Zahlung.
                                    string fehlercode = rData.Substring(9, 2);
                                    switch (fehlercode)
                                    {
                                        case "6C":
                                            returnmessage = "FEHLER Abbruch durch Kunden!";
                                            kassenbelegtext = "";
                                            if (timeout)
                                            {
                                                returnmessage = "FEHLER Abbruch durch Kassatimeout!";
                                            }


                                            break;
                                        case "72":
                                            kassenbelegtext = "";
                                            returnmessage = "FEHLER Chip-Kartenfehler!";
                                            break;
                                        case "78":
                                            kassenbelegtext = "";
                                            returnmessage = "FEHLER Karte Abgelaufen!";
                                            break;
                                        case "C3":
                                            kassenbelegtext = "";
                                            returnmessage = "FEHLER Limit überschritten!";
                                            break;
                                        case "F0":
                                            kassenbelegtext = "";
                                            returnmessage = "FEHLER Tagesabschluss durchführen! (F0)";
                                            break;



                                        default:
                                            kassenbelegtext = "";
                                            returnmessage = "FEHLER Fehlercode: " + fehlercode;
                                            break;
                                    }

                                    if (logaktiv)
                                    {
                                        Logging(returnmessage);
                                    }

                                    // This acknowledgment write has no reconnect fallback. An
                                    // IOException here leaves the loop through the outer catch,
                                    // keeping the status text already set.
                                    byte[] sendbytes2 = new byte[3];
                                    sendbytes2[0] = 0x80;
                                    sendbytes2[1] = 0x00;
                                    sendbytes2[2] = 0x00;

                                    stream.Write(sendbytes2, 0, sendbytes2.Length);
                                    if (logaktiv)
                                    {
                                        Logging(BitConverter.ToString(sendbytes2));
                                    }

                                    weiter = false;
                                }
                            }
                        }

                        // The same one-time abort at 80 to 82 seconds as in Zahlung, followed by
                        // an acknowledgment.
                        if (difference.TotalSeconds > 80 && difference.TotalSeconds < 82)
                        {
                            if (!timeout)
                            {
                                timeout = true;
                                returnmessage = "FEHLER Abbruch durch Kassa(Timeout):";
                                if (logaktiv)
                                {
                                    Logging(returnmessage);
                                }
                                byte[] sendbytes2 = new byte[3];
                                sendbytes2[0] = 0x06;
                                sendbytes2[1] = 0xB0;
                                sendbytes2[2] = 0x00;

                                try
                                {
                                    stream.Write(sendbytes2, 0, sendbytes2.Length);
                                    if (logaktiv)
                                    {
                                        Logging(BitConverter.ToString(sendbytes2));
                                    }
                                }
                                catch
                                {
                                    if (client.Connected)
                                    {
                                        if (logaktiv)
                                        {
                                            Logging("FEHLER obwohl Client aktiv:");
                                        }
                                    }
                                    else
                                    {
                                        if (logaktiv)
                                        {
                                            Logging("FEHLER Client inaktiv - Neuverbindung:");
                                        }
                                        client.Close();
                                        client = new TcpClient(terminalip, terminalport);
                                        stream = client.GetStream();
                                        stream.Write(sendbytes2, 0, sendbytes2.Length);

                                    }
                                }

                                sendbytes2 = new byte[3];
                                sendbytes2[0] = 0x80;
                                sendbytes2[1] = 0x00;
                                sendbytes2[2] = 0x00;

                                try
                                {
                                    stream.Write(sendbytes2, 0, sendbytes2.Length);
                                    if (logaktiv)
                                    {
                                        Logging(BitConverter.ToString(sendbytes2));
                                    }
                                }
                                catch
                                {
                                    if (client.Connected)
                                    {
                                        if (logaktiv)
                                        {
                                            Logging("FEHLER obwohl Client aktiv:");
                                        }
                                    }
                                    else
                                    {
                                        if (logaktiv)
                                        {
                                            Logging("FEHLER Client inaktiv - Neuverbindung:");
                                        }
                                        client.Close();
                                        client = new TcpClient(terminalip, terminalport);
                                        stream = client.GetStream();
                                        stream.Write(sendbytes2, 0, sendbytes2.Length);

                                        if (logaktiv)
                                        {
                                            Logging(BitConverter.ToString(sendbytes2));
                                        }

                                    }
                                }
                            }
                        }

                    } while (difference.TotalSeconds < 140 && weiter != false);
                }
                catch (ArgumentNullException err)
                {
                    returnmessage = "FEHLER: " + err.Message;

                }
                catch (SocketException err)
                {
                    returnmessage = "FEHLER: " + err.Message;

                }
                catch (IOException err)
                {
                    returnmessage = "FEHLER: " + err.Message;
                }
                catch (InvalidOperationException err)
                {
                    returnmessage = "FEHLER: " + err.Message;
                }
            }
            else
            {
                // Reached when Verbinden was never called, failed, or was cancelled by
                // Tagesabschluss or Trennen.
                returnmessage = "FEHLER Terminal nicht verbunden!";
            }

            // The result follows the same rule as in Zahlung: a kept receipt wins, otherwise the
            // status text is returned, replaced by the end-of-day message when the 27-F0 flag was
            // set.
            if (string.IsNullOrEmpty(kassenbelegtext))
            {
                if (norecipte)
                {
                    returnmessage = "FEHLER Tagesabschluss muss durchgeführt werden!";
                }
                if (logaktiv)
                {
                    Logging(returnmessage);
                }
                return returnmessage;
            }
            else
            {
                if (logaktiv)
                {
                    Logging("STORNO ENDE");
                }

                return kassenbelegtext;
            }

        }

        /// <summary>
        /// Requests the end-of-day close and acknowledges every message read until a completion
        /// message arrives or 40 seconds pass, with no restart of the timer. A receipt or a
        /// software-update notice sets isconnected false, so Verbinden must run again afterwards.
        /// Every exception is caught and turned into a FEHLER text.
        /// </summary>
        public string Tagesabschluss()
        {

            string returnmessage = "";
            string kassenbelegtext = "";

            if (isconnected)
            {
                if (logaktiv)
                {
                    Logging("TAGESABSCHLUSS BEGINN");
                }

                // Six-byte request: a constant three-byte header followed by the password bytes.
                byte[] sendbytes = new byte[6];
                sendbytes[0] = 0x06;
                sendbytes[1] = 0x50;
                sendbytes[2] = 0x03;
                sendbytes[3] = zvtpassw1;
                sendbytes[4] = zvtpassw2;
                sendbytes[5] = zvtpassw3;

                // The stream field is used as Verbinden or an earlier call left it, with no
                // GetStream call and no reconnect fallback.
                try
                {
                    // Send the message to the connected TcpServer. 
                    stream.Write(sendbytes, 0, sendbytes.Length);

                    if (logaktiv)
                    {
                        Logging(MaskedHex(sendbytes, 3));
                    }

                    // Status texts stay FEHLER-prefixed throughout. The caller receives one of
                    // them only when no receipt was kept.
                    returnmessage = "FEHLER Tagesabschluss beginnt";
                    DateTime starttime = DateTime.Now;

                    TimeSpan difference;

                    byte[] readbytes = new Byte[256];

                    bool weiter = true;

                    // Unlike Zahlung, there is no first three-byte acknowledgment read. The
                    // terminal's acknowledgment is read in the loop like any other message, and it
                    // is acknowledged as well.
                    do
                    {
                        difference = DateTime.Now.Subtract(starttime);

                        if (stream.DataAvailable)
                        {
                            if (weiter)
                            {
                                readbytes = new Byte[2048];

                                Int32 readcount = stream.Read(readbytes, 0, readbytes.Length);

                                string rData = BitConverter.ToString(readbytes, 0, readcount);
                                if (logaktiv)
                                {
                                    Logging(rData);
                                }

                                // Any message read counts as progress and overwrites the earlier
                                // status text.
                                returnmessage = "FEHLER Tagesabschluss läuft";
                                // Receiving the receipt clears isconnected immediately. Later
                                // calls are then refused until Verbinden runs again, while this
                                // loop keeps going because it only tests weiter.
                                if (rData.Substring(0, 5) == "06-D3")//Beleg
                                {
                                    kassenbelegtext = rData;
                                    isconnected = false;
                                    if (logaktiv)
                                    {
                                        Logging("TAGESABSCHLUSS - BELEGTEXT ERHALTEN");
                                    }
                                }
                                // Characters 12 and 13 are byte 4. A 06-0F message shorter than 5
                                // bytes carries no update flag. The check runs before the generic
                                // 06-0F check, but both run on the same message.
                                if (rData.Substring(0, 5) == "06-0F"  && rData.Length >= 14 && rData.Substring(12,2) == "E0")//Software Update
                                {                                    
                                    isconnected = false;
                                    softwareupdate = true;
                                    if (logaktiv)
                                    {
                                        Logging("SOFTWAREUPDATE LÄUFT - KASSA TRENNT VERBINDUNG");
                                    }                                    
                                }
                                // A completion ends the loop, whether or not the update check
                                // above also matched the same message.
                                if (rData.Substring(0, 5) == "06-0F")//Abschluss
                                {
                                    weiter = false;
                                    if (logaktiv)
                                    {
                                        Logging("TAGESABSCHLUSS - ENDE");
                                    }
                                }

                                // Every message read while weiter is set is acknowledged,
                                // including the completion that ends the loop.
                                byte[] sendbytes2 = new byte[3];
                                sendbytes2[0] = 0x80;
                                sendbytes2[1] = 0x00;
                                sendbytes2[2] = 0x00;

                                stream.Write(sendbytes2, 0, sendbytes2.Length);
                                if (logaktiv)
                                {
                                    Logging(BitConverter.ToString(sendbytes2));
                                }
                            }
                        }

                    } while (difference.TotalSeconds < 40 && weiter != false);
                }
                catch (Exception err)
                {
                    // Catching Exception here also covers a short read making Substring throw, so
                    // this method always returns a string instead of throwing.
                    returnmessage = "FEHLER bei Tagesabschluss: " + err.Message;
                }
            }
            else
            {
                returnmessage = "FEHLER Terminal nicht verbunden!";
            }

            // A kept receipt is returned in place of the status text, as in the other operations.
            if (string.IsNullOrEmpty(kassenbelegtext))
            {
                if (logaktiv)
                {
                    Logging(returnmessage);
                }
                return returnmessage;
            }
            else
            {
                if (logaktiv)
                {
                    Logging("TAGESABSCHLUSS ENDE");
                }

                return kassenbelegtext;
            }
        }
        /// <summary>
        /// Asks the terminal to repeat its last receipt and returns that receipt as hex text. If no
        /// receipt arrives, it returns a FEHLER status. Messages are read and acknowledged until a
        /// completion arrives or 20 seconds pass since the request, with no timer restart. Unlike
        /// Tagesabschluss, it leaves isconnected unchanged.
        /// </summary>
        public string Belegwiederholung()
        {
            string returnmessage = "";
            string kassenbelegtext = "";

            if (isconnected)
            {
                if (logaktiv)
                {
                    Logging("BELEGWIEDERHOLUNG BEGINN");
                }

                // Six-byte request: a constant header with the password at offsets 3 to 5, the
                // same layout as Tagesabschluss.
                byte[] sendbytes = new byte[6];
                sendbytes[0] = 0x06;
                sendbytes[1] = 0x20;
                sendbytes[2] = 0x03;
                sendbytes[3] = zvtpassw1;
                sendbytes[4] = zvtpassw2;
                sendbytes[5] = zvtpassw3;

                try
                {                    
                    // Send the message to the connected TcpServer. 
                    stream.Write(sendbytes, 0, sendbytes.Length);

                    if (logaktiv)
                    {
                        Logging(MaskedHex(sendbytes, 3));
                    }

                    returnmessage = "FEHLER Belegwiederholung beginnt";
                    DateTime starttime = DateTime.Now;

                    TimeSpan difference;

                    byte[] readbytes = new Byte[256];

                    bool weiter = true;

                    // The loop runs for a fixed 20 seconds from the send. Nothing in it restarts
                    // the timer.
                    do
                    {
                        difference = DateTime.Now.Subtract(starttime);

                        if (stream.DataAvailable)
                        {
                            if (weiter)
                            {
                                readbytes = new Byte[2048];

                                Int32 readcount = stream.Read(readbytes, 0, readbytes.Length);

                                string rData = BitConverter.ToString(readbytes, 0, readcount);
                                if (logaktiv)
                                {
                                    Logging(rData);
                                }

                                returnmessage = "FEHLER Belegwiederholung läuft";
                                // Each receipt message replaces the kept text, so the last one
                                // received is what gets returned.
                                if (rData.Substring(0, 5) == "06-D3")//Beleg
                                {
                                    returnmessage = "FEHLER Beleg - Druck:";                                    
                                    kassenbelegtext = rData;
                                }
                                // Completion ends the loop. The status text applies only if no
                                // receipt arrived before it.
                                if (rData.Substring(0, 5) == "06-0F")//Abschluss
                                {
                                    returnmessage = "FEHLER Belegwiederholung fertig";                                    
                                    weiter = false;
                                }

                                // Each message read is acknowledged, as in Tagesabschluss.
                                byte[] sendbytes2 = new byte[3];
                                sendbytes2[0] = 0x80;
                                sendbytes2[1] = 0x00;
                                sendbytes2[2] = 0x00;

                                stream.Write(sendbytes2, 0, sendbytes2.Length);
                                if (logaktiv)
                                {
                                    Logging(BitConverter.ToString(sendbytes2));
                                }
                            }
                        }

                    } while (difference.TotalSeconds < 20 && weiter != false);
                }
                catch (Exception err)
                {
                    // Catching every exception means a failed write or a short message gives a
                    // FEHLER text, not an exception.
                    returnmessage = "FEHLER bei Belegwiederholung: " + err.Message;
                }
            }
            else
            {
                returnmessage = "FEHLER Terminal nicht verbunden!";
            }

            // Any kept receipt wins over the status text.
            if (string.IsNullOrEmpty(kassenbelegtext))
            {
                if (logaktiv)
                {
                    Logging(returnmessage);
                }
                return returnmessage;
            }
            else
            {
                if (logaktiv)
                {
                    Logging("BELEGWIEDERHOLUNG ENDE");
                }

                return kassenbelegtext;
            }
        }
        /// <summary>
        /// Sends a three-byte log-off message and closes the stream and client. It returns the same
        /// fixed text whether or not anything was sent or closed. When isconnected is already
        /// false, nothing is sent or closed, even if a socket from an earlier connect is still
        /// open.
        /// </summary>
        public string Trennen()
        {

            if (isconnected)
            {
                if (logaktiv)
                {
                    Logging("TERMINAL WIRD GETRENNT");
                }

                // Cleared before the send, so the object counts as disconnected even if every step
                // below fails.
                isconnected = false;

                byte[] sendbytes = new byte[3];
                sendbytes[0] = 0x06;
                sendbytes[1] = 0x02;
                sendbytes[2] = 0x00;

                try
                {
                    // GetStream is called again so the write uses the current client, which may
                    // have been replaced by a reconnect in another method.
                    stream = client.GetStream();
                    stream.Write(sendbytes, 0, sendbytes.Length);

                    if (logaktiv)
                    {
                        Logging(BitConverter.ToString(sendbytes));
                    }
                }
                catch
                {
                    // A client that still reports connected after a failed write is left as is and
                    // closed below.
                    if (client.Connected)
                    {
                        if (logaktiv)
                        {
                            Logging("FEHLER obwohl Client aktiv:");
                        }
                    }
                    else
                    {
                        if (logaktiv)
                        {
                            Logging("FEHLER Client inaktiv - Neuverbindung:");
                        }
                        // A reconnect here serves only to send the log-off message, and that
                        // connection is then closed just below. When the terminal is gone, there
                        // is nothing left to log off from.
                        client.Close();
                        try
                        {
                            // Unlike the reconnects in the other methods, this one is wrapped in
                            // its own try, so an unreachable terminal cannot make Trennen throw.
                            client = new TcpClient(terminalip, terminalport);
                            stream = client.GetStream();
                            stream.Write(sendbytes, 0, sendbytes.Length);

                            if (logaktiv)
                            {
                                Logging(BitConverter.ToString(sendbytes));
                            }
                        }
                        catch
                        {

                        }
                    }

                }

                // Closing both stream and client releases the socket. Errors are ignored because
                // the object is already marked as disconnected.
                try
                {
                    stream.Close();

                    client.Close();



                }
                catch
                {

                }

            }
            // The fixed text lets COM callers treat the result uniformly. It does not report
            // whether the log-off message was actually delivered.
            return "Terminal getrennt";
        }

        /// <summary>
        /// Appends one timestamped line per call when logaktiv is set. Any file error is swallowed,
        /// so logging never interrupts the terminal dialog.
        /// </summary>
        public void Logging(string loggingtext)
        {
            if (logaktiv)
            {
                DateTime now = System.DateTime.Now;
                string sTimeLine;
                // The timestamp has only the time of day, so lines from different days in the same
                // file can only be told apart by their order.
                sTimeLine = now.ToString("HH:mm:ss") + "- ";
                try
                {
                    // The relative file name resolves against the process's current working
                    // directory. File.AppendAllText creates the file if needed and opens and
                    // closes it on each call.
                    System.IO.File.AppendAllText("CC_LOGGING.TXT", sTimeLine + loggingtext + System.Environment.NewLine);
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// Turns bytes into the same dash-separated hex as BitConverter.ToString, but replaces the
        /// three pairs starting at passwordOffset with "**". For example, AA-BB-CC-01-02-03 with
        /// offset 3 becomes AA-BB-CC-**-**-**.
        /// </summary>
        static private string MaskedHex(byte[] data, int passwordOffset)
        {
            string[] parts = BitConverter.ToString(data).Split('-');
            // The second bound stops the loop at the end of the array. A message shorter than
            // offset plus three therefore masks only the pairs it has.
            for (int i = passwordOffset; i < passwordOffset + 3 && i < parts.Length; i++)
            {
                parts[i] = "**";
            }
            return string.Join("-", parts);
        }

        /// <summary>
        /// Encodes an amount as 12 packed BCD digits of cents, most significant byte first, in the
        /// six bytes the payment request appends.
        /// </summary>
        static private byte[] DecimalToBcd(decimal value)
        {
            // Midpoint values round away from zero before scaling to cents. For example, 12.345
            // becomes 12.35, which gives 1235. The conversion to int throws OverflowException for
            // amounts whose cent count exceeds int's range.
            int cent = (int)(decimal.Round(value, 2, MidpointRounding.AwayFromZero)
                            * 100);

            // Six bytes hold 12 digits. An int never has more than 10 digits, so the top byte
            // stays zero for every value that converts without error.
            byte[] data = new byte[6];

            for (int i = 0; i < data.Length; i++)
            {
                // Each pass takes the two lowest decimal digits. The lower digit goes in the low
                // nibble, the next in the high nibble. For 1235, byte 0 becomes 0x35 and byte 1
                // becomes 0x12, and the remaining bytes stay 0x00.
                data[i] = (byte)(cent % 10);
                cent /= 10;
                data[i] |= (byte)((cent % 10) << 4);
                cent /= 10;
            }

            // The bytes were filled least significant first, so reversing gives 00-00-00-00-12-35
            // for 12.35.
            return data.Reverse().ToArray();
        }

    }
}
