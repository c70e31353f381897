// Stand-in for nopCommerce's work context (nopCommerce is not available here).
using Nop.Core.Domain.Customers;
using Nop.Data;

namespace Nop.Core;

public interface IWorkContext
{
    Task<Customer> GetCurrentCustomerAsync();
}

/// <summary>The stand-in host has no sign-in: the first active customer (the one the host seeds) is the current one; one is made when none exists.</summary>
public class WorkContext(IRepository<Customer> customerRepository) : IWorkContext
{
    private Customer _customer;

    public async Task<Customer> GetCurrentCustomerAsync()
    {
        if (_customer != null)
            return _customer;

        _customer = await customerRepository.Table.Where(c => c.Active && !c.Deleted).OrderBy(c => c.Id).FirstOrDefaultAsync();
        if (_customer == null)
        {
            _customer = new Customer { CustomerGuid = Guid.NewGuid(), Active = true, CreatedOnUtc = DateTime.UtcNow, LastActivityDateUtc = DateTime.UtcNow };
            await customerRepository.InsertAsync(_customer);
        }

        return _customer;
    }
}
