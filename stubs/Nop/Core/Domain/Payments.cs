// Stand-in for nopCommerce's payment enums (nopCommerce is not available here).
namespace Nop.Core.Domain.Payments;

public enum PaymentStatus { Pending = 10, Authorized = 20, Paid = 30, Refunded = 40, Voided = 50 }
