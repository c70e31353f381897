// Stand-in for nopCommerce's configuration, logging, media, vendor, discount, schedule-task and message entities (nopCommerce is not available here).
namespace Nop.Core.Domain.Configuration
{
    public class Setting : BaseEntity
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public int StoreId { get; set; }
    }
}

namespace Nop.Core.Domain.ScheduleTasks
{
    public class ScheduleTask : BaseEntity
    {
        public string Name { get; set; }
        public int Seconds { get; set; }
        public string Type { get; set; }
        public bool Enabled { get; set; }
        public bool StopOnError { get; set; }
        public DateTime? LastStartUtc { get; set; }
        public DateTime? LastEndUtc { get; set; }
        public DateTime? LastSuccessUtc { get; set; }
    }
}

namespace Nop.Core.Domain.Logging
{
    public enum LogLevel { Error = 40 }

    public class Log : BaseEntity
    {
        public int LogLevelId { get; set; }
        public LogLevel LogLevel { get => (LogLevel)LogLevelId; set => LogLevelId = (int)value; }
        public string ShortMessage { get; set; }
        public string FullMessage { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }
}

namespace Nop.Core.Domain.Media
{
    public class Picture : BaseEntity
    {
        public string MimeType { get; set; }
        public string SeoFilename { get; set; }
    }
}

// The plug-in only names these types (in using aliases).
namespace Nop.Core.Domain.Discounts
{
    public enum DiscountType { }

    public class Discount;
}

// The plug-in imports these namespaces but calls nothing in them; a namespace needs a type to exist.
namespace Nop.Core.Domain.Vendors
{
    internal static class NamespaceHolder { }
}

namespace Nop.Core.Domain.Messages
{
    internal static class NamespaceHolder { }
}

namespace Nop.Core.Http.Extensions
{
    internal static class NamespaceHolder { }
}
