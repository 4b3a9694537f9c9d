/*
 * Registers the update pipeline with dependency injection: the caller's callback fills a builder
 * once, the built options feed a singleton UpdateMonitor, and a hosted service is added.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Quaberia.Update;

public static class UpdateServiceCollectionExtensions
{
    public static IServiceCollection AddQuaberiaUpdates(
        this IServiceCollection services,
        Action<UpdateOptionsBuilder> configure)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configure);

        var builder = new UpdateOptionsBuilder();
        // The callback runs here, during registration, so the options are fixed before the
        // container exists.
        configure(builder);
        UpdateOptions options = builder.Build();

        // TryAdd keeps any TimeProvider registered earlier, such as a test clock, instead of
        // replacing it.
        services.TryAddSingleton(TimeProvider.System);
        services.AddSingleton(sp => new UpdateMonitor(
            options,
            sp.GetService<ILoggerFactory>()?.CreateLogger<UpdateMonitor>(),
            sp.GetService<TimeProvider>()));
        services.AddHostedService<UpdateHostedService>();

        return services;
    }
}
