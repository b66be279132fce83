/*
 * Reads attendance scans and employee names straight from a local MySQL database through
 * MySqlConnector. It returns the same log and user models the network machine client produces, so
 * callers can use either source. The connection string is fixed at construction. LoadAsync opens
 * one connection, reads the logs, then optionally reads the users with a second command.
 */
using System.Data.Common;
using System.Globalization;
using Bravatix.Native.Models;

namespace Bravatix.Native.Services;

/// <summary>
/// Baca database MySQL aplikasi Fingerspot Personnel yang terpasang di PC ini (tabel <c>att_log</c>
/// dan <c>pegawai</c>). Koneksi dari variabel lingkungan <c>BRAVATIX_PERSONNEL_DB</c>, bila kosong
/// pakai database bawaan Personnel di PC ini (penyedia MySQL: paket MySqlConnector).
/// </summary>
public sealed class PersonnelDbClient
{
    public const string ConnectionEnvVar = "BRAVATIX_PERSONNEL_DB";
    public const string DefaultConnectionString = "Server=localhost;Port=3306;Database=fin_pro;User ID=root;Password=;";

    private readonly string _connectionString;

    public PersonnelDbClient(string? connectionString = null)
    {
        // Precedence: a non-blank argument, then the environment variable if it is non-empty, then
        // the built-in default.
        _connectionString = !string.IsNullOrWhiteSpace(connectionString)
            ? connectionString
            : Environment.GetEnvironmentVariable(ConnectionEnvVar) is { Length: > 0 } env
                ? env
                : DefaultConnectionString;
    }

    /// <summary>Log <paramref name="days"/> hari terakhir, dan (bila diminta) semua pegawai.</summary>
    public async Task<(IReadOnlyList<FingerspotAttLog> Logs, IReadOnlyList<FingerspotUser> Users)> LoadAsync(
        int days,
        bool includeUsers,
        CancellationToken cancellationToken = default)
    {
        await using var connection = new MySqlConnector.MySqlConnection(_connectionString);
        // Only a failure to open the connection is wrapped; query errors propagate as they are.
        try
        {
            await connection.OpenAsync(cancellationToken);
        }
        catch (DbException ex)
        {
            throw new InvalidOperationException("Gagal baca MySQL Personnel: " + ex.Message, ex);
        }

        var logs = new List<FingerspotAttLog>();
        await using (var cmd = connection.CreateCommand())
        {
            cmd.CommandText =
                "SELECT pin, scan_date, verifymode, inoutmode FROM att_log WHERE scan_date >= @since ORDER BY scan_date";
            var since = cmd.CreateParameter();
            since.ParameterName = "@since";
            // A days value below 1 is clamped to 1. The cutoff is today's midnight minus days, so
            // days = 7 returns today plus the seven previous whole days.
            since.Value = DateTime.Today.AddDays(-Math.Max(1, days));
            cmd.Parameters.Add(since);
            // This reader is disposed when the block ends, before the users query runs; a MySQL
            // connection serves one open reader at a time.
            await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                // The PIN column is converted to text whatever its type. A database null becomes
                // an empty string, and the row is skipped.
                var pin = Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
                if (pin.Length == 0 || reader.IsDBNull(1))
                {
                    continue;
                }

                logs.Add(new FingerspotAttLog
                {
                    Pin = pin,
                    DateTime = FingerspotDatetime.Format(Convert.ToDateTime(reader.GetValue(1), CultureInfo.InvariantCulture)),
                    Verified = reader.IsDBNull(2) ? 0 : Convert.ToInt32(reader.GetValue(2), CultureInfo.InvariantCulture),
                    Status = reader.IsDBNull(3) ? 0 : Convert.ToInt32(reader.GetValue(3), CultureInfo.InvariantCulture),
                });
            }
        }

        var users = new List<FingerspotUser>();
        if (includeUsers)
        {
            await using var cmd = connection.CreateCommand();
            cmd.CommandText = "SELECT pegawai_pin, pegawai_nama FROM pegawai ORDER BY pegawai_nama";
            await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                var pin = Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
                if (pin.Length == 0)
                {
                    continue;
                }

                var name = reader.IsDBNull(1) ? string.Empty : reader.GetString(1).Trim();
                // A blank name falls back to "PIN " plus the PIN.
                users.Add(new FingerspotUser { Pin = pin, Name = name.Length > 0 ? name : "PIN " + pin });
            }
        }

        return (logs, users);
    }
}
