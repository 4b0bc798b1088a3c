/*
 * Moves a customer's primary phone from an old number to a new one within a publisher. It finds
 * the phone channel whose stored JSON contains the old phone, then updates the customer record's
 * phone. After that it creates a new phone channel and deletes the old channel by id.
 */
using MediatR;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PublisherBackend.CustomerCommunications.Contracts;
using PublisherBackend.CustomerCommunications.Contracts.UpdatePrimaryPhone;
using PublisherBackend.CustomerCommunications.Mapper;
using PublisherBackend.CustomerCommunications.Storage;
using PublisherBackend.CustomerCommunications.Storage.Models;
using PublisherBackend.Model.Enums;
using Core.Exceptions;
using Core.Extensions;
using Core.Storage.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;

namespace PublisherBackend.CustomerCommunications.UpdatePrimaryPhone;

public class CommandHandler : AsyncRequestHandler<Command>
{
    private readonly CustomerCommunicationDbContext _dbContext;
    private readonly IMediator _mediator;

    public CommandHandler(CustomerCommunicationDbContext dbContext, IMediator mediator)
    {
        _dbContext = dbContext;
        _mediator = mediator;
    }

    protected override async Task Handle(Command request, CancellationToken cancellationToken)
    {
        // The old phone is serialized the same way stored values are, so the database JSON
        // containment test can match it against Value.
        var communicationDef = DbCustomerCommunication.SerializeChannel(CustomerCommunicationType.Phone, JObject.FromObject(request.OldPhone));
        // The search spans every customer of the publisher and takes the first match, so the
        // customer comes from the found row rather than from the request.
        var communication = await _dbContext.CustomerCommunications
            .NotDeleted()
            .Where(x => x.PublisherId == request.PublisherId && x.Type == CustomerCommunicationType.Phone)
            .Where(x => EF.Functions.JsonContains(x.Value, JsonConvert.SerializeObject(communicationDef)))
            .FirstOrDefaultAsync(cancellationToken);

        if (communication == null)
        {
            throw new NotFoundException();
        }

        await _mediator.Send(new CustomerManagement.Contracts.UpdateCustomer.Phone.Command(
            communication.CustomerId,
            request.PublisherId,
            request.NewPhone.Code,
            request.NewPhone.Number));

        await _mediator.Send(new Contracts.Create.Command(request.PublisherId, communication.CustomerId, new CommunicationChannel()
        {
            Type = CustomerCommunicationType.Phone,
            Def = JObject.FromObject(request.NewPhone)
        }, false));

        // Deletion comes last and targets the found row's id, so the new channel already exists
        // when the old one is removed.
        await _mediator.Send(new Contracts.Delete.Command(communication.Id, request.PublisherId));
    }
}
