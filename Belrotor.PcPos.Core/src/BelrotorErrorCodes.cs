/*
 * Fixed numeric codes for input and connection failures, grouped by the setting or input they
 * concern.
 */
namespace Belrotor.PcPos.Core
{
    /// <summary>
    /// Codes carried by BaseExceptions. GetPcPosError reports them as numbers, so each keeps a
    /// fixed value.
    /// </summary>
    public enum BelrotorErrorCodes
    {
        /// <summary>
        /// Codes 100 to 106 cover the connection settings: a failed link, a missing connection
        /// type, address, port or port name, a port that fails to load, and a bad timeout.
        /// </summary>
        ConnectionProblem = 100,
        ConnectionTypeMandatory = 101,
        IpAddressIsMandatory = 102,
        PortIsMandatory = 103,
        ComPortNameIsMandatory = 104,
        LoadPortError = 105,
        InvalidTimeout = 106,
        /// <summary>
        /// From 110 the codes cover a transaction's inputs; no member takes 107 to 109.
        /// </summary>
        AmountMandatory = 110,
        InvalidAmount = 111,
        InvalidOrderId = 112,
        BillIdIsMandatory = 113,
        InvalidBillId = 114,
        PayIdIsMandatory = 115,
        InvalidPayId = 116,
        InquirIdIsMandatory = 117,
        InvalidSaleOrInquiryId = 118,
        SaleOrInquiryIdLengthMaxExceed = 119,
        InvalidTerminalId = 120,
        InvalidAccountId = 121,
        InvalidIban = 122,
        MultiAccountBadInput = 123,
        MultiAccountCount = 124,
        MultiAccountInvalidData = 125,
        UnallowableAccountRowIndex = 126,
        CountOfTransactionIsMandatory = 127,
        TransactionReportCount = 128,
        InvalidParamData = 129,
        /// <summary>
        /// Codes 130 to 132 are the inputs a Magic inquiry cannot do without.
        /// </summary>
        MagicInquiryTerminalIdMandatory = 130,
        MagicInquiryMerchantIdMandatory = 131,
        MagicInquiryRRNIsMandatory = 132
    }
}
