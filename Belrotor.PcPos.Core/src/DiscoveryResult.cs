/*
 * Event arguments for a discovery run; the constructor copies the given devices into its own list,
 * so later changes to the source don't affect it.
 */
namespace Belrotor.PcPos.Core
{
    using System;
    using System.Collections.Generic;
    public class DiscoveryResult: EventArgs
    {
        public List<PosDevice> Devices { get; set; } = new List<PosDevice>();
        public DiscoveryResult(IEnumerable<PosDevice> devices)
        {
            Devices.AddRange(devices);
        }
    }
}
