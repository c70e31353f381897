// Stand-in for nopCommerce's notification service (nopCommerce is not available here).
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Newtonsoft.Json;

namespace Nop.Services.Messages
{
    public enum NotifyType
    {
        Success,
        Error,
        Warning
    }

    /// <summary>A message shown to the admin on the next page.</summary>
    public class NotifyData
    {
        public NotifyType Type { get; set; }
        public string Message { get; set; }
        public bool Encode { get; set; } = true;
    }

    public interface INotificationService
    {
        void SuccessNotification(string message, bool encode = true);

        void ErrorNotification(string message, bool encode = true);

        void WarningNotification(string message, bool encode = true);
    }

    /// <summary>
    /// Keeps the messages in TempData under <see cref="TempDataKey"/> (JSON list of <see cref="NotifyData"/>),
    /// so they survive a redirect; a layout reads them with <see cref="TakeNotifications"/>. Outside a
    /// request they stay in <see cref="Pending"/>.
    /// </summary>
    public class NotificationService(IHttpContextAccessor httpContextAccessor = null, ITempDataDictionaryFactory tempDataDictionaryFactory = null)
        : INotificationService
    {
        public const string TempDataKey = "nop.notifications";

        public IList<NotifyData> Pending { get; } = new List<NotifyData>();

        protected virtual void Notify(NotifyType type, string message, bool encode)
        {
            var item = new NotifyData { Type = type, Message = message, Encode = encode };
            var httpContext = httpContextAccessor?.HttpContext;
            if (httpContext == null || tempDataDictionaryFactory == null)
            {
                Pending.Add(item);
                return;
            }

            var tempData = tempDataDictionaryFactory.GetTempData(httpContext);
            var messages = Read(tempData);
            messages.Add(item);
            tempData[TempDataKey] = JsonConvert.SerializeObject(messages);
        }

        private static List<NotifyData> Read(ITempDataDictionary tempData) =>
            tempData.TryGetValue(TempDataKey, out var value) && value is string json
                ? JsonConvert.DeserializeObject<List<NotifyData>>(json)
                : new List<NotifyData>();

        /// <summary>Reads and removes the pending messages.</summary>
        public static IList<NotifyData> TakeNotifications(ITempDataDictionary tempData)
        {
            var messages = Read(tempData);
            tempData.Remove(TempDataKey);
            return messages;
        }

        public virtual void SuccessNotification(string message, bool encode = true) => Notify(NotifyType.Success, message, encode);

        public virtual void ErrorNotification(string message, bool encode = true) => Notify(NotifyType.Error, message, encode);

        public virtual void WarningNotification(string message, bool encode = true) => Notify(NotifyType.Warning, message, encode);
    }
}
