/*
 * Reads attendance scans and the registered staff list from a Fingerspot machine over TCP, then
 * turns the raw bytes into model objects. GetAttLogAsync and GetAllUserInfoAsync each open a
 * session through WithSessionAsync, which connects, authenticates if asked, runs the work under
 * one timeout and always disconnects. Inside a session, the record count comes from the free-sizes
 * reply and the data through the buffer protocol, which is read in chunks. Connection, session id
 * and reply counter live in fields that ConnectAsync sets, SendAsync advances and DisconnectAsync
 * clears. The static parsers pick the record layout from the data length, and use the machine's
 * count when two layouts fit.
 */
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;
using Bravatix.Native.Models;

namespace Bravatix.Native.Services;

/// <summary>
/// Baca mesin absensi Fingerspot lewat protokol biner TCP (keluarga ZK: header 50 50 82 7D + panjang,
/// lalu perintah, checksum, sesi, nomor balasan, data). Alamat dan port mesin datang dari
/// Pengaturan Absensi, bukan dari kode.
/// </summary>
public sealed class FingerspotBinaryClient
{
    /// <summary>
    /// Command and reply codes placed in the command field of each payload; CommandAsync throws on
    /// CmdAckError, and callers check the other reply codes themselves.
    /// </summary>
    public const ushort CmdGetFreeSizes = 50;
    public const ushort CmdConnect = 1000;
    public const ushort CmdExit = 1001;
    public const ushort CmdAuth = 1102;
    public const ushort CmdPrepareData = 1500;
    public const ushort CmdData = 1501;
    public const ushort CmdFreeData = 1502;
    public const ushort CmdPrepareBuffer = 1503;
    public const ushort CmdReadBuffer = 1504;
    public const ushort CmdAckOk = 2000;
    public const ushort CmdAckError = 2001;
    public const ushort CmdAckData = 2002;
    public const ushort CmdAckUnauth = 2005;
    public const ushort CmdAttLogRrq = 13;
    public const ushort CmdUserTempRrq = 9;
    public const int FctUser = 5;

    /// <summary>
    /// First four bytes of every frame sent, and the check ReceiveAsync applies to every reply
    /// header.
    /// </summary>
    private static readonly byte[] Magic = [0x50, 0x50, 0x82, 0x7D];
    /// <summary>
    /// Largest slice asked for in one CmdReadBuffer request, 65472 bytes.
    /// </summary>
    private const int MaxChunk = 0xFFC0;

    private readonly string _host;
    private readonly int _port;
    private readonly TimeSpan _timeout;
    private readonly int _comKey;

    private TcpClient? _tcp;
    private NetworkStream? _stream;
    /// <summary>
    /// Session id from the CmdConnect reply, stamped into every later payload; it is 0 for the
    /// connect packet itself.
    /// </summary>
    private ushort _sessionId;
    /// <summary>
    /// Counter advanced before each send; ConnectAsync starts it at 65534 so the first packet goes
    /// out with 0.
    /// </summary>
    private ushort _replyId;

    public FingerspotBinaryClient(string host, int port, int timeoutSeconds = 30, int comKey = 0)
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            throw new InvalidOperationException("IP mesin absensi belum diisi di Pengaturan Absensi.");
        }

        _host = host.Trim();
        _port = port > 0 ? port : throw new ArgumentOutOfRangeException(nameof(port), "Port mesin absensi tidak valid.");
        // Values below one second are raised to one second; the limit covers a whole session, not
        // each read.
        _timeout = TimeSpan.FromSeconds(Math.Max(1, timeoutSeconds));
        _comKey = comKey;
    }

    /// <summary>Semua scan di mesin.</summary>
    public async Task<IReadOnlyList<FingerspotAttLog>> GetAttLogAsync(CancellationToken cancellationToken = default)
    {
        var count = 0;
        // The count is captured from inside the lambda, because the session only hands back the
        // raw data.
        var data = await WithSessionAsync(async ct =>
        {
            // The log count is read at offset 32 of the free-sizes reply; ParseAttLogs uses it
            // only when two record sizes fit the length.
            count = await ReadCountAsync(32, ct);
            return await ReadWithBufferAsync(CmdAttLogRrq, 0, ct);
        }, cancellationToken);
        return ParseAttLogs(data, count);
    }

    /// <summary>Semua pegawai yang terdaftar di mesin.</summary>
    public async Task<IReadOnlyList<FingerspotUser>> GetAllUserInfoAsync(CancellationToken cancellationToken = default)
    {
        var count = 0;
        var data = await WithSessionAsync(async ct =>
        {
            // The user count sits at offset 16, and the buffer read uses the user function code 5.
            count = await ReadCountAsync(16, ct);
            return await ReadWithBufferAsync(CmdUserTempRrq, FctUser, ct);
        }, cancellationToken);
        return ParseUsers(data, count);
    }

    /// <summary>Jumlah yang dilaporkan mesin (CMD_GET_FREE_SIZES): pegawai di byte 16, rekaman scan di byte 32.</summary>
    private async Task<int> ReadCountAsync(int offset, CancellationToken ct)
    {
        var reply = await CommandAsync(CmdGetFreeSizes, [], ct);
        // A reply too short to hold the field gives 0, which the parsers take as no count and fall
        // back to length alone.
        return reply.Data.Length >= offset + 4 ? BinaryPrimitives.ReadInt32LittleEndian(reply.Data.AsSpan(offset)) : 0;
    }

    private async Task<byte[]> WithSessionAsync(Func<CancellationToken, Task<byte[]>> work, CancellationToken cancellationToken)
    {
        // The linked source ends the work on either the caller's token or the timeout, so connect
        // and every read share one deadline.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        cts.CancelAfter(_timeout);
        try
        {
            await ConnectAsync(cts.Token);
            return await work(cts.Token);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Only a cancellation the caller did not ask for is turned into a timeout; the
            // caller's own cancellation passes through unchanged.
            throw new TimeoutException($"Mesin absensi {_host}:{_port} tidak menjawab.");
        }
        catch (SocketException ex)
        {
            throw new InvalidOperationException($"Tidak bisa terhubung ke mesin absensi {_host}:{_port}: {ex.Message}", ex);
        }
        finally
        {
            // Runs on success, failure and timeout, so the socket is released and the fields are
            // cleared for the next session.
            await DisconnectAsync();
        }
    }

    private async Task ConnectAsync(CancellationToken ct)
    {
        _tcp = new TcpClient { NoDelay = true };
        await _tcp.ConnectAsync(_host, _port, ct);
        _stream = _tcp.GetStream();
        _sessionId = 0;
        // With the increment in SendAsync, 65534 + 1 reaches 65535 and wraps to 0, so the connect
        // packet carries reply id 0, the next 1, and so on.
        _replyId = ushort.MaxValue - 1;

        var reply = await CommandAsync(CmdConnect, [], ct);
        // The session id is taken from the connect reply before any auth, because MakeCommKey
        // mixes it into the key.
        _sessionId = reply.SessionId;
        // The machine asks for auth only when a Comm Key is set; the reply to CmdAuth then takes
        // the place of the connect reply in the check below.
        if (reply.Command == CmdAckUnauth)
        {
            reply = await CommandAsync(CmdAuth, MakeCommKey(_comKey, _sessionId), ct);
        }

        if (reply.Command != CmdAckOk)
        {
            throw new InvalidOperationException($"Mesin absensi menolak koneksi (kode {reply.Command}). Cek Comm Key.");
        }
    }

    private async Task DisconnectAsync()
    {
        try
        {
            if (_stream is not null && _tcp?.Connected == true)
            {
                // Exit gets its own two-second token, because the session token may already be
                // cancelled when this runs.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                await SendAsync(CmdExit, [], cts.Token);
            }
        }
        catch
        {
            // mesin sudah menutup koneksi
        }
        finally
        {
            _stream?.Dispose();
            _tcp?.Dispose();
            _stream = null;
            _tcp = null;
        }
    }

    /// <summary>Minta data besar: siapkan buffer di mesin, baca per potongan, lalu bebaskan.</summary>
    private async Task<byte[]> ReadWithBufferAsync(ushort command, int fct, CancellationToken ct)
    {
        // Request layout: byte 0 is 1, bytes 1 to 2 the wanted command, bytes 3 to 6 the function
        // code, bytes 7 to 10 zero.
        var request = new byte[11];
        request[0] = 1;
        BinaryPrimitives.WriteUInt16LittleEndian(request.AsSpan(1), command);
        BinaryPrimitives.WriteInt32LittleEndian(request.AsSpan(3), fct);
        BinaryPrimitives.WriteInt32LittleEndian(request.AsSpan(7), 0);

        var reply = await CommandAsync(CmdPrepareBuffer, request, ct);
        // A small data set can come back directly in a CmdData reply, with no buffer to read or
        // free.
        if (reply.Command == CmdData)
        {
            return reply.Data;
        }

        if (reply.Command != CmdAckOk || reply.Data.Length < 5)
        {
            throw new InvalidOperationException($"Mesin absensi gagal menyiapkan data (kode {reply.Command}).");
        }

        // Otherwise the total size sits at bytes 1 to 4 of the ack data.
        var size = (int)BinaryPrimitives.ReadUInt32LittleEndian(reply.Data.AsSpan(1));
        using var result = new MemoryStream(size);
        var start = 0;
        while (start < size)
        {
            // Chunks follow one another from offset 0; for 150000 bytes the requests are 65472,
            // 65472 and 19056.
            var chunk = Math.Min(MaxChunk, size - start);
            var part = await ReadChunkAsync(start, chunk, ct);
            result.Write(part);
            start += chunk;
        }

        // The machine's buffer is freed only after every chunk has been read; a failure before
        // this leaves it to the disconnect.
        await CommandAsync(CmdFreeData, [], ct);
        return result.ToArray();
    }

    private async Task<byte[]> ReadChunkAsync(int start, int size, CancellationToken ct)
    {
        var request = new byte[8];
        BinaryPrimitives.WriteInt32LittleEndian(request, start);
        BinaryPrimitives.WriteInt32LittleEndian(request.AsSpan(4), size);
        var reply = await CommandAsync(CmdReadBuffer, request, ct);
        // A chunk may come back whole in one CmdData reply.
        if (reply.Command == CmdData)
        {
            return reply.Data;
        }

        // Otherwise CmdPrepareData announces a stream of CmdData packets for this chunk.
        if (reply.Command != CmdPrepareData)
        {
            throw new InvalidOperationException($"Mesin absensi gagal mengirim data (kode {reply.Command}).");
        }

        using var part = new MemoryStream(size);
        // Packets are appended until the chunk's asked-for size is reached; any other command in
        // between aborts the read.
        while (part.Length < size)
        {
            var packet = await ReceiveAsync(ct);
            if (packet.Command != CmdData)
            {
                throw new InvalidOperationException($"Paket data dari mesin tidak lengkap (kode {packet.Command}).");
            }

            part.Write(packet.Data);
        }

        // After the last data packet the machine sends CmdAckOk, which must be consumed so the
        // next command's reply is not misread.
        var done = await ReceiveAsync(ct);
        if (done.Command != CmdAckOk)
        {
            throw new InvalidOperationException($"Mesin absensi tidak menutup pengiriman data (kode {done.Command}).");
        }

        return part.ToArray();
    }

    private async Task<Packet> CommandAsync(ushort command, byte[] data, CancellationToken ct)
    {
        // One send is matched with exactly one receive, so replies stay in step with requests.
        await SendAsync(command, data, ct);
        var reply = await ReceiveAsync(ct);
        if (reply.Command == CmdAckError)
        {
            throw new InvalidOperationException($"Mesin absensi menolak perintah {command}.");
        }

        return reply;
    }

    private async Task SendAsync(ushort command, byte[] data, CancellationToken ct)
    {
        // The id runs 0 to 65534 and wraps to 0 rather than reaching 65535.
        _replyId = (ushort)(_replyId + 1 >= ushort.MaxValue ? _replyId + 1 - ushort.MaxValue : _replyId + 1);
        var payload = BuildPayload(command, _sessionId, _replyId, data);
        // Frame: the four magic bytes, the payload length as a little-endian int32, then the
        // payload.
        var frame = new byte[8 + payload.Length];
        Magic.CopyTo(frame, 0);
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(4), payload.Length);
        payload.CopyTo(frame, 8);
        await _stream!.WriteAsync(frame, ct);
    }

    private async Task<Packet> ReceiveAsync(CancellationToken ct)
    {
        var header = await ReadExactAsync(8, ct);
        if (!header.AsSpan(0, 4).SequenceEqual(Magic))
        {
            throw new InvalidOperationException("Jawaban mesin absensi bukan protokol Fingerspot.");
        }

        // The length counts only the payload after the 8-byte header; anything under 8 cannot hold
        // command, checksum, session and reply id.
        var length = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4));
        if (length < 8)
        {
            throw new InvalidOperationException("Paket dari mesin absensi terlalu pendek.");
        }

        var body = await ReadExactAsync(length, ct);
        // Body fields: command at 0, session at 4, reply id at 6, data from 8; bytes 2 to 3 hold
        // the checksum.
        return new Packet(
            BinaryPrimitives.ReadUInt16LittleEndian(body),
            BinaryPrimitives.ReadUInt16LittleEndian(body.AsSpan(4)),
            BinaryPrimitives.ReadUInt16LittleEndian(body.AsSpan(6)),
            body[8..]);
    }

    private async Task<byte[]> ReadExactAsync(int count, CancellationToken ct)
    {
        var buffer = new byte[count];
        var read = 0;
        while (read < count)
        {
            // A read may return fewer bytes than asked, so it loops until the count is met.
            var n = await _stream!.ReadAsync(buffer.AsMemory(read, count - read), ct);
            // Zero bytes read means the machine closed the connection.
            if (n == 0)
            {
                throw new IOException("Koneksi ke mesin absensi terputus.");
            }

            read += n;
        }

        return buffer;
    }

    /// <summary>Isi paket: perintah, checksum, sesi, nomor balasan, data (semua little endian).</summary>
    public static byte[] BuildPayload(ushort command, ushort sessionId, ushort replyId, ReadOnlySpan<byte> data)
    {
        // The checksum field at bytes 2 to 3 stays zero until the end, so the sum is taken over
        // the finished payload.
        var payload = new byte[8 + data.Length];
        BinaryPrimitives.WriteUInt16LittleEndian(payload, command);
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(4), sessionId);
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(6), replyId);
        data.CopyTo(payload.AsSpan(8));
        // Example: CmdConnect with session 0, reply 0 and no data sums to 1000, so the checksum is
        // 65535 - 1000 = 64535.
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(2), Checksum(payload));
        return payload;
    }

    /// <summary>Checksum paket: jumlah kata 16-bit (checksum dianggap 0), dilipat, lalu dibalik.</summary>
    public static ushort Checksum(ReadOnlySpan<byte> payload)
    {
        long sum = 0;
        var i = 0;
        for (; i + 1 < payload.Length; i += 2)
        {
            // The word at offset 2 is the checksum field itself and is counted as 0, so the result
            // is the same before or after it is filled.
            sum += i == 2 ? 0 : BinaryPrimitives.ReadUInt16LittleEndian(payload[i..]);
            if (sum > ushort.MaxValue)
            {
                // Taking away 65535 folds the carry back in, for example 65536 becomes 1.
                sum -= ushort.MaxValue;
            }
        }

        // An odd last byte is added on its own as the low byte.
        if (i < payload.Length)
        {
            sum += payload[i];
        }

        while (sum > ushort.MaxValue)
        {
            sum -= ushort.MaxValue;
        }

        // The ones' complement of the folded sum is the checksum.
        return (ushort)(~sum & 0xFFFF);
    }

    /// <summary>Kunci AUTH dari Comm Key mesin dan nomor sesi.</summary>
    public static byte[] MakeCommKey(int key, int sessionId, int ticks = 50)
    {
        uint k = 0;
        // Builds k with the bits of key in reverse order; key 1 becomes 0x80000000.
        for (var i = 0; i < 32; i++)
        {
            k = (key & (1 << i)) != 0 ? (k << 1) | 1 : k << 1;
        }

        // The session id is added to the reversed key, so the same Comm Key gives a different
        // result each session.
        k += (uint)sessionId;
        var b = BitConverter.GetBytes(k);
        // The bytes are put in little-endian order so the steps below match on any host.
        if (!BitConverter.IsLittleEndian)
        {
            Array.Reverse(b);
        }

        // Each of the four bytes is XORed with a fixed letter, then the two halves are swapped.
        b = [(byte)(b[0] ^ 'Z'), (byte)(b[1] ^ 'K'), (byte)(b[2] ^ 'S'), (byte)(b[3] ^ 'O')];
        b = [b[2], b[3], b[0], b[1]];
        var t = (byte)(ticks & 0xFF);
        // Bytes 0, 1 and 3 are XORed with the low byte of ticks, and byte 2 is ticks itself (50 by
        // default).
        return [(byte)(b[0] ^ t), (byte)(b[1] ^ t), t, (byte)(b[3] ^ t)];
    }

    /// <summary>
    /// Baca rekaman scan. Data diawali panjang total (4 byte), lalu rekaman 40 byte
    /// (uid, PIN 24 byte, verifikasi, waktu terkemas, status, cadangan) atau rekaman lama 16 byte.
    /// Bila panjang cocok dengan keduanya, jumlah rekaman dari mesin (<paramref name="count"/>) yang menentukan.
    /// </summary>
    public static List<FingerspotAttLog> ParseAttLogs(byte[] data, int count = 0)
    {
        var logs = new List<FingerspotAttLog>();
        if (data.Length < 4)
        {
            return logs;
        }

        // The declared length is capped at what actually arrived, so a short buffer cannot push
        // the slice past the end.
        var total = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(data), (uint)(data.Length - 4));
        var body = data.AsSpan(4, total);
        // Example: a total of 80 fits 40-byte records; with count 5 the check below sees 5 * 16 =
        // 80 and reads 16-byte records instead.
        var recordSize = total % 40 == 0 ? 40 : total % 16 == 0 ? 16 : 0;
        if (count > 0 && total == count * 16)
        {
            recordSize = 16;
        }
        if (recordSize == 0)
        {
            throw new InvalidOperationException("Format log mesin absensi tidak dikenali.");
        }

        for (var offset = 0; offset + recordSize <= body.Length; offset += recordSize)
        {
            var r = body.Slice(offset, recordSize);
            string pin;
            int verified, status, workCode = 0;
            uint packed;
            if (recordSize == 40)
            {
                // 40-byte record: PIN text at bytes 2 to 25, verify mode at 26, packed time at 27
                // to 30, status at 31.
                pin = ReadText(r.Slice(2, 24));
                verified = r[26];
                packed = BinaryPrimitives.ReadUInt32LittleEndian(r[27..]);
                status = r[31];
            }
            else
            {
                // 16-byte record: PIN as a number at 0 to 3, packed time at 4, verify at 8, status
                // at 9, work code at 12 to 15.
                pin = BinaryPrimitives.ReadUInt32LittleEndian(r).ToString();
                packed = BinaryPrimitives.ReadUInt32LittleEndian(r[4..]);
                verified = r[8];
                status = r[9];
                workCode = (int)BinaryPrimitives.ReadUInt32LittleEndian(r[12..]);
            }

            // Records with a blank PIN are dropped; this can only happen in the 40-byte layout,
            // since a number always prints as digits.
            if (string.IsNullOrWhiteSpace(pin))
            {
                continue;
            }

            logs.Add(new FingerspotAttLog
            {
                Pin = pin,
                DateTime = FingerspotDatetime.Format(FingerspotDatetime.DecodePacked(packed)),
                Status = status,
                Verified = verified,
                WorkCode = workCode,
            });
        }

        return logs;
    }

    /// <summary>
    /// Baca daftar pegawai. Data diawali panjang total (4 byte), lalu rekaman 72 byte
    /// (uid, hak akses, sandi 8, nama 24, kartu, grup, PIN 24) atau rekaman lama 28 byte.
    /// Bila panjang cocok dengan keduanya, jumlah pegawai dari mesin (<paramref name="count"/>) yang menentukan.
    /// </summary>
    public static List<FingerspotUser> ParseUsers(byte[] data, int count = 0)
    {
        var users = new List<FingerspotUser>();
        if (data.Length < 4)
        {
            return users;
        }

        var total = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(data), (uint)(data.Length - 4));
        var body = data.AsSpan(4, total);
        // Example: 504 bytes fit both 7 records of 72 and 18 of 28; a count of 18 picks 28.
        var recordSize = total % 72 == 0 ? 72 : total % 28 == 0 ? 28 : 0;
        if (count > 0 && total == count * 28)
        {
            recordSize = 28;
        }
        if (recordSize == 0)
        {
            throw new InvalidOperationException("Format daftar pegawai mesin absensi tidak dikenali.");
        }

        for (var offset = 0; offset + recordSize <= body.Length; offset += recordSize)
        {
            var r = body.Slice(offset, recordSize);
            FingerspotUser user;
            if (recordSize == 72)
            {
                // 72-byte record: privilege at 2, name at 11 to 34, card at 35 to 38, PIN text at
                // 48 to 71; card 0 means no card.
                var card = BinaryPrimitives.ReadUInt32LittleEndian(r[35..]);
                user = new FingerspotUser
                {
                    Privilege = r[2],
                    Name = ReadText(r.Slice(11, 24)),
                    Card = card == 0 ? null : card.ToString(),
                    Pin = ReadText(r.Slice(48, 24)),
                };
            }
            else
            {
                // 28-byte record: privilege at 2, name at 8 to 15, card at 16 to 19, PIN as a
                // number at 24 to 27.
                var card = BinaryPrimitives.ReadUInt32LittleEndian(r[16..]);
                user = new FingerspotUser
                {
                    Privilege = r[2],
                    Name = ReadText(r.Slice(8, 8)),
                    Card = card == 0 ? null : card.ToString(),
                    Pin = BinaryPrimitives.ReadUInt32LittleEndian(r[24..]).ToString(),
                };
            }

            // Users with no PIN are dropped, because the PIN is the key that links scans to users.
            if (string.IsNullOrWhiteSpace(user.Pin))
            {
                continue;
            }

            if (string.IsNullOrWhiteSpace(user.Name))
            {
                // A blank name is replaced by PIN plus the number, so every returned user has a
                // readable name.
                user.Name = "PIN " + user.Pin;
            }

            users.Add(user);
        }

        return users;
    }

    private static string ReadText(ReadOnlySpan<byte> raw)
    {
        // Text fields are zero-padded, so only the bytes before the first zero are decoded as
        // UTF-8 and then trimmed.
        var end = raw.IndexOf((byte)0);
        if (end >= 0)
        {
            raw = raw[..end];
        }

        return Encoding.UTF8.GetString(raw).Trim();
    }

    /// <summary>
    /// One decoded reply; Data is the part of the body after the first 8 bytes.
    /// </summary>
    private readonly record struct Packet(ushort Command, ushort SessionId, ushort ReplyId, byte[] Data);
}
