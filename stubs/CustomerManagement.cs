// Stand-in for the customer management and token retriever services: their requests, and handlers over
// one in-memory customer store that the host seeds.
using System.Collections.Concurrent;
using MediatR;

namespace PublisherBackend.CustomerManagement
{
    public class Customer
    {
        public string? PhoneCode { get; set; }
        public string? PhoneNumber { get; set; }
        public string? Email { get; set; }
        public bool IsEmailConfirmed { get; set; }
    }

    public class CustomerStore
    {
        private readonly ConcurrentDictionary<(Guid PublisherId, string CustomerId), Customer> _customers = new();

        public Customer Add(Guid publisherId, string customerId) => _customers.GetOrAdd((publisherId, customerId), _ => new Customer());

        public Customer? Find(Guid publisherId, string customerId) => _customers.GetValueOrDefault((publisherId, customerId));

        /// <summary>The customer, or KeyNotFoundException when the publisher has no such customer.</summary>
        public Customer Get(Guid publisherId, string customerId) => _customers[(publisherId, customerId)];
    }
}

namespace PublisherBackend.CustomerManagement.Contracts.CheckCustomersExist
{
    public sealed record Query(IReadOnlyCollection<string> Ids, Guid PublisherId) : IRequest<bool>;

    /// <summary>True only when every id is a customer of the publisher.</summary>
    public class QueryHandler(CustomerStore store) : IRequestHandler<Query, bool>
    {
        public Task<bool> Handle(Query request, CancellationToken ct)
            => Task.FromResult(request.Ids.All(id => store.Find(request.PublisherId, id) is not null));
    }
}

namespace PublisherBackend.CustomerManagement.Contracts.UpdateCustomer
{
    /// <summary>A null field leaves the customer's value as it was.</summary>
    public sealed record Command(string CustomerId, Guid PublisherId, string? PhoneCode, string? PhoneNumber, string? Email) : IRequest;

    public class CommandHandler(CustomerStore store) : AsyncRequestHandler<Command>
    {
        protected override Task Handle(Command request, CancellationToken ct)
        {
            var customer = store.Get(request.PublisherId, request.CustomerId);
            customer.PhoneCode = request.PhoneCode ?? customer.PhoneCode;
            customer.PhoneNumber = request.PhoneNumber ?? customer.PhoneNumber;
            customer.Email = request.Email ?? customer.Email;
            return Task.CompletedTask;
        }
    }
}

namespace PublisherBackend.CustomerManagement.Contracts.UpdateCustomer.Phone
{
    public sealed record Command(string CustomerId, Guid PublisherId, string Code, string Number) : IRequest;

    public class CommandHandler(CustomerStore store) : AsyncRequestHandler<Command>
    {
        protected override Task Handle(Command request, CancellationToken ct)
        {
            var customer = store.Get(request.PublisherId, request.CustomerId);
            customer.PhoneCode = request.Code;
            customer.PhoneNumber = request.Number;
            return Task.CompletedTask;
        }
    }
}

namespace PublisherBackend.TokenRetriever.Contracts.ConfirmEmail
{
    using PublisherBackend.CustomerManagement;

    public sealed record Command(string CustomerId, Guid PublisherId, bool SendNotification) : IRequest;

    /// <summary>Marks the customer's email confirmed in the customer store.</summary>
    public class CommandHandler(CustomerStore store) : AsyncRequestHandler<Command>
    {
        protected override Task Handle(Command request, CancellationToken ct)
        {
            store.Get(request.PublisherId, request.CustomerId).IsEmailConfirmed = true;
            return Task.CompletedTask;
        }
    }
}
