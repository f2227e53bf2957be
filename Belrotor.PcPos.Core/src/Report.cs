/*
 * Runs a transaction-log report against a PC-POS device over an IModem and turns the device's
 * ASCII reply into a list of PosReport records. Perform opens the connection and exchanges an INM
 * frame. If that is acknowledged, it sends a report request built from ReportParam, receives the
 * reply, and passes it to Analyze. It then sends ACK, EOT or NAK, depending on the resulting
 * State, and always disconnects. DeSerialize parses the reply's fixed-width fields. Transport and
 * internal failures come back as an empty result with a status code, not as exceptions.
 */
using Belrotor.PcPos.Core.MessageEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Belrotor.PcPos.Core.Common;

namespace Belrotor.PcPos.Core
{
  internal class Report : PcPosActivity<PosReportResult> {
    internal Report(IModem modem, string dllVersion)
      : base(modem, dllVersion, false) {
      IsCanceled = false;
      // Defaults to count 0 with ReportTransactionType.All until one of the SetReportParam
      // overloads changes it.
      ReportParam = new ReportParam(0, ReportTransactionType.All);
    }

    private ReportParam ReportParam { get; set; }
    private string OrderId { get; set; }

    internal Report SetOrderId(string orderId) {
      OrderId = orderId;
      return this;
    }

    /// <summary>
    /// Writes into the ReportParam object currently held rather than replacing it, so an object
    /// handed in earlier through the other overload is modified too.
    /// </summary>
    internal Report SetReportParam(int logCount, ReportTransactionType logTransactionType) {
      ReportParam.Count = logCount;
      ReportParam.ReportTransactionType = logTransactionType;
      return this;
    }

    /// <summary>
    /// Replaces the held object with the caller's instance, which later calls to the other overload
    /// will then mutate.
    /// </summary>
    internal Report SetReportParam(ReportParam reportParam) {
      ReportParam = reportParam;
      return this;
    }

    internal override PosReportResult DeSerialize(byte[] buffer, string orderId) {
      try {
        var posReportList = new List<PosReport>();
        List<char> bytesAsList = new List<char>();
        var index = 0;
        // ASCII decoding yields one char per byte, so each char index below equals a byte offset
        // in the buffer.
        bytesAsList.AddRange(Encoding.ASCII.GetChars(buffer));
        // The header is a 4-char function code followed by a 3-char decimal length, so records
        // start at offset 7.
        var functionCode = new String(bytesAsList.GetRange(index, 4).ToArray()).TrimEnd('\0');
        index += 4;
        var lengthString3 = new String(bytesAsList.GetRange(index, 3).ToArray()).TrimEnd('\0');
        index += 3;
        try {
          // index counts from the start of the buffer, header included, and is compared against
          // the parsed length on every pass.
          while (index < int.Parse(lengthString3)) {
            var posReport = new PosReport();
            // A record beginning with "v2" stores 3 chars from that position as its type and then
            // skips 5. A plain record takes 2. With the 58 fixed chars that follow, a record is 63
            // or 60 chars long.
            if (new String(bytesAsList.GetRange(index, 2).ToArray()).TrimEnd('\0') == "v2") {
              posReport.TransactionType = new String(bytesAsList.GetRange(index, 3).ToArray()).TrimEnd('\0');
              index += 5;
            }
            else {
              posReport.TransactionType = new String(bytesAsList.GetRange(index, 2).ToArray()).TrimEnd('\0');
              index += 2;
            }
            posReport.Amount = new String(bytesAsList.GetRange(index, 12).ToArray()).TrimEnd('\0');
            index += 12;
            posReport.TransactionNo = new String(bytesAsList.GetRange(index, 6).ToArray()).TrimEnd('\0');
            index += 6;
            posReport.TransactionDate = new String(bytesAsList.GetRange(index, 8).ToArray()).TrimEnd('\0');
            index += 8;
            posReport.TransactionTime = new String(bytesAsList.GetRange(index, 6).ToArray()).TrimEnd('\0');
            index += 6;
            posReport.CardNo = new String(bytesAsList.GetRange(index, 12).ToArray()).TrimEnd('\0');
            index += 12;
            posReport.Rrn = new String(bytesAsList.GetRange(index, 12).ToArray()).TrimEnd('\0');
            index += 12;
            posReport.ResponseCode = new String(bytesAsList.GetRange(index, 2).ToArray()).TrimEnd('\0');
            index += 2;
            // Only the V2 report response carries an order id, preceded by a 2-digit length. For
            // example, "04AB12" reads "AB12" and advances index by 6.
            if (functionCode == FunctionCodeV1.TransactionReportResV2) {
              int lengthOfOrderId = int.Parse(new String(bytesAsList.GetRange(index, 2).ToArray()).TrimEnd('\0'));
              index += 2;
              posReport.OrderId = new String(bytesAsList.GetRange(index, lengthOfOrderId).ToArray()).TrimEnd('\0');
              index += lengthOfOrderId;
            }
            // An approval code whose Rrn is "0" is rewritten to "-1", so callers do not count it
            // as a successful transaction.
            if (posReport.ResponseCode == "0" || posReport.ResponseCode == "00") {
              if (posReport.Rrn == "0") {
                posReport.ResponseCode = "-1";
              }
            }
            posReportList.Add(posReport);
          }
        }
        catch (Exception ex) {
          // A non-numeric length or a field running past the buffer end lands here. It is logged,
          // then logged again by the outer catch, and no partial list is returned.
          Logger.Error(ex);
          throw;
        }
        // Stamps the orderId argument, not the OrderId property.
        return new PosReportResult(posReportList) {OrderId = orderId};
      }
      catch (Exception ex) {
        Utility.LogPcPos(ex);
        throw;
      }
    }

    internal override PosReportResult Perform(string serialNo, string orderId) {
      try {
        // Empty for this activity, so nothing is checked before connecting.
        CheckConfigPolicy();
        try {
          Modem.Connect();
        }
        catch (Exception e) {
          Utility.LogPcPos(e);
          // A failed connect returns an empty list with status 0 without sending any frame.
          return new PosReportResult(new List<PosReport>()) {OrderId = orderId, PcPosStatusCode = 0};
        }
        // The INM exchange updates State. Only an ACK lets the report request go out.
        byte[] buffer = PcPosBaseMessage.BuildINM(Modem, FrameVersion.Belrotor).Transmit(this, orderId, out int result);

        if (State == PacketType.ACK) {
          //Transmit the report request
          var msg = new NonTransactionMessage();
          // The request frame uses BelrotorV2, while the INM and the closing ACK, EOT and NAK
          // frames use FrameVersion.Belrotor.
          msg.SetPacketType(PacketType.REQ);
          msg.SetVersion(FrameVersion.BelrotorV2);
          msg.SetDllVersion(DllVersion);
          msg.SetSerialNo(serialNo);
          msg.SetFunctionCode(FunctionCodeV1.TransactionReportReq);
          msg.SetReportData(ReportParam);
          buffer = msg.Transmit(this, orderId, out result);
          if (State == PacketType.ACK) {
            try {
              // The device's reply arrives as a separate read after it has acknowledged the
              // request.
              buffer = Modem.Receive();
              PosReportResult logResult = Analyze(buffer, orderId, out result);
              // Only a RES state returns the parsed list. Any other state yields an empty list
              // carrying the result code.
              if (State == PacketType.RES) {
                logResult.PcPosStatusCode = result;
                return logResult;
              }
              return new PosReportResult(new List<PosReport>()) {OrderId = orderId, PcPosStatusCode = result};
            }
            finally {
              // This runs after the return value is built. On RES or EOT it sends ACK, on a modem
              // timeout it sends EOT, otherwise NAK. Nothing is sent once canceled.
              if (!IsCanceled) {
                if (State == PacketType.RES || State == PacketType.EOT) {
                  PcPosBaseMessage.BuildACK(Modem, FrameVersion.Belrotor).Send();
                }
                else if (Modem.HasTimeoutError) {
                  PcPosBaseMessage.BuildEOT(Modem, FrameVersion.Belrotor).Send();
                }
                else {
                  PcPosBaseMessage.BuildNAK(Modem, FrameVersion.Belrotor).Send();
                }
              }
            }
          }
          // Reached when the request itself was not acknowledged.
          return new PosReportResult(new List<PosReport>()) {OrderId = orderId, PcPosStatusCode = result};
        }
        // Reached when the INM exchange was not acknowledged.
        return new PosReportResult(new List<PosReport>()) {OrderId = orderId, PcPosStatusCode = result};
      }
      catch (System.Net.Sockets.SocketException e) {
        // Socket and IO failures report status 0. Any other exception reports
        // Error_005_Pcpos_Internal_Error.
        Utility.LogPcPos(e);
        return new PosReportResult(new List<PosReport>()) {OrderId = orderId, PcPosStatusCode = 0};
      }
      catch (System.IO.IOException e) {
        Utility.LogPcPos(e);
        return new PosReportResult(new List<PosReport>()) {OrderId = orderId, PcPosStatusCode = 0};
      }
      catch (BaseExceptions e) {
        Utility.LogPcPos(e);
        return new PosReportResult(new List<PosReport>()) {OrderId = orderId, PcPosStatusCode = (int) PosError.Error_005_Pcpos_Internal_Error};
      }
      catch (Exception e) {
        Utility.LogPcPos(e);
        return new PosReportResult(new List<PosReport>()) {OrderId = orderId, PcPosStatusCode = (int) PosError.Error_005_Pcpos_Internal_Error};
      }
      finally {
        try {
          // Runs on every path. A disconnect error is only logged, so the result already chosen is
          // still returned.
          Modem.Disconnect();
        }
        catch (Exception e) {
          Utility.LogPcPos(e);
        }
      }
    }

    internal override void CheckConfigPolicy() {
    }

    internal override PosReportResult DeSerializeExtraData(byte[] buffer, string orderId, PosReportResult result) {
      // Reports carry no extra data block, so any call to this throws.
      throw new NotSupportedException();
    }
  }
}
