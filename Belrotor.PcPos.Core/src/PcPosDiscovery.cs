/*
 * Finds POS devices on the local network by listening on a UDP port for text messages, each a
 * colon-separated list of device fields. Every public search starts a background job that runs
 * SearchPos for up to timeOut, then cancels it, raises OnSearchPcPos with the collected devices
 * and releases the socket through CleanSearchOperation. The filtered variants collect every device
 * first and only then keep those whose merchant name, IP, terminal id or merchant id matches
 * exactly. _cancelSearch and _searchClient are instance state shared by all searches, so one
 * instance should run one search at a time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Linq;
using Belrotor.PcPos.Core.Common;
using Belrotor.PcPos.Core.Jobs;

namespace Belrotor.PcPos.Core
{
    public class PcPosDiscovery : IDisposable
    {
        private bool _disposed;
        /// <summary>
        /// Cancellation source of the current search; each search method replaces it,
        /// AbortSearchOperation signals it, and CleanSearchOperation disposes it and clears the
        /// field.
        /// </summary>
        private JobCancellationTokenSource _cancelSearch;
        /// <summary>
        /// Socket bound to the search port by SearchPos; closing it in CleanSearchOperation frees
        /// the port so a later search can bind it again.
        /// </summary>
        private UdpClient _searchClient;

        /// <summary>
        /// Raised from the background job once per search, on success and on failure alike, with
        /// the final (filtered) devices; in Async mode this is the only way to receive results.
        /// </summary>
        public event EventHandler<DiscoveryResult> OnSearchPcPos;


        public PcPosDiscovery()
        {
        }
        
        /// <summary>
        /// The null checks make repeated calls harmless, which matters because both the search jobs
        /// and Dispose call this.
        /// </summary>
        private void CleanSearchOperation()
        {
            if (_cancelSearch != null)
            {
                _cancelSearch.Dispose();
                _cancelSearch = null;
            }

            if (_searchClient != null)
            {
                _searchClient.Close();
                _searchClient = null;
            }
        }

        /// <summary>
        /// Only signals cancellation; the listening loop then exits, the outer job's wait returns
        /// early, and that job raises OnSearchPcPos and cleans up as it does on timeout.
        /// </summary>
        public void AbortSearchOperation()
        {
            _cancelSearch?.Cancel();
        }

        /// <summary>
        /// Binds a UDP socket to the port on every local address and loops, receiving each datagram
        /// in a child job so cancellation can cut the wait short. The same list passed in is filled
        /// and returned, so the caller still holds partial results if the job is abandoned. Any
        /// exception, such as the port already being bound, is logged and the devices found so far
        /// are returned.
        /// </summary>
        private Job<List<PosDevice>> SearchPos(int port, List<PosDevice> searchResult, JobCancellationTokenSource cancelSearch)
        {
            return Job.Run(() =>
            {
                try
                {
                    // Reused across datagrams as a parse buffer; the copy made at the add step
                    // keeps stored entries independent of it.
                    PosDevice pos = new PosDevice();
                    _searchClient = new UdpClient(new IPEndPoint(IPAddress.Any, port));
                    while (true)
                    {
                        // Receive fills this with the sender's address through the ref parameter;
                        // the device's IP is taken from the message text instead.
                        IPEndPoint remoteEp = new IPEndPoint(IPAddress.Any, port);
                        Job<byte[]> j = Job.Run(() => { return _searchClient.Receive(ref remoteEp); }, "searchClient.Receive", cancelSearch);
                        // Besides an exception, this is the only way out of the loop: the wait
                        // ended without a datagram or cancellation was requested.
                        if (!j.Wait(cancelSearch) || cancelSearch.IsCancellationRequested)
                        {
                            break;
                        }
                        // A null result is treated as an empty datagram, which splits into a
                        // single empty field.
                        string receivedString = Encoding.UTF8.GetString(j.Result??new byte[0]);
                        Logger.Info($"A device is Found:");
                        Logger.Info(receivedString);
                        // Fields are assigned to PosDevice properties in the order GetProperties
                        // returns them; "a:b:c" sets the first three properties to "a", "b" and
                        // "c" and leaves the rest as they were. Extra fields beyond the property
                        // count are ignored.
                        IEnumerator enumerator = receivedString.Split(':').GetEnumerator();
                        foreach (PropertyInfo pi in pos.GetType().GetProperties())
                        {
                            if (!enumerator.MoveNext())
                            {
                                break;
                            }
                            pi.SetValue(pos, enumerator.Current??"127.0.0.1", null);
                        }
                        //Adding Object to List if IP not Exists
                        if (!searchResult.Exists(d => string.Equals(d.IpAddress, pos.IpAddress)))
                        {
                            // A fresh object is stored so that parsing the next datagram into the
                            // buffer doesn't alter entries already collected.
                            searchResult.Add(new PosDevice
                            {
                                Header = pos.Header,
                                IpAddress = pos.IpAddress,
                                MerchantId = pos.MerchantId,
                                MerchantName = pos.MerchantName,
                                Port = pos.Port,
                                TerminalId = pos.TerminalId,
                                BrandModel = pos.BrandModel,
                            });
                        }
                    }
                    return searchResult;
                }
                catch (Exception e)
                {
                    e.LogPcPos();
                    return searchResult;
                }
            }, "SearchPos");
        }

        /// <summary>
        /// Returns the devices found within timeOut when run synchronously. In Async mode it
        /// returns an empty list at once and delivers results only through OnSearchPcPos.
        /// </summary>
        public List<PosDevice> SearchPcPos(int port, int timeOut, PcPosOperationMode asyncType, JobCancellationTokenSource cancelSearch=null)
        {
            // A caller-supplied source lets the caller cancel the search directly; storing it also
            // lets AbortSearchOperation reach it.
            _cancelSearch = cancelSearch??new JobCancellationTokenSource();
            //defining new Job
            var job = Job.Run(() =>
            {
                List<PosDevice> searchResult = new List<PosDevice>();
                try
                {
                    // Waits at most timeOut for the listener, then stops it and reports whatever
                    // has been collected so far.
                    SearchPos(port, searchResult, _cancelSearch).Wait(timeOut);
                    // Stops the listener if the timeout expired first, then reports before
                    // releasing the socket, so subscribers see results even though cleanup
                    // follows.
                    _cancelSearch?.Cancel();
                    OnSearchPcPos?.Invoke(this,new DiscoveryResult(searchResult.Distinct()));
                    CleanSearchOperation();
                    return searchResult.Distinct();
                }
                catch (Exception e)
                {
                    // Failure still raises the event with whatever was gathered, so a subscriber
                    // waiting on it is always answered.
                    _cancelSearch.Cancel();
                    OnSearchPcPos?.Invoke(this,new DiscoveryResult(searchResult.Distinct()));
                    CleanSearchOperation();
                    e.LogPcPos();
                    return searchResult.Distinct();
                }
            }, "SearchPcPos");

            // The job keeps running after this returns; its own cleanup runs when it finishes.
            if (asyncType==PcPosOperationMode.Async)
            {
                return new List<PosDevice>();
            }
            else
            {
                job.Wait();
                return new List<PosDevice>(job.Result);
            }
        }

        /// <summary>
        /// The requested name is converted before the search starts, so a null merchantName throws
        /// to the caller synchronously rather than inside the job.
        /// </summary>
        public List<PosDevice> SearchPcPosByMerchantName(int port, int timeOut, string merchantName, PcPosOperationMode asyncType)
        {
            string convertedMerchantName = ConvertEnToFaString(merchantName);

            _cancelSearch = new JobCancellationTokenSource();
            //defining new Job
            var job = Job.Run(() =>
            {
                List<PosDevice> searchResult = new List<PosDevice>();
                List<PosDevice> finalResult;
                try
                {
                    SearchPos(port, searchResult, _cancelSearch).Wait(timeOut);
                    _cancelSearch?.Cancel();
                    // Matching is exact and case-sensitive after digit conversion, so "Shop12" is
                    // compared as "Shop۱۲".
                    finalResult = searchResult.FindAll(devices => string.Equals(devices.MerchantName, convertedMerchantName));
                    OnSearchPcPos?.Invoke(this,new DiscoveryResult(finalResult.Distinct()));
                    CleanSearchOperation();
                    return finalResult.Distinct();
                }
                catch (Exception e)
                {
                    finalResult = searchResult.FindAll(devices => string.Equals(devices.MerchantName, convertedMerchantName));
                    OnSearchPcPos?.Invoke(this,new DiscoveryResult(finalResult.Distinct()));
                    CleanSearchOperation();
                    e.LogPcPos();
                    return finalResult.Distinct();
                }
            }, "SearchPcPosByMerchantName");

            if (asyncType==PcPosOperationMode.Async)
            {
                return new List<PosDevice>();
            }
            else
            {
                job.Wait();
                return new List<PosDevice>(job.Result);
            }
        }

        /// <summary>
        /// Replaces each ASCII digit with the Extended Arabic-Indic digit at the same position: for
        /// '7', 55 - 48 = 7 selects '۷'. All other characters pass through unchanged.
        /// </summary>
        private string ConvertEnToFaString(string merchantName)
        {
            char[] faChars = new[] {'۰', '۱', '۲', '۳', '۴', '۵', '۶', '۷', '۸', '۹'};
            char[] enChars = new[] {'0', '1', '2', '3', '4', '5', '6', '7', '8', '9'};

            string converted = merchantName;
            foreach (char ch in enChars)
            {
                converted = converted.Replace(ch, faChars[(Convert.ToInt32(ch) - Convert.ToInt32('0'))]);
            }
            return converted;
        }

        /// <summary>
        /// Matches against the IP field parsed from each message's text, using an exact ordinal
        /// comparison, not against the datagram's sender address.
        /// </summary>
        public List<PosDevice> SearchPcPosByIp(int port, int timeOut, string ip, PcPosOperationMode asyncType)
        {
            _cancelSearch = new JobCancellationTokenSource();
            //defining new Job
            var job = Job.Run(() =>
            {
                List<PosDevice> searchResult = new List<PosDevice>();
                List<PosDevice> finalResult;
                try
                {
                    SearchPos(port, searchResult, _cancelSearch).Wait(timeOut);
                    _cancelSearch?.Cancel();
                    finalResult = searchResult.FindAll(devices => string.Equals(devices.IpAddress, ip));
                    OnSearchPcPos?.Invoke(this,new DiscoveryResult(finalResult.Distinct()));
                    CleanSearchOperation();
                    return finalResult.Distinct();
                }
                catch (Exception e)
                {
                    finalResult = searchResult.FindAll(devices => string.Equals(devices.IpAddress, ip));
                    OnSearchPcPos?.Invoke(this,new DiscoveryResult(finalResult.Distinct()));
                    CleanSearchOperation();
                    e.LogPcPos();
                    return finalResult.Distinct();
                }
            }, "SearchPcPosByIp");

            if (asyncType==PcPosOperationMode.Async)
            {
                return new List<PosDevice>();
            }
            else
            {
                job.Wait();
                return new List<PosDevice>(job.Result);
            }
        }

        /// <summary>
        /// Same collect-then-filter flow as the other searches, keeping devices whose TerminalId
        /// equals terminalId exactly.
        /// </summary>
        public List<PosDevice> SearchPcPosByTerminalId(int port, int timeOut, string terminalId, PcPosOperationMode asyncType)
        {
            _cancelSearch = new JobCancellationTokenSource();
            //defining new Job
            var job = Job.Run(() =>
            {
                List<PosDevice> searchResult = new List<PosDevice>();
                List<PosDevice> finalResult;
                try
                {
                    SearchPos(port, searchResult, _cancelSearch).Wait(timeOut);
                    _cancelSearch?.Cancel();
                    finalResult = searchResult.FindAll(devices => string.Equals(devices.TerminalId, terminalId));
                    OnSearchPcPos?.Invoke(this,new DiscoveryResult(finalResult.Distinct()));
                    CleanSearchOperation();
                    return finalResult.Distinct();
                }
                catch (Exception e)
                {
                    finalResult = searchResult.FindAll(devices => string.Equals(devices.TerminalId, terminalId));
                    OnSearchPcPos?.Invoke(this,new DiscoveryResult(finalResult.Distinct()));
                    CleanSearchOperation();
                    e.LogPcPos();
                    return finalResult.Distinct();
                }
            }, "SearchPcPosByTerminalId");
            
            if (asyncType==PcPosOperationMode.Async)
            {
                return new List<PosDevice>();
            }
            else
            {
                job.Wait();
                return new List<PosDevice>(job.Result);
            }
        }


        /// <summary>
        /// Same collect-then-filter flow, keeping devices whose MerchantId equals merchantId
        /// exactly.
        /// </summary>
        public List<PosDevice> SearchPcPosByMerchantId(int port, int timeOut, string merchantId, PcPosOperationMode asyncType)
        {
            _cancelSearch = new JobCancellationTokenSource();
            //defining new Job
            var job = Job.Run(() =>
            {
                List<PosDevice> searchResult = new List<PosDevice>();
                List<PosDevice> finalResult;
                try
                {
                    SearchPos(port, searchResult, _cancelSearch).Wait(timeOut);
                    _cancelSearch?.Cancel();
                    finalResult = searchResult.FindAll(devices => string.Equals(devices.MerchantId, merchantId));
                    OnSearchPcPos?.Invoke(this,new DiscoveryResult(finalResult.Distinct()));
                    CleanSearchOperation();
                    return finalResult.Distinct();
                }
                catch (Exception e)
                {
                    finalResult = searchResult.FindAll(devices => string.Equals(devices.MerchantId, merchantId));
                    OnSearchPcPos?.Invoke(this,new DiscoveryResult(finalResult.Distinct()));
                    CleanSearchOperation();
                    e.LogPcPos();
                    return finalResult.Distinct();
                }
            }, "SearchPcPosByMerchantId");
           
            
            if (asyncType==PcPosOperationMode.Async)
            {
                return new List<PosDevice>();
            }
            else
            {
                job.Wait();
                return new List<PosDevice>(job.Result);
            }

        }
        /// <summary>
        /// Releases the search resources and suppresses finalization, in the usual Dispose pattern.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool disposing)
        {
            // Repeat calls return at once. A search still running is stopped and its port released.
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            CleanSearchOperation();
        }
    }

}
