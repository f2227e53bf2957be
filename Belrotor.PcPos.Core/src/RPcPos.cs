/*
 * Models configuration shaped for XmlSerializer by its attributes: lists of serial and network
 * connection entries, and per-scenario transaction options in one class per scenario. GetValue
 * flattens the scenario objects by reflection into a dictionary keyed by property names and reads
 * one option by enum name. GetSerialConfig and GetLanConfig each pick one connection entry. Enum
 * member names serve as dictionary keys through ToString, so they must equal the property names
 * exactly. Errors inside these helpers are logged and turned into default objects instead of
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.Xml.XPath;
using Belrotor.PcPos.Core.Common;

namespace Belrotor.PcPos.Core.RPcPos
{
    public class Config
    {
        #region public properties

        [System.Xml.Serialization.XmlElement("Modems")]
        public ModemConfig Modems { get; set; }

        public TransactionConfig Transactions { get; set; }

        #endregion

        #region constructor

        /// <summary>
        /// The four scenario objects inside Transactions start null and stay out of the dictionary
        /// until set.
        /// </summary>
        public Config()
        {
            Modems = new ModemConfig();
            Transactions = new TransactionConfig();
        }

        #endregion

        #region Other Fields & Methods

        private Dictionary<string, Dictionary<string, object>> _transactionDictionary;

        /// <summary>
        /// Rebuilt on every read, so later edits to Transactions are seen, at the cost of one
        /// reflection pass per lookup.
        /// </summary>
        internal Dictionary<string, Dictionary<string, object>> TransactionDictionary
        {
            get
            {
                ConvertToDictionary();
                return _transactionDictionary;
            }
        }

        /// <summary>
        /// The outer key is a TransactionConfig property name and the inner key is each property of
        /// that object, e.g. ["Sale"]["MaxIban"]. A null scenario is skipped, and a property whose
        /// reading throws is logged and left out.
        /// </summary>
        internal void ConvertToDictionary()
        {
            _transactionDictionary = new Dictionary<string, Dictionary<string, object>>();
            var objProps = Transactions.GetType().GetProperties();
            foreach (var prop in objProps)
            {
                try
                {
                    var filtered = prop.GetValue(Transactions, null);
                    if (filtered == null) continue;
                    Dictionary<string, object> propDic = new Dictionary<string, object>();
                    var propVals = filtered.GetType().GetProperties();
                    foreach (var propVal in propVals)
                    {
                        var val = propVal.GetValue(filtered, null);
                        propDic.Add(propVal.Name, val);
                    }
                    _transactionDictionary.Add(prop.Name, propDic);
                }
                catch (Exception e)
                {
                    Utility.LogPcPos(e);
                }
            }
        }

        /// <summary>
        /// new T() is used both as the fallback and as a type test: bool or int goes through
        /// Convert, which turns a missing option into false or 0, e.g. Bill with MaxIban gives 0.
        /// Any other T is cast directly. For a null scenario transScenDic is null, so the next call
        /// throws and new T() is returned.
        /// </summary>
        public T GetValue<T>(TransactionScenario pScenario, ConfigValueName pName) where T: new()
        {
            try
            {
                if(TransactionDictionary==null)
                    return new T();
                Dictionary<string, object> transScenDic;
                object value;
                TransactionDictionary.TryGetValue(pScenario.ToString(), out transScenDic);
                transScenDic.TryGetValue(pName.ToString(), out value);
                if (new T() is bool)
                    return (T)(object)Convert.ToBoolean(value);
                if (new T() is int)
                    return (T)(object)Convert.ToInt32(value);
                return (T)value;
            }
            catch (Exception e)
            {
                Utility.LogPcPos(e);
                return new T();
            }
        }

        public enum ConfigValueName
        {
            IsPayIdRequired,
            IsAmountRequired,
            IsSaleIdRequired,
            IsBillIdRequired,
            IsOrderIdRequired,
            IsMultiAccount,
            IsMultiSaleId,
            MaxIban,
            MaxSaleId
        }

        /// <summary>
        /// When names repeat, the last match (ignoring case) wins. No match returns null, while a
        /// null Modems or a failure returns a Serial with default values.
        /// </summary>
        public Serial GetSerialConfig(string pName)
        {
            try
            {
                if (Modems == null)
                    return new Serial();
                var res = Modems.Serial.FindLast(s =>s.Name.Equals(pName, StringComparison.InvariantCultureIgnoreCase));
                return res;
            }
            catch (Exception e)
            {
                Utility.LogPcPos(e);
                return new Serial();
            }
        }

        /// <summary>
        /// Follows the same rules as GetSerialConfig, comparing the IP text ignoring case.
        /// </summary>
        public Lan GetLanConfig(string pIP)
        {
            try
            {
                if (Modems == null)
                    return new Lan();
                var res = Modems.Lan.FindLast(s => s.IP.Equals(pIP, StringComparison.InvariantCultureIgnoreCase));
                return res;
            }
            catch (Exception e)
            {
                Utility.LogPcPos(e);
                return new Lan();
            }
        }

        #endregion

        #region class ModemConfig

        [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
        public class Serial
        {
            [System.Xml.Serialization.XmlElement(ElementName = "Name")]
            public string Name { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "BaudRate")]
            public int BaudRate { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "Parity")]
            public string Parity { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "DataBits")]
            public int DataBits { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "StopBits")]
            public string StopBits { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "Handshake")]
            public string Handshake { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "Timeout")]
            public int Timeout { get; set; }
        }

        [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
        public class Lan
        {
            [System.Xml.Serialization.XmlElement(ElementName = "IP")]
            public string IP { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "Port")]
            public int Port { get; set; }

            [System.Xml.Serialization.XmlElement(ElementName = "Timeout")]
            public int Timeout { get; set; }
        }

        public class ModemConfig
        {
            /// <summary>
            /// XmlElement on the lists puts each Serial or Lan element directly under Modems with
            /// no wrapping element. The empty lists from the constructor mean a missing section
            /// leaves an empty list.
            /// </summary>
            [System.Xml.Serialization.XmlElement("Serial")]
            public List<Serial> Serial { get; set; }

            [System.Xml.Serialization.XmlElement("Lan")]
            public List<Lan> Lan { get; set; }

            public ModemConfig()
            {
                Serial = new List<Serial>();
                Lan = new List<Lan>();
            }
        }

        #endregion

        #region class TransactionConfig

        /// <summary>
        /// These property names become the inner keys; renaming one makes GetValue return that
        /// option's default without any logged error.
        /// </summary>
        public class SaleConfig
        {
            public bool IsAmountRequired { get; set; }
            public bool IsSaleIdRequired { get; set; }
            public bool IsOrderIdRequired { get; set; }
            public bool IsMultiAccount { get; set; }
            public int MaxIban { get; set; }
        }

        public class BillConfig
        {
            public bool IsAmountRequired { get; set; }
            public bool IsBillIdRequired { get; set; }
            public bool IsPayIdRequired { get; set; }
        }

        public class InquiryConfig
        {
            public bool IsAmountRequired { get; set; }
            public bool IsSaleIdRequired { get; set; }
            public bool IsOrderIdRequired { get; set; }
        }

        public class GovernmentConfig
        {
            public bool IsAmountRequired { get; set; }
            public bool IsSaleIdRequired { get; set; }
            public bool IsOrderIdRequired { get; set; }
            public bool IsMultiSaleId { get; set; }
            public int MaxSaleId { get; set; }
        }

        /// <summary>
        /// These property names are the outer keys and must match the TransactionScenario member
        /// names.
        /// </summary>
        public class TransactionConfig
        {
            public SaleConfig Sale { get; set; }
            public BillConfig Bill { get; set; }
            public InquiryConfig Inquiry { get; set; }
            public GovernmentConfig Government { get; set; }
        }

        public enum TransactionScenario
        {
            Sale,
            Bill,
            Inquiry,
            Government
        }

        #endregion
    }


    public class MultiAccountPosDevider : IMultiAccountProvider
    {
        public int Index { get; set; }
        public string Value { get; set; }
    }

    public class MultiAccountPosDeviderEx : IMultiAccountProvider
    {
        public string Iban { get; set; }
        public string Value { get; set; }
    }

}
