/*
 * Soft-deletes one channel by id within a publisher. It looks for a not-deleted row whose Id and
 * PublisherId both match and throws NotFoundException if there is none, so a row that is already
 * deleted counts as missing. Otherwise it sets UpdatedAt and DeletedAt to the same UTC time and
 * saves.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.CustomerCommunications.Contracts.Delete;
using PublisherBackend.CustomerCommunications.Storage;
using Core.Exceptions;
using Core.Storage.EntityFrameworkCore;

namespace PublisherBackend.CustomerCommunications.Delete;

public sealed class CommandHandler : AsyncRequestHandler<Command>
{
    private readonly CustomerCommunicationDbContext _dbContext;
    
    public CommandHandler(CustomerCommunicationDbContext dbContext)
    {
        _dbContext = dbContext;
    }
    
    protected override async Task Handle(Command request, CancellationToken cancellationToken)
    {
        var dbCommunication = await _dbContext.CustomerCommunications
            .NotDeleted()
            .FirstOrDefaultAsync(x => 
                x.Id == request.ChannelId &&
                x.PublisherId == request.PublisherId,
                cancellationToken);
        
        if (dbCommunication == null)
            throw new NotFoundException();

        var utcNow = DateTime.UtcNow;
        dbCommunication.UpdatedAt = utcNow;
        dbCommunication.DeletedAt = utcNow;
        
        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
