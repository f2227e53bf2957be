/*
 * Values 0, 1 and 2 mark unsuccessful, successful or all transactions, each exposed as a
 * data-contract enum member.
 */
using System.Runtime.Serialization;

namespace Belrotor.PcPos.WcfService.Request
{
    [DataContract]
    public enum TransactionType
    {
        [EnumMember]
        Unsuccessful = 0,
        [EnumMember]
        Successful = 1,
        [EnumMember]
        All = 2,
    }
}
