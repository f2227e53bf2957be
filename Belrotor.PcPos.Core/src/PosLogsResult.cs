/*
 * Carries transaction log entries plus a status code whose text is looked up through
 * Utility.ErrorMessage on every read. Each entry stores the raw strings it is given and reformats
 * them only when a getter runs: amounts lose leading zeros, times and dates are reshaped, card
 * numbers are masked and types become enum descriptions. The entry's constructor first gives every
 * string member a non-null start, so the getters see empty text rather than null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Belrotor.PcPos.Core.Common;

namespace Belrotor.PcPos.Core
{
    public class PosLogsResult : EventArgs
    {
        public List<PosLogResult> Items { get; set; }

        public string PcPosStatus => Utility.ErrorMessage(PcPosStatusCode);
        public int PcPosStatusCode { get; set; }
        /// <summary>
        /// Keeps the caller's list object itself, so later changes to that list show through Items.
        /// </summary>
        public PosLogsResult(List<PosLogResult> obj)
        {
            Items = obj;
        }

        public string OrderId { get; set; }

    }

    public class PosLogResult
    {
        private string _amount;
        private string _pan;
        private string _rrn;
        private string _transactionDate;
        private string _transactionTime;
        private string _transactionType;

        /// <summary>
        /// The first pass walks each field declared here, including the private ones behind the
        /// properties, turning null into "" (or "0" where Utility.IsNumericType reports a numeric
        /// value) before converting back to the field's type. The second pass repeats this through
        /// every writable public property, running the getters on what the first pass left. Any
        /// failure is logged and rethrown, so construction does not complete.
        /// </summary>
        public PosLogResult()
        {
            try
            {
                foreach (var field in GetType().GetFields(
                BindingFlags.NonPublic |
                BindingFlags.Public


                | BindingFlags.Static |
                BindingFlags.Instance |
                BindingFlags.DeclaredOnly))
                {

                    object value = field.GetValue(this) ?? "";
                    if (Utility.IsNumericType(value))
                    {
                        value = "0";
                    }
                    field.SetValue(this, Convert.ChangeType(value, field.FieldType));
                }
                foreach (var p in
                               GetType().GetProperties(BindingFlags.Instance |
                                                      BindingFlags.Public |
                                                      BindingFlags.SetProperty))
                {
                    if (p.CanWrite)
                    {
                        object value = p.GetValue(this, null) ?? "";
                        if (Utility.IsNumericType(value))
                        {
                            value = "0";
                        }
                        p.SetValue(this, Convert.ChangeType(value,p.PropertyType), null);
                    }
                }
            }
            catch (Exception e)
            {
                Utility.LogPcPos(e);
                throw;
            }
        }

        public string TransactionType
        {
            get
            {
                if (String.IsNullOrEmpty(_transactionType))
                {
                    return _transactionType;
                }
                // Enum.Parse matches a member name ignoring case and also accepts integer text, so
                // "1" becomes the enum value 1. The description is returned, or the raw text when
                // there is none.
                try
                {
                    var res = Utility.GetEnumDescription((TransactionType)Enum.Parse(typeof(TransactionType), _transactionType,
                        true));
                    return res ?? _transactionType;
                }
                catch (Exception)
                {
                    // Text that is neither a member name nor an integer is matched by description
                    // instead; no match, or any failure here, gives "" rather than the raw text.
                    var original = _transactionType;
                    try
                    {
                        TransactionType res;
                        bool hasResult = EnumHelpers.ParseByDescription(original, out res);
                        var translated = Utility.GetEnumDescription(res);

                        return hasResult ? translated ?? _transactionType : "";
                    }
                    catch
                    {
                        return "";
                    }
                }
            }
            set { _transactionType = value; }
        }

        public string Amount
        {
            get
            {
                // Parsing as long drops leading zeros, e.g. "000000015000" becomes "15000". The
                // stored text must be a plain integer, or long.Parse throws.
                if (!String.IsNullOrEmpty(_amount))
                {
                    return long.Parse(_amount).ToString();
                }
                return String.Empty;
            }
            set { _amount = value; }
        }

        public string TransactionNo { get; set; }

        public string TransactionTime
        {
            get
            {
                if (String.IsNullOrEmpty(_transactionTime))
                {
                    return String.Empty;
                }
                // Text that already has a colon counts as formatted; otherwise it is read as
                // HHmmss, e.g. "143005" becomes "14:30:05".
                if (_transactionTime.Contains(":"))
                {
                    return _transactionTime;
                }
                return DateTime.ParseExact(_transactionTime, "HHmmss", CultureInfo.InvariantCulture).ToString("HH:mm:ss");
            }
            set { _transactionTime = value; }
        }

        public string TransactionDate
        {
            get
            {
                if (String.IsNullOrEmpty(_transactionDate))
                {
                    return String.Empty;
                }
                // Text with a slash counts as converted; otherwise it must be yyyyMMdd. If parsing
                // fails, the error is logged and the raw text is returned instead of throwing.
                if (_transactionDate.Contains("/"))
                {
                    return _transactionDate;
                }
                try
                {
                    return
                    Utility.GetPersianPcDate(DateTime.ParseExact(_transactionDate, "yyyyMMdd",
                        CultureInfo.InvariantCulture));
                }
                catch (Exception e)
                {
                    Logger.Error(e);
                    return _transactionDate;
                }
            }
            set { _transactionDate = value; }
        }

        public string CardNo
        {
            get
            {
                try
                {
                    // A NUL first character counts as empty. Otherwise the first six and last four
                    // characters surround six asterisks, e.g. "1234567890123456" gives
                    // "123456******3456". Text shorter than six characters makes Substring throw,
                    // which is logged and rethrown.
                    if (String.IsNullOrEmpty(_pan) || _pan.StartsWith("\0", StringComparison.Ordinal))
                        return String.Empty;
                    var beginOfPan = _pan.Substring(0, 6);
                    var endOfPan = _pan.Substring(_pan.Length - 4, 4);
                    return beginOfPan + "******" + endOfPan;
                }
                catch (Exception e)
                {
                    Utility.LogPcPos(e);
                    throw;
                }
            }
            set { _pan = value; }
        }

        public string OrderId { get; set; }

        public string Rrn
        {
            get
            {
                if (!string.IsNullOrEmpty(_rrn))
                {
                    // A nonzero value keeps its stored text, leading zeros included, while
                    // "000000000000" collapses to "0".
                    if (long.Parse(_rrn) != 0)
                        return _rrn;
                    return "0";
                }
                return String.Empty;
            }
            set { _rrn = value; }
        }

        public string ResponseCode { get; set; }

        /// <summary>
        /// Has no setter, so the constructor's property pass skips it.
        /// </summary>
        public string ResponseCodeMessage => Utility.GetResponseCodeMessage(ResponseCode);


    }

    public enum LogTransactionType
    {
        Unsuccessful,
        Successful,
        All
    }

    /// <summary>
    /// The date and time widths of 8 and 6 match the yyyyMMdd and HHmmss formats the entry's
    /// getters parse.
    /// </summary>
    internal enum ResponseLogPacketLen
    {
        FuncCode = 4,
        DataLen = 3,
        TransactionType = 2,
        Amount = 12,
        TransactionNo = 6,
        CardNo = 12,
        TransactionDate = 8,
        TransactionTime = 6,
        Rrn = 12,
        ResponseCode = 2
    }
}
