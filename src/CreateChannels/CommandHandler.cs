/*
 * Replaces a customer's communication channels for a publisher. It marks the existing rows for
 * that publisher and customer as deleted and adds one new row per requested channel. While doing
 * so it gathers phone and email values into a customer-update command. After the save succeeds, it
 * sends that update when a full phone pair or an email was found. It then requests verification of
 * the first new email channel unless a timeout is reported for it.
 */
using MediatR;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.CustomerCommunications.Contracts.CreateChannels;
using PublisherBackend.CustomerCommunications.Contracts;
using PublisherBackend.CustomerCommunications.Storage;
using PublisherBackend.CustomerCommunications.Storage.Models;
using PublisherBackend.CustomerManagement.Contracts.UpdateCustomer;
using Command = PublisherBackend.CustomerCommunications.Contracts.CreateChannels.Command;
using PublisherBackend.Model.Enums;


namespace PublisherBackend.CustomerCommunications.CreateChannels;

public sealed class CommandHandler : AsyncRequestHandler<Command>
{
    private readonly ILogger<CommandHandler> _logger;
    private readonly IMediator _mediator;
    private readonly CustomerCommunicationDbContext _dbContext;

    public CommandHandler(
        ILogger<CommandHandler> logger,
        CustomerCommunicationDbContext dbContext,
        IMediator mediator)
    {
        _logger = logger;
        _dbContext = dbContext;
        _mediator = mediator;
    }
    
    protected override async Task Handle(Command request, CancellationToken cancellationToken)
    {
        // All failures, including unknown channel types, are logged and passed on to the caller.
        try
        {
            // These rows are tracked, so the timestamps set below go out in the same
            // SaveChangesAsync call as the new rows.
            var prevCommunications = await _dbContext.CustomerCommunications
                .Where(x => x.PublisherId == request.PublisherId)
                .Where(x => x.CustomerId == request.CustomerId)
                .ToListAsync(cancellationToken);
        
            // One timestamp is shared, so every old row gets matching UpdatedAt and DeletedAt
            // values.
            var utcNow = DateTime.UtcNow;
            foreach (var communication in prevCommunications)
            {
                communication.UpdatedAt = utcNow;
                communication.DeletedAt = utcNow;
            }

            // The phone and email fields start as null and are filled only by the channels below,
            // which decides whether the update is sent later.
            var updateCustomerCommand = new PublisherBackend.CustomerManagement.Contracts.UpdateCustomer.Command(
                request.CustomerId,
                request.PublisherId,
                null, null, null);
                
            var newCommunications = new List<DbCustomerCommunication>();
        
            foreach (var channel in request.Channels)
            {
                // Rows are added before the type is checked, so an unknown type throws before
                // SaveChangesAsync and nothing from this call is saved.
                var dbCommunication = new DbCustomerCommunication(
                    request.PublisherId, 
                    request.CustomerId,
                    channel.Type,
                    channel.Def,
                    false);
            
                newCommunications.Add(dbCommunication);
                _dbContext.CustomerCommunications.Add(dbCommunication);

                switch (channel.Type)
                {
                    // With several phone channels, the last one with a non-null def wins. A def
                    // with only a code also replaces any earlier number with its own value.
                    case CustomerCommunicationType.Phone:
                        var phoneDef = channel.Def.ToObject<DefPhone>();
                        if (phoneDef != null)
                        {
                            updateCustomerCommand = updateCustomerCommand with
                            {
                                PhoneCode = phoneDef.Code,
                                PhoneNumber = phoneDef.Number
                            };
                        }
                        
                        break;
                    // Telegram channels are stored but not copied to the customer.
                    case CustomerCommunicationType.Telegram:
                        break;
                    case CustomerCommunicationType.Email:
                        var emailDef = channel.Def.ToObject<DefEmail>();
                        if (emailDef != null)
                        {
                            updateCustomerCommand = updateCustomerCommand with
                            {
                                Email = emailDef.Email
                            };
                        }
                        
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }

            await _dbContext.SaveChangesAsync(cancellationToken);

            // A half phone pair is not enough. For example, code "7" with an empty number and no
            // email sends no update.
            if ((!string.IsNullOrEmpty(updateCustomerCommand.PhoneCode) &&
                 !string.IsNullOrEmpty(updateCustomerCommand.PhoneNumber)) ||
                (!string.IsNullOrEmpty(updateCustomerCommand.Email)))
            {
                // This runs after SaveChangesAsync, so the customer is not updated when saving
                // channels fails.
                await _mediator.Send(updateCustomerCommand, cancellationToken);
            }

            // If verification throws, the channels and the customer update are already saved, and
            // the catch block still rethrows.
            await SendEmailVerifyRequest(newCommunications);
        }
        catch (Exception ex)
        {
            _logger.LogError(
                "Exception while creating customer '{customerId}' communication channels for publisher '{publisherId}'. {Exception}",
                request.CustomerId, 
                request.PublisherId,
                ex);
            throw;
        }
    }

    /// <summary>
    /// Only the first email channel in the list is considered. A non-null timeout from
    /// TimeoutRetriever skips verification. Neither mediator call here receives the cancellation
    /// token.
    /// </summary>
    private async Task SendEmailVerifyRequest(List<DbCustomerCommunication> communications)
    {
        var emailToVerify = communications.FirstOrDefault(x => x.Type == CustomerCommunicationType.Email);
        if (emailToVerify == null) 
            return;
        
        var timeout = await _mediator.Send(
            new TimeoutRetriever.Query(emailToVerify.PublisherId, emailToVerify.CustomerId, emailToVerify.Type));
                    
        if (timeout == null)
        {
            var verifyCommand = new Verify.Email.Command(emailToVerify.PublisherId, emailToVerify.Id);
            await _mediator.Send(verifyCommand);
        }
    }
}
