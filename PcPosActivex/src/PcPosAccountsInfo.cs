/*
 * Gives ActiveX hosts COM-visible views of a terminal's account list. PcPosAccountsInfo turns a
 * PosAccount into an array of PcPosAccount, one per account with its IBAN and row number, and adds
 * the request's status code and order id. PcPosStatus is looked up from the code on each read.
 */
#region

using System.Runtime.InteropServices;
using PcPosActivex.Interfaces;
using Belrotor.PcPos.Core;
using Belrotor.PcPos.Core.Common;

#endregion

namespace PcPosActivex
{
    [ComVisible(true)]
    [Guid("10FF483A-8271-4621-9E38-422D387E67AF")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ProgId("PcPosActivex.PcPosAccountsInfo")]
    public class PcPosAccountsInfo : IPcPosAccountsInfo
    {
        public PcPosAccount[] Accounts { get; set; }

        public int PcPosStatusCode { get; set; }

        public string PcPosStatus => Utility.ErrorMessage(PcPosStatusCode);

        public string LogOrderId { get; set; }

        /// <summary>
        /// COM creates the class through this public parameterless constructor. Objects made this
        /// way have null Accounts and status code 0.
        /// </summary>
        public PcPosAccountsInfo()
        {
        }

        public PcPosAccountsInfo(PosAccount posAccount)
        {
            // Generic lists don't cross to COM, so each Account becomes a PcPosAccount in an
            // array. A null Accounts list throws here.
            Accounts = posAccount.Accounts.ConvertAll(a => new PcPosAccount(a)).ToArray();
            PcPosStatusCode = posAccount.PcPosStatusCode;
            LogOrderId = posAccount.OrderId;
        }
    }

    [ComVisible(true)]
    [Guid("A97FF881-D5BF-45AC-9BD3-953F833C8983")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ProgId("PcPosActivex.PcPosAccount")]
    public class PcPosAccount : IPcPosAccount
    {
        public string Iban { get; set; }

        public int RowNo { get; set; }

        public PcPosAccount()
        {
        }

        public PcPosAccount(Account account)
        {
            Iban = account.Iban;
            RowNo = account.RowNo;
        }
    }
}
