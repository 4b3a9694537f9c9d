using Quaberia.Insights.Gateway.Contracts;

namespace Quaberia.Insights.Gateway.Service.Update;

/// <summary>A connected desktop app, told of updates through its admin endpoint's events.</summary>
public interface IUpdateListener
{
    void RaiseUpdateAvailable(UpdateAvailableEvent e);

    void RaiseUpdateInstalling(UpdateInstallingEvent e);
}
