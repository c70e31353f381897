/*
 * Adds an entry to the admin system warnings list whenever the injected TestDataPlugin returns a
 * non-empty message; otherwise the event is left unchanged.
 */
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.Cdon.Services;
using Nop.Services.Events;
using Nop.Web.Areas.Admin.Models.Common;

namespace MelveVo.Plugin.Marketplace.Cdon;

/// <summary>
/// CDON system warning event consumer (shows message about license on the main dashboard page)
/// </summary>
public class SystemWarningCreatedEventConsumer : IConsumer<SystemWarningCreatedEvent>
{
    #region Fields

    private readonly TestDataPlugin _licenseService;

    #endregion

    #region Ctor

    public SystemWarningCreatedEventConsumer(TestDataPlugin licenseService)
    {
        _licenseService = licenseService;
    }
    #endregion

    #region Methods
    /// <summary>
    /// Handle event
    /// </summary>
    /// <param name="eventMessage">Event</param>
    public async Task HandleEventAsync(SystemWarningCreatedEvent eventMessage)
    {
        var result = await _licenseService.GetMessageAboutLicenceAsync();
        // A null or empty message means there is nothing to report, so no warning is added.
        if (string.IsNullOrEmpty(result))
        {
            return;
        }

        // The text is prefixed with the plugin system name, and DontEncode makes the admin page
        // render it without HTML-encoding, so any markup in the message is shown as markup.
        eventMessage.SystemWarnings.Add(new SystemWarningModel
        {
            Level = SystemWarningLevel.CopyrightRemovalKey,
            Text = $"{CdonDefaults.SystemName}: {result}",
            DontEncode = true,
        });
    }

    #endregion
}
