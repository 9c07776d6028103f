/*
 * Adds the agent API's shared-secret check to a pipeline branch, the counterpart of
 * MapMelneVexAgentEndpoints' secretKey. With a secret, a request to the agent API (/api/...) must
 * carry it in the X-Agent-Key header, compared in constant time, or it is answered 401; with no
 * secret the branch is left as it is and the endpoints' own authorization applies alone.
 */
using System.Security.Cryptography;
using System.Text;

namespace BradeTro.Web.Infrastructure;

public static class AgentMiddlewareExtensions
{
    public const string HeaderName = "X-Agent-Key";

    public static IApplicationBuilder UseMelneVexAgentMiddleware(this IApplicationBuilder app, string? secretKey)
    {
        if (string.IsNullOrEmpty(secretKey)) return app;

        var expected = Encoding.UTF8.GetBytes(secretKey);
        return app.Use(async (context, next) =>
        {
            if (context.Request.Path.StartsWithSegments("/api"))
            {
                var presented = Encoding.UTF8.GetBytes(context.Request.Headers[HeaderName].FirstOrDefault() ?? "");
                if (!CryptographicOperations.FixedTimeEquals(presented, expected))
                {
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return;
                }
            }
            await next(context);
        });
    }
}
