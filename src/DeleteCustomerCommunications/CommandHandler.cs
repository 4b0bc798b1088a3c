/*
 * Soft-deletes all live channels of one customer for a publisher, stamping each with one shared
 * UTC time in a single save. Already deleted rows are filtered out, so their original DeletedAt
 * stays unchanged.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.CustomerCommunications.Storage;
using Core.Extensions;
using PublisherBackend.CustomerCommunications.Contracts.DeleteCustomerCommunications;
using Core.Storage.EntityFrameworkCore;

namespace PublisherBackend.CustomerCommunications.DeleteCustomerCommunications;

public class CommandHandler : AsyncRequestHandler<Command>
{
    private readonly CustomerCommunicationDbContext _dbContext;
    
    public CommandHandler(CustomerCommunicationDbContext dbContext)
    {
        _dbContext = dbContext;
    }
    
    protected override async Task Handle(Command request, CancellationToken cancellationToken)
    {
        var dbCommunications = await _dbContext.CustomerCommunications
            .NotDeleted()
            .Where(x => 
                x.PublisherId == request.PublisherId &&
                x.CustomerId == request.CustomerId)
            .ToListAsync(cancellationToken);
        
        // Having no live channels is not an error. The handler returns without calling
        // SaveChangesAsync, unlike the single-channel delete, which throws.
        if (dbCommunications.Empty())
            return;
        
        var utcDateNow = DateTime.UtcNow;
        foreach (var communication in dbCommunications)
        {
            communication.UpdatedAt = utcDateNow;
            communication.DeletedAt = utcDateNow;
        }
        
        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
