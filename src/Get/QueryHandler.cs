/*
 * Returns one live channel for a customer and publisher, narrowed by optional type, id and
 * confirmation filters. Per-publisher configuration then decides whether the channel is fetched
 * through an external API query or mapped from the stored row. On both paths the result gets its
 * timeout from TimeoutRetriever before it is returned.
 */
using MediatR;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.ConfigHub.Client;
using PublisherBackend.CustomerCommunications.Contracts;
using PublisherBackend.CustomerCommunications.Contracts.Get;
using PublisherBackend.CustomerCommunications.Mapper;
using PublisherBackend.CustomerCommunications.Storage;
using PublisherBackend.Model.Enums;
using Core.Exceptions;
using Core.Storage.EntityFrameworkCore;


namespace PublisherBackend.CustomerCommunications.Get;

public class QueryHandler : IRequestHandler<Query, CustomerCommunication>
{
    private readonly CustomerCommunicationDbContext _dbContext;
    private readonly IMediator _mediator;
    private readonly IConfigHubClient _configHub;
    
    public QueryHandler(
        CustomerCommunicationDbContext dbContext, 
        IMediator mediator,
        IConfigHubClient configHub)
    {
        _dbContext = dbContext;
        _mediator = mediator;
        _configHub = configHub;
    }
    
    public async Task<CustomerCommunication> Handle(
        Query request, 
        CancellationToken ct)
    {
        var query = _dbContext.CustomerCommunications
            .NotDeleted()
            .AsNoTracking()
            .Where(x => 
                x.CustomerId == request.CustomerId &&
                x.PublisherId == request.PublisherId);
        
        // Each filter applies only when its value is given. With all three null, any live channel
        // of the customer can match, and since there is no ordering the chosen row is not fixed.
        if (request.Type != null)
            query = query.Where(x => x.Type == request.Type);
        
        if (request.CommunicationId != null)
            query = query.Where(x => x.Id == request.CommunicationId);
        
        if (request.IsConfirmed != null)
            query = query.Where(x => x.IsConfirmed == request.IsConfirmed);
            
        var dbCommunication = await query.FirstOrDefaultAsync(ct);
        
        if (dbCommunication is null)
            throw new NotFoundException();
        
        // The configuration is read on every call, keyed by the matched row's publisher. It has
        // one flag per channel type.
        var externalApiConfig = await _configHub
            .GetValue<ExternalApiSettingsConfig>("customerManagement.externalApiSettings", dbCommunication.PublisherId);
            
        CustomerCommunication channel;
        if ((dbCommunication.Type == CustomerCommunicationType.Email && externalApiConfig.UseExternalApiToGetEmail) ||
            (dbCommunication.Type == CustomerCommunicationType.Phone && externalApiConfig.UseExternalApiToGetPhone) ||
            (dbCommunication.Type == CustomerCommunicationType.Telegram && externalApiConfig.UseExternalApiToGetTelegram))
        {
            // The external lookup gets only the publisher, customer and type. The matched row's Id
            // and Def are not passed on.
            var externalApiResult = await _mediator.Send(
                new Contracts.GetCommunicationFromExternalApi.Query(
                    dbCommunication.PublisherId,
                    dbCommunication.CustomerId,
                    dbCommunication.Type), 
                ct);

            // A missing channel in the external result is reported the same way as a missing row.
            if (externalApiResult.Channel is null)
                throw new NotFoundException("Failed get communication channel from external API.");
            
            channel = externalApiResult.Channel;
        }
        else
        {
            channel = dbCommunication.Map();
        }

        // Get timeout for current notification
        channel.TimeoutInSeconds = await _mediator.Send(
            new TimeoutRetriever.Query(
                channel.PublisherId,
                channel.CustomerId, 
                channel.Type));
        
        // TimeoutInSeconds has just been assigned, replacing any value that came from the external
        // result or the mapping.
        return channel;
    }
}
