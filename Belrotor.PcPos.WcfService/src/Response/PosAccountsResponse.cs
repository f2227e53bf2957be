/*
 * Reply listing a terminal's accounts, built from a PosAccount. The reply holds the same Accounts
 * list object rather than a copy.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Belrotor.PcPos.Core;

namespace Belrotor.PcPos.WcfService.Response
{
    /// <summary>
    /// The accounts of the terminal, by row number and IBAN.
    /// </summary>
    [DataContract]
    public class PosAccountsResponse : PcPosResponse
    {
        /// <summary>
        /// posAccount must not be null. ResponseCode stays null unless the caller sets it, and
        /// there is no parameterless constructor.
        /// </summary>
        public PosAccountsResponse(PosAccount posAccount)
        {
            Accounts = posAccount.Accounts;
            PcPosStatusCode = posAccount.PcPosStatusCode;
            OrderId = posAccount.OrderId;
        }

        [DataMember] public List<Account> Accounts { get; set; }
        [DataMember] public int PcPosStatusCode { get; set; }
        [DataMember] public string OrderId { get; set; }
    }
}
