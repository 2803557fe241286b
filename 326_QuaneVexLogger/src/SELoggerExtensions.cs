/*
 * Registers SELoggerProvider as a singleton logger provider and binds the caller's configure
 * delegate to SELoggerOptions through the options pattern, then returns the builder for chaining.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuaneVex.Logger;

public static class SELoggerExtensions
{
    public static ILoggingBuilder AddSELogger(this ILoggingBuilder builder, Action<SELoggerOptions> configure)
    {
        builder.Services.AddSingleton<ILoggerProvider, SELoggerProvider>();
        builder.Services.Configure(configure);

        return builder;
    }
}
