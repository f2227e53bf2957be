namespace Belrotor.PcPos.Core.Models
{
    /// <summary>
    /// Payload of the web service's AddData answer: the reference code sent to the Magic device in
    /// place of a bill number it cannot take.
    /// </summary>
    public class MagicWebServiceResponseData
    {
        public string referenceCode { get; set; }
    }
}
