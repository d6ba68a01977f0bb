using System.Security.Claims;

namespace MIROVIA.Core
{
    /// <summary>
    /// The user's id and tenant, read from the claims.
    /// </summary>
    public static class ClaimsExtensions
    {
        public const string TenantIdClaim = "TenantId";

        /// <summary>
        /// The NameIdentifier claim as long; 0 for no user.
        /// </summary>
        public static long GetUserId(this ClaimsPrincipal user) => user.GetLong(ClaimTypes.NameIdentifier);

        /// <summary>
        /// The TenantId claim as long; 0 for no user.
        /// </summary>
        public static long GetTenantId(this ClaimsPrincipal user) => user.GetLong(TenantIdClaim);

        static long GetLong(this ClaimsPrincipal user, string type) => long.TryParse(user?.FindFirst(type)?.Value, out var value) ? value : 0;

        /// <summary>
        /// On insert, a tenant model with TenantId 0 takes the user's tenant.
        /// </summary>
        public static void SetTenantId<T>(this T model, ClaimsPrincipal user, bool isInsert)
        {
            if (user != null && isInsert && model is ITenant tenant && tenant.TenantId == 0)
                tenant.TenantId = user.GetTenantId();
        }
    }
}
