/*
 * Updates the value of one stored customer communication channel. When the publisher's settings
 * mark that channel type as externally sourced, it returns the channel fetched from outside
 * instead and leaves the database untouched. On the local path Handle validates the new value and
 * rejects the call while a timeout is active. It saves only when the row is unconfirmed or its
 * value differs. Both paths end in CreateResponse, which may send email verification and attaches
 * the current timeout.
 */
using Core.Exceptions;
using Core.Storage.EntityFrameworkCore;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PublisherBackend.CustomerCommunications.Contracts;
using PublisherBackend.CustomerCommunications.Contracts.GetCommunicationFromExternalApi;
using PublisherBackend.CustomerCommunications.Mapper;
using PublisherBackend.CustomerCommunications.Storage;
using PublisherBackend.CustomerCommunications.Storage.Models;
using PublisherBackend.ConfigHub.Client;
using PublisherBackend.Model.Enums;
using FluentValidation;

namespace PublisherBackend.CustomerCommunications.Update;

public class CommandHandler : IRequestHandler<Command, CustomerCommunication>
{
    private readonly CustomerCommunicationDbContext _dbContext;
    private readonly IMediator _mediator;
    private readonly IConfigHubClient _configHub;


    public CommandHandler(CustomerCommunicationDbContext dbContext, IMediator mediator, IConfigHubClient configHub)
    {
        _dbContext = dbContext;
        _mediator = mediator;
        _configHub = configHub;
    }


    public async Task<CustomerCommunication> Handle(Command request, CancellationToken ct)
    {
        // The row must match customer, publisher and id together and must not be deleted;
        // otherwise NotFoundException is thrown.
        var dbCommunication = await _dbContext.CustomerCommunications.NotDeleted()
                                  .FirstOrDefaultAsync(
                                      x => x.CustomerId == request.CustomerId && x.PublisherId == request.PublisherId && x.Id == request.Id,
                                      ct)
                              ?? throw new NotFoundException();

        var apiSettings =
            await _configHub.GetValue<ExternalApiSettingsConfig>("customerManagement.externalApiSettings", dbCommunication.PublisherId);
        
        // Only these three types consult the per-publisher flags, and any other type always takes
        // the local path. The request's Value is ignored on the external path.
        if ((dbCommunication.Type == CustomerCommunicationType.Email && apiSettings.UseExternalApiToGetEmail) ||
            (dbCommunication.Type == CustomerCommunicationType.Phone && apiSettings.UseExternalApiToGetPhone) ||
            (dbCommunication.Type == CustomerCommunicationType.Telegram && apiSettings.UseExternalApiToGetTelegram))
        {
            var external = await _mediator.Send(
                new Query(dbCommunication.PublisherId, dbCommunication.CustomerId, dbCommunication.Type),
                ct);

            if (external.Channel == null)
            {
                throw new NotFoundException("Failed get communication channel from external API.");
            }

            // Passing true forces email verification for any externally sourced email, whether or
            // not it is confirmed.
            return await CreateResponse(external.Channel, true);
        }
        
        // Validation uses the stored type, so this handler can change a channel's value but never
        // its type.
        new ValueValidator().ValidateAndThrow(new CommunicationChannel
        {
            Type = dbCommunication.Type,
            Def = request.Value
        });
        
        // The block check runs before the equality check, so even a resubmitted unchanged value is
        // rejected while blocked.
        await CheckIsBlocked(dbCommunication);

        // A confirmed row whose stored JSON deep-equals the new value, serialized the same way, is
        // returned without saving and keeps its confirmation. An unconfirmed row is rewritten even
        // when the value is equal.
        if (dbCommunication.IsConfirmed && JToken.DeepEquals(
                dbCommunication.Value,
                DbCustomerCommunication.SerializeChannel(dbCommunication.Type, request.Value)))
        {
            return await CreateResponse(CustomerCommunicationMapper.Map(dbCommunication), request.ShouldVerifyAnyway);
        }

        // Any rewritten value loses its confirmation.
        dbCommunication.IsConfirmed = false;
        dbCommunication.SetValueAndType(dbCommunication.Type, request.Value);
        dbCommunication.UpdatedAt = DateTime.UtcNow;
        await _dbContext.SaveChangesAsync(ct);

        return await CreateResponse(CustomerCommunicationMapper.Map(dbCommunication), request.ShouldVerifyAnyway);
    }
    private async Task<CustomerCommunication> CreateResponse(CustomerCommunication response, bool shouldVerifyAnyway)
    {
        if (response.Type == CustomerCommunicationType.Email)
        {
            // Verification is sent only for email, and only when it is forced or the channel is
            // unconfirmed.
            if (shouldVerifyAnyway || !response.IsConfirmed)
            {
                await _mediator.Send(new Verify.Email.Command(response.PublisherId, response.Id));
            }    
        }
        
        // This is the same timeout query that CheckIsBlocked treats as a block when its result is
        // non-null.
        response.TimeoutInSeconds = await _mediator.Send(
            new TimeoutRetriever.Query(response.PublisherId, response.CustomerId, response.Type));

        return response;
    }

    private async Task CheckIsBlocked(DbCustomerCommunication communication)
    {
        var isBlocked = await _mediator.Send(
            new TimeoutRetriever.Query(communication.PublisherId, communication.CustomerId, communication.Type));

        // Any non-null timeout result counts as blocked and surfaces as a validation failure with
        // message isBlocked on property "@".
        if (isBlocked != null)
        {
            throw new ValidationException(new List<FluentValidation.Results.ValidationFailure>()
            {
                new FluentValidation.Results.ValidationFailure("@", "isBlocked"),
            });
        }
    }
}
