/*
 * Constants for building and reading Magic device frames: the start and end bytes, the
 * two-character transaction codes, and the width of each fixed-length field.
 */
namespace Belrotor.PcPos.Core
{
    /// <summary>
    /// Frame markers, transaction codes and field widths of the Magic device's serial protocol.
    /// </summary>
    internal static class MagicConsts
    {
        /// <summary>
        /// A frame opens with the header byte and closes with the footer byte.
        /// </summary>
        public const byte SERIALPOS_SNDRCV_HEADER = 0x02;
        public const byte SERIALPOS_SNDRCV_FOOTER = 0x03;

        public const string PCPOS_MSG_VER = "01";
        /// <summary>
        /// Two-character codes that name the request: a transaction, a balance, or a query by fish
        /// number or by reference number.
        /// </summary>
        public const string PCPOS_TRANS_TRCOD = "01";
        public const string PCPOS_GET_BALANCE_TRCOD = "02";
        public const string PCPOS_QUERY_FISHNO_TRCOD = "03";
        public const string PCPOS_QUERY_REFNO_TRCOD = "04";
        public const string PCPOS_DEFAULT_MAC = "00000000";

        /// <summary>
        /// Field widths in characters. A field holds exactly this many characters, so the reader
        /// can slice a reply by position. The date width of 8 and time width of 6 match the
        /// yyyyMMdd and HHmmss strings that MagicSale passes.
        /// </summary>
        public const int PCPOS_TRANSCODE_LEN = 2;
        public const int PCPOS_TERMINAL_LEN = 3;
        public const int PCPOS_MERCHANT_LEN = 12;
        public const int PCPOS_FISHSEQ_LEN = 4;
        public const int PCPOS_BILLLEN_LEN = 2;
        public const int PCPOS_BILLNO_LEN = 20;
        public const int PCPOS_AMOUNT_LEN = 12;
        public const int PCPOS_POSRES_LEN = 2;
        public const int PCPOS_SWITCHRES_LEN = 2;
        public const int PCPOS_DATE_LEN = 8;
        public const int PCPOS_TIME_LEN = 6;
        public const int PCPOS_TRACENO_LEN = 6;
        public const int PCPOS_REFNO_LEN = 12;
        public const int PCPOS_CARDNO_LEN = 16;
        public const int PCPOS_MACNO_LEN = 12;
    }
}
