/*
 * Describes a point-of-sale device by seven string properties and gives it value equality over all
 * of them. MerchantName passes through NormalizeString both when stored and when read, so it is
 * never null and certain marker sequences become spaced punctuation. Equals and GetHashCode use
 * the same seven properties, so equal devices hash alike. Deriving from EventArgs lets an instance
 * be passed as event data.
 */
using System;

namespace Belrotor.PcPos.Core
{
    public class PosDevice : EventArgs, IEquatable<PosDevice>
    {
        public string Header { get; set; }
        private string merchantName;
        public string MerchantName
        {
            get { return NormalizeString(merchantName); }
            set { merchantName = NormalizeString(value); }
        }
        public string IpAddress { get; set; }
        public string Port { get; set; }
        public string TerminalId { get; set; }
        public string MerchantId { get; set; }
        public string BrandModel { get; set; }
        /// <summary>
        /// Compares each property with string ==, which is ordinal and case-sensitive; because
        /// MerchantName is normalized, a null name and an empty name compare equal.
        /// </summary>
        public bool Equals(PosDevice other)
        {
            if (Header == other.Header && MerchantName == other.MerchantName && IpAddress == other.IpAddress
                && Port == other.Port && TerminalId == other.TerminalId && MerchantId == other.MerchantId
                && BrandModel == other.BrandModel)
                return true;
            else
                return false;
        }

        public override int GetHashCode()
        {
            int hashHeader = Header == null ? 0 : Header.GetHashCode();
            int hashMerchantName = MerchantName == null ? 0 : MerchantName.GetHashCode();
            int hashIpAddress = IpAddress == null ? 0 : IpAddress.GetHashCode();
            int hashPort = Port == null ? 0 : Port.GetHashCode();
            int hashTerminalId = TerminalId == null ? 0 : TerminalId.GetHashCode();
            int hashMerchantId = MerchantId == null ? 0 : MerchantId.GetHashCode();
            int hashBrandModel = BrandModel == null ? 0 : BrandModel.GetHashCode();
            // XOR of the seven field hashes, with null taken as 0, so swapping two fields' values
            // leaves the hash unchanged.
            return hashHeader ^ hashMerchantName ^ hashIpAddress ^ hashPort ^ hashTerminalId ^ hashMerchantId ^ hashBrandModel;
        }

        private string NormalizeString(string pInput)
        {
            // Null and empty both become string.Empty.
            if (string.IsNullOrEmpty(pInput))
                return string.Empty;

            // Only the first marker found is replaced, in all its occurrences; any other marker in
            // the same string is left as it is.
            if (pInput.Contains(" 2\u001Fه"))
                return pInput.Replace(" 2\u001Fه", " \" ");
            if (pInput.Contains(" 7\u001Fه"))
                return pInput.Replace(" 7\u001Fه", " ' ");
            if (pInput.Contains(" =\u001Fه"))
                return pInput.Replace(" =\u001Fه", " - ");
            if (pInput.Contains(" 1\u001Fه"))
                return pInput.Replace(" 1\u001Fه", " ! ");

            return pInput;
        }
    }
}
