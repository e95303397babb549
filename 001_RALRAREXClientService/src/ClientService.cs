/*
 * Creates and starts an RfidReaderService in StartService, and stops then disposes it in
 * StopService, so StopService needs StartService to have run first.
 */
using RALRAREX.ERP.RfidReader;

namespace RALRAREX.ClientService
{
    public class ClientService
    {
        RfidReaderService _rfidReaderService;

        public void StartService()
        {
            _rfidReaderService = new RfidReaderService();
            _rfidReaderService.Start();
        }

        public void StopService()
        {
            _rfidReaderService.Stop();
            _rfidReaderService.Dispose();
        }
    }
}
