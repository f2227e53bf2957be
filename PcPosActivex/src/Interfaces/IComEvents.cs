/*
 * Callback contract exposed as a pure IDispatch interface, so clients receive each call by its
 * DispId (16 to 24) and not through a vtable. Each callback carries the same result type that the
 * matching Sync method of IPcPosActivex returns. OnPosDiscoveryEvent is the exception and takes a
 * plain string.
 */
using System;
using System.Runtime.InteropServices;

namespace PcPosActivex.Interfaces
{
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("ECA5DD1D-096E-440c-BA6A-0118D351650B")]
    public interface IComEvents
    {
        [DispId(16)]
        void OnSaleResultEvent(PcPosTransactionResult pResult);

        [DispId(17)]
        void OnBillPaymentResultEvent(PcPosTransactionResult pResult);

        [DispId(18)]
        void OnInquiriedIdentifiedResultEvent(PcPosTransactionResult pResult);

        [DispId(19)]
        void OnGovernmentInquiriedIdentifiedResultEvent(PcPosTransactionResult pResult);

        [DispId(20)]
        void OnPosDiscoveryEvent(string result);

        [DispId(21)]
        void OnReportResultEvent(PcPosReportResult pReport);

        [DispId(22)]
        void OnCardInfoResultEvent(PcPosCardInfo pCardInfo);

        [DispId(23)]
        void OnPosDeviceInfoResultEvent(PcPosDeviceInfo pDeviceInfo);

        [DispId(24)]
        void OnAccountInfoResultEvent(PcPosAccountsInfo pAccountsInfo);
    }
}
