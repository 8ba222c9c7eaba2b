/*
 * Times each request through the rest of the pipeline and logs method, path, status code and
 * elapsed milliseconds at Debug level.
 */
using System.Diagnostics;

namespace PrisaVan.Middleware;

/// <summary>
/// Logs every API request with method, path, status code and elapsed time (DEV STANDARD).
/// </summary>
public class LoggingMiddleware
{
    private readonly RequestDelegate _next;
    private readonly ILogger<LoggingMiddleware> _logger;

    public LoggingMiddleware(RequestDelegate next, ILogger<LoggingMiddleware> logger)
    {
        _next = next;
        _logger = logger;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        var stopwatch = Stopwatch.StartNew();
        try
        {
            // Because the log call sits in finally, a line is written even when later middleware
            // throws. It then shows whatever status code the response held at that moment, and the
            // exception still propagates.
            await _next(context);
        }
        finally
        {
            stopwatch.Stop();
            _logger.LogDebug("{Method} {Path} responded {StatusCode} in {ElapsedMs}ms",
                context.Request.Method, context.Request.Path,
                context.Response.StatusCode, stopwatch.ElapsedMilliseconds);
        }
    }
}

public static class LoggingMiddlewareExtensions
{
    public static IApplicationBuilder UseRequestLogging(this IApplicationBuilder builder)
        => builder.UseMiddleware<LoggingMiddleware>();
}
