/*
 * Carries the result of a PC-POS transaction: response code, amount, card number, transaction
 * identifiers, terminal and merchant ids, and extra data items. The constructor resets the
 * declared fields and then the writable public properties by reflection, logging and rethrowing
 * any failure. CardNo masks the stored number on read, ResponseCodeMessage is derived from
 * ResponseCode, and OptionalField returns text only for a failed transaction, preferring an
 * explicitly set value over resource strings looked up by the response code.
 */
namespace Belrotor.PcPos.Core
{
    using Belrotor.PcPos.Core.Common;

    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Reflection;
    using System.Resources;

    public class PosResult : PosResultBase
    {
        #region Fields

        private string _pan;

        private string _optionalField;
        private string _responseCode;

        #endregion Fields

        #region Constructors

        public PosResult()
        {
            try
            {
                // Only fields declared on the runtime type take part; values that
                // Utility.IsNumericType accepts become "0" before Convert.ChangeType turns them
                // into the field type.
                foreach (var field in GetType().GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    var value = field.GetValue(this) ?? "";
                    if (Utility.IsNumericType(value)) value = "0";
                    field.SetValue(this, Convert.ChangeType(value, field.FieldType));
                }

                // Inherited public properties are included; each writable one is read and written
                // back through its own getter and setter, so CardNo's getter runs on the _pan
                // value left by the field pass.
                foreach (var prop in GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.SetProperty))
                {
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

        #region Properties for PC-POS
        public string PacketType { get; set; }

        public string ResponseCode
        {
            get { return _responseCode; }
            set
            {
                _responseCode = value;
            }
        }

        public string ResponseCodeMessage
        {
            // Read-only, so the constructor skips it; it is recomputed from ResponseCode on each
            // access.
            get { return Utility.GetResponseCodeMessage(ResponseCode); }
        }

        public string Amount { get; set; }

        public string CardNo
        {
            get
            {
                try
                {
                    if (string.IsNullOrEmpty(_pan))
                        return string.Empty;
                    // A number starting with a NUL character reads as empty.
                    if (_pan.StartsWith("\0", StringComparison.Ordinal))
                        return string.Empty;
                    // Unlike PosCardInfoResult, the mask is six asterisks and no length range is
                    // checked: "1234567890123456" gives "123456******3456", and text shorter than
                    // six characters throws, which is logged and rethrown.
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
                // Stores the number unmasked; within this class CardNo is the only accessor for
                // _pan.
                _pan = value;
            }
        }

        public string ProcessingCode { get; set; }

        public string TransactionNo { get; set; }

        public string TransactionTime { get; set; }

        public string TransactionDate { get; set; }

        public string Rrn { get; set; }

        public string ApprovalCode { get; set; }

        public string TerminalId { get; set; }
        public string MerchantId { get; set; }

        #endregion Properties for PC-POS

        #region Properties spcific for Belrotor

        public string OptionalField
        {
            get
            {
                // Anything but a failed transaction, judged by PcPosStatus against the
                // TransactionFailed message, returns empty without loading resources.
                if (PcPosStatus != Utility.ErrorMessage(ErrorType.TransactionFailed))
                    return string.Empty;

                // The resource set falls back through parent cultures because tryParents is true.
                var rsxResourceSet = (ResourceSet)Properties.Resources.ResourceManager.GetResourceSet(
                    CultureInfo.CurrentCulture, true, true);
                // For each code form, a switch code entry is tried before a POS code entry.
                var resource = rsxResourceSet.GetString("SwitchCode_" + ResponseCode);
                if (string.IsNullOrEmpty(resource))
                    resource = rsxResourceSet.GetString("PosCode_" + ResponseCode);
                if (string.IsNullOrEmpty(resource))
                {
                    int code = -1;
                    var lookupCode = ResponseCode;
                    // A code with no resource is retried without leading zeros, so "05" becomes
                    // "5" while "00" is kept. ResponseCode itself is left as it is.
                    if (int.TryParse(ResponseCode, out code))
                    {
                        lookupCode = ResponseCode == "00" ? "00" : code.ToString();
                    }
                    resource = rsxResourceSet.GetString("SwitchCode_" + lookupCode);
                    if (string.IsNullOrEmpty(resource))
                        resource = rsxResourceSet.GetString("PosCode_" + lookupCode);
                }

                // An explicitly set value overrides the resource text, though the lookups above
                // still run.
                if (!string.IsNullOrEmpty(_optionalField))
                    return _optionalField;

                if (!string.IsNullOrEmpty(resource))
                    return resource;

                return string.Empty;
            }
            set
            {
                _optionalField = value;
            }
        }

        public string OrderId { get; set; }
        public string SaleId { get; set; }

        public List<ExtraDataResult> ExtraData { get; set; }

        #endregion Properties spcific for Belrotor

        #endregion Properties
    }
}
