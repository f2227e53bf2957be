/*
 * Holds the outcome of a card-information request from a PC-POS terminal: ids, response code,
 * transaction fields and a card number that is masked as it is stored. The constructor walks the
 * declared fields and then the writable public properties by reflection, writing each current
 * value back after conversion, so string members read as empty rather than null. CardInfoN16 is
 * derived from the masked CardNo, and OptionalField combines PcPosStatus from the base type with
 * resource strings keyed by ResponseCode.
 */
namespace Belrotor.PcPos.Core
{
    using Belrotor.PcPos.Core.Common;

    using System;
    using System.Globalization;
    using System.Reflection;
    using System.Resources;

    public class PosCardInfoResult : PosResultBase
    {
        #region Fields

        private string _optionalField;
        private string cardNo = string.Empty;

        private string pan = string.Empty;

        #endregion Fields

        #region Constructors

        public PosCardInfoResult()
        {
            try
            {
                // Fields are rewritten before properties; DeclaredOnly limits this pass to fields
                // declared on the runtime type, so base-class fields are left alone.
                foreach (var field in GetType().GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    var value = field.GetValue(this) ?? "";
                    // A value that Utility.IsNumericType accepts is replaced by "0", which
                    // Convert.ChangeType then turns back into the member's own type.
                    if (Utility.IsNumericType(value)) value = "0";
                    // A member typed PosResult gets a new default instance instead of a converted
                    // value.
                    if (field.FieldType == typeof(PosResult))
                        field.SetValue(this, Activator.CreateInstance(field.FieldType));
                    else
                        field.SetValue(this, Convert.ChangeType(value, field.FieldType));
                }
                // Inherited public properties are included; each writable one is read through its
                // getter and written back through its setter, so setter logic such as the CardNo
                // masking runs here.
                foreach (var prop in GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.SetProperty))
                {
                    if (prop.CanWrite)
                    {
                        var value = prop.GetValue(this, null) ?? "";
                        if (Utility.IsNumericType(value)) value = "0";
                        if (prop.PropertyType == typeof(PosResult))
                            prop.SetValue(this, Activator.CreateInstance(prop.PropertyType), null);
                        else
                            prop.SetValue(this, Convert.ChangeType(value, prop.PropertyType), null);
                    }
                }
            }
            catch (Exception exception)
            {
                // Any reflection or conversion failure is logged and rethrown, so construction
                // fails rather than returning a partly reset object.
                Utility.LogPcPos(exception);
                throw;
            }
        }

        #endregion Constructors

        #region Properties

        public string CardInfo { get; set; }

        public string CardInfoN16
        {
            get
            {
                // Hashes the already masked CardNo, not Pan, so two cards sharing the first six
                // and last four digits give the same input.
                return Utility.ToN16Hash(CardNo);
            }
        }

        public string TerminalId { get; set; }

        public string MerchantId { get; set; }

        public string CardNo
        {
            get
            {
                return cardNo;
            }
            set
            {
                // Only lengths 12 to 16 are kept, as the first six and last four characters joined
                // by "**", e.g. "1234567890123456" becomes "123456**3456"; any other length stores
                // an empty string, so the full number is never held in cardNo.
                if (value.Length >= 12 && value.Length <= 16)
                {
                    cardNo = value.Substring(0, 6) + "**" + value.Substring(value.Length - 4);
                }
                else
                {
                    cardNo = string.Empty;
                }
            }
        }

        /// <summary>
        /// Holds the card number exactly as set, with no masking or length check; CardNo does not
        /// read it.
        /// </summary>
        public string Pan
        {
            get
            {
                return pan;
            }
            set
            {
                pan = value;
            }
        }

        public string ResponseCode
        {
            get;
            set;
        }

        public string ResponseCodeMessage
        {
            get { return Utility.GetResponseCodeMessage(ResponseCode); }
            // The empty setter makes the property writable, so the constructor's property pass
            // calls the getter and its write is discarded; the message always comes from
            // ResponseCode.
            set
            {
            }
        }

        public string OrderId { get; set; }
        public int Toggle { get; set; }
        public string PacketType { get; set; }
        public string Amount { get; set; }
        public string ProcessingCode { get; set; }
        public string TransactionNo { get; set; }
        public string TransactionTime { get; set; }
        public string TransactionDate { get; set; }
        public string Rrn { get; set; }
        public string ApprovalCode { get; set; }

        public string OptionalField
        {
            get
            {
                // Only a failed transaction, shown by PcPosStatus matching the TransactionFailed
                // message, yields text; every other status returns empty without touching
                // resources.
                if (PcPosStatus != Utility.ErrorMessage(ErrorType.TransactionFailed))
                    return string.Empty;

                // With createIfNotExists and tryParents set to true, lookups fall back through
                // parent cultures to the neutral resources.
                var rsxResourceSet = (ResourceSet)Properties.Resources.ResourceManager.GetResourceSet(
                    CultureInfo.CurrentCulture, true, true);
                // For each code form, a switch code entry is tried before a POS code entry.
                var resource = rsxResourceSet.GetString("SwitchCode_" + ResponseCode);
                if (string.IsNullOrEmpty(resource))
                    resource = rsxResourceSet.GetString("PosCode_" + ResponseCode);
                if (string.IsNullOrEmpty(resource))
                {
                    // A code with no resource is retried without leading zeros, so "05" is looked
                    // up as "5" while "00" is kept. ResponseCode itself is left as it is.
                    int code = -1;
                    var lookupCode = ResponseCode;
                    // A non-numeric code keeps lookupCode unchanged, so the second round repeats
                    // the first lookups.
                    if (int.TryParse(ResponseCode, out code))
                    {
                        lookupCode = ResponseCode == "00" ? "00" : code.ToString();
                    }
                    resource = rsxResourceSet.GetString("SwitchCode_" + lookupCode);
                    if (string.IsNullOrEmpty(resource))
                        resource = rsxResourceSet.GetString("PosCode_" + lookupCode);
                }

                // A value set explicitly wins over any resource text, even though the resources
                // were looked up first.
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

        public string SaleId { get; set; }

        #endregion Properties
    }
}
