/*
 * Turns exceptions into messages for the cashier and decides whether a failure counts as a network
 * problem. Both public methods walk the exception and its InnerException chain, matching exception
 * types and message substrings. Both share IsSlowOrRtoMessage for gateway, RTO and
 * connection-reset text. Humanize returns one fixed offline hint on any network match, and
 * otherwise the outer message. LooksLikeNetworkFailure returns a bool. There is no shared state
 * and no required call order.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Bravatix.Native.Services
{
    /// <summary>
    /// Makna error agar kasir tidak melihat pesan teknis .NET (DNS, TaskCanceled, timeout DB, dll).
    /// </summary>
    public static class NetworkErrors
    {
        /// <summary>Pesan ramah untuk error jaringan; selain itu message asli (dipotong) atau fallback.</summary>
        public static string Humanize(Exception ex, string fallback = null)
        {
            // A null exception yields the fallback, or a default connection-failure text when no
            // fallback is given.
            if (ex == null)
                return fallback ?? "Gagal terhubung ke server.";

            // The walk runs from outer to innermost exception, and the first match anywhere wins.
            // A wrapper whose inner exception is a SocketException still gets the network message.
            for (var e = ex; e != null; e = e.InnerException)
            {
                // A null Message becomes empty, so the Contains checks never throw.
                var msg = e.Message ?? "";
                // Any HttpRequestException matches here whatever its status code, unlike the
                // status filtering in LooksLikeNetworkFailure.
                if (e is HttpRequestException || e is SocketException
                    || e is TaskCanceledException || e is OperationCanceledException
                    || msg.Contains("No such host", StringComparison.OrdinalIgnoreCase)
                    || msg.Contains("Name or service not known", StringComparison.OrdinalIgnoreCase)
                    || msg.Contains("nodename nor servname", StringComparison.OrdinalIgnoreCase)
                    || msg.Contains("Unable to connect", StringComparison.OrdinalIgnoreCase)
                    || msg.Contains("actively refused", StringComparison.OrdinalIgnoreCase)
                    || msg.Contains("timed out", StringComparison.OrdinalIgnoreCase)
                    || msg.Contains("A connection attempt failed", StringComparison.OrdinalIgnoreCase)
                    || IsSlowOrRtoMessage(msg))
                {
                    // The text is fixed, so the original exception details are not shown.
                    return "Sementara tidak terhubung ke server (jaringan lambat / RTO / DNS).\nCek Wi‑Fi atau kabel internet PC ini.\nTip POS: Tunai / Transfer / QRIS manual + Ambil di toko bisa disimpan offline, lalu sync otomatis saat Online.";
                }
            }

            // Only the outermost exception's message is used here, never an inner one.
            var trimmed = ex.Message?.Trim();
            if (string.IsNullOrWhiteSpace(trimmed))
                return fallback ?? "Terjadi kesalahan.";
            // A message of 300 characters becomes its first 280 characters plus "…", 281
            // characters in all.
            if (trimmed.Length <= 280)
                return trimmed;
            return trimmed.Substring(0, 280) + "…";
        }

        /// <summary>Termasuk error timeout/502/503/504, DNS, dan koneksi terputus.</summary>
        public static bool LooksLikeNetworkFailure(Exception ex)
        {
            if (ex == null) return false;
            for (var e = ex; e != null; e = e.InnerException)
            {
                var msg = e.Message ?? "";

                if (e is HttpRequestException hre)
                {
                    // Only statuses 408, 425, 429, 502, 503 and 504 return true directly. A status
                    // such as 404 falls through to the message checks below.
                    if (hre.StatusCode is { } status
                        && (status is HttpStatusCode.RequestTimeout or (HttpStatusCode)425 or HttpStatusCode.TooManyRequests
                        or HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable
                        or HttpStatusCode.GatewayTimeout))
                        return true;
                    // A message starting with "HTTP 5" counts as a server-side failure even when
                    // StatusCode is set to something outside the list above.
                    if (IsSlowOrRtoMessage(msg) || msg.StartsWith("HTTP 5", StringComparison.OrdinalIgnoreCase)
                        || msg.Contains("No such host", StringComparison.OrdinalIgnoreCase)
                        || msg.Contains("Unable to connect", StringComparison.OrdinalIgnoreCase)
                        || msg.Contains("timed out", StringComparison.OrdinalIgnoreCase))
                        return true;
                    // An HttpRequestException with no status code counts as a network failure.
                    if (hre.StatusCode is null) return true;
                }
                // An HttpRequestException that reached here still gets these checks. If nothing
                // matches, the loop moves on to the inner exception.
                if (e is SocketException || e is TaskCanceledException || e is OperationCanceledException
                    || msg.Contains("No such host", StringComparison.OrdinalIgnoreCase)
                    || msg.Contains("Unable to connect", StringComparison.OrdinalIgnoreCase)
                    || msg.Contains("timed out", StringComparison.OrdinalIgnoreCase)
                    || IsSlowOrRtoMessage(msg))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Matching is plain substring search, ignoring case, so any message containing "503",
        /// "RTO" or "gateway" anywhere matches.
        /// </summary>
        private static bool IsSlowOrRtoMessage(string msg) =>
            msg.Contains("RTO", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("gateway", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("502", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("503", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("504", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("connection reset", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("connection was closed", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("error occurred while sending", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("error occurred while receiving", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("network is unreachable", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("temporarily unavailable", StringComparison.OrdinalIgnoreCase);
    }
}
