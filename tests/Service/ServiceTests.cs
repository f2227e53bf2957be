/*
 * Checks the program as a service: stopping it with SIGTERM and starting it again, answering CORS
 * preflights, reporting its info, serial ports and settings, and restarting on request. It shares
 * one ProgramHost with the other tests of the collection, so each test leaves the program running
 * when it ends.
 */
using System.IO.Ports;
using System.Linq;
using Belrotor.PcPos.Tests.Helpers;
using Xunit;

namespace Belrotor.PcPos.Tests.Service
{
    [Collection("StandIns")]
    public class ServiceTests
    {
        private readonly ProgramHost _program;

        public ServiceTests(ProgramHost program)
        {
            _program = program;
        }

        [Fact]
        public void The_service_stops_on_SIGTERM_and_starts_again()
        {
            // The program is started again before any assertion runs, so the other tests in the
            // collection find it running even if this test fails.
            _program.Stop();
            var stopped = !_program.Answers();
            _program.Start();

            Assert.True(stopped);
            Assert.True(_program.Answers());
        }

        [Fact]
        public void OPTIONS_on_any_path_answers_with_the_CORS_headers()
        {
            // No operation is named Anything; the OPTIONS request should still get the CORS answer
            // on this path.
            var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(ProgramHost.Address + "api/Anything");
            request.Method = "OPTIONS";

            using (var response = (System.Net.HttpWebResponse)request.GetResponse())
            {
                Assert.Equal(200, (int)response.StatusCode);
                Assert.Equal("*", response.Headers["Access-Control-Allow-Origin"]);
                Assert.Contains("POST", response.Headers["Access-Control-Allow-Methods"]);
                Assert.Contains("Content-Type", response.Headers["Access-Control-Allow-Headers"]);
            }
        }

        [Fact]
        public void GetInfo_GetSerialPorts_and_GetSettings_answer_from_the_service()
        {
            var info = ProgramHost.Get("api/GetInfo");
            var ports = ProgramHost.Get("api/GetSerialPorts");
            var settings = ProgramHost.Get("api/GetSettings");

            Assert.Equal("0", (string)info["ResponseCode"]);
            Assert.False(string.IsNullOrEmpty((string)info["Version"]));
            // The service should list exactly the ports this host reports, in the same order.
            Assert.Equal(SerialPort.GetPortNames(), ports.Select(p => (string)p).ToArray());
            // The settings hold a single device, named "default", at 115200.
            var device = Assert.Single(settings);
            Assert.Equal("default", (string)device["Name"]);
            Assert.Equal("115200", (string)device["BaudRate"]);
        }

        [Fact]
        public void Restart_answers_and_the_service_answers_again_afterwards()
        {
            var answer = ProgramHost.Get("api/Restart");
            // Waits up to 5 seconds for the service to go down, then up to 10 seconds for it to
            // come back.
            ProgramHost.WaitUntil(() => !_program.Answers(), 5000);
            ProgramHost.WaitUntil(() => _program.Answers(), 10000);

            Assert.Equal("Service restarted.", (string)answer);
            Assert.True(_program.Answers());
        }
    }
}
