/*
 * Logs the name of each request as it starts and how long it took, and logs a failing request
 * with its exception before rethrowing it unchanged.
 */
using System.Diagnostics;
using MediatR;
using Microsoft.Extensions.Logging;

namespace MelneVex.Identity.Application.Common.Behaviors;

public sealed class LoggingBehavior<TRequest, TResponse> : IPipelineBehavior<TRequest, TResponse>
    where TRequest : notnull
{
    private readonly ILogger<LoggingBehavior<TRequest, TResponse>> _logger;

    public LoggingBehavior(ILogger<LoggingBehavior<TRequest, TResponse>> logger)
    {
        _logger = logger;
    }

    public async Task<TResponse> Handle(TRequest request, RequestHandlerDelegate<TResponse> next, CancellationToken cancellationToken)
    {
        var name = typeof(TRequest).Name;
        var sw = Stopwatch.StartNew();
        _logger.LogDebug("Handling {RequestName}", name);
        try
        {
            var response = await next(cancellationToken);
            _logger.LogDebug("Handled {RequestName} in {ElapsedMs} ms", name, sw.ElapsedMilliseconds);
            return response;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "{RequestName} failed after {ElapsedMs} ms: {Message}", name, sw.ElapsedMilliseconds, ex.Message);
            throw;
        }
    }
}
