/*
 * Loads an XML configuration file from the executing assembly's folder into Configs and flattens
 * its transaction and web-service sections into a dictionary of sections and item names. Each
 * public lookup first hashes the file and, if the hash differs from the one saved after the last
 * good read, deserializes the file again and rebuilds the dictionary. GetValue reads the
 * dictionary and coerces the value, while GetModemConfig searches the modem lists in Configs.
 * Failures are logged and turned into new T() instead of being thrown.
 */
using Belrotor.PcPos.Core.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;

namespace Belrotor.PcPos.Core.Models.Configurations
{
    public static class Config
    {
        public static BelrotorConfig Configs { get; set; }

        private static string ConfigFileName;
        private static byte[] ConfigFileHash = new byte[1];

        //Dictionary<section name, Dictionary<config item name, value>>
        private static Dictionary<string, Dictionary<string, object>> _transactionDictionary;
        /// <summary>
        /// Every access rechecks the file, so two reads of this property can return different
        /// rebuilt dictionaries.
        /// </summary>
        private static Dictionary<string, Dictionary<string, object>> TransactionDictionary
        {
            get
            {
                CheckConfigChanges();
                return _transactionDictionary;
            }
        }

        /// <summary>
        /// Errors are only logged so the class still loads; if the file can't be read, Configs
        /// stays an empty BelrotorConfig and lookups return new T().
        /// </summary>
        static Config()
        {
            try
            {
                ConfigFileName = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\BelrotorConfig.xml";
                Configs = new BelrotorConfig();
                ReadConfig();
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
            }
        }

        private static void CheckConfigChanges()
        {
            //if the config file has changed refresh the config
            string sHashVal = BitConverter.ToString(Utility.ComputeHashOfFile(ConfigFileName));
            // The arrays are compared as hex strings because array Equals compares references.
            if (!sHashVal.Equals(BitConverter.ToString(ConfigFileHash)))
                ReadConfig();
        }

        //read config from XML file.
        private static void ReadConfig()
        {
            StreamReader sr = null;
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(BelrotorConfig));
                sr = new StreamReader(ConfigFileName);
                // If deserializing throws, the old Configs and the old hash stay in place, so the
                // next check tries to read the file again.
                Configs = (BelrotorConfig)serializer.Deserialize(sr);
                ConvertToDictionary();
                ConfigFileHash = Utility.ComputeHashOfFile(ConfigFileName);
            }
            catch (Exception x)
            {
                Utility.LogPcPos(x);
            }
            finally { if (sr != null) sr.Close(); }
        }

        //read config in the dictionary for fast fetch
        private static void ConvertToDictionary()
        {
            // Replaced before filling, so a section whose property is null is simply absent, and
            // GetValue returns new T() for it.
            _transactionDictionary = new Dictionary<string, Dictionary<string, object>>();
            try
            {
                // Reflection turns each property of Transactions into a section keyed by the
                // property name, holding the section object's own properties by name and value.
                foreach (var oTransaction in Configs.Transactions.GetType().GetProperties())
                {
                    Dictionary<string, object> dicTransaction = new Dictionary<string, object>();
                    var Transaction = oTransaction.GetValue(Configs.Transactions, null);
                    if (Transaction != null)
                    {
                        foreach (var oItem in Transaction.GetType().GetProperties())
                        {
                            var val = oItem.GetValue(Transaction, null);
                            dicTransaction.Add(oItem.Name, val);
                        }
                        // Add throws on a repeated section name, including one shared with a
                        // web-service property, and the catch then keeps only the sections added
                        // before it.
                        _transactionDictionary.Add(oTransaction.Name, dicTransaction);
                    }
                }
                foreach (var oTransaction in Configs.WebServices.GetType().GetProperties())
                {
                    Dictionary<string, object> dicTransaction = new Dictionary<string, object>();
                    var Transaction = oTransaction.GetValue(Configs.WebServices, null);
                    if (Transaction != null)
                    {
                        // URLs is enumerated item by item into Name-to-Address pairs, so a
                        // repeated Name throws.
                        if (oTransaction.Name == "URLs")
                        {
                            foreach (var item in Configs.WebServices.URLs)
                            {
                                dicTransaction.Add(item.Name, item.Address);
                            }
                        }
                        else
                        {
                            foreach (var oItem in Transaction.GetType().GetProperties())
                            {
                                var val = oItem.GetValue(Transaction, null);
                                dicTransaction.Add(oItem.Name, val);
                            }
                        }
                        _transactionDictionary.Add(oTransaction.Name, dicTransaction);
                    }
                }
            }
            catch (Exception x)
            {
                Utility.LogPcPos(x);
            }
        }

        public static T GetValue<T>(TransactionScenario pScenario, ConfigValueName pName) where T : new()
        {
            try
            {
                CheckConfigChanges();
                if (TransactionDictionary == null)
                    return new T();
                Dictionary<string, object> ScenarioDictionary;
                object objRes;
                TransactionDictionary.TryGetValue(pScenario.ToString(), out ScenarioDictionary);
                if (ScenarioDictionary == null)
                    return new T();
                ScenarioDictionary.TryGetValue(pName.ToString(), out objRes);

                // The type is tested on a fresh instance. For bool and int, Convert maps a missing
                // (null) value to false or 0 and a stored "30" to 30. For URL, a missing value
                // throws in ToString and falls to the catch.
                if (new T() is bool)
                    return (T)((object)Convert.ToBoolean(objRes));
                else if (new T() is int)
                    return (T)((object)Convert.ToInt32(objRes));
                else if (new T() is URL)
                    return (T)((object)new URL { Address = objRes.ToString() });

                // A missing item gives null for a class type, while a mismatched type or null for
                // a value type throws and returns new T().
                return (T)objRes;
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                return new T();
            }
        }

        public static T GetModemConfig<T>(string pId) where T : new()
        {
            try
            {
                CheckConfigChanges();
                if (typeof(T) == typeof(Serial))
                {
                    if (Configs.Modems == null)
                        return (T)((object)new Serial());
                    // Takes the last entry whose Name matches, ignoring case, and returns the
                    // element default when none matches. A null Serial list throws and falls to
                    // the catch.
                    return (T)((object)Configs.Modems.Serial.FindLast(p => p.Name.Equals(pId, StringComparison.InvariantCultureIgnoreCase)));
                }
                if (typeof(T) == typeof(Lan))
                {
                    if (Configs.Modems == null)
                        return (T)((object)new Lan());
                    // Lan entries match on IP instead of Name, and the last match again wins.
                    return (T)((object)Configs.Modems.Lan.FindLast(p => p.IP.Equals(pId, StringComparison.InvariantCultureIgnoreCase)));
                }
                return new T();
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                return new T();
            }
        }
    }
}
