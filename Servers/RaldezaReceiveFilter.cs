using SensorHub.Dig;
using SuperSocket.SocketBase.Protocol;

namespace SensorHub.Servers
{
    /// <summary>
    /// Splits frames as DigReceiveFilter does; the key is the device type from the PDU and
    /// parameter 9 marks the 433 link.
    /// </summary>
    public class RaldezaReceiveFilter : DigReceiveFilter
    {
        protected override StringRequestInfo ProcessMatchedRequest(byte[] src)
        {
            string[] parameters = base.ProcessMatchedRequest(src).Parameters;
            parameters[9] = "433";
            return new StringRequestInfo(Common.getDeviceTypeByPdu(parameters[6]), string.Join(",", parameters), parameters);
        }
    }
}
