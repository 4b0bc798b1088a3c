/*
 * Writes a batch of channel values for one customer of a publisher with no confirmation or
 * blocking checks. It creates a row for each missing type and overwrites existing ones. Each
 * channel is validated, upserted and saved in turn, and the mapped results come back in request
 * order; an empty request returns an empty list.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.CustomerCommunications.Contracts;
using PublisherBackend.CustomerCommunications.Mapper;
using PublisherBackend.CustomerCommunications.Storage;
using PublisherBackend.CustomerCommunications.Storage.Models;
using FluentValidation;
using Core.Storage.EntityFrameworkCore;
using PublisherBackend.CustomerCommunications.Contracts.UpdateChannelsNoChecks;

namespace PublisherBackend.CustomerCommunications.UpdateChannelsNoChecks;

public class CommandHandler : IRequestHandler<Command, List<CustomerCommunication>>
{
    private CustomerCommunicationDbContext _dbContext;

    public CommandHandler(CustomerCommunicationDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<List<CustomerCommunication>> Handle(Command request, CancellationToken ct)
    {
        var response = new List<CustomerCommunication>();

        foreach (var channel in request.Channels)
        {
            // Validation happens per item inside the loop, so a bad channel throws after the
            // earlier channels have already been saved.
            new ValueValidator().ValidateAndThrow(channel);
            
            // Matching is by type, not id. If the request repeats a type, the later entry
            // overwrites the row the earlier one just saved.
            var dbChannel = await _dbContext.CustomerCommunications
                .NotDeleted()
                .FirstOrDefaultAsync(
                    x => x.CustomerId == request.CustomerId
                         && x.PublisherId == request.PublisherId
                         && x.Type == channel.Type,
                    ct);

            var utcNow = DateTime.UtcNow;

            if (dbChannel == null)
            {
                // New rows start unconfirmed, while existing rows keep their IsConfirmed value
                // even when their value changes.
                dbChannel = new DbCustomerCommunication
                {
                    Id = Guid.NewGuid(),
                    PublisherId = request.PublisherId,
                    CustomerId = request.CustomerId,
                    IsConfirmed = false,
                    CreatedAt = utcNow
                };

                _dbContext.CustomerCommunications.Add(dbChannel);
            }

            dbChannel.SetValueAndType(channel.Type, channel.Def);
            dbChannel.UpdatedAt = utcNow;

            await _dbContext.SaveChangesAsync(ct);

            response.Add(CustomerCommunicationMapper.Map(dbChannel));
        }
        
        return response;
    }
}
