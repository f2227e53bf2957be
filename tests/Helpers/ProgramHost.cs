/*
 * Starts the built Windows service under mono-service, waits until it answers api/GetInfo, and
 * stops it with SIGTERM. It also offers static helpers that send requests to the service and
 * return the HTTP status with the parsed JSON body. Start and Stop can be called again on the same
 * instance, so a test can restart the program while the collection still shares it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Belrotor.PcPos.Tests.Helpers
{
    /// <summary>
    /// The program as its users start it: the Windows service under Mono's service host, from its
    /// build output, with its own configuration, answering on http://127.0.0.1:8050/.
    /// </summary>
    public class ProgramHost : IDisposable
    {
        public const string Address = "http://127.0.0.1:8050/";

        /// <summary>
        /// Goes four folders up from the test output to find the service project's Debug net48
        /// build.
        /// </summary>
        private static readonly string Folder = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            "..", "..", "..", "..", "Belrotor.PcPos.WinService", "bin", "Debug", "net48"));

        /// <summary>
        /// Each host gets its own lock file, so a lock left behind by an earlier run does not stop
        /// mono-service from starting.
        /// </summary>
        private readonly string _lockFile = Path.Combine(Path.GetTempPath(), "pcpos-tests-" + Guid.NewGuid() + ".lock");

        public ProgramHost()
        {
            Start();
        }

        public Process Process { get; private set; }

        public void Start()
        {
            // --no-daemon keeps the service in the foreground, so Process tracks the service
            // itself and Stop can signal it by id.
            var info = new ProcessStartInfo("mono-service", "--no-daemon -l:" + _lockFile + " Belrotor.PcPos.WinService.exe")
            {
                WorkingDirectory = Folder,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // MONO_IOMAP=all lets Mono resolve Windows-style paths, such as ones with backslashes
            // or a different letter case, that the service uses.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            Process = Process.Start(info);
            // Output and error are read and thrown away, so full pipes cannot block the service.
            Process.OutputDataReceived += (sender, e) => { };
            Process.ErrorDataReceived += (sender, e) => { };
            Process.BeginOutputReadLine();
            Process.BeginErrorReadLine();
            // Waits at most 30 seconds. If the service never answers, Start still returns and the
            // tests fail on their own requests.
            WaitUntil(() => Answers(), 30000);
        }

        /// <summary>
        /// Stops the service as its host does: SIGTERM, which runs OnStop.
        /// </summary>
        public void Stop()
        {
            Process.Start("kill", "-TERM " + Process.Id).WaitForExit();
            // Waits up to 20 seconds for OnStop to finish and the process to exit.
            Process.WaitForExit(20000);
        }

        /// <summary>
        /// Returns false only when no HTTP answer arrives at all. An error status still counts as
        /// an answer, because Send turns such a WebException into its response.
        /// </summary>
        public bool Answers()
        {
            try
            {
                Get("api/GetInfo");
                return true;
            }
            catch (WebException)
            {
                return false;
            }
        }

        public static void WaitUntil(Func<bool> condition, int milliseconds)
        {
            // Checks the condition, then sleeps 200 ms, until the condition holds or the deadline
            // passes. The caller is not told which of the two ended the wait.
            var deadline = DateTime.Now.AddMilliseconds(milliseconds);
            while (!condition() && DateTime.Now < deadline)
            {
                Thread.Sleep(200);
            }
        }

        public static JToken Get(string path)
        {
            return Send("GET", path, null).Item2;
        }

        public static JToken Post(string path, string json)
        {
            return Send("POST", path, json).Item2;
        }

        /// <summary>
        /// The status code and the JSON body of a request.
        /// </summary>
        public static Tuple<int, JToken> Send(string method, string path, string json, string contentType = "application/json")
        {
            var request = (HttpWebRequest)WebRequest.Create(Address + path);
            request.Method = method;
            request.Timeout = 60000;
            if (json != null)
            {
                request.ContentType = contentType;
                var body = Encoding.UTF8.GetBytes(json);
                using (var stream = request.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
            }
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e) when (e.Response != null)
            {
                response = (HttpWebResponse)e.Response;
            }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                var text = reader.ReadToEnd();
                // An empty body gives null instead of a parse error.
                return Tuple.Create((int)response.StatusCode, text.Length == 0 ? null : JToken.Parse(text));
            }
        }

        public void Dispose()
        {
            // A test may already have stopped the service, so it is stopped only if it is still
            // running.
            if (!Process.HasExited)
            {
                Stop();
            }
        }
    }
}
