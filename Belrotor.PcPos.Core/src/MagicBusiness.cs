/*
 * Drives a card terminal over a serial port: each public request opens the port, frames and writes
 * one message, then arms a timer and waits for a single reply frame. Replies arrive through
 * port_DataReceived, which gathers bytes in GlobalBuff until a whole frame is present, checks its
 * LRC, cuts fixed-width fields into a PCPOSEventArg and closes the port. If no frame completes in
 * time, OnTimedEvent closes the port instead and reports PosRes "99". Both paths store their
 * result in SynchSendTransResult, set a flag and raise Data_Received. The Synch methods spin on
 * those flags and return PosRes as a number, while the other public methods return right after
 * sending. While a reply is pending the port stays open, so a second request gets -81 from
 * OpenPort.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Timers;
using Newtonsoft.Json;
using Belrotor.PcPos.Core.Common;
using Belrotor.PcPos.Core.Models;
using Belrotor.PcPos.Core.Models.Configurations;

namespace Belrotor.PcPos.Core
{
    /// <summary>
    /// One SerialPort and one reply buffer per instance; public methods return 0 after a successful
    /// send or a negative code for a local failure, and the Synch variants may instead return the
    /// terminal's PosRes as a number.
    /// </summary>
    internal class MagicBusiness
    {
        /// <summary>
        /// Raised with the parsed reply, with an LRC or exception result (PosRes "98"), or with a
        /// timeout result (PosRes "99"); it runs on the serial port's or the timer's callback
        /// thread, not on the caller's thread.
        /// </summary>
        public event EventHandler<PCPOSEventArg> Data_Received;

        /// <summary>
        /// Reused across requests: OpenPort reconfigures it each time, and the reply, error and
        /// timeout paths close it again.
        /// </summary>
        SerialPort comport = new SerialPort();
        /// <summary>
        /// Collects one reply frame across several DataReceived callbacks; a reply longer than 255
        /// bytes makes Buffer.BlockCopy throw, and it is then reported as PosRes "98".
        /// </summary>
        private byte[] GlobalBuff = new byte[255];
        /// <summary>
        /// Count of reply bytes held so far, which is also the offset for the next copy;
        /// SendMsgtoPos sets it back to 0 before each send.
        /// </summary>
        private int GlobalBuffLen = 0;
        /// <summary>
        /// The Curr_* fields keep the current request's values so that timeout and error results
        /// can echo them; a blank Amount in a parsed reply is also filled from Curr_Amount.
        /// </summary>
        private string Curr_Amount;
        private string Curr_BillNo;
        private string Curr_MerchantNo;
        private string Curr_TerminalNo;
        /// <summary>
        /// port_DataReceived sets Synch_DataRcv_Flag and OnTimedEvent sets Synch_Timeout_Flag; the
        /// Synch methods clear both and then poll them, so each path stores its result before
        /// setting its flag.
        /// </summary>
        private bool Synch_DataRcv_Flag;
        private bool Synch_Timeout_Flag;
        /// <summary>
        /// Latest reply or timeout result; it is replaced with a new object rather than edited, and
        /// the Synch methods copy it field by field before returning it.
        /// </summary>
        private PCPOSEventArg SynchSendTransResult = new PCPOSEventArg();
        //--------------------------------------------------------
        private static System.Timers.Timer aTimer;

        //--------------------------------------------------------
        private string ByteArrayToDecimalString(byte[] data)
        {
            // Writes each byte in base 10, zero-padded to two digits and then space-padded to
            // three characters, so {5, 200} becomes "05 200"; three-digit values get no trailing
            // space.
            StringBuilder sb = new StringBuilder(data.Length * 3);
            foreach (byte b in data)
            {
                sb.Append(Convert.ToString(b, 10).PadLeft(2, '0').PadRight(3, ' '));
            }
            return sb.ToString().ToUpper();
        }

        //--------------------------------------------------------
        private string ByteArrayToHexString(byte[] data)
        {
            // Same layout in base 16. Convert.ToString gives lowercase digits, which ToUpper turns
            // into capitals, so {10, 255} becomes "0A FF ".
            StringBuilder sb = new StringBuilder(data.Length * 3);
            foreach (byte b in data)
            {
                sb.Append(Convert.ToString(b, 16).PadLeft(2, '0').PadRight(3, ' '));
            }
            return sb.ToString().ToUpper();
        }

        //--------------------------------------------------------
        private char calculate_lrc(string str)
        {
            // XORs the character codes of the string, then XORs in 3, the code of the character
            // the frame places right after the message; the leading character 2 is not included.
            // For "AB", 65 ^ 66 = 3 and 3 ^ 3 = 0, giving character 0. Sender and receiver both
            // run it over the three-digit length field plus the body.
            int lrc = 0;

            for (int i = 0; i <= str.Length - 1; i++)
            {
                lrc ^= str[i];
            }
            lrc ^= 3;
            return Convert.ToChar(lrc);
        }

        //---------------------------------------------------------
        //---------------------------------------------------------

        public int GetBalance(string ComportName, string TerminalNo, string MerchantNo, int Timeout)
        {
            // A balance request fills the bill, amount, date and time slots with zero
            // placeholders.
            string BillNo = "0";
            string Amount = "0";
            int RetCode = OpenPort(ComportName.Trim());
            // A send that fails closes the port it opened, so the next request can open it.
            if (RetCode == 0 && (RetCode = SendMsgtoPos(MagicConsts.PCPOS_GET_BALANCE_TRCOD, TerminalNo, MerchantNo, BillNo, Amount, "00000000", "000000")) != 0)
                comport.Close();
            // These are recorded whatever the send returned, for OnTimedEvent and
            // port_DataReceived to echo back.
            Curr_TerminalNo = TerminalNo;
            Curr_MerchantNo = MerchantNo;
            Curr_BillNo = BillNo;
            Curr_Amount = Amount;
            if (RetCode == 0)
            {
                // Each request gets a new timer, stored in the static field, whose Elapsed handler
                // reports a timeout unless port_DataReceived disables it first. Timeout is in
                // milliseconds and must be above zero, because the Interval setter rejects zero or
                // negative values.
                aTimer = new System.Timers.Timer();
                aTimer.Elapsed += this.OnTimedEvent;
                aTimer.Interval = Timeout;
                aTimer.Enabled = true;
            }
            return RetCode;
        }
        public int GetBalanceSynch(string ComportName, string TerminalNo, string MerchantNo, int Timeout, ref PCPOSEventArg SendTransResult)
        {
            string BillNo = "0";
            string Amount = "0";
            // The flags are cleared before sending, so a flag left over from an earlier request
            // cannot end the wait below at once.
            Synch_DataRcv_Flag = false;
            Synch_Timeout_Flag = false;
            // The caller's result starts as an echo of the request with empty response fields, and
            // it keeps that value when opening or sending fails.
            PCPOSEventArg pcposeventarg = new PCPOSEventArg() { TerminalNo = TerminalNo, MerchantNo = MerchantNo, BillNo = "", Amount = "", SwitchDate = "", SwitchTime = "", PosRes = "", SwitchRes = "", TraceNo = "", RefNo = "", CardNo = "", TransCode = MagicConsts.PCPOS_TRANS_TRCOD };
            SendTransResult = pcposeventarg;
            int RetCode = OpenPort(ComportName.Trim());
            if (RetCode == 0 && (RetCode = SendMsgtoPos(MagicConsts.PCPOS_GET_BALANCE_TRCOD, TerminalNo, MerchantNo, BillNo, Amount, "00000000", "000000")) != 0)
                comport.Close();
            Curr_TerminalNo = TerminalNo;
            Curr_MerchantNo = MerchantNo;
            Curr_BillNo = BillNo;
            Curr_Amount = Amount;
            if (RetCode == 0)
            {
                aTimer = new System.Timers.Timer();
                aTimer.Elapsed += this.OnTimedEvent;
                aTimer.Interval = Timeout;
                aTimer.Enabled = true;
                // Busy-waits, yielding with Sleep(0), until one of the two flags is set; the
                // method has no limit of its own and relies on the timer armed above.
                do
                {
                    Thread.Sleep(0);
                }
                while (Synch_DataRcv_Flag == false && Synch_Timeout_Flag == false);
                // The shared result is copied into a new object, so the caller holds an object
                // that no other code refers to.
                PCPOSEventArg pcposeventarg1 = new PCPOSEventArg() { TerminalNo = SynchSendTransResult.TerminalNo, MerchantNo = SynchSendTransResult.MerchantNo, BillNo = SynchSendTransResult.BillNo, Amount = SynchSendTransResult.Amount, SwitchDate = SynchSendTransResult.SwitchDate, SwitchTime = SynchSendTransResult.SwitchTime, PosRes = SynchSendTransResult.PosRes, SwitchRes = SynchSendTransResult.SwitchRes, TraceNo = SynchSendTransResult.TraceNo, RefNo = SynchSendTransResult.RefNo, CardNo = SynchSendTransResult.CardNo, TransCode = SynchSendTransResult.TransCode };
                SendTransResult = pcposeventarg1;
                // The response code becomes the return value: "00" gives 0, a timeout gives 99,
                // and an LRC or parse failure gives 98. An empty PosRes leaves RetCode at 0.
                if (SynchSendTransResult.PosRes.Length > 0)
                    RetCode = Convert.ToInt32(SynchSendTransResult.PosRes.Trim());
            }
            return RetCode;
        }
        //---------------------------------------------------------------------------------
        public int InquiryByBillNo(string ComportName, string TerminalNo, string MerchantNo, string BillNo, string Amount, string TransDate, int Timeout)
        {
            int RetCode = OpenPort(ComportName.Trim());
            if (RetCode == 0 && (RetCode = SendMsgtoPos(MagicConsts.PCPOS_QUERY_FISHNO_TRCOD, TerminalNo, MerchantNo, BillNo, Amount, TransDate, "000000")) != 0)
                comport.Close();
            Curr_TerminalNo = TerminalNo;
            Curr_MerchantNo = MerchantNo;
            Curr_BillNo = BillNo;
            Curr_Amount = Amount;
            if (RetCode == 0)
            {
                aTimer = new System.Timers.Timer();
                aTimer.Elapsed += this.OnTimedEvent;
                aTimer.Interval = 5000;
                aTimer.Enabled = true;
            }
            return RetCode;
        }
        public int InquiryByBillNoSynch(string ComportName, string TerminalNo, string MerchantNo, string BillNo, string Amount, string TransDate, int Timeout, ref PCPOSEventArg SendTransResult)
        {
            Synch_DataRcv_Flag = false;
            Synch_Timeout_Flag = false;
            PCPOSEventArg pcposeventarg = new PCPOSEventArg() { TerminalNo = TerminalNo, MerchantNo = MerchantNo, BillNo = BillNo, Amount = Amount, SwitchDate = TransDate, SwitchTime = "", PosRes = "", SwitchRes = "", TraceNo = "", RefNo = "", CardNo = "", TransCode = MagicConsts.PCPOS_TRANS_TRCOD };
            SendTransResult = pcposeventarg;
            int RetCode = OpenPort(ComportName.Trim());
            if (RetCode == 0 && (RetCode = SendMsgtoPos(MagicConsts.PCPOS_QUERY_FISHNO_TRCOD, TerminalNo, MerchantNo, BillNo, Amount, TransDate, "000000")) != 0)
                comport.Close();
            Curr_TerminalNo = TerminalNo;
            Curr_MerchantNo = MerchantNo;
            Curr_BillNo = BillNo;
            Curr_Amount = Amount;
            if (RetCode == 0)
            {
                aTimer = new System.Timers.Timer();
                aTimer.Elapsed += this.OnTimedEvent;
                aTimer.Interval = 5000;
                aTimer.Enabled = true;
                do
                {
                    Thread.Sleep(0);
                }
                while (Synch_DataRcv_Flag == false && Synch_Timeout_Flag == false);
                PCPOSEventArg pcposeventarg1 = new PCPOSEventArg() { TerminalNo = SynchSendTransResult.TerminalNo, MerchantNo = SynchSendTransResult.MerchantNo, BillNo = SynchSendTransResult.BillNo, Amount = SynchSendTransResult.Amount, SwitchDate = SynchSendTransResult.SwitchDate, SwitchTime = SynchSendTransResult.SwitchTime, PosRes = SynchSendTransResult.PosRes, SwitchRes = SynchSendTransResult.SwitchRes, TraceNo = SynchSendTransResult.TraceNo, RefNo = SynchSendTransResult.RefNo, CardNo = SynchSendTransResult.CardNo, TransCode = SynchSendTransResult.TransCode };
                SendTransResult = pcposeventarg1;
                if (SynchSendTransResult.PosRes.Length > 0)
                    RetCode = Convert.ToInt32(SynchSendTransResult.PosRes.Trim());
            }
            return RetCode;

        }
        //----------------------------------------------------------------------------------
        public int InquiryByRefNo(string ComportName, string TerminalNo, string MerchantNo, string RefNo, int Timeout)
        {
            // The reference number goes in the bill-number slot, so SendMsgtoPos applies the
            // bill-number length and character checks to it.
            int RetCode = OpenPort(ComportName.Trim());
            if (RetCode == 0 && (RetCode = SendMsgtoPos(MagicConsts.PCPOS_QUERY_REFNO_TRCOD, TerminalNo, MerchantNo, RefNo, "0", "00000000", "000000")) != 0)
                comport.Close();
            Curr_TerminalNo = TerminalNo;
            Curr_MerchantNo = MerchantNo;
            Curr_BillNo = "0";
            Curr_Amount = "0";
            if (RetCode == 0)
            {
                aTimer = new System.Timers.Timer();
                aTimer.Elapsed += this.OnTimedEvent;
                aTimer.Interval = Timeout;
                aTimer.Enabled = true;
            }
            return RetCode;
        }
        public int InquiryByRefNoSynch(string ComportName, string TerminalNo, string MerchantNo, string RefNo, int Timeout, ref PCPOSEventArg SendTransResult)
        {
            Synch_DataRcv_Flag = false;
            Synch_Timeout_Flag = false;
            // This initial result does not echo the reference number; RefNo stays empty unless a
            // reply fills it.
            PCPOSEventArg pcposeventarg = new PCPOSEventArg() { TerminalNo = TerminalNo, MerchantNo = MerchantNo, BillNo = "", Amount = "", SwitchDate = "", SwitchTime = "", PosRes = "", SwitchRes = "", TraceNo = "", RefNo = "", CardNo = "", TransCode = MagicConsts.PCPOS_TRANS_TRCOD };
            SendTransResult = pcposeventarg;
            int RetCode = OpenPort(ComportName.Trim());
            if (RetCode == 0 && (RetCode = SendMsgtoPos(MagicConsts.PCPOS_QUERY_REFNO_TRCOD, TerminalNo, MerchantNo, RefNo, "0", "00000000", "000000")) != 0)
                comport.Close();
            Curr_TerminalNo = TerminalNo;
            Curr_MerchantNo = MerchantNo;
            Curr_BillNo = "0";
            Curr_Amount = "0";
            if (RetCode == 0)
            {
                aTimer = new System.Timers.Timer();
                aTimer.Elapsed += this.OnTimedEvent;
                aTimer.Interval = Timeout;
                aTimer.Enabled = true;
                do
                {
                    Thread.Sleep(0);
                }
                while (Synch_DataRcv_Flag == false && Synch_Timeout_Flag == false);
                PCPOSEventArg pcposeventarg1 = new PCPOSEventArg() { TerminalNo = SynchSendTransResult.TerminalNo, MerchantNo = SynchSendTransResult.MerchantNo, BillNo = SynchSendTransResult.BillNo, Amount = SynchSendTransResult.Amount, SwitchDate = SynchSendTransResult.SwitchDate, SwitchTime = SynchSendTransResult.SwitchTime, PosRes = SynchSendTransResult.PosRes, SwitchRes = SynchSendTransResult.SwitchRes, TraceNo = SynchSendTransResult.TraceNo, RefNo = SynchSendTransResult.RefNo, CardNo = SynchSendTransResult.CardNo, TransCode = SynchSendTransResult.TransCode };
                SendTransResult = pcposeventarg1;
                if (SynchSendTransResult.PosRes.Length > 0)
                    RetCode = Convert.ToInt32(SynchSendTransResult.PosRes.Trim());
            }
            return RetCode;
        }

        //---------------------------------------------------------
        public bool is_Numeric(string str_val)
        {
            // Returns true as soon as char.IsNumber accepts any character, so "a1" gives true
            // while "abc" and an empty string give false.
            char[] charArr = str_val.ToCharArray();

            for (int i = 0; i <= charArr.Length - 1; i++)
            {
                if ((char.IsNumber(charArr[i])))
                    return true;
            }
            return false;
        }
        //----------------------------------------------------
        private void logrcvbuff(int buff_size, string rcv_buff)
        {
            try
            {
                // The relative path puts the log in the process's current directory, and a new
                // file gets a two-line header first.
                string fpath = "ZALBENOR.log";
                if (!File.Exists(fpath))
                {
                    using (StreamWriter sw = File.CreateText(fpath))
                    {
                        sw.WriteLine("ZALBENOR LOG");
                        sw.WriteLine("--------------");
                    }
                }
                using (StreamWriter sw = File.AppendText(fpath))
                {
                    // The short date in the current culture is followed by a zero-padded hour,
                    // minute and second, so 9:05:07 is written as "09:05:07".
                    string logStr = DateTime.Now.ToShortDateString() + ' ' + DateTime.Now.Hour.ToString().PadLeft(2, '0') + ':' + DateTime.Now.Minute.ToString().PadLeft(2, '0') + ':' + DateTime.Now.Second.ToString().PadLeft(2, '0');
                    sw.WriteLine(logStr + ' ' + "sizeof=" + buff_size + " >> " + rcv_buff);
                }
            }
            catch (Exception ex)
            {
                // Logging failures only go to Logger, so a locked or unwritable log file does not
                // stop reply handling.
                Logger.Error(ex);
            }

        }
        //-------------------------------------------------------------------------------------------

        private void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            // The timer is disabled first because System.Timers.Timer repeats by default; this
            // makes the timeout fire once.
            aTimer.Enabled = false;
            // The timeout result echoes the request from the Curr_* fields, with PosRes "99" and
            // zero-filled date, time, trace, reference and card fields.
            PCPOSEventArg pcposresult = new PCPOSEventArg() { PosRes = "99", SwitchRes = "01", TerminalNo = Curr_TerminalNo, MerchantNo = Curr_MerchantNo, BillNo = Curr_BillNo, SwitchDate = "00000000", SwitchTime = "000000", TraceNo = "000000", RefNo = "000000000000", CardNo = "0000000000000000", Amount = Curr_Amount };
            PCPOSEventArg pcposresult1 = new PCPOSEventArg() { TerminalNo = pcposresult.TerminalNo, MerchantNo = pcposresult.MerchantNo, BillNo = pcposresult.BillNo, Amount = pcposresult.Amount, SwitchDate = pcposresult.SwitchDate, SwitchTime = pcposresult.SwitchTime, PosRes = pcposresult.PosRes, SwitchRes = pcposresult.SwitchRes, TraceNo = pcposresult.TraceNo, RefNo = pcposresult.RefNo, CardNo = pcposresult.CardNo, TransCode = pcposresult.TransCode };
            // The copy is stored before Synch_Timeout_Flag is set, so a Synch method that wakes on
            // the flag reads this result.
            SynchSendTransResult = pcposresult1;
            Synch_Timeout_Flag = true;
            // Closing the port lets the next OpenPort succeed instead of returning -81; discard or
            // close errors are logged, and the event is still raised.
            if (comport.IsOpen)
            {
                try
                {
                    comport.DiscardInBuffer();
                    comport.DiscardOutBuffer();
                    comport.Close();
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
            }

            if (Data_Received != null)
            {
                try
                {
                    Data_Received(this, pcposresult);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
            }
        }
        //-----------------------------------------------------------------------
        private int OpenPort(string ComPortName)
        {
            // Returns -82 for an empty name, -81 if the port is already open, 0 once it is opened,
            // and -84 for any exception.
            if (ComPortName == "")
            {
                return -82;
            }

            try
            {
                comport.BaudRate = 9600;
                comport.Parity = Parity.None;
                comport.DataBits = 8;
                comport.StopBits = StopBits.One;
                // PortName is assigned only when it differs, ignoring case; SerialPort rejects a
                // name change while the port is open, which would land in the catch and return
                // -84.
                if (!comport.PortName.Equals(ComPortName, StringComparison.InvariantCultureIgnoreCase))
                    comport.PortName = ComPortName;
                // An already open port is not reused: nothing is sent and the caller gets -81.
                if (comport.IsOpen)
                    return -81;
                comport.Open();
                return 0;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);

            }
            return -84;

        }
        private int OpenPort2(string ComPortName)
        {
            // Checks IsOpen before it touches any setting, and maps Open's exception types to
            // separate codes: -83 for access denied, -84 for I/O, -85 for a bad argument and -86
            // for anything else.
            int RetCode;
            RetCode = -81;

            if (ComPortName == "")
            {
                return -82;
            }

            if (comport.IsOpen)
            {
                return RetCode = -81;
            }
            comport.BaudRate = 9600;
            comport.Parity = Parity.None;
            comport.DataBits = 8;
            comport.StopBits = StopBits.One;
            comport.PortName = ComPortName;
            try
            {
                comport.Open();
                RetCode = 0;
            }
            catch (UnauthorizedAccessException ex)
            {
                Logger.Error(ex);

                RetCode = -83;
            }
            catch (IOException ex)
            {
                Logger.Error(ex);

                RetCode = -84;
            }
            catch (ArgumentException ex)
            {
                Logger.Error(ex);

                RetCode = -85;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                RetCode = -86;
            }
            return RetCode;
        }
        //----------------------------------------------------------------------------------------
        private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            int i, int_length;
            // Created up front so that the catch block can fill it in and raise it as the error
            // result.
            PCPOSEventArg PosPacket = new PCPOSEventArg();
            try
            {
                // Bytes that arrive after a timeout or a completed reply has closed the port are
                // ignored.
                if (comport.IsOpen)
                {
                    // Once a frame header is in the buffer, later arrivals stop the timeout, so a
                    // reply that starts in time is not cut off while its remaining bytes come in.
                    if ((aTimer != null) && (GlobalBuff[0] == MagicConsts.SERIALPOS_SNDRCV_HEADER))
                    {
                        aTimer.Enabled = false;
                    }
                    // Reads whatever is waiting and appends it at GlobalBuffLen; because
                    // ReceivedBytesThreshold is 1, a reply can be spread over several callbacks.
                    byte[] byteBuffer = new byte[comport.BytesToRead];
                    comport.Read(byteBuffer, 0, byteBuffer.Length);
                    Buffer.BlockCopy(byteBuffer, 0, GlobalBuff, GlobalBuffLen, byteBuffer.Length);
                    GlobalBuffLen += byteBuffer.Length;
                    // A frame counts as complete when it starts with the header byte and has the
                    // footer byte second from the end, which leaves the last byte as the LRC.
                    if ((GlobalBuff[0] == MagicConsts.SERIALPOS_SNDRCV_HEADER) && (GlobalBuffLen >= 2) && (GlobalBuff[GlobalBuffLen - 2] == MagicConsts.SERIALPOS_SNDRCV_FOOTER))
                    {
                        //-- Temporary Hack: add this because some system get all characters in termporary buffer (not in rcv buffer)
                        System.Threading.Thread.Sleep(500);
                        byteBuffer = new byte[comport.BytesToRead];
                        comport.Read(byteBuffer, 0, byteBuffer.Length);
                        Buffer.BlockCopy(byteBuffer, 0, GlobalBuff, GlobalBuffLen, byteBuffer.Length);
                        GlobalBuffLen += byteBuffer.Length;
                        //--------
                        aTimer.Stop();
                        // The timeout is stopped now that a whole frame has arrived.
                        aTimer.Enabled = false;
                        byte[] tmpbuffer = new byte[GlobalBuffLen];
                        Buffer.BlockCopy(GlobalBuff, 0, tmpbuffer, 0, tmpbuffer.Length);
                        // The raw frame, with header, footer and LRC, is logged in decimal before
                        // any parsing.
                        logrcvbuff(tmpbuffer.Length, ByteArrayToDecimalString(tmpbuffer));
                        string str_length = "";
                        // Bytes 1 to 3 hold the length as ASCII digits, so "042" gives 42.
                        for (i = 1; i <= 3; i++)
                        {
                            str_length = str_length + (Convert.ToChar(GlobalBuff[i])).ToString();
                        }
                        int_length = Convert.ToInt32(str_length);
                        string contents = "";
                        // The body runs from byte 4 to int_length - 1, so a length of 42 copies
                        // bytes 4 through 41, which is 38 characters.
                        for (i = 4; i <= (int_length - 1); i++)
                        {
                            contents = contents + Convert.ToChar(GlobalBuff[i]).ToString();
                        }
                        // The last buffered byte is the received LRC, compared with calculate_lrc
                        // over the length field and the body.
                        byte lrc = GlobalBuff[GlobalBuffLen - 1];

                        if (Convert.ToByte(calculate_lrc(str_length + contents)) == lrc)
                        {
                            int index;
                            index = 0;


                            // Fields are cut at the fixed MagicConsts widths in this order; any
                            // Substring that runs past the body throws, and the catch block then
                            // reports "98".
                            PosPacket.TransCode = contents.Substring(index, MagicConsts.PCPOS_TRANSCODE_LEN);
                            index = index + MagicConsts.PCPOS_TRANSCODE_LEN;
                            PosPacket.TerminalNo = contents.Substring(index, MagicConsts.PCPOS_TERMINAL_LEN).Trim();
                            index = index + MagicConsts.PCPOS_TERMINAL_LEN;
                            PosPacket.MerchantNo = contents.Substring(index, MagicConsts.PCPOS_MERCHANT_LEN);
                            index = index + MagicConsts.PCPOS_MERCHANT_LEN;
                            string Rcv_SeqNo = contents.Substring(index, MagicConsts.PCPOS_FISHSEQ_LEN);
                            index = index + MagicConsts.PCPOS_FISHSEQ_LEN;
                            // The bill number is the only variable-width field: the digits before
                            // it give its length, so "05" is followed by five characters.
                            int Bill_Length = Convert.ToInt32(contents.Substring(index, MagicConsts.PCPOS_BILLLEN_LEN));
                            index = index + MagicConsts.PCPOS_BILLLEN_LEN;
                            PosPacket.BillNo = contents.Substring(index, Bill_Length);
                            index = index + Bill_Length;
                            PosPacket.PosRes = contents.Substring(index, MagicConsts.PCPOS_POSRES_LEN);
                            index = index + MagicConsts.PCPOS_POSRES_LEN;
                            PosPacket.SwitchRes = contents.Substring(index, MagicConsts.PCPOS_SWITCHRES_LEN);
                            index = index + MagicConsts.PCPOS_SWITCHRES_LEN;
                            PosPacket.SwitchDate = contents.Substring(index, MagicConsts.PCPOS_DATE_LEN);
                            index = index + MagicConsts.PCPOS_DATE_LEN;
                            PosPacket.SwitchTime = contents.Substring(index, MagicConsts.PCPOS_TIME_LEN);
                            index = index + MagicConsts.PCPOS_TIME_LEN;
                            PosPacket.TraceNo = contents.Substring(index, MagicConsts.PCPOS_TRACENO_LEN);
                            index = index + MagicConsts.PCPOS_TRACENO_LEN;
                            PosPacket.RefNo = contents.Substring(index, MagicConsts.PCPOS_REFNO_LEN);
                            index = index + MagicConsts.PCPOS_REFNO_LEN;
                            PosPacket.CardNo = contents.Substring(index, MagicConsts.PCPOS_CARDNO_LEN);
                            index = index + MagicConsts.PCPOS_CARDNO_LEN;
                            // Amount is read at the PCPOS_MACNO_LEN width. A blank field falls
                            // back to the request's amount; otherwise leading zeros are stripped,
                            // so "000012500" gives "12500" and an all-zero field gives an empty
                            // string.
                            PosPacket.Amount = contents.Substring(index, MagicConsts.PCPOS_MACNO_LEN).Trim();
                            if (PosPacket.Amount == "")
                                PosPacket.Amount = Curr_Amount;
                            else
                                PosPacket.Amount = PosPacket.Amount.TrimStart(new char[] { '0' });

                            // Stored before Synch_DataRcv_Flag is set, so a waiting Synch method
                            // reads the parsed reply.
                            PCPOSEventArg pcposeventarg = new PCPOSEventArg() { TerminalNo = PosPacket.TerminalNo, MerchantNo = PosPacket.MerchantNo, BillNo = PosPacket.BillNo, Amount = PosPacket.Amount, SwitchDate = PosPacket.SwitchDate, SwitchTime = PosPacket.SwitchTime, PosRes = PosPacket.PosRes, SwitchRes = PosPacket.SwitchRes, TraceNo = PosPacket.TraceNo, RefNo = PosPacket.RefNo, CardNo = PosPacket.CardNo, TransCode = PosPacket.TransCode };
                            SynchSendTransResult = pcposeventarg;
                            Synch_DataRcv_Flag = true;

                        }
                        else
                        {
                            //----LRC ERROR
                            PosPacket.PosRes = "98";
                            PosPacket.SwitchRes = "01";
                            // The request is echoed from the Curr_* fields with zero-filled switch
                            // fields, the same shape as the timeout result but with PosRes "98".
                            PosPacket.TerminalNo = Curr_TerminalNo;
                            PosPacket.MerchantNo = Curr_MerchantNo;
                            PosPacket.BillNo = Curr_BillNo;
                            PosPacket.SwitchDate = "00000000";
                            PosPacket.SwitchTime = "000000";
                            PosPacket.TraceNo = "000000";
                            PosPacket.RefNo = "000000000000";
                            PosPacket.CardNo = "0000000000000000";
                            PosPacket.Amount = Curr_Amount;
                            PCPOSEventArg pcposeventarg = new PCPOSEventArg() { TerminalNo = PosPacket.TerminalNo, MerchantNo = PosPacket.MerchantNo, BillNo = PosPacket.BillNo, Amount = PosPacket.Amount, SwitchDate = PosPacket.SwitchDate, SwitchTime = PosPacket.SwitchTime, PosRes = PosPacket.PosRes, SwitchRes = PosPacket.SwitchRes, TraceNo = PosPacket.TraceNo, RefNo = PosPacket.RefNo, CardNo = PosPacket.CardNo, TransCode = PosPacket.TransCode };
                            SynchSendTransResult = pcposeventarg;
                            Synch_DataRcv_Flag = true;
                        }
                        // The port is closed after every complete frame, valid or not; the event
                        // receives PosPacket itself, not the stored copy.
                        comport.DiscardInBuffer();
                        comport.DiscardOutBuffer();
                        comport.Close();
                        if (Data_Received != null)
                            Data_Received(this, PosPacket);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                // Any exception while reading or parsing, such as a short body, a non-numeric
                // length or an overfull buffer, gives the same "98" result as an LRC failure.
                PosPacket.PosRes = "98";
                PosPacket.SwitchRes = "01";
                PosPacket.TerminalNo = Curr_TerminalNo;
                PosPacket.MerchantNo = Curr_MerchantNo;
                PosPacket.BillNo = Curr_BillNo;
                PosPacket.SwitchDate = "00000000";
                PosPacket.SwitchTime = "000000";
                PosPacket.TraceNo = "000000";
                PosPacket.RefNo = "000000000000";
                PosPacket.CardNo = "0000000000000000";
                PosPacket.Amount = Curr_Amount;
                PCPOSEventArg pcposeventarg = new PCPOSEventArg() { TerminalNo = PosPacket.TerminalNo, MerchantNo = PosPacket.MerchantNo, BillNo = PosPacket.BillNo, Amount = PosPacket.Amount, SwitchDate = PosPacket.SwitchDate, SwitchTime = PosPacket.SwitchTime, PosRes = PosPacket.PosRes, SwitchRes = PosPacket.SwitchRes, TraceNo = PosPacket.TraceNo, RefNo = PosPacket.RefNo, CardNo = PosPacket.CardNo, TransCode = PosPacket.TransCode };
                SynchSendTransResult = pcposeventarg;
                Synch_DataRcv_Flag = true;
                try
                {
                    // Closing has its own try, so that a failure here still lets the error result
                    // reach subscribers.
                    comport.DiscardInBuffer();
                    comport.DiscardOutBuffer();
                    comport.Close();
                }
                catch (Exception ex1)
                {
                    Logger.Error(ex1);
                }
                if (Data_Received != null)
                    Data_Received(this, PosPacket);
            }
        }
        //---------------------------------------------------------------


        //---------------------------------------------------
        private int SendMsgtoPos(string TransCode, string TerminalNo, string MerchantNo, string BillNo, string Amount, string TransDate, string TransTime)
        {

            try
            {
                // The previous request's timer is stopped before this send, so it cannot report a
                // timeout for the new request.
                if (aTimer != null)
                    aTimer.Stop();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

            // Validation codes: -3 when the terminal number is too long, -4 when the merchant
            // number is not exactly its fixed length, -6 when the amount is too long, and -7 or -8
            // when the date or time has the wrong length.
            if (TerminalNo.Length > MagicConsts.PCPOS_TERMINAL_LEN)
            {
                return -3;
            }
            if (MerchantNo.Length != MagicConsts.PCPOS_MERCHANT_LEN)
            {
                return -4;
            }


            if (Amount.Length > MagicConsts.PCPOS_AMOUNT_LEN)
            {
                return -6;
            }
            if (TransDate.Length != MagicConsts.PCPOS_DATE_LEN)
            {
                return -7;
            }
            if (TransTime.Length != MagicConsts.PCPOS_TIME_LEN)
            {
                return -8;
            }
            try
            {
                // Resets the length and zeroes every byte but the last, so the header check in
                // port_DataReceived does not see the previous reply.
                GlobalBuffLen = 0;
                for (int i = 0; i < GlobalBuff.Length - 1; i++)
                {
                    GlobalBuff[i] = 0;
                }
                // A threshold of 1 raises DataReceived as soon as any byte arrives, which is why
                // port_DataReceived assembles frames itself.
                comport.ReceivedBytesThreshold = 1;
                if (!comport.IsOpen)
                {
                    return -80;
                }
                string Message = string.Empty;
                // A bill number longer than PCPOS_BILLNO_LEN, or one holding an ASCII letter or
                // '#', is not placed in the message directly; without the web-service setting the
                // result is -5.
                if (BillNo.Length > MagicConsts.PCPOS_BILLNO_LEN || Regex.IsMatch(BillNo, "[a-zA-Z#]"))
                {
                    if (Config.GetValue<bool>(TransactionScenario.Magic, ConfigValueName.IsMagicUsedWithWebService))
                    {
                        // The terminal, bill and merchant values are posted as JSON to the
                        // configured AddData address, and the returned referenceCode takes the
                        // bill number's place in the message. The terminal is zero-padded here but
                        // space-padded in the message, and the merchant is zero-padded to 15
                        // characters. A null response or data ends in the catch as -10.
                        var myJsonString = JsonConvert.SerializeObject(new
                        {
                            terminalCode = TerminalNo.PadLeft(MagicConsts.PCPOS_TERMINAL_LEN, '0'),
                            billIdentifier = BillNo,
                            merchantCode = MerchantNo.PadLeft(15, '0')
                        });

                        var addDataResult = Utility.RequestPcPosWebService<MagicWebServiceResponse>(Config.GetValue<URL>(TransactionScenario.URLs, ConfigValueName.AddData).Address, myJsonString);
                        string directdebitreferenceCode = addDataResult.data.referenceCode;
                        Message = MagicConsts.PCPOS_MSG_VER + TransCode + "0101" + TerminalNo.PadLeft(MagicConsts.PCPOS_TERMINAL_LEN, ' ') + MerchantNo + directdebitreferenceCode.Length.ToString().PadLeft(2, '0') + directdebitreferenceCode + Amount.PadLeft(MagicConsts.PCPOS_AMOUNT_LEN, '0') + TransDate + TransTime + MagicConsts.PCPOS_DEFAULT_MAC;
                    }
                    else
                    {
                        return -5;
                    }
                }
                else
                {
                    // Layout: version, transaction code, "0101", terminal number right-aligned
                    // with spaces, merchant number, two-digit bill length, bill number, amount
                    // zero-padded to PCPOS_AMOUNT_LEN, date, time and the default MAC. Bill
                    // "12345" becomes "0512345".
                    Message = MagicConsts.PCPOS_MSG_VER + TransCode + "0101" + TerminalNo.PadLeft(MagicConsts.PCPOS_TERMINAL_LEN, ' ') + MerchantNo + BillNo.Length.ToString().PadLeft(2, '0') + BillNo + Amount.PadLeft(MagicConsts.PCPOS_AMOUNT_LEN, '0') + TransDate + TransTime + MagicConsts.PCPOS_DEFAULT_MAC;
                }
                // Subscribed once: a handler left from an earlier send is removed first.
                comport.DataReceived -= port_DataReceived;
                comport.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
                // The length field is the message length plus 2 as three zero-padded digits, so a
                // 40-character message gives "042". The frame is character 2, that field, the
                // message, character 3, then the LRC of the field and message.
                int msg_length = Message.Length + 2;
                string str = Convert.ToChar(2).ToString() + msg_length.ToString().PadLeft(3, '0') + Message + Convert.ToChar(3).ToString() + Convert.ToString(calculate_lrc(msg_length.ToString().PadLeft(3, '0') + Message));

                // Leftover input is discarded just before writing, so stale bytes are not taken as
                // the start of the reply.
                comport.DiscardInBuffer();
                comport.DiscardOutBuffer();
                comport.Write(str);
                // A 0 here only means the frame was written; the reply arrives later through
                // port_DataReceived.
                return 0;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            // -10 covers any exception during framing, the web-service call or the write.
            return -10;
        }
        //------------
        public int SendTrans(string ComportName, string TerminalNo, string MerchantNo, string BillNo, string Amount, string TransDate, string TransTime, int Timeout)
        {
            // Sends the caller's amount, date and time; the outcome arrives only through
            // Data_Received.
            int RetCode = OpenPort(ComportName.Trim());
            if (RetCode == 0 && (RetCode = SendMsgtoPos(MagicConsts.PCPOS_TRANS_TRCOD, TerminalNo, MerchantNo, BillNo, Amount, TransDate, TransTime)) != 0)
                comport.Close();
            Curr_TerminalNo = TerminalNo;
            Curr_MerchantNo = MerchantNo;
            Curr_BillNo = BillNo;
            Curr_Amount = Amount;
            if (RetCode == 0)
            {
                aTimer = new System.Timers.Timer();
                aTimer.Elapsed += this.OnTimedEvent;
                aTimer.Interval = Timeout;
                aTimer.Enabled = true;
            }
            return RetCode;
        }
        public int SendTransSynch(string pReqId, string pComPortName, string pTerminalNo, string pMerchantNo, string pBillNo, string pAmount, string pTransDate, string pTransTime, int pTimeout, ref PCPOSEventArg pSendTransResult)
        {
            // Follows the other Synch methods, and also carries pReqId into both results it can
            // return.
            Synch_DataRcv_Flag = false;
            Synch_Timeout_Flag = false;
            PCPOSEventArg pcposeventarg = new PCPOSEventArg() { RequestId = pReqId, TerminalNo = pTerminalNo, MerchantNo = pMerchantNo, BillNo = pBillNo, Amount = pAmount, SwitchDate = pTransDate, SwitchTime = pTransTime, PosRes = "", SwitchRes = "", TraceNo = "", RefNo = "", CardNo = "", TransCode = MagicConsts.PCPOS_TRANS_TRCOD };
            pSendTransResult = pcposeventarg;
            int RetCode = OpenPort(pComPortName.Trim());
            if (RetCode == 0 && (RetCode = SendMsgtoPos(MagicConsts.PCPOS_TRANS_TRCOD, pTerminalNo, pMerchantNo, pBillNo, pAmount, pTransDate, pTransTime)) != 0)
                comport.Close();
            Curr_TerminalNo = pTerminalNo;
            Curr_MerchantNo = pMerchantNo;
            Curr_BillNo = pBillNo;
            Curr_Amount = pAmount;
            if (RetCode == 0)
            {
                aTimer = new System.Timers.Timer();
                // The timer is configured while disabled and enabled last, after its handler is
                // attached.
                aTimer.Enabled = false;
                aTimer.Interval = pTimeout;
                aTimer.Elapsed += this.OnTimedEvent;
                aTimer.Enabled = true;
                do
                {
                    Thread.Sleep(0);
                }
                while (Synch_DataRcv_Flag == false && Synch_Timeout_Flag == false);
                PCPOSEventArg pcposeventarg1 = new PCPOSEventArg()
                {
                    RequestId = pReqId,
                    TerminalNo = SynchSendTransResult.TerminalNo,
                    MerchantNo = SynchSendTransResult.MerchantNo,
                    BillNo = SynchSendTransResult.BillNo,
                    Amount = SynchSendTransResult.Amount,
                    SwitchDate = SynchSendTransResult.SwitchDate,
                    SwitchTime = SynchSendTransResult.SwitchTime,
                    PosRes = SynchSendTransResult.PosRes,
                    SwitchRes = SynchSendTransResult.SwitchRes,
                    TraceNo = SynchSendTransResult.TraceNo,
                    RefNo = SynchSendTransResult.RefNo,
                    CardNo = SynchSendTransResult.CardNo,
                    TransCode = SynchSendTransResult.TransCode
                };
                pSendTransResult = pcposeventarg1;
                if (SynchSendTransResult.PosRes.Length > 0)
                    RetCode = Convert.ToInt32(SynchSendTransResult.PosRes.Trim());
            }
            else
            {
                // When opening or sending fails, the result echoes the request with the local date
                // from Utility.GetPersianPcDate and the time as HHmmss, leaves the response fields
                // and TransCode empty, and the negative code is returned.
                var pcposeventarg1 = new PCPOSEventArg()
                {
                    RequestId = pReqId,
                    TerminalNo = pTerminalNo,
                    MerchantNo = pMerchantNo,
                    BillNo = pBillNo,
                    Amount = pAmount,
                    SwitchDate = Utility.GetPersianPcDate(),
                    SwitchTime = DateTime.Now.ToString("HHmmss"),
                    PosRes = string.Empty,
                    SwitchRes = string.Empty,
                    TraceNo = string.Empty,
                    RefNo = string.Empty,
                    CardNo = string.Empty,
                    TransCode = string.Empty
                };
                pSendTransResult = pcposeventarg1;
            }

            return RetCode;
        }
    }
}
