using System;
using Belrotor.PcPos.Core;
using Belrotor.PcPos.Stubs;
using Xunit;

namespace Belrotor.PcPos.Tests.Helpers
{
    /// <summary>
    /// The terminal stand-in on 127.0.0.1:18888 and the web-service stand-in on the port that
    /// BelrotorConfig.xml names, shared by the tests of one collection, which run one at a time.
    /// </summary>
    public class StandIns : IDisposable
    {
        public const int TerminalPort = 18888;

        public StandIns()
        {
            Terminal = new TerminalStandIn(TerminalPort, "12345678", "123456789012345", "Shop", "SN0123456789ABCDEF");
            Terminal.Start();
            WebService = new WebServiceStandIn(8060, System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "accounts.txt"));
            WebService.Start();
        }

        public TerminalStandIn Terminal { get; }

        public WebServiceStandIn WebService { get; }

        public static PcPosBusiness Business(int port = TerminalPort)
        {
            return new PcPosBusiness
            {
                IP = "127.0.0.1",
                Port = port,
                ConnectionType = PcPosConnectionType.Lan,
                ResponseTimeOut = new[] { 15000, 5000, 5000 }
            };
        }

        public void Dispose()
        {
            Terminal.Stop();
            WebService.Stop();
        }
    }

    /// <summary>
    /// The stand-ins and the started program, shared by every test that talks to a terminal.
    /// </summary>
    [CollectionDefinition("StandIns")]
    public class StandInsCollection : ICollectionFixture<StandIns>, ICollectionFixture<ProgramHost>
    {
    }
}
