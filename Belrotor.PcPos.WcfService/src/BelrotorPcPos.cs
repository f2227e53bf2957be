/*
 * Exposes a web service that drives card-payment terminals reached over a LAN address or a serial
 * port. Most transaction operations first check their own required fields, then call
 * HandleGeneralInputData, which validates the connection fields, finds or creates a PcPosBusiness
 * session in the shared customSession dictionary under a lock, clears leftover per-transaction
 * state and applies connection settings and timeouts; the operation then runs one synchronous
 * device call and wraps its result in a response object. Sessions are keyed by device IP or serial
 * port name and live across requests until Restart aborts, disposes and removes them. Per-device
 * and default serial settings come from the "pcPosDevices" configuration section. Failures are
 * logged; inside a web call the status becomes 400 and the response carries an error code from
 * GetPcPosError, or "-1" if that call fails, while outside a web call the exception is rethrown.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Resources;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using log4net.Config;
using Belrotor.PcPos.Core;
using Belrotor.PcPos.Core.Common;
using Belrotor.PcPos.Core.Jobs;
using Belrotor.PcPos.Core.Properties;
using Belrotor.PcPos.WcfService.Config;
using Action = System.Action;

namespace Belrotor.PcPos.WcfService
{
    /// <summary>
    /// AddressFilterMode.Any makes WCF accept messages whatever their To address, and the
    /// compatibility attribute lets the service run with or without ASP.NET compatibility mode.
    /// </summary>
    [ServiceBehavior(AddressFilterMode = AddressFilterMode.Any)]
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public class BelrotorPcPos : IBelrotorPcPos
    {
        /// <summary>
        /// Static instance used by the static HandleCustomSession to reach GetSerialPorts and
        /// GetSettings; creating it runs the constructor once when the type is first used.
        /// </summary>
        private static readonly BelrotorPcPos instance = new BelrotorPcPos();
        /// <summary>
        /// Written to by every catch block; it only has an output once log4net is configured in the
        /// constructor.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(typeof(BelrotorPcPos));
        /// <summary>
        /// Shared sessions keyed by device IP or serial port name. Entries are added by
        /// HandleCustomSession, which every caller runs inside lock(customSession), and are removed
        /// only by Restart.
        /// </summary>
        private static readonly Dictionary<string, PcPosBusiness> customSession = new Dictionary<string, PcPosBusiness>();
        /// <summary>
        /// Filled by RefreshCachedDevices; entries are only added, never removed here.
        /// </summary>
        private static List<Device> cachedDevices = new List<Device>();
        /// <summary>
        /// Full path of the log file under the user's application data folder; the constructor only
        /// ensures its folder exists.
        /// </summary>
        private readonly string _logPath;

        /// <summary>
        /// Resource strings for the current culture, used here for the invalid IP message; the two
        /// true flags let the set be created if it is not loaded yet and fall back to parent
        /// cultures.
        /// </summary>
        private static readonly ResourceSet ResourceSet = Belrotor.PcPos.Core.Properties.Resources.ResourceManager.GetResourceSet(
            System.Globalization.CultureInfo.CurrentCulture, true, true);

        public BelrotorPcPos()
        {
            // Built by string concatenation with backslashes, so the path assumes a Windows file
            // system.
            _logPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Belrotor\PcPos\Log\PcPosDllLog.Dat";
            // Appending "\..\" turns the file path into its containing Log folder, which is
            // created, with any missing parents, when absent.
            if (!System.IO.Directory.Exists(_logPath + @"\..\"))
                System.IO.Directory.CreateDirectory(_logPath + @"\..\");

            // Gives log4net its basic console configuration so the Log calls produce output
            // without a configuration file.
            BasicConfigurator.Configure();
        }

        /// <summary>
        /// Finds or creates the session for a request and returns it in pPcPos; callers hold the
        /// lock on customSession. The key is the device IP if given, otherwise the serial port
        /// name, and a new key is only added when no session already uses the same IP or port.
        /// </summary>
        private static void HandleCustomSession(Request.BaseTransactionRequest pBaseInputData, out PcPosBusiness pPcPos)
        {
            // An IP takes precedence: with both DeviceIp and SerialPort set, the IP becomes the
            // key even for a serial connection.
            var deviceID = string.Empty;
            if (!string.IsNullOrEmpty(pBaseInputData.DeviceIp))
                deviceID = pBaseInputData.DeviceIp;
            else if (!string.IsNullOrEmpty(pBaseInputData.SerialPort))
            {
                // The port must exist on this machine right now, so a request naming a port that
                // is unplugged or mistyped fails before any session is touched.
                if (instance.GetSerialPorts().Contains(pBaseInputData.SerialPort))
                    deviceID = pBaseInputData.SerialPort;
                else
                    throw new PcPosBadInputException("پورت سریال در لیست پورت های فعال سیستم عامل نمیباشد.", BelrotorErrorCodes.ComPortNameIsMandatory);
            }
            else
                throw new PcPosBadInputException("ورود آدرس آی پی یا پورت سریال اجباری است.", BelrotorErrorCodes.LoadPortError);

            // deviceType starts as the request's ConnectionType text ("Lan" or "Serial") and may
            // be replaced by a configured device entry below.
            var deviceType = pBaseInputData.ConnectionType;
            // Default device kind; only an explicit Magic request or a matching config entry
            // changes it.
            var posDeviceType = DeviceType.IpPayment;

            // The request's DeviceType is honoured only when it equals the number of
            // DeviceType.Magic written as text; any other value keeps IpPayment and also skips the
            // configuration lookup below.
            if (!string.IsNullOrEmpty(pBaseInputData.DeviceType) && pBaseInputData.DeviceType.Equals(((int)DeviceType.Magic).ToString(), StringComparison.InvariantCultureIgnoreCase))
                posDeviceType = (DeviceType)Enum.Parse(typeof(DeviceType), pBaseInputData.DeviceType);

            //handle device settings from config file: the entry named after the device's IP or serial port
            if (string.IsNullOrEmpty(pBaseInputData.DeviceType))
                if (instance.GetSettings().Any(s => s.Name.Equals(deviceID, StringComparison.InvariantCultureIgnoreCase)))
                {
                    // Only reached when the request gave no DeviceType and a config entry's Name
                    // equals the key, compared without case, for example an entry named after the
                    // serial port name.
                    var dtype = Convert.ToInt32(instance.GetSettings().First(s => s.Name.Equals(deviceID, StringComparison.InvariantCultureIgnoreCase)).DeviceType);
                    // Maps the configured number to a connection kind: Magic and Keyboard force
                    // "Serial", IpPayment keeps a supplied ConnectionType or falls back to "Lan",
                    // and any unknown number is treated as an IpPayment device over "Lan".
                    switch (dtype)
                    {
                        case (int)DeviceType.IpPayment:
                            if (string.IsNullOrEmpty(pBaseInputData.ConnectionType))
                                deviceType = "Lan";
                            posDeviceType = DeviceType.IpPayment;
                            break;
                        case (int)DeviceType.Magic:
                            deviceType = "Serial";
                            posDeviceType = DeviceType.Magic;
                            break;
                        case (int)DeviceType.Keyboard:
                            deviceType = "Serial";
                            posDeviceType = DeviceType.Keyboard;
                            break;
                        default:
                            deviceType = "Lan";
                            posDeviceType = DeviceType.IpPayment;
                            break;
                    }
                }

            // A known key returns its stored session and exits, without the IP/port search below;
            // the connection fields of a reused session are refreshed later by
            // HandleGeneralInputData.
            if (customSession.ContainsKey(deviceID))
            {
                // Comparison is case-insensitive, so "serial" and "SERIAL" both take the serial
                // path.
                if (deviceType.Equals("Serial", StringComparison.InvariantCultureIgnoreCase))
                {
                    customSession.TryGetValue(deviceID, out pPcPos);
                    if (pPcPos == null)
                    {
                        // A new session carries the request's serial number and, below, its device
                        // kind and COM port.
                        pPcPos = new PcPosBusiness
                        {
                            SerialNo = pBaseInputData.SerialNo
                        };

                        if (!string.IsNullOrEmpty(pBaseInputData.SerialPort))
                        {
                            pPcPos.DeviceType = posDeviceType;
                            pPcPos.ComPortName = pBaseInputData.SerialPort;
                            pPcPos.ConnectionType = PcPosConnectionType.Serial;
                        }
                        else
                            throw new PcPosBadInputException("انتخاب پورت سریال ارتباطی   مورد نظر الزامیست.", BelrotorErrorCodes.ComPortNameIsMandatory);

                        customSession.Add(deviceID, pPcPos);
                    }
                    else
                    {
                        // The stored session is returned unchanged here even when its port name
                        // differs from the request's.
                        var same = pPcPos.ComPortName.Equals(pBaseInputData.SerialPort, StringComparison.InvariantCultureIgnoreCase);
                    }
                }
                else
                {
                    customSession.TryGetValue(deviceID, out pPcPos);
                    if (pPcPos == null)
                    {
                        pPcPos = new PcPosBusiness
                        {
                            SerialNo = pBaseInputData.SerialNo
                        };

                        // A LAN session is only built after the IP passes
                        // Utility.ValidateIpAddress; the message comes from the culture resource
                        // set.
                        if (!Utility.ValidateIpAddress(pBaseInputData.DeviceIp))
                            throw new PcPosBadInputException(ResourceSet.GetString("InvalidIPException"), BelrotorErrorCodes.IpAddressIsMandatory);

                        // DevicePort is converted with Convert.ToInt32, so non-numeric text throws
                        // a FormatException that reaches the caller's catch.
                        if (!string.IsNullOrEmpty(pBaseInputData.DeviceIp) &&
                            !string.IsNullOrEmpty(pBaseInputData.DevicePort))
                        {
                            pPcPos.DeviceType = posDeviceType;
                            pPcPos.IP = pBaseInputData.DeviceIp;
                            pPcPos.Port = Convert.ToInt32(pBaseInputData.DevicePort);
                            pPcPos.ConnectionType = PcPosConnectionType.Lan;
                        }
                        else
                            throw new PcPosBadInputException("انتخاب پوز مورد نظر (ورود آی پی و پورت ) الزامیست.", BelrotorErrorCodes.PortIsMandatory);

                        customSession.Add(deviceID, pPcPos);
                    }
                }
                // Leaves here so that an existing key never reaches the search and Add below,
                // which would throw on a duplicate key.
                return;
            }

            //search if there is a running pcpos session with the same parameters.
            if (deviceType.Equals("Serial", StringComparison.InvariantCultureIgnoreCase))
            {
                // No session is keyed by this ID, but one may already use the same COM port under
                // another key (for example one keyed by an IP); that session is reused so one port
                // is never opened by two sessions.
                var sessions = customSession.Where(session => !string.IsNullOrEmpty(session.Value.ComPortName) && session.Value.ComPortName.Equals(pBaseInputData.SerialPort));
                // Reuse adds no new entry, so the same session stays reachable only through its
                // original key.
                if (sessions.Count() > 0)
                {
                    var kp = sessions.First();
                    pPcPos = kp.Value;
                }
                else
                {
                    // No session uses this port, so a new serial session is created and stored
                    // under the key.
                    pPcPos = new PcPosBusiness
                    {
                        SerialNo = pBaseInputData.SerialNo
                    };

                    if (!string.IsNullOrEmpty(pBaseInputData.SerialPort))
                    {
                        pPcPos.DeviceType = posDeviceType;
                        pPcPos.ComPortName = pBaseInputData.SerialPort;
                        pPcPos.ConnectionType = PcPosConnectionType.Serial;
                    }
                    else
                        throw new PcPosBadInputException("انتخاب پورت سریال ارتباطی   مورد نظر الزامیست.", BelrotorErrorCodes.ComPortNameIsMandatory);

                    // Stored so later requests with the same key take the early-return path above.
                    customSession.Add(deviceID, pPcPos);
                }
            }
            else
            {
                // Same reuse rule for LAN: any session already pointing at the requested IP is
                // shared, whatever key it was stored under; the IP match is case-sensitive.
                var sessions = customSession.Where(session => !string.IsNullOrEmpty(session.Value.IP) && session.Value.IP.Equals(pBaseInputData.DeviceIp));
                if (sessions != null && sessions.Count() > 0)
                {
                    var kp = sessions.First();
                    pPcPos = kp.Value;
                }
                else
                {
                    // The IP is validated only when a new session must be made, since a match
                    // above already proved the IP is in use.
                    if (!Utility.ValidateIpAddress(pBaseInputData.DeviceIp))
                        throw new PcPosBadInputException(ResourceSet.GetString("InvalidIPException"), BelrotorErrorCodes.IpAddressIsMandatory);

                    pPcPos = new PcPosBusiness
                    {
                        SerialNo = pBaseInputData.SerialNo
                    };

                    // Both IP and port are required; as above, a non-numeric port throws during
                    // conversion.
                    if (!string.IsNullOrEmpty(pBaseInputData.DeviceIp) && !string.IsNullOrEmpty(pBaseInputData.DevicePort))
                    {
                        pPcPos.DeviceType = posDeviceType;
                        pPcPos.IP = pBaseInputData.DeviceIp;
                        pPcPos.Port = Convert.ToInt32(pBaseInputData.DevicePort);
                        pPcPos.ConnectionType = PcPosConnectionType.Lan;
                    }
                    else
                        throw new PcPosBadInputException("انتخاب پوز مورد نظر (ورود آی پی و پورت ) الزامیست.", BelrotorErrorCodes.PortIsMandatory);

                    // The new LAN session becomes visible to all later requests for this key.
                    customSession.Add(deviceID, pPcPos);
                }
            }
        }

        /// <summary>
        /// Set the response status for http options request
        /// </summary>
        public void GetOptions()
        {
            WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.OK;
        }

        /// <summary>
        /// Aborts any running operation on every stored session, disposes it and removes it, then
        /// asks Hoster to restart the service and replies 200.
        /// </summary>
        public string Restart()
        {
            // The lock guards only the for statement that follows; Hoster.Restart and the status
            // change run after it is released.
            lock (customSession)
            for (var i = customSession.Count - 1; i >= 0; i--)
            {
                // Walks from the last index down and reads each pair with ElementAt before
                // removing it, so removal never invalidates the enumeration that picks the next
                // pair.
                var kp = customSession.ElementAt(i);
                kp.Value.AbortPcPosOperation();
                kp.Value.Dispose();
                // After the loop the dictionary is empty, so the next request builds fresh
                // sessions.
                customSession.Remove(kp.Key);
            }
            // WebOperationContext.Current is used without a null check, so this method expects to
            // run inside a web request.
            Hoster.Restart();
            WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.OK;
            return "Service restarted.";
        }

        /// <summary>
        /// Validates only the connection fields: ConnectionType must be present, "Lan" (any case)
        /// needs both DeviceIp and DevicePort, and every other value needs SerialPort.
        /// </summary>
        private void CheckBaseInputParameters(Request.BaseTransactionRequest pInputData)
        {
            if (string.IsNullOrEmpty(pInputData.ConnectionType))
                throw new PcPosBadInputException("انتخاب نوع ارتباط با دستگاه الزامی است.", BelrotorErrorCodes.ConnectionTypeMandatory);

            // Any value other than "Lan" falls to the serial check here; HandleGeneralInputData
            // later accepts only "Lan" or "Serial".
            if (pInputData.ConnectionType.Equals("Lan", StringComparison.InvariantCultureIgnoreCase))
            {
                if (string.IsNullOrEmpty(pInputData.DeviceIp))
                    throw new PcPosBadInputException("ورود آدرس آی پی دستگاه الزامی است.", BelrotorErrorCodes.IpAddressIsMandatory);

                if (string.IsNullOrEmpty(pInputData.DevicePort))
                    throw new PcPosBadInputException("ورود پورت اتصال الزامی است. شماره پیش فرض 8888 میباشد.", BelrotorErrorCodes.PortIsMandatory);
            }
            else
            {
                if (string.IsNullOrEmpty(pInputData.SerialPort))
                    throw new PcPosBadInputException("ورود نام پورت سریال الزامی است.", BelrotorErrorCodes.ComPortNameIsMandatory);
            }
        }

        /// <summary>
        /// Handles the general input data shared between all operations of wcf service
        /// </summary>
        /// <param name="pInputData"></param>
        /// <returns></returns>
        private PcPosBusiness HandleGeneralInputData(Request.BaseTransactionRequest pInputData)
        {
            // Steps run in a fixed order: validate, get the session, apply serial settings, clear
            // old per-transaction data, set order id and timeouts, then copy the connection fields
            // from the request.
            try
            {
                // Runs before the lock so malformed requests fail without touching the shared
                // sessions.
                CheckBaseInputParameters(pInputData);

                // The lock covers only the lookup; configuring and using the returned session
                // happen after it is released.
                PcPosBusiness pcPos;
                // The sessions are shared by all requests, so they are looked up one request at a time.
                lock (customSession)
                    HandleCustomSession(pInputData, out pcPos);

                //set serial port parameters
                if (pcPos.ConnectionType == PcPosConnectionType.Serial)
                {
                    // Serial sessions take baud rate and stop bits from the config entry named
                    // "default"; First throws if no such entry exists, and int.Parse throws on a
                    // non-numeric BaudRate.
                    var serialPortElement = GetSettings().First(c => c.Name.Equals("default", StringComparison.InvariantCultureIgnoreCase));

                    // StopBits "1" selects One; any other text, such as "2" or "1.5", selects Two.
                    pcPos.SetSerialPortConfig(int.Parse(serialPortElement.BaudRate),
                        serialPortElement.StopBits.Equals("1",
                            StringComparison.InvariantCultureIgnoreCase)
                            ? BelrotorStopBits.One
                            : BelrotorStopBits.Two);
                }

                // Sessions are reused across requests, so every field that a previous operation
                // may have set is cleared first; without this, for example, bill data from an
                // earlier payment could go out with a later sale.
                pcPos.ClearAmount();
                pcPos.ClearBillInfo();
                pcPos.ClearCardInfo();
                pcPos.ClearMultiAccountData();
                pcPos.ClearMultiSaleId();
                pcPos.ClearOrderId();
                pcPos.ClearSaleId();
                pcPos.ClearReportInfo();
                pcPos.ClearSearchParam();

                // An order id is only set when supplied; otherwise it stays cleared.
                if (!string.IsNullOrEmpty(pInputData.OrderId))
                    pcPos.SetOrderId(pInputData.OrderId);

                try
                {
                    // RetryTimeOut is a comma list of milliseconds: "3000,,4000" becomes [3000,
                    // 4000] because empty entries are dropped, and an empty value gives [5000,
                    // 5000, 5000].
                    pcPos.RetryTimeOut = string.IsNullOrEmpty(pInputData.RetryTimeOut) ? new int[] { 5000, 5000, 5000 } : Array.ConvertAll(pInputData.RetryTimeOut.Split(new string[] { ",", }, StringSplitOptions.RemoveEmptyEntries), s => Int32.Parse(s));
                }
                catch (Exception)
                {
                    // Any parse failure, such as "abc" or a number past Int32 range, falls back to
                    // the same three 5000 ms values instead of failing the request.
                    pcPos.RetryTimeOut = new[] { 5000, 5000, 5000 };
                }

                try
                {
                    // Same format for ResponseTimeout, whose default and fallback is [180000,
                    // 5000, 5000].
                    pcPos.ResponseTimeOut = string.IsNullOrEmpty(pInputData.ResponseTimeout) ? new int[] { 180000, 5000, 5000 } : Array.ConvertAll(pInputData.ResponseTimeout.Split(new string[] { ",", }, StringSplitOptions.RemoveEmptyEntries), s => Int32.Parse(s));
                }
                catch (Exception)
                {
                    pcPos.ResponseTimeOut = new[] { 180000, 5000, 5000 };
                }

                // The connection fields are always rewritten from the request, so a session reused
                // from another key follows the latest request's IP and port.
                if (pInputData.ConnectionType.Equals("Lan", StringComparison.InvariantCultureIgnoreCase))
                {
                    if (!string.IsNullOrEmpty(pInputData.DeviceIp) && !string.IsNullOrEmpty(pInputData.DevicePort))
                    {
                        pcPos.IP = pInputData.DeviceIp;
                        pcPos.Port = Convert.ToInt32(pInputData.DevicePort);

                        pcPos.ConnectionType = PcPosConnectionType.Lan;
                    }
                    else
                        throw new PcPosBadInputException("انتخاب پوز مورد نظر الزامیست.", BelrotorErrorCodes.IpAddressIsMandatory);
                }
                else if (pInputData.ConnectionType.Equals("Serial", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Serial sessions always end up with the fixed timeouts set below, replacing
                    // anything parsed from the request.
                    if (!string.IsNullOrEmpty(pInputData.SerialPort))
                    {
                        pcPos.ComPortName = pInputData.SerialPort;
                        pcPos.ConnectionType = PcPosConnectionType.Serial;
                        pcPos.RetryTimeOut = new[] { 5000, 5000, 5000 };
                        pcPos.ResponseTimeOut = new[] { 180000, 5000, 5000 };
                    }
                    else
                        throw new PcPosBadInputException("انتخاب پورت سریال ارتباطی   مورد نظر الزامیست.", BelrotorErrorCodes.ComPortNameIsMandatory);
                }
                else
                    throw new PcPosBadInputException("انتخاب مد ارتباطی  مورد نظر الزامیست.", BelrotorErrorCodes.ConnectionTypeMandatory);

                // Returned session has its connection data and timeouts set for this request and
                // its per-transaction fields cleared.
                return pcPos;
            }
            catch (Exception e)
            {
                // The exception is logged, the status is set to 400 when inside a web call, and it
                // is rethrown; the calling operation's catch then builds the error response.
                Log.Error(e.Message);
                if (WebOperationContext.Current == null) throw;
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                throw;
            }
        }

        /// <summary>
        /// Get general information about the service.
        /// </summary>
        /// <returns></returns>
        public Response.PcPosInfoResponse GetInfo()
        {
            // Creation of the info response is wrapped so any failure still returns a
            // PcPosInfoResponse carrying an error code.
            try
            {
                return new Response.PcPosInfoResponse();
            }
            catch (Exception e)
            {
                Log.Error(e.Message);

                // "-1" stands when GetPcPosError itself throws, so a response is always returned.
                var code = "-1";
                try
                {
                    code = e.GetPcPosError();
                }
                catch { }

                return new Response.PcPosInfoResponse
                {
                    ResponseCode = code
                };
            }
        }

        /// <summary>
        /// Scan networks for pos devices and cache them up
        /// </summary>
        public void RefreshCachedDevices()
        {
            // Scans with port "100" and a 2000 ms timeout and adds only devices whose pair of
            // ComPort and IpAddress is not cached yet; cachedDevices is not locked here.
            GetDevices("100", "2000").ForEach(d =>
            {
                if (cachedDevices.Find(cd => cd.ComPort == d.ComPort && cd.IpAddress == d.IpAddress) == null)
                    cachedDevices.Add(d);
            });
        }

        /// <summary>
        /// Finds terminals by running a LAN discovery and a probe of every local serial port at the
        /// same time and returns all devices found. pTimeout is milliseconds: empty or "0" means
        /// 1000, and other values must lie between 1000 and 300000; pPort empty means the discovery
        /// uses port 100.
        /// </summary>
        public List<Device> GetDevices(string pPort, string pTimeout)
        {
            // port and timeout are captured by the discovery lambda below, so their validated
            // values are what the task reads.
            int port, timeout;
            try
            {
                timeout = 1000;
                port = 0;
                if (!string.IsNullOrEmpty(pTimeout))
                {
                    if (!int.TryParse(pTimeout, out timeout))
                        throw new PcPosBadInputException("Error on converting parameter 'timeout'", BelrotorErrorCodes.InvalidTimeout);

                    // "0" is treated as no timeout and replaced by 1000 before the range check;
                    // "500" would fail the check.
                    timeout = timeout == 0 ? 1000 : timeout;
                    // Five minutes is 300000 ms, the upper bound; for example "2000" passes and
                    // "400000" throws.
                    if (timeout < 1000 || timeout > TimeSpan.FromMinutes(5).TotalMilliseconds)
                        throw new PcPosBadInputException("Timeout parameter is not between 1000 and 300000 milliseconds", BelrotorErrorCodes.InvalidTimeout);
                }

                // An empty pPort keeps port at 0, which the discovery task turns into 100.
                if (!string.IsNullOrEmpty(pPort) && !int.TryParse(pPort, out port))
                    throw new PcPosBadInputException("Error on converting parameter 'port'", BelrotorErrorCodes.PortIsMandatory);

                // ConcurrentBag because both tasks, and the parallel serial probes, add results at
                // the same time.
                var searchResult = new ConcurrentBag<Device>();
                try
                {
                    // LAN search: runs PcPosDiscovery synchronously and converts each hit into a
                    // Device marked as a LAN connection with an empty ComPort.
                    Action discoveryTask = () =>
                    {
                        try
                        {
                            // Also catches an explicit "0" port from the caller and replaces it
                            // with 100.
                            port = port == 0 ? 100 : port;
                            //search lan
                            var pDevices = new PcPosDiscovery().SearchPcPos(port, timeout, PcPosOperationMode.Synchronous, null).ToList();

                            // Any exception in this task is logged at Info and swallowed, so
                            // serial results are still returned when the LAN search fails.
                            pDevices.ForEach(device =>
                        {
                            var c = new Device
                            {
                                Header = device.Header,
                                IpAddress = device.IpAddress,
                                MerchantId = device.MerchantId,
                                MerchantName = device.MerchantName,
                                Port = device.Port,
                                TerminalId = device.TerminalId,
                                ConnectionType = (int)PcPosConnectionType.Lan,
                                ComPort = string.Empty,
                            };
                            // Skips a device the bag already holds as judged by Device's equality.
                            if (!searchResult.Contains(c))
                                searchResult.Add(c);
                        });
                        }
                        catch (Exception e)
                        {
                            Log.Info(e);
                        }
                    };

                    // Serial search: opens a temporary session on each port name from
                    // GetSerialPorts in parallel and asks it for its device info.
                    Action serialTask = () =>
                    {
                        try
                        {
                            //search serial ports
                            Parallel.ForEach(GetSerialPorts(), (comPort) =>
                        {
                            // These probe sessions are not stored in customSession.
                            var pcPos = new PcPosBusiness
                            {
                                ComPortName = comPort,
                                ConnectionType = PcPosConnectionType.Serial,
                            };

                            // Both timeout properties get the same array, shorter than the normal
                            // serial defaults, so ports with nothing attached give up sooner.
                            pcPos.ResponseTimeOut = pcPos.RetryTimeOut = new[] { 5000, 2000, 2000 };

                            var posDevice = pcPos.SyncGetPosDeviceInfo();
                            // A port counts as a terminal only when it answered with both a
                            // TerminalId and a MerchantId.
                            if (posDevice != null && !string.IsNullOrEmpty(posDevice.TerminalId) && !string.IsNullOrEmpty(posDevice.MerchantId))
                            {
                                var c = new Device
                                {
                                    Header = posDevice.Header,
                                    IpAddress = posDevice.IpAddress,
                                    MerchantId = posDevice.MerchantId,
                                    MerchantName = posDevice.MerchantName,
                                    Port = posDevice.Port,
                                    TerminalId = posDevice.TerminalId,
                                    ConnectionType = (int)PcPosConnectionType.Serial,
                                    ComPort = comPort
                                };
                                searchResult.Add(c);
                            }
                        });
                        }
                        catch (Exception e)
                        {
                            Log.Info(e);
                        }
                    };

                    // The tasks are created cold and started together so LAN and serial searches
                    // overlap.
                    var tasks = new List<Task>();
                    var task = new Task(discoveryTask);
                    var otask = new Task(serialTask);
                    tasks.Add(task);
                    tasks.Add(otask);

                    task.Start();
                    otask.Start();

                    // Blocks the request thread until both searches end; each search catches its
                    // own errors.
                    Task.WaitAll(tasks.ToArray());

                    // Devices from both searches, in no guaranteed order.
                    return searchResult.ToList();
                }
                catch (Exception e)
                {
                    // Any failure while running the tasks still returns whatever was collected so
                    // far.
                    Log.Info(e);
                }
                return searchResult.ToList();
            }
            catch (Exception e)
            {
                // Only the parameter errors above reach this catch: logged, status 400 inside a
                // web call, then rethrown.
                Log.Info(e.Message);
                if (WebOperationContext.Current == null) throw;
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                throw;
            }
        }

        /// <summary>
        /// Lists the serial port names the operating system reports; HandleCustomSession also uses
        /// it to check a requested port.
        /// </summary>
        public List<string> GetSerialPorts()
        {
            try
            {
                return new List<string>(SerialPort.GetPortNames());
            }
            catch (Exception e)
            {
                Log.Error(e.Message);
                if (WebOperationContext.Current == null) throw;
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                throw;
            }
        }

        /// <summary>
        /// Reads every device entry from the "pcPosDevices" configuration section into a new list
        /// on each call.
        /// </summary>
        public List<DeviceElement> GetSettings()
        {
            var devices = new List<DeviceElement>();
            try
            {
                // A missing section or an element of the wrong type throws inside the try and is
                // only logged.
                var section = (PcPosDevicesSection)ConfigurationManager.GetSection("pcPosDevices");
                foreach (DeviceElement device in section.Devices)
                {
                    devices.Add(device);
                }
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
            // On any error the list holds the entries read before the failure, which may be none;
            // callers then find no per-device or "default" entry.
            return devices;
        }

        /// <summary>
        /// Get device info
        /// </summary>
        /// <param name="pInputData"></param>
        /// <returns></returns>
        public Response.PosDeviceInfoResponse DeviceInfo(Request.BaseTransactionRequest pInputData)
        {
            // Returns the terminal's info; Magic devices get a fixed reply built from
            // configuration instead of a device query.
            try
            {
                var pcPos = HandleGeneralInputData(pInputData);
                // The kind reported by the session, not the request's DeviceType, selects the path
                // below.
                var deviceType = pcPos.CheckDeviceType();
                if (deviceType == DeviceType.Magic)
                {
                    //get merchantid
                    var merchantId = string.Empty;
                    // MerchantId comes from appSettings when that key exists and has a value;
                    // otherwise the request's MerchantId is used.
                    if (ConfigurationManager.AppSettings.AllKeys.Contains("MerchantId"))
                    {
                        try
                        {
                            var mid = ConfigurationManager.AppSettings.Get("MerchantId");
                            merchantId = string.IsNullOrEmpty(mid) ? string.Empty : mid;
                        }
                        catch { }
                    }

                    // Header and TerminalId "001" are constant for Magic devices; DeviceType is
                    // the enum's number as text.
                    return new Response.PosDeviceInfoResponse()
                    {
                        DeviceType = ((int)deviceType).ToString(),
                        Header = "BELROTOR PCPOS",
                        MerchantId = string.IsNullOrEmpty(merchantId) ? pInputData.MerchantId : merchantId,
                        TerminalId = "001",
                    };
                }

                // Waits 200 ms after CheckDeviceType before sending the info request.
                Thread.Sleep(200);
                var posDevice = pcPos.SyncGetPosDeviceInfo();
                var response = new Response.PosDeviceInfoResponse(posDevice)
                {
                    DeviceType = ((int)deviceType).ToString()
                };
                // Success codes are only set when the device answered with a non-empty Header;
                // otherwise the response holds whatever the constructor copied from posDevice.
                if (posDevice != null && !string.IsNullOrEmpty(posDevice.Header))
                {
                    response.OrderId = "";
                    response.ResponseCode = "0";
                    response.PcPosStatusCode = (int)BelrotorStatusCodes.Succeeded;
                }
                return response;
            }
            catch (Exception e)
            {
                // Outside a web call the exception is rethrown; inside one the status becomes 400
                // and an empty response carries the error code.
                Log.Error(e.Message);
                if (WebOperationContext.Current == null) throw;
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;

                var code = "-1";
                try
                {
                    code = e.GetPcPosError();
                }
                catch { }

                return new Response.PosDeviceInfoResponse() { ResponseCode = code };
            }
        }

        /// <summary>
        /// Abort last transaction
        /// </summary>
        /// <param name="pInputData"></param>
        /// <returns></returns>
        public Response.PcPosResponse AbortTransaction(Request.BaseTransactionRequest pInputData)
        {
            // Aborts whatever the session for this device is doing; it runs HandleCustomSession
            // directly, without the base parameter check or the state clearing of
            // HandleGeneralInputData.
            try
            {
                PcPosBusiness pcPos;
                // If no session exists for the key, one is created and stored just to be aborted.
                lock (customSession)
                    HandleCustomSession(pInputData, out pcPos);
                if (pcPos != null) pcPos.AbortPcPosOperation();

                // "0" is returned whenever the abort call completes without throwing.
                return new Response.PcPosResponse { ResponseCode = "0" };
            }
            catch (Exception e)
            {
                Log.Error(e.Message);
                if (WebOperationContext.Current == null) throw;
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;

                var code = "-1";
                try
                {
                    code = e.GetPcPosError();
                }
                catch { }

                return new Response.PcPosResponse { ResponseCode = code };
            }
        }

        /// <summary>
        /// Sale transation
        /// </summary>
        /// <param name="pInputData"></param>
        /// <returns></returns>
        public Response.TransactionResponse SaleTransaction(Request.SaleTransactionRequest pInputData)
        {
            // Runs a sale, either a Magic sale, a split payment across several accounts, or a
            // plain sale.
            try
            {
                // The amount must be present and parse as a 64-bit integer before the session is
                // touched, but the original text is what is sent to the device.
                if (string.IsNullOrEmpty(pInputData.Amount))
                    throw new PcPosBadInputException("ورود میلغ تراکنش الزامی است.", BelrotorErrorCodes.AmountMandatory);

                var amount = 0L;
                if (!Int64.TryParse(pInputData.Amount, out amount))
                    throw new PcPosBadInputException("ورود میلغ تراکنش الزامی است.", BelrotorErrorCodes.AmountMandatory);

                // From here the shared session has been prepared for this request, so later input
                // errors leave it with this request's settings.
                var pcPos = HandleGeneralInputData(pInputData);
                pcPos.ClearAdvertisement();
                if (!string.IsNullOrEmpty(pInputData.SaleId))
                    pcPos.SetSaleId(pInputData.SaleId);

                // The path depends on the session's DeviceType set in HandleCustomSession, as
                // opposed to DeviceInfo, which asks the device.
                if (pcPos.DeviceType == DeviceType.Magic)
                {
                    var magic = new MagicData();
                    // Terminal ids longer than 3 characters, or empty, are replaced with "001";
                    // "12" is kept as is.
                    if (string.IsNullOrEmpty(pInputData.TerminalId) || pInputData.TerminalId.Length > 3)
                        magic.TerminalId = "001";
                    else magic.TerminalId = pInputData.TerminalId;

                    //handle merchant id
                    if (string.IsNullOrEmpty(pInputData.MerchantId))
                        if (ConfigurationManager.AppSettings.AllKeys.Contains("MerchantId"))
                        {
                            try
                            {
                                var mid = ConfigurationManager.AppSettings.Get("MerchantId");
                                pInputData.MerchantId = string.IsNullOrEmpty(mid) ? string.Empty : mid;
                            }
                            catch { }
                        }

                    // MerchantId is the request value, or the appSettings "MerchantId" value when
                    // the request gave none and the key exists.
                    magic.MerchantId = pInputData.MerchantId;
                    // The SaleId doubles as the bill number; empty when none is given.
                    magic.BillNo = string.IsNullOrEmpty(pInputData.SaleId) ? string.Empty : pInputData.SaleId;//rrn
                    magic.Amount = pInputData.Amount;

                    // Magic sales finish here with their own data and skip the split-payment and
                    // advertisement steps below.
                    pcPos.DeviceType = DeviceType.Magic;
                    pcPos.MagicData = magic;
                    pcPos.ComPortName = pInputData.SerialPort;

                    return new Response.TransactionResponse(pcPos.SyncSaleTransaction());
                }

                // MultiAccount is a comma list of "key:value" pairs that becomes a split-payment
                // divider list.
                if (!string.IsNullOrEmpty(pInputData.MultiAccount) && pInputData.MultiAccount.Length != 0)
                {
                    var accounts = new List<MultiAccountPosDivider>();
                    var ibanAccounts = new List<MultiAccountPosDividerEx>();

                    var byIban = false;

                    // A leading "IR" (any case) makes every pair an IBAN pair, for example
                    // "IR..:30,IR..:70"; otherwise the key is an integer account index, so
                    // "1:30,2:70" gives index 1 value "30" and index 2 value "70".
                    if (pInputData.MultiAccount.StartsWith("IR", StringComparison.InvariantCultureIgnoreCase))
                        byIban = true;

                    // A pair without ':' or a non-numeric index throws, which ends in the error
                    // response via the catch.
                    foreach (var item in pInputData.MultiAccount.Split(','))
                    {
                        if (byIban)
                        {
                            MultiAccountPosDividerEx m = new MultiAccountPosDividerEx
                            {

                                Iban = item.Split(':')[0],
                                Value = item.Split(':')[1],
                            };
                            ibanAccounts.Add(m);
                        }
                        else
                        {
                            var multiAccountPosDivider = new MultiAccountPosDivider
                            {
                                Index = int.Parse(item.Split(':')[0]),
                                Value = item.Split(':')[1],
                            };
                            accounts.Add(multiAccountPosDivider);
                        }
                    }

                    // DivideType picks the mode: "1" PercentOld, "2" AmountOld, "3" PercentNew,
                    // "4" AmountNew; any other value sets no divider data and the sale runs as a
                    // plain sale.
                    var errCode = 0;
                    if (pInputData.DivideType.Equals("1", StringComparison.InvariantCultureIgnoreCase))
                    {
                        if (byIban)
                        {
                            // IBAN dividers also pass the request's TerminalId and MerchantId.
                            if (!pcPos.SetMultiAccountData(pInputData.TerminalId, pInputData.MerchantId, ibanAccounts, MultiAccountMode.PercentOld, out errCode))
                            {
                                // Error code 6 from SetMultiAccountData is returned as a result
                                // with status 6, the request amount and the local Persian date and
                                // time, without running the sale; any other failure is reported as
                                // bad input.
                                if (errCode == 6)
                                {
                                    var response = new PosResult
                                    {
                                        Amount = pInputData.Amount,
                                        ApprovalCode = "",
                                        CardNo = "",
                                        MerchantId = "",
                                        PcPosStatusCode = 6,
                                        TransactionDate = Utility.GetPersianPcDate(),
                                        TransactionTime = Utility.GetPersianPcTime(),
                                    };
                                    return new Response.TransactionResponse(response);
                                }
                                throw new PcPosBadInputException("Invalid input for Multi-Account data.", BelrotorErrorCodes.MultiAccountBadInput);
                            }
                        }
                        else
                        {
                            if (!pcPos.SetMultiAccountData(accounts, MultiAccountMode.PercentOld, out errCode))
                            {
                                if (errCode == 6)
                                {
                                    var response = new PosResult
                                    {
                                        Amount = pInputData.Amount,
                                        ApprovalCode = "",
                                        CardNo = "",
                                        MerchantId = "",
                                        PcPosStatusCode = 6,
                                        TransactionDate = Utility.GetPersianPcDate(),
                                        TransactionTime = Utility.GetPersianPcTime(),
                                    };
                                    return new Response.TransactionResponse(response);
                                }
                                throw new PcPosBadInputException("Invalid input for Multi-Account data.", BelrotorErrorCodes.MultiAccountBadInput);
                            }
                        }
                    }
                    else if (pInputData.DivideType.Equals("2", StringComparison.InvariantCultureIgnoreCase))
                    {
                        if (byIban)
                        {
                            // Same handling as above, with the amounts taken as fixed values in
                            // the old mode.
                            if (!pcPos.SetMultiAccountData(pInputData.TerminalId, pInputData.MerchantId, ibanAccounts, MultiAccountMode.AmountOld, out errCode))
                            {
                                if (errCode == 6)
                                {
                                    var response = new PosResult
                                    {
                                        Amount = pInputData.Amount,
                                        ApprovalCode = "",
                                        CardNo = "",
                                        MerchantId = "",
                                        PcPosStatusCode = 6,
                                        TransactionDate = Utility.GetPersianPcDate(),
                                        TransactionTime = Utility.GetPersianPcTime(),
                                    };
                                    return new Response.TransactionResponse(response);
                                }
                                throw new PcPosBadInputException("Invalid input for Multi-Account data.", BelrotorErrorCodes.MultiAccountBadInput);
                            }
                        }
                        else
                        {
                            if (!pcPos.SetMultiAccountData(accounts, MultiAccountMode.AmountOld, out errCode))
                            {
                                if (errCode == 6)
                                {
                                    var response = new PosResult
                                    {
                                        Amount = pInputData.Amount,
                                        ApprovalCode = "",
                                        CardNo = "",
                                        MerchantId = "",
                                        PcPosStatusCode = 6,
                                        TransactionDate = Utility.GetPersianPcDate(),
                                        TransactionTime = Utility.GetPersianPcTime(),
                                    };
                                    return new Response.TransactionResponse(response);
                                }
                                throw new PcPosBadInputException("Invalid input for Multi-Account data.", BelrotorErrorCodes.MultiAccountBadInput);
                            }
                        }
                    }
                    else if (pInputData.DivideType.Equals("3", StringComparison.InvariantCultureIgnoreCase))
                    {
                        if (byIban)
                        {
                            // Same handling for the new percent mode.
                            if (!pcPos.SetMultiAccountData(pInputData.TerminalId, pInputData.MerchantId, ibanAccounts, MultiAccountMode.PercentNew, out errCode))
                            {
                                if (errCode == 6)
                                {
                                    var response = new PosResult
                                    {
                                        Amount = pInputData.Amount,
                                        ApprovalCode = "",
                                        CardNo = "",
                                        MerchantId = "",
                                        PcPosStatusCode = 6,
                                        TransactionDate = Utility.GetPersianPcDate(),
                                        TransactionTime = Utility.GetPersianPcTime(),
                                    };
                                    return new Response.TransactionResponse(response);
                                }
                                throw new PcPosBadInputException("Invalid input for Multi-Account data.", BelrotorErrorCodes.MultiAccountBadInput);
                            }
                        }
                        else
                        {
                            if (!pcPos.SetMultiAccountData(accounts, MultiAccountMode.PercentNew, out errCode))
                            {
                                if (errCode == 6)
                                {
                                    var response = new PosResult
                                    {
                                        Amount = pInputData.Amount,
                                        ApprovalCode = "",
                                        CardNo = "",
                                        MerchantId = "",
                                        PcPosStatusCode = 6,
                                        TransactionDate = Utility.GetPersianPcDate(),
                                        TransactionTime = Utility.GetPersianPcTime(),
                                    };
                                    return new Response.TransactionResponse(response);
                                }
                                throw new PcPosBadInputException("Invalid input for Multi-Account data.", BelrotorErrorCodes.MultiAccountBadInput);
                            }
                        }
                    }
                    else if (pInputData.DivideType.Equals("4", StringComparison.InvariantCultureIgnoreCase))
                    {
                        if (byIban)
                        {
                            // Same handling for the new amount mode.
                            if (!pcPos.SetMultiAccountData(pInputData.TerminalId, pInputData.MerchantId, ibanAccounts, MultiAccountMode.AmountNew, out errCode))
                            {
                                if (errCode == 6)
                                {
                                    var response = new PosResult
                                    {
                                        Amount = pInputData.Amount,
                                        ApprovalCode = "",
                                        CardNo = "",
                                        MerchantId = "",
                                        PcPosStatusCode = 6,
                                        TransactionDate = Utility.GetPersianPcDate(),
                                        TransactionTime = Utility.GetPersianPcTime(),
                                    };
                                    return new Response.TransactionResponse(response);
                                }
                                throw new PcPosBadInputException("Invalid input for Multi-Account data.", BelrotorErrorCodes.MultiAccountBadInput);
                            }
                        }
                        else
                        {
                            if (!pcPos.SetMultiAccountData(accounts, MultiAccountMode.AmountNew, out errCode))
                            {
                                if (errCode == 6)
                                {
                                    var response = new PosResult
                                    {
                                        Amount = pInputData.Amount,
                                        ApprovalCode = "",
                                        CardNo = "",
                                        MerchantId = "",
                                        PcPosStatusCode = 6,
                                        TransactionDate = Utility.GetPersianPcDate(),
                                        TransactionTime = Utility.GetPersianPcTime(),
                                    };
                                    return new Response.TransactionResponse(response);
                                }
                                throw new PcPosBadInputException("Invalid input for Multi-Account data.", BelrotorErrorCodes.MultiAccountBadInput);
                            }
                        }
                    }
                }

                // Amount, advertisement and app code are set last, just before the sale is sent.
                pcPos.Amount = pInputData.Amount;

                pcPos.SetAdvertisement(pInputData.AdvertisementData);
                pcPos.SetThirdPartyAppCode(pInputData.AppCode);

                // The device's sale result is wrapped as the response.
                return new Response.TransactionResponse(pcPos.SyncSaleTransaction());
            }
            catch (Exception e)
            {
                Log.Error(e.Message);
                if (WebOperationContext.Current == null) throw;
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;

                var code = "-1";
                try
                {
                    code = e.GetPcPosError();
                }
                catch { }

                return new Response.TransactionResponse(new PosResult { ResponseCode = code });
            }
        }

        /// <summary>
        /// Bill payment
        /// </summary>
        /// <param name="pInputData"></param>
        /// <returns></returns>
        public Response.TransactionResponse BillPaymentTransaction(Request.BillPaymentTransactionRequest pInputData)
        {
            // Pays a bill identified by BillId and PayId; both are checked before the session is
            // prepared.
            try
            {
                if (string.IsNullOrEmpty(pInputData.BillId))
                    throw new PcPosBadInputException("ورود شناسه قبض الزامی است.", BelrotorErrorCodes.BillIdIsMandatory);

                if (string.IsNullOrEmpty(pInputData.PayId))
                    throw new PcPosBadInputException("ورود شناسه پرداخت الزامی است.", BelrotorErrorCodes.PayIdIsMandatory);

                var pcPos = HandleGeneralInputData(pInputData);
                // Advertisement is cleared and then set again from this request, since
                // HandleGeneralInputData does not clear it.
                pcPos.ClearAdvertisement();
                pcPos.SetBillInfo(pInputData.BillId, pInputData.PayId);


                pcPos.SetAdvertisement(pInputData.AdvertisementData);
                pcPos.SetThirdPartyAppCode(pInputData.AppCode);

                // The device's bill payment result is wrapped as the response.
                return new Response.TransactionResponse(pcPos.SyncBillPaymentTransaction());
            }
            catch (Exception e)
            {
                Log.Error(e.Message);
                if (WebOperationContext.Current == null) throw;
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;

                var code = "-1";
                try
                {
                    code = e.GetPcPosError();
                }
                catch { }

                return new Response.TransactionResponse(new PosResult { ResponseCode = code });
            }
        }

        /// <summary>
        /// Identified inquiry
        /// </summary>
        /// <param name="pInputData"></param>
        /// <returns></returns>
        public Response.TransactionResponse IdentifiedInquiryTransaction(Request.IdentifiedInquiryTransactionRequest pInputData)
        {
            try
            {
                // InquiryId is required and is passed to the device as the sale id.
                if (string.IsNullOrEmpty(pInputData.InquiryId))
                    throw new PcPosBadInputException("ورود شناسه الزامی است.", BelrotorErrorCodes.InquirIdIsMandatory);

                var pcPos = HandleGeneralInputData(pInputData);

                if (!string.IsNullOrEmpty(pInputData.InquiryId))
                    pcPos.SetSaleId(pInputData.InquiryId);

                // As in other operations, the previous request's advertisement is removed before
                // this request's is set.
                pcPos.ClearAdvertisement();

                pcPos.SetAdvertisement(pInputData.AdvertisementData);
                pcPos.SetThirdPartyAppCode(pInputData.AppCode);

                return new Response.TransactionResponse(pcPos.SyncInquiriedIdentifiedTransaction());
            }
            catch (Exception e)
            {
                Log.Error(e.Message);
                if (WebOperationContext.Current == null) throw;
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;

                var code = "-1";
                try
                {
                    code = e.GetPcPosError();
                }
                catch { }

                return new Response.TransactionResponse(new PosResult { ResponseCode = code });
            }
        }

        /// <summary>
        /// GovernmentIdentifiedInquiryTransaction
        /// </summary>
        /// <param name="pInputData"></param>
        /// <returns></returns>
        public Response.TransactionResponse GovernmentIdentifiedInquiryTransaction(Request.GovernmentIdentifiedInquiryTransactionRequest pInputData)
        {
            try
            {
                // A single InquiryId or a non-empty InquiryIds list is required; either one is
                // enough.
                if (string.IsNullOrEmpty(pInputData.InquiryId))
                {
                    if (pInputData.InquiryIds == null || pInputData.InquiryIds.Count == 0)
                        throw new PcPosBadInputException("ورود شناسه الزامی است.", BelrotorErrorCodes.InquirIdIsMandatory);
                }

                // The amount is checked only after the session is prepared, unlike
                // SaleTransaction.
                var pcPos = HandleGeneralInputData(pInputData);

                if (string.IsNullOrEmpty(pInputData.Amount))
                    throw new PcPosBadInputException("ورود میلغ تراکنش الزامی است.", BelrotorErrorCodes.AmountMandatory);
                var amount = 0L;
                if (!Int64.TryParse(pInputData.Amount, out amount))
                    throw new PcPosBadInputException("ورود میلغ تراکنش الزامی است.", BelrotorErrorCodes.AmountMandatory);

                pcPos.ClearAdvertisement();

                if (!string.IsNullOrEmpty(pInputData.InquiryId))
                    pcPos.SetSaleId(pInputData.InquiryId);

                // With a single inquiry id the request Amount is sent as given.
                pcPos.Amount = pInputData.Amount;

                // With a list, each row becomes a SaleIdData and the amounts are summed; for rows
                // of 1000 and 2500 the sent Amount becomes "3500", replacing the request's Amount.
                if (pInputData.InquiryIds != null && pInputData.InquiryIds.Count > 0)
                {
                    var sumAmount = 0m;
                    var saleIds = new List<SaleIdData>();
                    pInputData.InquiryIds.ForEach(i =>
                    {
                        sumAmount += i.Amount;
                        saleIds.Add(new SaleIdData(i.Index, i.IBAN, i.InquiryId, i.Amount, RowType.Inquiry));
                    });

                    var saleIdP = new SaleIdProvider(saleIds);

                    pcPos.SetMultiSaleId(saleIdP);
                    // The sum is a decimal turned into text with the current culture's format.
                    pcPos.Amount = sumAmount.ToString();
                }

                pcPos.SetAdvertisement(pInputData.AdvertisementData);
                pcPos.SetThirdPartyAppCode(pInputData.AppCode);

                return new Response.TransactionResponse(pcPos.SyncGovernmentInquiriedIdentifiedTransaction());
            }
            catch (Exception e)
            {
                Log.Error(e.Message);
                if (WebOperationContext.Current == null) throw;
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;

                var code = "-1";
                try
                {
                    code = e.GetPcPosError();
                }
                catch { }

                return new Response.TransactionResponse(new PosResult { ResponseCode = code });
            }
        }

        /// <summary>
        /// Get last transactions from device
        /// </summary>
        /// <param name="pInputData"></param>
        /// <returns></returns>
        public Response.TransactionReportResponse TransactionReport(Request.TransactionReportRequest pInputData)
        {
            try
            {
                // Count must be at least 1.
                if (pInputData.Count <= 0 || string.IsNullOrEmpty(pInputData.Count.ToString()))
                    throw new PcPosBadInputException("ورود تعداد تراکنش الزامی است. حداقل مقدار 1 میباشد.", BelrotorErrorCodes.CountOfTransactionIsMandatory);

                var pcPos = HandleGeneralInputData(pInputData);

                var count = pInputData.Count;
                // An undefined TransactionType number yields no name from Enum.GetName, so the
                // report falls back to Sale.
                var transactionType = Enum.GetName(typeof(ReportTransactionType), pInputData.TransactionType);

                if (string.IsNullOrEmpty(transactionType))
                    transactionType = ReportTransactionType.Sale.ToString();

                // Parses the name back into the enum (case-insensitive) to pass to SetReportInfo.
                var sType = Enum.Parse(typeof(ReportTransactionType), transactionType, true);

                pcPos.SetReportInfo(count, (ReportTransactionType)sType);

                // The report items plus the session's status code and order id make up the
                // response.
                var result = pcPos.SyncTransactionReport();
                return new Response.TransactionReportResponse(result.Items)
                {
                    PcPosStatusCode = result.PcPosStatusCode,
                    OrderId = result.OrderId
                };
            }
            catch (Exception e)
            {
                Log.Error(e.Message);
                if (WebOperationContext.Current == null) throw;
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;

                var code = "-1";
                try
                {
                    code = e.GetPcPosError();
                }
                catch { }

                // On error the response has an empty report list plus the error code.
                return new Response.TransactionReportResponse(new List<PosReport>()) { ResponseCode = code };
            }
        }

        /// <summary>
        /// Search
        /// </summary>
        /// <param name="pInputData"></param>
        /// <returns></returns>
        public Response.TransactionReportResponse Search(Request.SearchRequest pInputData)
        {
            try
            {
                // The order id to search for is required; a missing one is reported with the same
                // error code as a missing transaction count.
                if (string.IsNullOrEmpty(pInputData.ParamOrderId))
                    throw new PcPosBadInputException("ورود شناسه تراکنش الزامی است.", BelrotorErrorCodes.CountOfTransactionIsMandatory);

                var pcPos = HandleGeneralInputData(pInputData);
                // The search uses only the OrderId criterion.
                pcPos.SetSearchParam(new Dictionary<SearchParam, string>
                                         {
                                             {SearchParam.OrderId, pInputData.ParamOrderId}
                                         });

                var result = pcPos.SyncSearch();

                return new Response.TransactionReportResponse(result.Items)
                {
                    PcPosStatusCode = result.PcPosStatusCode,
                    OrderId = result.OrderId
                };
            }
            catch (Exception e)
            {
                Log.Error(e.Message);
                if (WebOperationContext.Current == null) throw;
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;

                var code = "-1";
                try
                {
                    code = e.GetPcPosError();
                }
                catch { }

                return new Response.TransactionReportResponse(new List<PosReport>()) { ResponseCode = code };
            }
        }

        /// <summary>
        /// Read the cardno on pos device
        /// </summary>
        /// <param name="pInputData"></param>
        /// <returns></returns>
        public Response.CardInfoResponse CardInfo(Request.BaseTransactionRequest pInputData)
        {
            try
            {
                var pcPos = HandleGeneralInputData(pInputData);
                var result = pcPos.SyncCardInfo();
                // Copies each card field from the device result into the response.
                return new Response.CardInfoResponse
                {
                    CardInfo = result.CardInfo,
                    CardInfoN16 = result.CardInfoN16,
                    CardNo = result.CardNo,
                    TerminalId = result.TerminalId,
                    MerchantId = result.MerchantId,
                    PcPosStatusCode = result.PcPosStatusCode,
                    OrderId = result.OrderId,
                    ResponseCode = result.ResponseCode
                };
            }
            catch (Exception e)
            {
                Log.Error(e.Message);
                if (WebOperationContext.Current == null) throw;
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;

                var code = "-1";
                try
                {
                    code = e.GetPcPosError();
                }
                catch { }

                // On error only the response code is set.
                return new Response.CardInfoResponse(new PosCardInfoResult{ ResponseCode = code });
            }
        }

        /// <summary>
        /// CommodityBasket
        /// </summary>
        /// <param name="inputData"></param>
        /// <returns></returns>
        public Response.TransactionResponse CommodityBasketTransaction(Request.CommodityBasketSafetyRequest inputData)
        {
            try
            {
                // Amount must parse as a 64-bit integer but is sent as the original text.
                if (string.IsNullOrEmpty(inputData.Amount))
                    throw new PcPosBadInputException("ورود میلغ تراکنش الزامی است.", BelrotorErrorCodes.AmountMandatory);

                var amount = 0L;
                if (!Int64.TryParse(inputData.Amount, out amount))
                    throw new PcPosBadInputException("ورود میلغ تراکنش الزامی است.", BelrotorErrorCodes.AmountMandatory);


                var pcPos = HandleGeneralInputData(inputData);

                pcPos.Amount = inputData.Amount;

                // The device's result for this transaction is wrapped as the response.
                return new Response.TransactionResponse(pcPos.SyncCommodityBasket());
            }
            catch (Exception e)
            {
                Log.Error(e.Message);
                if (WebOperationContext.Current == null) throw;
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;

                var code = "-1";
                try
                {
                    code = e.GetPcPosError();
                }
                catch { }

                return new Response.TransactionResponse(new PosResult { ResponseCode = code });
            }
        }

        /// <summary>
        /// FoodSafety
        /// </summary>
        /// <param name="inputData"></param>
        /// <returns></returns>
        public Response.TransactionResponse FoodSafetyTransaction(Request.CommodityBasketSafetyRequest inputData)
        {
            try
            {
                // Same amount rule as CommodityBasketTransaction; only the device call differs.
                if (string.IsNullOrEmpty(inputData.Amount))
                    throw new PcPosBadInputException("ورود میلغ تراکنش الزامی است.", BelrotorErrorCodes.AmountMandatory);

                var amount = 0L;
                if (!Int64.TryParse(inputData.Amount, out amount))
                    throw new PcPosBadInputException("ورود میلغ تراکنش الزامی است.", BelrotorErrorCodes.AmountMandatory);


                var pcPos = HandleGeneralInputData(inputData);

                pcPos.Amount = inputData.Amount;

                return new Response.TransactionResponse(pcPos.SyncFoodSafety());
            }
            catch (Exception e)
            {
                Log.Error(e.Message);
                if (WebOperationContext.Current == null) throw;
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;

                var code = "-1";
                try
                {
                    code = e.GetPcPosError();
                }
                catch { }

                return new Response.TransactionResponse(new PosResult { ResponseCode = code });
            }
        }

        /// <summary>
        /// Read the card accounts
        /// </summary>
        /// <param name="inputData"></param>
        /// <returns></returns>
        public Response.PosAccountsResponse GetAccounts(Request.BaseTransactionRequest inputData)
        {
            try
            {
                // Returns the accounts the device reports; on error an empty account list with the
                // error code.
                var pcPos = HandleGeneralInputData(inputData);
                return new Response.PosAccountsResponse(pcPos.SyncGetAccounts());
            }
            catch (Exception e)
            {
                Log.Error(e.Message);
                if (WebOperationContext.Current == null) throw;
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;

                var code = "-1";
                try
                {
                    code = e.GetPcPosError();
                }
                catch { }

                return new Response.PosAccountsResponse(new PosAccount(new List<Account>())) { ResponseCode = code };
            }
        }

        /// <summary>
        /// Magic inquiry
        /// </summary>
        /// <param name="inputData"></param>
        /// <returns></returns>
        public PosResult MagicInquiry(Request.MagicInquiryRequest inputData)
        {
            try
            {
                // Uses a standalone session that is not stored in customSession and does not go
                // through HandleGeneralInputData, so no lock is taken and no config or timeouts
                // are applied.
                var pcPos = new PcPosBusiness();
                var magicData = new MagicData();

                // TerminalId, MerchantId, SerialPort and RRN are all required, checked in that
                // order.
                if (string.IsNullOrEmpty(inputData.TerminalId))
                    throw new PcPosBadInputException("ورود شماره ترمینال الزامی است.", BelrotorErrorCodes.MagicInquiryTerminalIdMandatory);

                if (string.IsNullOrEmpty(inputData.MerchantId))
                    throw new PcPosBadInputException("ورود شماره مشتری الزامی است.", BelrotorErrorCodes.MagicInquiryMerchantIdMandatory);

                if (string.IsNullOrEmpty(inputData.SerialPort))
                    throw new PcPosBadInputException("ورود پورت سریال الزامی است.", BelrotorErrorCodes.ComPortNameIsMandatory);

                if (string.IsNullOrEmpty(inputData.RRN))
                    throw new PcPosBadInputException("ورود شماره مرجع الزامی است.", BelrotorErrorCodes.MagicInquiryRRNIsMandatory);

                magicData.TerminalId = inputData.TerminalId;
                magicData.MerchantId = inputData.MerchantId;
                pcPos.MagicData = magicData;
                pcPos.DeviceType = DeviceType.Magic;
                pcPos.ComPortName = inputData.SerialPort;
                // The inquiry is made by reference number (RRN) on the given serial port and its
                // PosResult is returned directly.
                return pcPos.MagicInquiry(inputData.RRN);
            }
            catch (Exception e)
            {
                Log.Error(e.Message);
                if (WebOperationContext.Current == null) throw;
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;

                var code = "-1";
                try
                {
                    code = e.GetPcPosError();
                }
                catch { }

                return new PosResult { ResponseCode = code };
            }
        }
    }
}
