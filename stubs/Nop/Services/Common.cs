// Stand-in for nopCommerce's service-layer helpers and widget plug-in contract (nopCommerce is not available here).
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Services.Localization;
using Nop.Services.Plugins;

namespace Nop.Services
{
    public static class EnumExtensions
    {
        /// <summary>Select list of the enum's values (value = number), localized through the locale resources when asked.</summary>
        public static async Task<IList<SelectListItem>> ToSelectListAsync<TEnum>(this TEnum enumObj, bool markCurrentAsSelected = true,
            int[] valuesToExclude = null, bool useLocalization = true) where TEnum : struct, Enum
        {
            var localizationService = Nop.Web.Framework.NopServices.Resolve<ILocalizationService>();
            var items = new List<SelectListItem>();

            foreach (var value in Enum.GetValues<TEnum>().Distinct())
            {
                var number = Convert.ToInt32(value);
                if (valuesToExclude?.Contains(number) == true)
                    continue;

                var text = useLocalization && localizationService != null
                    ? await localizationService.GetLocalizedEnumAsync(value)
                    : value.ToString();
                items.Add(new SelectListItem(text, number.ToString(), markCurrentAsSelected && value.Equals(enumObj)));
            }

            return items;
        }
    }
}

namespace Nop.Services.Cms
{
    /// <summary>A plug-in that renders view components in widget zones.</summary>
    public interface IWidgetPlugin : IPlugin
    {
        Task<IList<string>> GetWidgetZonesAsync();

        Type GetWidgetViewComponent(string widgetZone);
    }
}
