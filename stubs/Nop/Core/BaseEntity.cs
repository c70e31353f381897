// Stand-in for nopCommerce's Nop.Core base types (nopCommerce is not available here).
namespace Nop.Core;

public abstract class BaseEntity
{
    public int Id { get; set; }
}

public class NopException : Exception
{
    public NopException(string message) : base(message) { }
}
