/*
 * Empty SignalR hub that clients connect to; the service pushes card events through it.
 */
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;

namespace RALRAREX.ERP.RfidReader
{
    [HubName("rfidreaderhub")]

    public class RfidReaderHub: Hub
    {
    }
}
