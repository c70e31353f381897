// Stand-in for nopCommerce's settings marker (nopCommerce is not available here).
namespace Nop.Core.Configuration;

public interface ISettings
{
}
