using System.Runtime.Serialization;

namespace Belrotor.PcPos.WcfService
{
    /// <summary>
    /// The fault type the contract declares for its operations.
    /// </summary>
    [DataContract]
    public class WcfFaultException
    {
    }
}
