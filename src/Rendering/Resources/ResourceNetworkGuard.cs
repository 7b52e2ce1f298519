/*
 * Decides whether an IP address is publicly routable, and opens TCP connections only to such
 * addresses. IsPublicAddress first unwraps IPv4-mapped IPv6 addresses. It then sends the raw bytes
 * to an IPv4 or IPv6 range check, and the IPv6 check hands embedded IPv4 forms back to the IPv4
 * rules. ConnectPublicOnlyAsync is used as a socket connect callback. It resolves the host and
 * checks each address, then connects to that same address, so a DNS answer cannot point the
 * connection at a private address after the check.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;

namespace NetReporter.Rendering.Resources;

/// <summary>
/// Ochrana proti Server-Side Request Forgery: cílové adresy musejí být veřejné.
/// </summary>
internal static class ResourceNetworkGuard
{
    // Klasifikace podle registru speciálních adres IANA.
    internal static bool IsPublicAddress(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6)
        {
            // Without this unwrapping, an IPv4-mapped form of a private IPv4 address would be
            // judged by the IPv6 rules.
            address = address.MapToIPv4();
        }

        Span<byte> bytes = stackalloc byte[16];
        if (!address.TryWriteBytes(bytes, out var len))
        {
            // A 16-byte buffer fits both families, so len is 4 or 16; if writing fails anyway, the
            // address is treated as not public.
            return false;
        }

        // Only the first three bytes of an IPv4 address are passed, because none of the rules
        // depend on the fourth.
        return address.AddressFamily switch
        {
            AddressFamily.InterNetwork => IsPublicIPv4(bytes[0], bytes[1], bytes[2]),
            AddressFamily.InterNetworkV6 => IsPublicIPv6(bytes[..len]),
            _ => false,
        };
    }

    private static bool IsPublicIPv4(byte a, byte b, byte c) =>
        a switch
        {
            0 => false, // this network
            10 => false, // private
            100 => (b & 0b1100_0000) != 0b0100_0000, // CGNAT 100.64.0.0/10
            127 => false, // loopback
            169 => b != 254, // link-local
            172 => (b & 0b1111_0000) != 0b0001_0000, // private
            192 => b switch
            {
                0 => c is not (0 or 2), // 192.0.0.0/24, benchmark 192.0.2.0/24
                168 => false, // private
                88 => c != 99, // 192.88.99.0/24 relay
                _ => true,
            },
            198 => (b & 0b1111_1110) != 0b0001_0010 // benchmark 198.18.0.0/15
                   && (b != 51 || c != 100), // TEST-NET-2
            203 => b != 0 || c != 113, // TEST-NET-3
            >= 224 => false, // multicast + reserved
            _ => true,
        };

    private static bool IsPublicIPv6(ReadOnlySpan<byte> b)
    {
        // IPv4-embedded tvary musejí projít IPv4 klasifikací, ne obecným IPv6 pravidlem.
        if (b[0] == 0 && b[1] == 0x64 && b[2] == 0xFF && b[3] == 0x9B
            && b[4..12].IndexOfAnyExcept((byte)0) < 0)
        {
            // The last four bytes hold the embedded IPv4 address.
            return IsPublicIPv4(b[12], b[13], b[14]);
        }

        // Only addresses whose first three bits are 001 go on to later checks; loopback,
        // link-local, unique-local and multicast addresses all fail here.
        if ((b[0] & 0b1110_0000) != 0b0010_0000)
        {
            return false;
        }

        if (b[0] == 0x20 && b[1] == 0x01)
        {
            if ((b[2] & 0b1111_1110) == 0)
            {
                return false; // 2001::/23 IETF protokol
            }

            if (b[2] == 0x0D && b[3] == 0xB8)
            {
                return false; // dokumentační 2001:db8::/32
            }
        }

        if (b[0] == 0x20 && b[1] == 0x02)
        {
            // Bytes 2 to 4 are the start of the IPv4 address embedded after the 2002 prefix.
            return IsPublicIPv4(b[2], b[3], b[4]); // 6to4 2002::/16
        }

        if (b[0] == 0x3F && b[1] == 0xFF && (b[2] & 0b1111_0000) == 0)
        {
            return false; // dokumentační 3fff::/20
        }

        return true;
    }

    internal static async ValueTask<Stream> ConnectPublicOnlyAsync(SocketsHttpConnectionContext context, CancellationToken cancellationToken)
    {
        // Brackets are removed so that an IPv6 literal host such as "[::1]" parses as an address
        // and skips DNS.
        var hostname = context.DnsEndPoint.Host.Trim('[', ']');
        var addresses = IPAddress.TryParse(hostname, out var literal)
            ? new[] { literal }
            : await Dns.GetHostAddressesAsync(hostname, cancellationToken).ConfigureAwait(false);

        SocketException? lastFailure = null;
        foreach (var address in addresses)
        {
            if (!IsPublicAddress(address))
            {
                // Non-public addresses are skipped rather than rejected, so a host with mixed
                // answers can still connect through a public one.
                continue;
            }

            var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            try
            {
                await socket.ConnectAsync(new IPEndPoint(address, context.DnsEndPoint.Port), cancellationToken).ConfigureAwait(false);
                // The stream owns the socket, so disposing the stream closes the socket.
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch (SocketException ex)
            {
                socket.Dispose();
                // A socket error is remembered and the next address is tried; other exceptions,
                // such as cancellation, go to the next handler and are rethrown.
                lastFailure = ex;
            }
            catch
            {
                socket.Dispose();
                throw;
            }
        }

        // Reached when no address was public or every connection failed; the inner exception is
        // null if no connection was ever attempted.
        throw new HttpRequestException("Zdroj není dostupný z veřejné sítě.", lastFailure);
    }
}
