using System.Reflection;

namespace Quaberia.Insights.Gateway.Service;

/// <summary>The running service's version, as reported in status, heartbeats and enrolment.</summary>
public static class AppInfo
{
    /// <summary>The informational version without its source-revision suffix.</summary>
    public static string Version { get; } =
        typeof(AppInfo).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0]
        ?? typeof(AppInfo).Assembly.GetName().Version?.ToString()
        ?? "0.0.0";
}
