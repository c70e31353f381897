// Stand-in for nopCommerce's customer services (nopCommerce is not available here).
using Nop.Core.Domain.Customers;
using Nop.Data;

namespace Nop.Services.Customers;

public static class NopCustomerDefaults
{
    public static string RegisteredRoleName => "Registered";

    public static string GuestsRoleName => "Guests";
}

public interface ICustomerService
{
    Task<Customer> GetCustomerByEmailAsync(string email);
    Task InsertCustomerAsync(Customer customer);
    Task UpdateCustomerAsync(Customer customer);
    Task InsertCustomerPasswordAsync(CustomerPassword customerPassword);
    Task<CustomerRole> GetCustomerRoleBySystemNameAsync(string systemName);
    Task InsertCustomerRoleAsync(CustomerRole customerRole);
    Task<IList<CustomerRole>> GetCustomerRolesAsync(Customer customer, bool showHidden = false);
    Task<bool> IsInCustomerRoleAsync(Customer customer, string customerRoleSystemName, bool onlyActiveCustomerRoles = true);
    Task AddCustomerRoleMappingAsync(CustomerCustomerRoleMapping roleMapping);
    Task RemoveCustomerRoleMappingAsync(Customer customer, CustomerRole role);
}

public class CustomerService(IRepository<Customer> customerRepository, IRepository<CustomerPassword> customerPasswordRepository,
    IRepository<CustomerRole> customerRoleRepository, IRepository<CustomerCustomerRoleMapping> roleMappingRepository) : ICustomerService
{
    /// <summary>The first customer with this email, deleted ones included.</summary>
    public virtual async Task<Customer> GetCustomerByEmailAsync(string email)
    {
        if (string.IsNullOrWhiteSpace(email))
            return null;

        email = email.Trim();
        return await customerRepository.Table.Where(c => c.Email == email).OrderBy(c => c.Id).FirstOrDefaultAsync();
    }

    public virtual Task InsertCustomerAsync(Customer customer) => customerRepository.InsertAsync(customer);

    public virtual Task UpdateCustomerAsync(Customer customer) => customerRepository.UpdateAsync(customer);

    public virtual Task InsertCustomerPasswordAsync(CustomerPassword customerPassword) => customerPasswordRepository.InsertAsync(customerPassword);

    public virtual async Task<CustomerRole> GetCustomerRoleBySystemNameAsync(string systemName) =>
        string.IsNullOrWhiteSpace(systemName) ? null
            : await customerRoleRepository.Table.Where(r => r.SystemName == systemName).OrderBy(r => r.Id).FirstOrDefaultAsync();

    public virtual Task InsertCustomerRoleAsync(CustomerRole customerRole) => customerRoleRepository.InsertAsync(customerRole);

    /// <summary>The roles mapped to the customer; active roles only unless showHidden.</summary>
    public virtual async Task<IList<CustomerRole>> GetCustomerRolesAsync(Customer customer, bool showHidden = false) =>
        await (from r in customerRoleRepository.Table
               join m in roleMappingRepository.Table on r.Id equals m.CustomerRoleId
               where m.CustomerId == customer.Id && (showHidden || r.Active)
               orderby r.Id
               select r).ToListAsync();

    /// <summary>
    /// A null or empty role name just gives false here, and a null customer fails inside the query;
    /// nopCommerce checks both first and throws ArgumentNullException.
    /// </summary>
    public virtual async Task<bool> IsInCustomerRoleAsync(Customer customer, string customerRoleSystemName, bool onlyActiveCustomerRoles = true) =>
        (await GetCustomerRolesAsync(customer, !onlyActiveCustomerRoles)).Any(r => r.SystemName == customerRoleSystemName);

    public virtual Task AddCustomerRoleMappingAsync(CustomerCustomerRoleMapping roleMapping) => roleMappingRepository.InsertAsync(roleMapping);

    public virtual Task RemoveCustomerRoleMappingAsync(Customer customer, CustomerRole role) =>
        roleMappingRepository.DeleteAsync(m => m.CustomerId == customer.Id && m.CustomerRoleId == role.Id);
}
