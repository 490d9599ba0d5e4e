/*
 * Lists DNS record types by their numeric type codes. DnsRecord writes the value as an unsigned
 * 16-bit number, so every value here must stay within 0 to 65535.
 */
namespace MeltaLio.Common.Functions
{
    /// <summary>
    ///class is for describing the enumeration list used for various DNS records.
    /// </summary>
    public enum EnumDnsRecordType
    {
        A = 1,
        AAAA = 28,
        AFSDB = 18,
        APL = 42,
        CERT = 37,
        CNAME = 5, 
        DHCID = 49,
        DLV = 32769,
        DNAME = 39,
        DNSKEY = 48,
        DS = 43,
        HIP = 55,
        IPSECKEY = 45,
        KEY = 25,
        KX = 36,
        LOC = 29,
        MX = 15,
        NAPTR = 35,
        NS = 2,
        NSEC = 47,
        NSEC3 = 50,
        NSEC3PARAM = 51,
        PTR = 12,
        RRSIG = 46,
        RP = 17,
        SIG = 24,
        SOA = 6,
        SPF = 99,
        SRV = 33,
        SSHFP = 44,
        TA = 32768,
        TKEY = 249,
        TSIG = 250,
        TXT = 16,

        //Qtypes
        All = 255,
        /// <summary>
        /// All, AXFR, IXFR and OPT are query or pseudo types rather than stored record data.
        /// </summary>
        AXFR = 252,
        IXFR = 251,
        OPT = 41
    }
}
