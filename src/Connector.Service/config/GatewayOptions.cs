/*
 * Holds the gateway address, port and timeout, and the address defaults to the local loopback
 * host.
 */
namespace Connector.Service.config
{
    public class GatewayOptions
    {
        public string GatewayAddress { get; set; } = "127.0.0.1";
        public int GatewayPort { get; set; } = 56784;
        public int Timeout { get; set; } = 120000;
    }
}
