// Stand-in for nopCommerce's payment enums (nopCommerce is not available here).
namespace Nop.Core.Domain.Payments;

public enum PaymentStatus { Paid = 30 }
