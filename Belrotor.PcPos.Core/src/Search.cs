/*
 * Searches a PC-POS device's transaction log by search criteria held as SearchParam-to-TLV pairs
 * and returns the matches as PosReport records. Perform follows the same sequence as the report
 * activity: connect, exchange INM, send a request, receive and Analyze the reply, answer with ACK,
 * EOT or NAK, then disconnect. The difference is that the request carries the SearchData criteria.
 * DeSerialize reads the same fixed-width record layout, but every record has a length-prefixed
 * order id. After it come optional PAN, terminal id and merchant id fields. Each of these is read
 * only if it fits inside the length declared in the header.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Belrotor.PcPos.Core.Common;
using Belrotor.PcPos.Core.MessageEngine;

namespace Belrotor.PcPos.Core {
  internal class Search : PcPosActivity<PosReportResult> {
    internal Search(IModem modem, string dllVersion)
      : base(modem, dllVersion, false) {
      IsCanceled = false;
      // Starts empty. SetSearchData swaps in the caller's dictionary instance rather than copying
      // its entries.
      SearchData = new Dictionary<SearchParam, TLV>();
    }

    private Dictionary<SearchParam, TLV> SearchData { get; set; }
    private string OrderId { get; set; }

    internal Search SetSearchData(Dictionary<SearchParam, TLV> searchData) {
      SearchData = searchData;
      return this;
    }

    internal Search SetOrderId(string orderId) {
      OrderId = orderId;
      return this;
    }

    internal override PosReportResult DeSerialize(byte[] buffer, string orderId) {
      try {
        var posReportList = new List<PosReport>();
        List<char> bytesAsList = new List<char>();
        var index = 0;
        // One char per byte, so char positions match buffer offsets.
        bytesAsList.AddRange(Encoding.ASCII.GetChars(buffer));
        // The 4-char function code and 3-char length header put the first record at offset 7.
        var functionCode = new String(bytesAsList.GetRange(index, 4).ToArray()).TrimEnd('\0');
        index += 4;
        var lengthString3 = new String(bytesAsList.GetRange(index, 3).ToArray()).TrimEnd('\0');
        index += 3;
        try {
          while (index < int.Parse(lengthString3)) {
            var posReport = new PosReport();
            // A "v2" record keeps 3 chars as its type and skips 5. Otherwise the type is 2 chars.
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
            // Unlike the report reply, every search record carries a 2-digit order id length
            // followed by that many chars.
            int lengthOfOrderId = int.Parse(new String(bytesAsList.GetRange(index, 2).ToArray()).TrimEnd('\0'));
            index += 2;
            posReport.OrderId = new String(bytesAsList.GetRange(index, lengthOfOrderId).ToArray()).TrimEnd('\0');
            index += lengthOfOrderId;
            try {
              // Each optional field is read only if it ends within the declared length plus the 7
              // header chars. For example, with length 112 (limit 119), a plain record with a
              // 4-char order id reaches 73. Pan then fits (89), TerminalId fits (97) and
              // MerchantId fits (112), so the loop stops because 112 is not below 112.
              if (int.Parse(lengthString3) + 4 + 3 >= index + 16) {
                posReport.Pan = new String(bytesAsList.GetRange(index, 16).ToArray()).TrimEnd('\0');
                index += 16;
              }
              if (int.Parse(lengthString3) + 4 + 3 >= index + 8) {
                posReport.TerminalId = new String(bytesAsList.GetRange(index, 8).ToArray()).TrimEnd('\0');
                index += 8;
              }
              if (int.Parse(lengthString3) + 4 + 3 >= index + 15) {
                posReport.MerchantId = new String(bytesAsList.GetRange(index, 15).ToArray()).TrimEnd('\0');
                index += 15;
              }
            }
            catch (Exception e) {
              // A failure while reading optional fields is logged and swallowed. The record is
              // still added with whatever fields were read.
              Logger.Error(e);
            }
            // An approval whose Rrn is "0" is turned into "-1".
            if (posReport.ResponseCode == "0" || posReport.ResponseCode == "00") {
              if (posReport.Rrn == "0") {
                posReport.ResponseCode = "-1";
              }
            }
            posReportList.Add(posReport);
          }
        }
        catch (Exception ex) {
          // Failures in the mandatory fields are logged here and by the outer catch, and the whole
          // parse fails.
          Logger.Error(ex);
          throw;
        }
        // Uses the orderId argument for the result, not the OrderId property.
        return new PosReportResult(posReportList) {OrderId = orderId};
      }
      catch (Exception ex) {
        Utility.LogPcPos(ex);
        throw;
      }
    }

    internal override PosReportResult Perform(string serialNo, string orderId) {
      try {
        // No policy checks are made for searches.
        CheckConfigPolicy();
        try {
          Modem.Connect();
        }
        catch (Exception e) {
          Utility.LogPcPos(e);
          // If the connection cannot be opened, no frames are sent and an empty list with status 0
          // comes back.
          return new PosReportResult(new List<PosReport>()) {OrderId = orderId, PcPosStatusCode = 0};
        }
        // Only an ACK to the INM frame lets the search request be sent.
        byte[] buffer = PcPosBaseMessage.BuildINM(Modem, FrameVersion.Belrotor).Transmit(this, orderId, out int result);

        if (State == PacketType.ACK) {
          //Transmit the search request
          var msg = new NonTransactionMessage();
          msg.SetPacketType(PacketType.REQ);
          // The search request is framed as BelrotorV2. The control frames around it use
          // FrameVersion.Belrotor.
          msg.SetVersion(FrameVersion.BelrotorV2);
          msg.SetDllVersion(DllVersion);
          msg.SetSerialNo(serialNo);
          msg.SetFunctionCode(FunctionCodeV1.SearchByOrderIdReqV2);
          // The whole SearchData dictionary is attached, even when it is empty.
          msg.SetSearchParam(SearchData);
          buffer = msg.Transmit(this, orderId, out result);
          if (State == PacketType.ACK) {
            try {
              // Results arrive in a separate read once the request has been acknowledged.
              buffer = Modem.Receive();
              PosReportResult logResult = Analyze(buffer, orderId, out result);
              // Only the RES state returns parsed matches. Other states give an empty list with
              // the result code.
              if (State == PacketType.RES) {
                logResult.PcPosStatusCode = result;
                return logResult;
              }
              return new PosReportResult(new List<PosReport>()) {OrderId = orderId, PcPosStatusCode = result};
            }
            finally {
              // Runs after the returned value is fixed. It sends ACK on RES or EOT, EOT on a modem
              // timeout, otherwise NAK. It is skipped when canceled.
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
          // The search request was not acknowledged.
          return new PosReportResult(new List<PosReport>()) {OrderId = orderId, PcPosStatusCode = result};
        }
        // The INM handshake was not acknowledged.
        return new PosReportResult(new List<PosReport>()) {OrderId = orderId, PcPosStatusCode = result};
      }
      catch (System.Net.Sockets.SocketException e) {
        // Connection-level failures map to status 0. Everything else maps to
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
          // Always attempted. Its failure is logged without replacing the result.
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
      // Searches define no extra data, so this always throws.
      throw new NotSupportedException();
    }
  }
}
