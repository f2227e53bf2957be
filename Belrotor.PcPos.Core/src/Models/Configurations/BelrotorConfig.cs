/*
 * Defines the object tree that XmlSerializer fills from a configuration document whose root
 * element is "Config", holding modem, transaction and web-service sections. Each section is a
 * nested class, so a missing element leaves its property null (or its default), and callers go
 * from BelrotorConfig down through Modems, Transactions or WebServices to reach a setting.
 * Repeated Serial, Lan and Contract elements sit directly under their parent with no extra
 * wrapper, while URLs uses a wrapper element. Classes with no mapping attributes use their
 * property names as element names, so renaming a property changes the XML the file must contain.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
namespace Belrotor.PcPos.Core.Models.Configurations
{
    /// <summary>
    /// Represents belrotor configuration root element.
    /// </summary>
    [XmlRoot("Config")]
    public class BelrotorConfig
    {
        /// <summary>
        /// Represents modem configurations.
        /// </summary>
        [XmlElement("Modems")]
        public ModemConfig Modems { get; set; }
        /// <summary>
        /// Represents transaction configurations.
        /// </summary>
        [XmlElement("Transactions")]
        public TransactionConfig Transactions { get; set; }
        /// <summary>
        /// Represents WebServices configurations.
        /// </summary>
        [XmlElement("WebServices")]
        public WebServiceConfig WebServices { get; set; }
    }
    /// <summary>
    /// Represents Modem configuration element.
    /// </summary>
    public class ModemConfig
    {
        /// <summary>
        /// Starts both lists empty, so a Modems element with no Serial or Lan children yields empty
        /// lists that can be iterated without a null check.
        /// </summary>
        public ModemConfig()
        {
            this.Serial = new List<Serial>();
            this.Lan = new List<Lan>();
        }
        /// <summary>
        /// Serial configuration.
        /// </summary>
        [XmlElement("Serial")]
        public List<Serial> Serial { get; set; }
        /// <summary>
        /// Lan configuration.
        /// </summary>
        [XmlElement("Lan")]
        public List<Lan> Lan { get; set; }
    }

    /// <summary>
    /// Serial configuration.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class Serial
    {
        /// <summary>
        /// Integer elements that are absent stay 0, and text that is not a valid integer makes
        /// deserialization throw.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(ElementName = "DeviceType")]
        public int DeviceType { get; set; }
        /// <summary>
        /// The element is named "Ttd" while the property is TTD, so the XML must use the "Ttd"
        /// casing.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(ElementName = "Ttd")]
        public int TTD { get; set; }
        [System.Xml.Serialization.XmlElementAttribute(ElementName = "Name")]
        public string Name { get; set; }
        [System.Xml.Serialization.XmlElementAttribute(ElementName = "BaudRate")]
        public int BaudRate { get; set; }
        /// <summary>
        /// Parity, StopBits and Handshake are kept as raw text, and this class does no conversion
        /// or validation of them.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(ElementName = "Parity")]
        public string Parity { get; set; }
        [System.Xml.Serialization.XmlElementAttribute(ElementName = "DataBits")]
        public int DataBits { get; set; }
        [System.Xml.Serialization.XmlElementAttribute(ElementName = "StopBits")]
        public string StopBits { get; set; }
        [System.Xml.Serialization.XmlElementAttribute(ElementName = "Handshake")]
        public string Handshake { get; set; }
        /// <summary>
        /// The unit of this value is not fixed here.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(ElementName = "Timeout")]
        public int Timeout { get; set; }
    }

    /// <summary>
    /// Lan configuration.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class Lan
    {
        [System.Xml.Serialization.XmlElementAttribute(ElementName = "DeviceType")]
        public int DeviceType { get; set; }
        /// <summary>
        /// The address is held as plain text, with no parsing or format check in this class.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(ElementName = "IP")]
        public string IP { get; set; }
        [System.Xml.Serialization.XmlElementAttribute(ElementName = "Port")]
        public int Port { get; set; }
        [System.Xml.Serialization.XmlElementAttribute(ElementName = "Timeout")]
        public int Timeout { get; set; }
    }

    /// <summary>
    /// Represents transaction configuration element.
    /// </summary>
    public class TransactionConfig
    {
        /// <summary>
        /// Sale configuration.
        /// </summary>
        public SaleConfig Sale { get; set; }
        /// <summary>
        /// Bill configuration.
        /// </summary>
        public BillConfig Bill { get; set; }
        /// <summary>
        /// Inquiry configuration.
        /// </summary>
        public InquiryConfig Inquiry { get; set; }
        /// <summary>
        /// Government configuration.
        /// </summary>
        public GovernmentConfig Government { get; set; }
        /// <summary>
        /// Sale Id Contracts configuration
        /// </summary>
        public SaleIdContract SaleIdContracts { get; set; }

    }
    /// <summary>
    /// Sale configuration.
    /// </summary>
    public class SaleConfig
    {
        /// <summary>
        /// These properties carry no attributes, so each maps to an element of the same name; any
        /// absent boolean stays false and any absent integer stays 0.
        /// </summary>
        public bool IsAmountRequired { get; set; }
        public bool IsSaleIdRequired { get; set; }
        public bool IsOrderIdRequired { get; set; }
        public bool IsExtraDataSerializationRequired { get; set; }
        public bool IsMultiAccount { get; set; }
        /// <summary>
        /// MaxIban and MinAmount default to 0 when their elements are missing.
        /// </summary>
        public int MaxIban { get; set; }
        public int MinAmount { get; set; }
    }
    /// <summary>
    /// Bill configuration.
    /// </summary>
    public class BillConfig
    {
        /// <summary>
        /// This class maps the same way as SaleConfig, and adds BillId and PayId requirement flags.
        /// </summary>
        public bool IsAmountRequired { get; set; }
        public bool IsBillIdRequired { get; set; }
        public bool IsPayIdRequired { get; set; }
        public bool IsOrderIdRequired { get; set; }
        public bool IsExtraDataSerializationRequired { get; set; }
        public int MinAmount { get; set; }
    }
    /// <summary>
    /// Inquiry configuration.
    /// </summary>
    public class InquiryConfig
    {
        /// <summary>
        /// This class has the same name mapping and defaults as SaleConfig, without the
        /// multi-account settings.
        /// </summary>
        public bool IsAmountRequired { get; set; }
        public bool IsSaleIdRequired { get; set; }
        public bool IsOrderIdRequired { get; set; }
        public bool IsExtraDataSerializationRequired { get; set; }
        public int MinAmount { get; set; }
    }
    /// <summary>
    /// Holds the Government transaction settings, and maps under the element named Government in
    /// TransactionConfig.
    /// </summary>
    public class GovernmentConfig
    {
        public bool IsAmountRequired { get; set; }
        public bool IsSaleIdRequired { get; set; }
        public bool IsOrderIdRequired { get; set; }
        public bool IsExtraDataSerializationRequired { get; set; }
        /// <summary>
        /// IsMultiSaleId and MaxSaleId pair up in the same way as IsMultiAccount and MaxIban in
        /// SaleConfig.
        /// </summary>
        public bool IsMultiSaleId { get; set; }
        public int MaxSaleId { get; set; }
        public int MinAmount { get; set; }
    }

    /// <summary>
    /// Represents WebServices configurations.
    /// </summary>
    public class WebServiceConfig
    {
        /// <summary>
        /// Without array attributes the XML takes a URLs wrapper element holding one URL element
        /// per entry; if that wrapper is missing the array stays null.
        /// </summary>
        public URL[] URLs { get; set; }
        public MagicConfig Magic { get; set; }
    }
    /// <summary>
    /// Holds one flag read from the Magic element under WebServices.
    /// </summary>
    public class MagicConfig
    {
        public bool IsMagicUsedWithWebService { get; set; }
    }
    /// <summary>
    /// Each entry pairs a Name with an Address string; nothing here checks that names are unique.
    /// </summary>
    public class URL
    {
        public string Name { get; set; }
        public string Address { get; set; }
    }

    /// <summary>
    /// Sale Id Contract
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class SaleIdContract
    {
        /// <summary>
        /// Contract elements sit directly under SaleIdContracts, and unlike ModemConfig no
        /// constructor starts this list.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(ElementName = "Contract")]
        public List<SaleIdContractItem> Contracts { get; set; }
    }
    /// <summary>
    /// Sale Id Contract
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class SaleIdContractItem
    {
        /// <summary>
        /// The "Iban" element maps to the IBAN property, so the XML must use that casing.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(ElementName = "Iban")]
        public string IBAN { get; set; }
        [System.Xml.Serialization.XmlElementAttribute(ElementName = "Index")]
        public int Index { get; set; }
        [System.Xml.Serialization.XmlElementAttribute(ElementName = "SaleId")]
        public string SaleId { get; set; }
    }
}
