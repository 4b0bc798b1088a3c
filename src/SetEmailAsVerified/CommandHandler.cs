/*
 * Marks a customer's email communication as confirmed, finding it by customer, publisher, Email
 * type and a JSON containment match on the address. Nothing is written when no matching
 * non-deleted record exists or when it is already confirmed.
 */
using Core.Storage.EntityFrameworkCore;
using MediatR;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.CustomerCommunications.Contracts.SetEmailAsVerified;
using PublisherBackend.CustomerCommunications.Storage;

namespace PublisherBackend.CustomerCommunications.SetEmailAsVerified;

public class CommandHandler(CustomerCommunicationDbContext dbContext) : AsyncRequestHandler<Command>
{
    private readonly CustomerCommunicationDbContext _dbContext = dbContext;

    protected override async Task Handle(Command request, CancellationToken ct)
    {
        var customerEmail = await _dbContext.CustomerCommunications
            .NotDeleted()
            .FirstOrDefaultAsync(x =>
                x.CustomerId == request.CustomerId &&
                x.PublisherId == request.PublisherId && 
                x.Type == Model.Enums.CustomerCommunicationType.Email &&
                EF.Functions.JsonContains(
                    x.Value, 
                    string.Format("{{\"email\": \"{0}\"}}", request.Email)), 
                ct);

        if (customerEmail is not null && !customerEmail.IsConfirmed)
        {
            customerEmail.IsConfirmed = true;
            await _dbContext.SaveChangesAsync(ct);
        }
    }
}
