/*
 * Numeric DNS class codes for resource records and queries, where only QClass adds ANY (255), plus
 * a UDP/TCP transport choice.
 */
namespace MeltaLio.Client.Api.Channel.Dns
{
    public enum Class : ushort
    {
        IN = 1,
        CS = 2,
        CH = 3,
        HS = 4
    }

    public enum QClass : ushort
    {
        IN = 1,
        CS = 2,
        CH = 3,
        HS = 4,
        ANY = 255
    }

    public enum TransportType
    {
        Udp = 0,
        Tcp = 1
    }
}
