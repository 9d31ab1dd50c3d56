namespace TelvoBex.Application.Integrity;

public interface IAuditChainService
{
    /// <summary>Walks hash-chained tables. Single row failure ⇒ returns partial; caller fails-closed where required.</summary>
    Task<TelvoBex.Domain.AuditChain.Result> VerifyAsync(CancellationToken ct = default);

    /// <summary>Recompute every coupon's business seal (catches in-place tampering the audit chain does not).</summary>
    Task<TelvoBex.Domain.CouponIntegrity.Result> VerifyCouponsAsync(CancellationToken ct = default);

    /// <summary>Deliberate key-break escape hatch: forgive the failure, RE-ANCHOR the chain at the current head, journal a BreakAck. Fail-open — see impl.</summary>
    Task<TelvoBex.Domain.AuditChain.Result> AcknowledgeBreakAsync(string recoveryKey, Guid? operatorId, CancellationToken ct = default);
}
