// STAND-IN, not part of the product: a small HTTP JSON service in place of the bank's web service,
// for machines that can't reach it. It answers from an accounts file of lines
// "terminalId,merchantId,rowNo,iban":
//   - a request {inp_TerminalId, inp_Acq, ibans} gets the row number of each IBAN of that terminal,
//     in request order, and ErrorCode 1 for an IBAN it does not hold; with no IBANs it gets all
//     the terminal's accounts;
//   - POST .../AddData {terminalCode, billIdentifier, merchantCode} gets {data: {referenceCode}},
//     one reference code per bill.
//
//   mono WebServiceStandIn.exe <port> <accountsFile>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Belrotor.PcPos.Stubs
{
    public class WebServiceStandIn
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly List<string[]> _accounts;
        private readonly Dictionary<string, string> _referenceCodes = new Dictionary<string, string>();

        public WebServiceStandIn(int port, string accountsFile)
        {
            _accounts = File.ReadAllLines(accountsFile)
                .Where(line => line.Trim().Length > 0)
                .Select(line => line.Split(',').Select(field => field.Trim()).ToArray())
                .ToList();
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public static void Main(string[] args)
        {
            new WebServiceStandIn(int.Parse(args[0]), args[1]).Start();
            Console.WriteLine("Web-service stand-in listening on http://127.0.0.1:" + args[0] + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                while (_listener.IsListening)
                {
                    try
                    {
                        Serve(_listener.GetContext());
                    }
                    catch (HttpListenerException)
                    {
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Stop();
        }

        private void Serve(HttpListenerContext context)
        {
            string body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }
            var request = JObject.Parse(body);
            var answer = context.Request.Url.AbsolutePath.EndsWith("/AddData", StringComparison.OrdinalIgnoreCase)
                ? AddData(request)
                : Accounts(request);
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private object Accounts(JObject request)
        {
            var terminalId = (string)request["inp_TerminalId"];
            var merchantId = (string)request["inp_Acq"];
            var ibans = request["ibans"]?.Select(iban => (string)iban).ToList() ?? new List<string>();
            var rows = _accounts.Where(a => a[0] == terminalId && a[1] == merchantId).ToList();
            if (ibans.Count == 0)
            {
                return Response(rows.OrderBy(a => int.Parse(a[2])), 0, "");
            }
            var found = new List<string[]>();
            foreach (var iban in ibans)
            {
                var row = rows.FirstOrDefault(a => a[3].Equals(iban, StringComparison.OrdinalIgnoreCase));
                if (row == null)
                {
                    return Response(found, 1, "IBAN " + iban + " is not an account of terminal " + terminalId + ".");
                }
                found.Add(row);
            }
            return Response(found, 0, "");
        }

        private static object Response(IEnumerable<string[]> rows, int errorCode, string description)
        {
            return new
            {
                Output = rows.Select(a => new { Iban = a[3], RowNo = int.Parse(a[2]) }).ToArray(),
                Result = errorCode == 0 ? "OK" : "Failed",
                Description = description,
                ErrorCode = errorCode
            };
        }

        private object AddData(JObject request)
        {
            var bill = (string)request["billIdentifier"];
            lock (_referenceCodes)
            {
                string code;
                if (!_referenceCodes.TryGetValue(bill, out code))
                {
                    code = (1000001 + _referenceCodes.Count).ToString();
                    _referenceCodes.Add(bill, code);
                }
                return new { data = new { referenceCode = code } };
            }
        }
    }
}
