/*
 * Resolves a LAN host name to one IPv4 address by racing the system resolver against hand-built
 * LLMNR, NetBIOS and mDNS queries. ResolveAsync starts PresDnsAsync and VSitiAsync and takes the
 * first non-null result within the time limit. VSitiAsync builds the packets with Queries, binds
 * one UDP socket per local IPv4 address, then runs a single sender task alongside one reader per
 * socket. Readers pass each datagram through ParseAnswer, which matches it to a query by
 * transaction id and uses ReadName to walk compressed names. Cancelling the shared token stops
 * every pending lookup.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace VelsaNia.Platform.Linux;

// Jméno stroje na LAN vyřešíme vlastními pakety.
// Dotazy běží souběžně a vyhrává první odpověď:
//   * DNS systému,
//   * LLMNR (UDP 5355) – jen pro jména bez tečky,
//   * NBNS (UDP 137, všesměr) – jen pro krátká jména bez tečky,
//   * mDNS – jen je-li jméno „.local“ (jménu bez tečky se přípona doplní).
// Odpověď nese zdroj výsledku, rozpočet 4 s, a všechny sokety se zavírají vždy.

public static class LanNames
{
    /// <summary>
    /// Default budget used by Resolve; with one-second gaps, the three send rounds go out at about
    /// 0, 1 and 2 seconds.
    /// </summary>
    public static readonly TimeSpan Limit = TimeSpan.FromSeconds(4);
    private static readonly TimeSpan MeziPokusy = TimeSpan.FromSeconds(1);
    private const int Pokusy = 3;

    internal enum Protocol { Dns, NetBios, Mdns, Llmnr }

    /// <summary>
    /// Id is how a reply is tied back to its query, and Name is compared with the owner name of
    /// each A record.
    /// </summary>
    internal sealed record Query(Protocol Protocol, IPEndPoint Target, byte[] Packet, ushort Id, string Name);

    /// <summary>
    /// Source is a label only: "adresa" for a literal address, otherwise "DNS", "NetBIOS", "mDNS"
    /// or "LLMNR".
    /// </summary>
    public sealed record Answer(IPAddress Address, string Source);

    /// <summary>
    /// Blocks the calling thread until ResolveAsync finishes, which takes at most about Limit.
    /// </summary>
    public static Answer? Resolve(string name) => ResolveAsync(name, Limit).GetAwaiter().GetResult();

    public static async Task<Answer?> ResolveAsync(string name, TimeSpan limit)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        string jmeno = name.Trim();
        // Only IPv4 literals short-circuit; an IPv6 literal falls through to the lookups, which
        // request IPv4 only.
        if (IPAddress.TryParse(jmeno, out IPAddress? rovnou) && rovnou.AddressFamily == AddressFamily.InterNetwork) { return new Answer(rovnou, "adresa"); }

        using CancellationTokenSource konec = new(limit);
        // A separate delay task lets WhenAny wake on timeout even if a lookup ignores
        // cancellation.
        Task vyprsi = Task.Delay(limit, konec.Token);
        List<Task<Answer?>> ukoly =
        [
            PresDnsAsync(jmeno, konec.Token),
            VSitiAsync(jmeno, konec.Token),
        ];
        try
        {
            while (ukoly.Count > 0)
            {
                Task hotova = await Task.WhenAny([.. ukoly, vyprsi]).ConfigureAwait(false);
                if (ReferenceEquals(hotova, vyprsi)) { break; }
                Task<Answer?> task = (Task<Answer?>)hotova;
                _ = ukoly.Remove(task);
                // A failed lookup or one that found nothing is dropped and the loop keeps waiting
                // on the rest, so only a non-null Answer wins.
                if (task.IsCompletedSuccessfully && task.Result is { } odpoved) { return odpoved; }
            }
            return null;
        }
        finally
        {
            // Runs on success and on timeout alike, cancelling the losing lookup and the delay so
            // their sockets and timers are released.
            await konec.CancelAsync().ConfigureAwait(false);
        }
    }

    private static async Task<Answer?> PresDnsAsync(string jmeno, CancellationToken konec)
    {
        try
        {
            // Only IPv4 addresses are requested and the first one is taken; resolver errors, bad
            // names and cancellation all become null.
            IPAddress[] adresy = await Dns.GetHostAddressesAsync(jmeno, AddressFamily.InterNetwork, konec).ConfigureAwait(false);
            return adresy.Length > 0 ? new Answer(adresy[0], "DNS") : null;
        }
        catch (Exception e) when (e is SocketException or OperationCanceledException or ArgumentException)
        {
            return null;
        }
    }

    private static async Task<Answer?> VSitiAsync(string jmeno, CancellationToken konec)
    {
        // Ids run from 1 to 65534; Queries derives id+1 and id+2 from it, so the three protocols
        // never share an id.
        IReadOnlyList<Query> dotazy = Queries(jmeno, (ushort)Random.Shared.Next(1, 65535));
        if (dotazy.Count == 0) { return null; }
        var sokety = new List<Socket>();
        try
        {
            foreach (IPAddress misto in MistniAdresy())
            {
                // Adresu, na kterou nejde soket navázat, přeskočíme.
                try
                {
                    // The socket joins the list before Bind, so the finally block disposes it even
                    // when binding throws.
                    Socket soket = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { EnableBroadcast = true };
                    sokety.Add(soket);
                    soket.Bind(new IPEndPoint(misto, 0));
                }
                catch (SocketException) { }
            }
            if (sokety.Count == 0) { return null; }
            using CancellationTokenSource hotovo = CancellationTokenSource.CreateLinkedTokenSource(konec);
            // One sender serves all sockets, and there is one reader per socket because a reply
            // comes back to the address and port that sent the query.
            Task posilani = PoslatAsync(sokety, dotazy, hotovo.Token);
            var cteni = sokety.Select(s => CistAsync(s, dotazy, hotovo.Token)).ToList();
            while (cteni.Count > 0)
            {
                Task<Answer?> task = await Task.WhenAny(cteni).ConfigureAwait(false);
                _ = cteni.Remove(task);
                if (task.IsCompletedSuccessfully && task.Result is { } odpoved)
                {
                    await hotovo.CancelAsync().ConfigureAwait(false);
                    // The sender is awaited after cancellation so no send is still running when
                    // the finally block disposes the sockets.
                    await posilani.ConfigureAwait(false);
                    return odpoved;
                }
            }
            return null;
        }
        finally
        {
            foreach (Socket soket in sokety) { soket.Dispose(); }
        }
    }

    private static async Task PoslatAsync(List<Socket> sokety, IReadOnlyList<Query> dotazy, CancellationToken konec)
    {
        try
        {
            for (int pokus = 0; pokus < Pokusy; pokus++)
            {
                foreach (Socket soket in sokety)
                {
                    foreach (Query query in dotazy)
                    {
                        try
                        {
                            // mDNS packets get TTL 255 and the rest TTL 1; the option is set
                            // before every send because one socket carries several protocols.
                            soket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, query.Protocol == Protocol.Mdns ? 255 : 1);
                            _ = await soket.SendToAsync(query.Packet, SocketFlags.None, query.Target, konec).ConfigureAwait(false);
                        }
                        catch (SocketException) { }
                    }
                }
                // Cancellation during this wait or during a send ends the rounds quietly through
                // the outer catch.
                await Task.Delay(MeziPokusy, konec).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
    }

    private static async Task<Answer?> CistAsync(Socket soket, IReadOnlyList<Query> dotazy, CancellationToken konec)
    {
        // The buffer is reused for each datagram; 1500 bytes covers a single Ethernet frame, and
        // ParseAnswer rejects an answer that would run past the received length.
        byte[] buffer = new byte[1500];
        try
        {
            while (true)
            {
                SocketReceiveFromResult prijato = await soket.ReceiveFromAsync(
                    buffer, SocketFlags.None, new IPEndPoint(IPAddress.Any, 0), konec).ConfigureAwait(false);
                Span<byte> packet = buffer.AsSpan(0, prijato.ReceivedBytes);
                // Each datagram is tried against every query, since any protocol's reply can reach
                // any socket; a datagram that matches none is ignored and reading continues.
                foreach (Query query in dotazy)
                {
                    if (ParseAnswer(packet, query, ((IPEndPoint)prijato.RemoteEndPoint).Address) is { } adresa)
                    {
                        return new Answer(adresa, query.Protocol switch
                        {
                            Protocol.NetBios => "NetBIOS",
                            Protocol.Mdns => "mDNS",
                            _ => "LLMNR"
                        });
                    }
                }
            }
        }
        catch (Exception e) when (e is OperationCanceledException or SocketException or ObjectDisposedException) { return null; }
    }

    /// <summary>
    /// Takes IPv4 unicast addresses from every non-loopback interface that is up or in an unknown
    /// state, removing duplicates.
    /// </summary>
    private static List<IPAddress> MistniAdresy() => NetworkInterface.GetAllNetworkInterfaces()
        .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.OperationalStatus is OperationalStatus.Up or OperationalStatus.Unknown)
        .SelectMany(n => n.GetIPProperties().UnicastAddresses)
        .Select(a => a.Address)
        .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))
        .Distinct()
        .ToList();

    internal static IReadOnlyList<Query> Queries(string name, ushort id)
    {
        var queries = new List<Query>();
        // A trailing dot is dropped first, so "printer." is handled as "printer"; a name that
        // becomes empty yields no queries.
        string jmeno = name.Trim().TrimEnd('.');
        if (jmeno.Length == 0) { return queries; }
        bool plnyDns = jmeno.Contains('.', StringComparison.Ordinal);

        // NetBIOS needs at most 15 visible ASCII characters; spaces, control characters and
        // non-ASCII fail the check.
        if (!plnyDns && jmeno.Length <= 15 && jmeno.All(c => c is > ' ' and < (char)127))
        {
            queries.Add(new Query(Protocol.NetBios,
                new IPEndPoint(IPAddress.Broadcast, 137), NetBiosQuery(jmeno, id), id, jmeno));
        }

        if (!plnyDns && jmeno.Length <= 63)
        {
            // Example: with id 65534 the LLMNR id is 65535 and the mDNS id wraps to 0.
            queries.Add(new Query(Protocol.Llmnr, new IPEndPoint(IPAddress.Parse("224.0.0.252"), 5355),
                DnsQuery(jmeno, unchecked((ushort)(id + 1))), unchecked((ushort)(id + 1)), jmeno));
        }

        // Jménu bez tečky doplníme příponu .local.
        string mdns = plnyDns ? jmeno : jmeno + ".local";
        // "printer" gives NetBIOS, LLMNR and "printer.local"; "nas.local" gives mDNS only;
        // "host.example.com" gives nothing, leaving only DNS. Every label must be 1 to 63
        // characters.
        if (mdns.EndsWith(".local", StringComparison.OrdinalIgnoreCase) && mdns.Split('.').All(l => l.Length is > 0 and <= 63))
        {
            queries.Add(new Query(Protocol.Mdns, new IPEndPoint(IPAddress.Parse("224.0.0.251"), 5353),
                DnsQuery(mdns, unchecked((ushort)(id + 2))), unchecked((ushort)(id + 2)), mdns));
        }
        return queries;
    }

    internal static byte[] NetBiosQuery(string name, ushort id)
    {
        // 12 header bytes, one length byte, 32 encoded name bytes, a zero terminator at index 45,
        // then type and class: 50 bytes.
        byte[] packet = new byte[50];
        BinaryPrimitives.WriteUInt16BigEndian(packet, id);
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), 0x0110); // broadcast, rekurze
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(4), 1);
        // The name is padded or cut to 15 characters and a space is appended as the 16th byte.
        byte[] raw = Encoding.ASCII.GetBytes(name.ToUpperInvariant().PadRight(15).Substring(0, 15) + " ");
        packet[12] = 32; // 16 bajtů jména po půlbajtech = 32 znaků kódování NetBIOS
        for (int i = 0; i < 16; i++)
        {
            // Each byte is split into two nibbles, each added to 'A'; "F" (0x46) becomes "E" and
            // "G".
            packet[13 + 2 * i] = (byte)(65 + (raw[i] >> 4));
            packet[14 + 2 * i] = (byte)(65 + (raw[i] & 15));
        }
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(46), 32); // NB
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(48), 1);  // IN
        return packet;
    }

    internal static byte[] DnsQuery(string name, ushort id)
    {
        // The capacity is only an initial size; the list grows if UTF-8 labels take more bytes
        // than characters.
        var packet = new List<byte>(12 + name.Length + 6);
        var header = new byte[12];
        BinaryPrimitives.WriteUInt16BigEndian(header, id);
        // Flags stay zero and the question count is 1; the other counts remain zero.
        BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(4), 1);
        packet.AddRange(header);
        foreach (string part in name.Split('.'))
        {
            byte[] label = Encoding.UTF8.GetBytes(part);
            packet.Add((byte)label.Length);
            packet.AddRange(label);
        }
        packet.Add(0);
        packet.AddRange([0, 1, 0, 1]); // A, IN
        return [.. packet];
    }

    internal static IPAddress? ParseAnswer(ReadOnlySpan<byte> packet, Query query, IPAddress? from = null)
    {
        var addresses = new List<IPAddress>();
        // Rejects anything shorter than a header, with another id, without the response bit set,
        // or with a nonzero result code.
        if (packet.Length < 12 || BinaryPrimitives.ReadUInt16BigEndian(packet) != query.Id || (packet[2] & 0x80) == 0 || (packet[3] & 15) != 0) { return null; }
        ushort qd = BinaryPrimitives.ReadUInt16BigEndian(packet[4..]), an = BinaryPrimitives.ReadUInt16BigEndian(packet[6..]);
        int position = 12;
        for (int i = 0; i < qd; i++)
        {
            if (ReadName(packet, ref position) is null || position + 4 > packet.Length) { return null; }
            // Skips the question's type and class, four bytes after its name.
            position += 4;
        }
        for (int i = 0; i < an; i++)
        {
            string? jmeno = ReadName(packet, ref position);
            if (jmeno is null || position + 10 > packet.Length) { return null; }
            ushort type = BinaryPrimitives.ReadUInt16BigEndian(packet[position..]);
            ushort rdLength = BinaryPrimitives.ReadUInt16BigEndian(packet[(position + 8)..]);
            // The ten fixed bytes after the owner name are type, class, TTL and data length; only
            // type and length are read.
            position += 10;
            if (position + rdLength > packet.Length) { return null; }
            ReadOnlySpan<byte> data = packet.Slice(position, rdLength);
            position += rdLength;
            if (query.Protocol == Protocol.NetBios)
            {
                if (type == 32)
                {
                    // NetBIOS data holds 6-byte entries, 2 flag bytes then 4 address bytes, and
                    // the owner name is not checked.
                    for (int o = 0; o + 6 <= rdLength; o += 6) { addresses.Add(new IPAddress(data.Slice(o + 2, 4))); }
                }
            }
            else if (type == 1 && rdLength == 4 && string.Equals(jmeno, query.Name, StringComparison.OrdinalIgnoreCase))
            {
                addresses.Add(new IPAddress(data));
            }
        }
        return from is not null && addresses.Contains(from) ? from : addresses.FirstOrDefault();
    }

    private static string? ReadName(ReadOnlySpan<byte> packet, ref int position)
    {
        var labels = new List<string>();
        int i = position, jumps = 0;
        int? end = null;
        while (true)
        {
            if (i >= packet.Length) { return null; }
            byte length = packet[i];
            if (length == 0) { i++; break; }
            if ((length & 0xc0) == 0xc0)
            {
                // More than 16 pointer jumps returns null, so a pointer loop cannot spin forever.
                if (i + 1 >= packet.Length || ++jumps > 16) { return null; }
                // Only the first pointer sets the resume point, two bytes past it, because the
                // caller continues after the name where it first appeared.
                end ??= i + 2;
                // The pointer's low 14 bits give the offset from the start of the packet where the
                // name continues.
                i = ((length & 0x3f) << 8) | packet[i + 1];
                continue;
            }
            if (i + 1 + length > packet.Length) { return null; }
            labels.Add(Encoding.UTF8.GetString(packet.Slice(i + 1, length)));
            i += 1 + length;
        }
        position = end ?? i;
        return string.Join('.', labels);
    }
}
