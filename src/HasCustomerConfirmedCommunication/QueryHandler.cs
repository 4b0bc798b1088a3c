using Core.Storage.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using MediatR;
using PublisherBackend.CustomerCommunications.Contracts.HasCustomerConfirmedCommunication;
using PublisherBackend.CustomerCommunications.Storage;

namespace PublisherBackend.CustomerCommunications.HasCustomerConfirmedCommunication;

public class QueryHandler(CustomerCommunicationDbContext dbContext) : IRequestHandler<Query, bool>
{
    private readonly CustomerCommunicationDbContext _dbContext = dbContext;

    /// <summary>
    /// True when at least one confirmed, not-deleted record of the requested type exists for this
    /// publisher and customer.
    /// </summary>
    public Task<bool> Handle(Query request, CancellationToken cancellationToken)
    {
        return _dbContext.CustomerCommunications
            .NotDeleted()
            .Where(x => x.PublisherId == request.PublisherId)
            .Where(x => x.CustomerId == request.CustomerId)
            .Where(x => x.Type == request.Type)
            .Where(x => x.IsConfirmed)
            .AnyAsync(cancellationToken);
    }
}
