/*
 * Holds one process-wide IHttpContextAccessor. Accessor stays null until Initialize runs, and each
 * later call replaces it.
 */
namespace BradeTro.Web.Controllers.OpenIddict;
using Microsoft.AspNetCore.Http;

public static class OpenIddictServiceLocator
{
    private static IHttpContextAccessor? _accessor;
    public static void Initialize(IHttpContextAccessor accessor) => _accessor = accessor;
    public static IHttpContextAccessor? Accessor => _accessor;
}
