/*
 * Stores AuthSession objects by token, with bulk removal per operator or by expiry time.
 */
namespace TelvoBex.Application.Auth;

public interface IAuthSessionStore
{
    void Put(AuthSession session);

    AuthSession? Get(string token);

    void Remove(string token);

    void RemoveByOperator(Guid operatorId);

    void RemoveExpired(DateTimeOffset utcNow);
}
