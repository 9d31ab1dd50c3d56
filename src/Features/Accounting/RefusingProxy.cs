using System.Reflection;

namespace TelvoBex.Features.Accounting;

/// <summary>
/// Thrown by anything in this profile that is asked to do something fiscal. Catching it
/// is a bug: it means a route or a service the gate or <see cref="ProfileServices" /> did
/// not know about was reached.
/// </summary>
public sealed class FiscalDisabledException(string what)
    : InvalidOperationException($"DalroNix Accounting nuk ka funksion fiskal ({what}). Kjo bëhet vetëm në DalroNix TELRADOR.")
{
    /// <summary>
    /// The same code as the gate's 404, so a refusal thrown from deep inside a service and a
    /// refusal at the route can be told apart from other errors in the same way.
    /// </summary>
    public const string Code = AccountingGate.RefusedCode;
}

/// <summary>
/// The object every fiscal service abstraction resolves to in this profile. It implements
/// the requested interface, so anything that injects it compiles and starts unchanged; any
/// call into it is a programming error and throws. Silent success is not an option: a
/// fiscal no-op that returns a record would let bookkeeping believe a fiscal number exists.
/// </summary>
public class RefusingProxy : DispatchProxy
{
    /// <summary>
    /// Every member throws, property getters included, because DispatchProxy routes them through
    /// Invoke as well; a null method name just leaves that part of the message empty.
    /// </summary>
    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
        => throw new FiscalDisabledException($"{targetMethod?.DeclaringType?.Name}.{targetMethod?.Name}");

    /// <summary>
    /// T must be an interface; DispatchProxy cannot proxy a class.
    /// </summary>
    public static T Create<T>() where T : class => Create<T, RefusingProxy>();
}
