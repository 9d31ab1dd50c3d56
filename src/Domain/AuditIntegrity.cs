using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using TelvoBex.Domain.Entities;

namespace TelvoBex.Domain;

/// <summary>
/// Integriteti i rreshtit të logut: përpiqet të zbulojë ndryshime manuale në bazën e të dhënave.
/// Plotëson <see cref="AuditChain"/>, që e lidh rreshtin me të tjerët.
///
/// Ky hash nuk është nënshkrim: kush e ndryshon bazën mund ta rillogarisë edhe hash-in.
/// Ky kontroll zbulon ndryshimin e thjeshtë të fushave.
/// </summary>
public static class AuditIntegrity
{
    /// <summary>
    /// Values shown in the UI; Damaged and NoHash are Albanian labels.
    /// </summary>
    public const string Ok = "OK";
    public const string Damaged = "DËMTUAR";

    /// <summary>Rreshti është shkruar para se të instalohej funksioni.</summary>
    public const string NoHash = "PA HASH";

    /// <summary>
    /// Hash-i kanonik i rreshtit: gjashtë fushat, të ndara me ndarës që
    /// nuk del nga përmbajtja ("\n" nuk del natyrshëm në arsye/emër).
    /// </summary>
    public static string Hash(AuditLog log)
    {
        // Unlike AuditChain.Compute, there is no Seq, previous hash or version marker here, so
        // this hash does not depend on the row's position.
        string material = string.Join('\n', new[]
        {
            log.At.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture),
            log.OperatorId?.ToString("N") ?? "",
            log.Action ?? "",
            log.EntityType ?? "",
            log.EntityId ?? "",
            log.Details ?? "",
        });
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material)));
    }

    /// <summary>Vlera për UI: Ok | Damaged | NoHash.</summary>
    public static string Display(AuditLog log)
    {
        // A blank value marks a row written before this hash existed, which is not the same as
        // damage.
        if (string.IsNullOrWhiteSpace(log.Integrity)) return NoHash;
        if (!string.Equals(log.Integrity, Hash(log), StringComparison.OrdinalIgnoreCase))
            return Damaged;
        // Rreshtet e zinxhirit (Seq > 0): kontrollohet edhe hash-i i zinxhirit, që një
        // ndryshim i përmbajtjes me rillogaritje të integritetit të mos kalojë këtu.
        if (log.Seq > 0
            && !string.Equals(log.CurrentHash, AuditChain.Compute(log), StringComparison.OrdinalIgnoreCase))
            return Damaged;
        // Legacy rows without Seq are judged on the integrity hash alone.
        return Ok;
    }
}
