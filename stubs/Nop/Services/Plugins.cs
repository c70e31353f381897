// Stand-in for nopCommerce's plug-in contract (nopCommerce is not available here).
namespace Nop.Services.Plugins;

public interface IPlugin
{
    string GetConfigurationPageUrl();
    Task InstallAsync();
    Task UninstallAsync();
}

public abstract class BasePlugin : IPlugin
{
    public virtual string GetConfigurationPageUrl() => null;

    public virtual Task InstallAsync() => Task.CompletedTask;

    public virtual Task UninstallAsync() => Task.CompletedTask;
}
