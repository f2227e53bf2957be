/*
 * XML-serializable account list from a device. Each Account is written as an element with IBAN and
 * ROWNO attributes inside a Result array. PosAccount, usable as event arguments, adds a status
 * code, an order id and a status text derived from that code.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Belrotor.PcPos.Core.Common;

namespace Belrotor.PcPos.Core
{
    public class Account
    {
        [XmlAttribute("IBAN")]
        public string Iban { get; set; }
        [XmlAttribute("ROWNO")]
        public int RowNo { get; set; }

        public Account()
        {
        }
        
        public Account(int rowNo, string iban)
        {
            RowNo = rowNo;
            Iban = iban;
        }
    }
    public class PosAccount : EventArgs
    {
        [XmlArray("Result")]
        [XmlArrayItem("Account", typeof(Account))]
        public List<Account> Accounts { get; set; }
        /// <summary>
        /// Recomputed from PcPosStatusCode through Utility.ErrorMessage on every read, and left out
        /// of XML, so only the code is serialized.
        /// </summary>
        [XmlIgnore]
        public string PcPosStatus => Utility.ErrorMessage(PcPosStatusCode);
        public int PcPosStatusCode {get; set;}

        public string OrderId { get; set; }
        

        public PosAccount()
        {
            Accounts = new List<Account>();
        }
        
        /// <summary>
        /// Keeps the list passed in rather than copying it; passing null leaves Accounts null.
        /// </summary>
        public PosAccount(List<Account> accounts)
        {
            Accounts = accounts;
        }
    }

}
