using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using TelvoBex.Domain.Entities;

namespace TelvoBex.Domain;

/// <summary>
/// Zinxhiri i hyrjeve në log (<see cref="AuditLog"/>): çdo hyrje mban hash-in e
/// mëparshmes (<see cref="AuditLog.PreviousHash"/>) dhe hash-in e vet
/// (<see cref="AuditLog.CurrentHash"/>), kështu që fshirja,
/// heqja ose ndryshimi në mes mund të zbulohet. Njohuri pure — pa DB.
/// </summary>
public static class AuditChain
{
    /// <summary>Hash-i i mëparshëm i rreshtit të parë të zinxhirit.</summary>
    public static readonly string Genesis = new('0', 64);

    /// <summary>Hash-i kanonik i një rreshti logu: SHA-256 mbi version-markerin, numrin rendor,
    /// hash-in e mëparshëm dhe fushat e veprimit (koha, operatori, veprimi, entiteti, detajet),
    /// të ndara me "\n".</summary>
    public static string Compute(AuditLog log)
    {
        // Every field is null-coalesced to empty, so a null and an empty field hash the same;
        // changing any field, the order or the marker changes every stored hash.
        string material = string.Join('\n', new[]
        {
            "OFA1", // version-marker
            log.Seq.ToString(CultureInfo.InvariantCulture),
            log.PreviousHash ?? "",
            log.At.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture),
            log.OperatorId?.ToString("N") ?? "",
            log.Action ?? "",
            log.EntityType ?? "",
            log.EntityId ?? "",
            log.Details ?? "",
        });
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material)));
    }

    /// <summary>I vendos <see cref="AuditLog.Seq"/> + <see cref="AuditLog.PreviousHash"/>
    /// + <see cref="AuditLog.CurrentHash"/> rreshtit tjetër: hash-i i mëparshëm merret
    /// nga kreu i zinxhirit aktual.</summary>
    public static void Link(AuditLog log, long tailSeq, string? tailHash)
    {
        // Seq and PreviousHash must be set before Compute, because both are part of the hashed
        // material.
        log.Seq = tailSeq + 1;
        // An empty or null tail means this is the first chained row, so it links to Genesis.
        log.PreviousHash = string.IsNullOrEmpty(tailHash) ? Genesis : tailHash;
        // An integrity hash already present is kept; it covers only the action fields, not Seq or
        // the links.
        log.Integrity ??= AuditIntegrity.Hash(log);
        log.CurrentHash = Compute(log);
    }

    /// <summary>
    /// Rezultati i verifikimit të zinxhirit: sa rreshta të lidhur, sa të vjetër pa numër
    /// rendor, kreu i zinxhirit dhe, nëse u thye, ku dhe pse.
    /// <c>AnchorChecked</c> është <c>true</c> kur u kontrollua rreshti i ankoruar.
    /// </summary>
    public sealed record Result(bool Ok, int Chained, int Legacy, long TailSeq, string? TailHash,
        long? BrokenAtSeq, string? Reason,
        bool AnchorChecked);

    /// <summary>Kontrolluesi inkremental: merr rreshtat në rendin e
    /// <see cref="AuditLog.Seq"/>-së dhe mban gjendjen e zinxhirit; rreshtat pa numër
    /// rendor numërohen si të vjetër.</summary>
    public sealed class Verifier(long anchorSeq = 0, string? anchorHash = null)
    {
        private readonly long _anchorSeq = anchorSeq;
        private readonly string? _anchorHash = anchorHash;
        private int _chained, _legacy;
        private long _lastSeq;
        private string _lastHash = Genesis;
        private bool _anchorSeen;
        private long? _broken;
        private string? _reason;

        public void Add(AuditLog row)
        {
            // Rows with Seq zero or less predate the chain; they are counted but never checked and
            // do not move the tail.
            if (row.Seq <= 0) { _legacy++; return; }
            // After the first break, rows are only counted; the reported seq and reason stay those
            // of the first break.
            if (_broken is not null) { _chained++; return; } // zinxhiri tashmë u theu
            _chained++;
            // Rows must arrive in ascending Seq; a jump reports the missing seq, while a repeat or
            // step back reports the seq that was expected.
            if (row.Seq != _lastSeq + 1)
            {
                Break(_lastSeq + 1, row.Seq > _lastSeq + 1
                    ? $"Mungon rreshti {_lastSeq + 1} (fshirë ose i zhdukur)."
                    : $"Numri rendor {row.Seq} përsëritet ose është jashtë rendit.");
                return;
            }
            if (!string.Equals(row.PreviousHash, _lastHash, StringComparison.OrdinalIgnoreCase))
            {
                Break(row.Seq, "Hash-i i mëparshëm nuk përputhet me rreshtin para tij.");
                return;
            }
            // Recomputing catches an edit to any hashed field even when PreviousHash still links
            // correctly.
            if (!string.Equals(row.CurrentHash, Compute(row), StringComparison.OrdinalIgnoreCase))
            {
                Break(row.Seq, "Përmbajtja e rreshtit është ndryshuar (hash-i aktual nuk përputhet).");
                return;
            }
            // The tail advances only on a fully valid row, so after a break TailSeq is the last
            // good row.
            _lastSeq = row.Seq;
            _lastHash = row.CurrentHash!;
            // The anchor is checked only once the row has passed the chain checks, so it confirms
            // a valid row.
            if (_anchorSeq > 0 && row.Seq == _anchorSeq)
            {
                if (string.Equals(row.CurrentHash, _anchorHash, StringComparison.OrdinalIgnoreCase))
                    _anchorSeen = true;
                else
                    Break(row.Seq, "Rreshti i ankoruar në regjistrin fiskal ka ndryshuar.");
            }
        }

        public Result Finish()
        {
            // An anchor beyond the last row means rows at the end were removed, even though the
            // remaining chain is intact.
            bool anchored = _anchorSeq > 0;
            if (_broken is null && anchored && !_anchorSeen)
                Break(_anchorSeq, "Rreshtat e fundit të logut mungojnë (regjistri fiskal ka parë një rresht më të ri).");
            // With no chained rows, TailHash is null rather than Genesis.
            return new Result(_broken is null, _chained, _legacy, _lastSeq,
                _lastSeq == 0 ? null : _lastHash, _broken, _reason, AnchorChecked: anchored);
        }

        private void Break(long seq, string reason) { _broken = seq; _reason = reason; }
    }
}
