/*
 * Turns one PosLogResult into a serializable log entry by copying each of its public properties
 * onto a property of the same name here, if one exists, and trimming trailing NUL characters from
 * strings. CardNo is masked on read, and ResponseCodeMessage is recomputed from ResponseCode on
 * each read.
 */
using Belrotor.PcPos.Core;
using System;
using System.Reflection;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace Belrotor.PcPos.WcfService.Response
{
   [DataContract]
   public class TransactionLogResponse
    {
        public TransactionLogResponse()
        {
        }

        /// <summary>
        /// Properties are matched by name only, so a same-named property of another type makes
        /// SetValue throw; that is logged and rethrown.
        /// </summary>
        public TransactionLogResponse(PosLogResult posResult)
        {
            try
            {
                // A null source leaves every property at its default.
                if (posResult == null)
                    return;
                var pairs = posResult.GetType().GetProperties();
                foreach (var item in pairs)
                {
                    var thisProperty = GetType().GetProperty(item.Name);
                    if (thisProperty != null)
                    {
                        var value = item.GetValue(posResult, null);
                        if (value is string)
                        {
                            // Strips NUL padding, so "1234\0\0" becomes "1234"; other values pass
                            // through unchanged.
                            value = value.ToString().TrimEnd('\0');
                        }
                        thisProperty.SetValue(this, value, null);
                    }
                }
            }
            catch (Exception ex)
            {
                Core.Common.Logger.Error(ex);
                throw;
            }
        }

        [DataMember]
        public string TransactionType { get; set; }

        [DataMember]
        public string Amount { get; set; }

        [DataMember]
        public string TransactionNo { get; set; }

        [DataMember]
        public string TransactionTime { get; set; }

        [DataMember]
        public string TransactionDate { get; set; }

        [IgnoreDataMember]
        private string _pan;

        [DataMember]
        public string CardNo
        {
            get
            {
                try
                {
                    // Null, empty or NUL-led numbers give an empty string instead of a mask.
                    if (string.IsNullOrEmpty(_pan) || _pan.StartsWith("\0", StringComparison.Ordinal))
                        return string.Empty;

                    // Keeps the first six and last four characters, so 6037991234567890 becomes
                    // 603799******7890; under six characters, Substring throws.
                    return _pan.Substring(0, 6) + "******" + _pan.Substring(_pan.Length - 4, 4);
                }
                catch (Exception ex)
                {
                    Core.Common.Logger.Error(ex);
                    throw;
                }
            }
            set { _pan = value; }
        }
        [DataMember]
        public string Rrn { get; set; }

        [DataMember]
        public string ResponseCode { get; set; }

        [DataMember]
        public string ResponseCodeMessage
        {
            get
            {
                // The empty setter drops any assigned value.
                return Core.Common.Utility.GetResponseCodeMessage(ResponseCode);
            }
            set { }
        }
    }
}
