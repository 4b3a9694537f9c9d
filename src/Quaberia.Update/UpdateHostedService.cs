using Microsoft.Extensions.Hosting;

namespace Quaberia.Update;

/// <summary>Runs the monitor's periodic check for the lifetime of the host.</summary>
public sealed class UpdateHostedService(UpdateMonitor monitor) : BackgroundService
{
    protected override Task ExecuteAsync(CancellationToken stoppingToken) => monitor.RunAsync(stoppingToken);
}
