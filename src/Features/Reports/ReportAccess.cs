using TelvoBex.Application.Permissions;
using TelvoBex.Domain.Enums;
using TelvoBex.Endpoints.Security;

namespace TelvoBex.Features.Reports;

/// <summary>Who may see costs in reports and who may save them: the Manager and the Admin.</summary>
public static class ReportAccess
{
    /// <summary>
    /// Costs, profit and margin are for the Manager and the Admin, and only while the
    /// <c>report.costs</c> permission has not been taken from them.
    /// </summary>
    public static async Task<bool> SeesCostsAsync(HttpContext http) =>
        Edits(EndpointAccess.CurrentRole(http))
        && await EndpointAccess.HasPermissionAsync(http, PermissionCatalog.ReportCosts);

    /// <summary>Whether the role creates, changes and deletes saved reports.</summary>
    public static bool Edits(string? role)
    {
        if (role is null) return false;
        var r = OperatorRoles.Normalize(role);
        return r == OperatorRoles.Manager || OperatorRoles.IsAdmin(r);
    }
}
