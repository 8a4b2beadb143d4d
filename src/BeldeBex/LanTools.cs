/*
 * Reports whether a host answers a single ping within 100 ms. A PingException counts as
 * unreachable, while other exceptions, such as an invalid host argument, reach the caller.
 */
using System.Net.NetworkInformation;

namespace BeldeBex
{
    class LanTools
    {
        public static bool PingHost(string nameOrAddress)
        {
            bool pingable = false;
            Ping pinger = null;

            try
            {
                pinger = new Ping();
                PingReply reply = pinger.Send(nameOrAddress,100);
                pingable = reply.Status == IPStatus.Success;
            }
            catch (PingException)
            {
                // Discard PingExceptions and return false;
            }
            finally
            {
                if (pinger != null)
                {
                    pinger.Dispose();
                }
            }

            return pingable;
        }
    }
}
