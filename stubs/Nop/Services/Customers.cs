// Stand-in for nopCommerce (not the real framework): customer look-up.
using Nop.Core.Domain.Customers;
using Nop.Data;

namespace Nop.Services.Customers;

public interface ICustomerService
{
    Task<Customer> GetCustomerByIdAsync(int customerId);
}

public class CustomerService(IRepository<Customer> customerRepository) : ICustomerService
{
    public Task<Customer> GetCustomerByIdAsync(int customerId) => customerRepository.GetByIdAsync(customerId);
}
