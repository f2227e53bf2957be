/*
 * Defines the WCF service contract, served over HTTP with JSON responses, through which clients
 * query the service and drive POS device transactions. Read-only queries use GET routes: service
 * info, restart, serial ports, settings and device discovery. Device discovery takes its port and
 * timeout as path segments. Transaction, report and inquiry operations use POST routes, and each
 * route's bare body deserializes straight into one request object. A wildcard OPTIONS route
 * accepts any path. Operations carrying a fault contract declare WcfFaultException as the detail
 * type they may report.
 */
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;
using Belrotor.PcPos.Core;
using Belrotor.PcPos.WcfService.Request;
using Belrotor.PcPos.WcfService.Response;
using Belrotor.PcPos.WcfService.Config;

namespace Belrotor.PcPos.WcfService
{
    [ServiceContract]
    public interface IBelrotorPcPos
    {
        /// <summary>
        /// The "*" template matches every path for the OPTIONS verb, so an OPTIONS request to any
        /// URL, including the api routes below, reaches this operation. It returns no body.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "*", Method = "OPTIONS")]
        [FaultContract(typeof(WcfFaultException))]
        void GetOptions();

        /// <summary>
        /// Unlike the discovery and most transaction routes, this operation declares no fault
        /// contract.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "api/GetInfo",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        PcPosInfoResponse GetInfo();

        [OperationContract]
        [WebGet(UriTemplate = "api/Restart",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        string Restart();

        /// <summary>
        /// Both values arrive as raw strings cut from the URL, so api/GetDevices/COM3/5000 gives
        /// port "COM3" and timeout "5000". Any numeric conversion or validation of the timeout is
        /// left to the implementing method.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "api/GetDevices/{port}/{timeout}",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        [FaultContract(typeof(WcfFaultException))]
        List<Device> GetDevices(string port, string timeout);

        [OperationContract]
        [WebGet(UriTemplate = "api/GetSerialPorts",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        List<string> GetSerialPorts();

        /// <summary>
        /// Returns configured device entries as DeviceElement items from the Config namespace, not
        /// the result of probing ports.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "api/GetSettings",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        List<DeviceElement> GetSettings();

        /// <summary>
        /// With the bare body style, the JSON body is the BaseTransactionRequest itself, not an
        /// object wrapped under the parameter name. Every POST route below has this same shape.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "api/DeviceInfo",
            Method = "POST", BodyStyle = WebMessageBodyStyle.Bare,
            ResponseFormat = WebMessageFormat.Json)]
        [FaultContract(typeof(WcfFaultException))]
        PosDeviceInfoResponse DeviceInfo(BaseTransactionRequest inputData);

        /// <summary>
        /// Takes the same base request as DeviceInfo, CardInfo and GetAccounts, but returns the
        /// general PcPosResponse.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "api/Abort",
            Method = "POST", BodyStyle = WebMessageBodyStyle.Bare,
            ResponseFormat = WebMessageFormat.Json)]
        [FaultContract(typeof(WcfFaultException))]
        PcPosResponse AbortTransaction(BaseTransactionRequest inputData);

        [OperationContract]
        [WebInvoke(UriTemplate = "api/Sale",
            Method = "POST", BodyStyle = WebMessageBodyStyle.Bare,
            ResponseFormat = WebMessageFormat.Json)]
        [FaultContract(typeof(WcfFaultException))]
        TransactionResponse SaleTransaction(SaleTransactionRequest inputData);

        /// <summary>
        /// This route and the two inquiry routes after it declare no fault contract, unlike Sale,
        /// although all of them return TransactionResponse.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "api/BillPayment",
            Method = "POST", BodyStyle = WebMessageBodyStyle.Bare,
            ResponseFormat = WebMessageFormat.Json)]
        TransactionResponse BillPaymentTransaction(BillPaymentTransactionRequest inputData);

        [OperationContract]
        [WebInvoke(UriTemplate = "api/IdentifiedInquiry",
            Method = "POST", BodyStyle = WebMessageBodyStyle.Bare,
            ResponseFormat = WebMessageFormat.Json)]
        TransactionResponse IdentifiedInquiryTransaction(IdentifiedInquiryTransactionRequest inputData);

        [OperationContract]
        [WebInvoke(UriTemplate = "api/GovernmentIdentifiedInquiry",
            Method = "POST", BodyStyle = WebMessageBodyStyle.Bare,
            ResponseFormat = WebMessageFormat.Json)]
        TransactionResponse GovernmentIdentifiedInquiryTransaction(GovernmentIdentifiedInquiryTransactionRequest inputData);

        /// <summary>
        /// Shares TransactionReportResponse with Search, so both routes hand clients results of the
        /// same shape.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "api/TransactionReport",
            Method = "POST", BodyStyle = WebMessageBodyStyle.Bare,
            ResponseFormat = WebMessageFormat.Json)]
        [FaultContract(typeof(WcfFaultException))]
        TransactionReportResponse TransactionReport(TransactionReportRequest inputData);

        [OperationContract]
        [WebInvoke(UriTemplate = "api/Search",
            Method = "POST", BodyStyle = WebMessageBodyStyle.Bare,
            ResponseFormat = WebMessageFormat.Json)]
        [FaultContract(typeof(WcfFaultException))]
        TransactionReportResponse Search(SearchRequest inputData);

        [OperationContract]
        [WebInvoke(UriTemplate = "api/CardInfo",
            Method = "POST", BodyStyle = WebMessageBodyStyle.Bare,
            ResponseFormat = WebMessageFormat.Json)]
        [FaultContract(typeof(WcfFaultException))]
        CardInfoResponse CardInfo(BaseTransactionRequest inputData);

        /// <summary>
        /// This route and FoodSafety take the same CommodityBasketSafetyRequest and return
        /// TransactionResponse, so only the route tells them apart.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "api/CommodityBasket",
            Method = "POST", BodyStyle = WebMessageBodyStyle.Bare,
            ResponseFormat = WebMessageFormat.Json)]
        [FaultContract(typeof(WcfFaultException))]
        TransactionResponse CommodityBasketTransaction(CommodityBasketSafetyRequest inputData);

        [OperationContract]
        [WebInvoke(UriTemplate = "api/FoodSafety",
            Method = "POST", BodyStyle = WebMessageBodyStyle.Bare,
            ResponseFormat = WebMessageFormat.Json)]
        [FaultContract(typeof(WcfFaultException))]
        TransactionResponse FoodSafetyTransaction(CommodityBasketSafetyRequest inputData);

        [OperationContract]
        [WebInvoke(UriTemplate = "api/GetAccounts",
            Method = "POST", BodyStyle = WebMessageBodyStyle.Bare,
            ResponseFormat = WebMessageFormat.Json)]
        [FaultContract(typeof(WcfFaultException))]
        PosAccountsResponse GetAccounts(BaseTransactionRequest inputData);

        /// <summary>
        /// Returns PosResult directly, unlike the other POST routes, which return their own
        /// response types.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "api/MagicInquiry",
            Method = "POST", BodyStyle = WebMessageBodyStyle.Bare,
            ResponseFormat = WebMessageFormat.Json)]
        [FaultContract(typeof(WcfFaultException))]
        PosResult MagicInquiry(MagicInquiryRequest inputData);
    }
}
