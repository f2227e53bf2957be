/*
 * Presents one transaction row of a terminal report, storing raw terminal values and formatting
 * them on read. Amount, time, date, card number, RRN and transaction type each keep the raw text
 * in a private field and convert it in the getter, so setters only assign and format errors
 * surface when a value is read. The constructor resets fields and writable public properties by
 * reflection, which also runs each formatting getter once on the reset values.
 */
namespace Belrotor.PcPos.Core
{
    using Belrotor.PcPos.Core.Common;

    using System;
    using System.Globalization;
    using System.Linq;
    using System.Reflection;

    public class PosReport
    {
        #region Constructors

        public PosReport()
        {
            try
            {
                // Fields are reset before properties, so the formatting getters in the next pass
                // read the reset backing values rather than null.
                foreach (var field in GetType().GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    var value = field.GetValue(this) ?? "";
                    if (Utility.IsNumericType(value)) value = "0";
                    field.SetValue(this, Convert.ChangeType(value, field.FieldType));
                }

                foreach (var prop in GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.SetProperty))
                {
                    // ResponseCodeMessage has no setter and is skipped here.
                    if (prop.CanWrite)
                    {
                        var value = prop.GetValue(this, null) ?? "";
                        if (Utility.IsNumericType(value)) value = "0";

                        prop.SetValue(this, Convert.ChangeType(value, prop.PropertyType), null);
                    }
                }
            }
            catch (Exception exception)
            {
                Utility.LogPcPos(exception);
                throw;
            }
        }

        #endregion Constructors

        #region Properties

        public string TransactionType
        {
            get
            {
                // A null or empty type is returned as it is.
                if (string.IsNullOrEmpty(_transactionType)) return _transactionType;

                try
                {
                    // The text is first treated as an enum member name, case-insensitively, and
                    // shown as that member's description, or as the raw text when the description
                    // is null; Enum.Parse also accepts numeric text.
                    var transactionTypeString = (TransactionType)Enum.Parse(typeof(TransactionType), _transactionType, true);
                    return Utility.GetEnumDescription(transactionTypeString) ?? _transactionType;
                }
                catch (Exception e)
                {
                    // A name that does not parse is logged before the text is tried as a
                    // description, so stored description text logs an error on every read.
                    Logger.Error(e);
                    string enumText = _transactionType;
                    try
                    {
                        TransactionType code;
                        bool found = EnumHelpers.ParseByDescription<TransactionType>(enumText, out code);
                        var result = Utility.GetEnumDescription(code);

                        // When no member has this description the result is an empty string, not
                        // the raw text.
                        return found ? (result ?? _transactionType) : "";
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex);
                        return "";
                    }
                }
            }
            set
            {
                _transactionType = value;
            }
        }

        public string Amount
        {
            get
            {
                // Parsing as Int64 drops leading zeros, e.g. "000015000" reads as "15000";
                // non-digit text makes the getter throw FormatException.
                if (!string.IsNullOrEmpty(_amount))
                    return Convert.ToInt64(_amount).ToString();
                return string.Empty;
            }
            set
            {
                _amount = value;
            }
        }

        public string TransactionNo { get; set; }

        public string TransactionTime
        {
            get
            {
                if (string.IsNullOrEmpty(_transactionTime))
                    return string.Empty;
                // Text that already contains a colon is returned as formatted; otherwise it must
                // be six digits in HHmmss, e.g. "093015" becomes "09:30:15", and any other shape
                // throws FormatException from the getter.
                if (_transactionTime.Contains(':'))
                    return _transactionTime;
                return DateTime.ParseExact(_transactionTime, "HHmmss", CultureInfo.InvariantCulture).ToString("HH:mm:ss");
            }
            set
            {
                _transactionTime = value;
            }
        }

        public string TransactionDate
        {
            get
            {
                if (string.IsNullOrEmpty(_transactionDate))
                    return string.Empty;
                // Text containing a slash is returned unchanged; otherwise it is parsed as
                // yyyyMMdd and converted with Utility.GetPersianPcDate.
                if (_transactionDate.Contains('/'))
                    return _transactionDate;
                try
                {
                    return Utility.GetPersianPcDate(DateTime.ParseExact(_transactionDate, "yyyyMMdd", CultureInfo.InvariantCulture));
                }
                catch (Exception exception)
                {
                    // Unlike TransactionTime, a date that fails to parse is logged and returned
                    // raw instead of throwing.
                    Logger.Error(exception);
                    return _transactionDate;
                }
            }
            set
            {
                _transactionDate = value;
            }
        }

        public string CardNo
        {
            get
            {
                try
                {
                    if (string.IsNullOrEmpty(_pan))
                        return string.Empty;
                    // A value starting with a NUL character is treated as no card number.
                    if (_pan.StartsWith("\0", StringComparison.Ordinal))
                        return string.Empty;
                    // Keeps the first six and last four characters around six asterisks, e.g.
                    // "1234567890123456" gives "123456******3456"; text shorter than six
                    // characters throws ArgumentOutOfRangeException, which is logged and rethrown.
                    return _pan.Substring(0, 6) + "******" + _pan.Substring(_pan.Length - 4, 4);
                }
                catch (Exception exception)
                {
                    Utility.LogPcPos(exception);
                    throw;
                }
            }
            set
            {
                // The setter stores the unmasked number; the separate Pan property is not linked
                // to it.
                _pan = value;
            }
        }

        public string OrderId { get; set; }
        public string Rrn
        {
            get
            {
                if (!string.IsNullOrEmpty(_rrn))
                {
                    // An all-zero RRN of any length collapses to "0"; any other value keeps its
                    // leading zeros, and non-digit text makes long.Parse throw.
                    if (long.Parse(_rrn) == 0)
                        return "0";
                    return _rrn;
                }
                return string.Empty;
            }
            set
            {
                _rrn = value;
            }
        }

        public string ResponseCode { get; set; }

        public string ResponseCodeMessage
        {
            get { return Utility.GetResponseCodeMessage(ResponseCode); }
        }

        public string Pan { get; set; }
        public string TerminalId { get; set; }
        public string MerchantId { get; set; }
        public string TransactionStatus { get; set; }

        #endregion Properties

        #region Fields
        private string _amount;
        private string _pan;
        private string _rrn;
        private string _transactionDate;

        private string _transactionTime;

        private string _transactionType;

        #endregion Fields
    }
}
