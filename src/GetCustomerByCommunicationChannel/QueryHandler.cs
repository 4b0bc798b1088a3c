/*
 * Finds which customer of a publisher owns a given channel value. Handle serializes the requested
 * channel definition, then reads without tracking the first non-deleted record with the same
 * publisher and type whose JSON Value contains that definition. It returns that record's customer
 * id, or an empty string when nothing matches.
 */
using Core.Extensions;
using Core.Storage.EntityFrameworkCore;
using MediatR;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.CustomerCommunications.Contracts.GetCommunicationFromExternalApi;
using PublisherBackend.CustomerCommunications.Contracts.GetCustomerByCommunicationChannel;
using PublisherBackend.CustomerCommunications.Storage;
using PublisherBackend.CustomerCommunications.Storage.Models;
using Query = PublisherBackend.CustomerCommunications.Contracts.GetCustomerByCommunicationChannel.Query;
using ResultElement = PublisherBackend.CustomerCommunications.Contracts.GetCustomerByCommunicationChannel.ResultElement;

namespace PublisherBackend.CustomerCommunications.GetCustomerByCommunicationChannel;

public sealed class QueryHandler : IRequestHandler<Query, ResultElement>
{
    private CustomerCommunicationDbContext _dbContext;

    public QueryHandler(CustomerCommunicationDbContext dbContext)
    {
        _dbContext = dbContext;
    }
    public async Task<ResultElement> Handle(Query request, CancellationToken ct)
    {
        // A JSON containment test matches a stored value that holds every field of this
        // definition, even when the stored value has more fields.
        var communicationDef = DbCustomerCommunication.SerializeChannel(request.Channel.Type, request.Channel.Def);
        var customerInfo = await _dbContext.CustomerCommunications
            .NotDeleted()
            .AsNoTracking()
            .FirstOrDefaultAsync(x => 
                    x.PublisherId == request.PublisherId &&
                    x.Type == request.Channel.Type &&
                    EF.Functions.JsonContains(x.Value, communicationDef.ToString()),
                ct);
        // An empty string, not null, signals that no customer matched.
        return new ResultElement(customerInfo?.CustomerId ?? string.Empty);
    }
}
