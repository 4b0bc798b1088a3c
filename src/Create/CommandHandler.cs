/*
 * Creates or revives a customer communication channel after validation. An existing row is matched
 * by publisher, customer, type and JSON containment of the serialized channel definition. The row
 * is saved before email verification is sent with its ID, and the mapped result gets a timeout
 * from TimeoutRetriever.
 */
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using PublisherBackend.CustomerCommunications.Contracts.Create;
using PublisherBackend.CustomerCommunications.Mapper;
using PublisherBackend.CustomerCommunications.Storage;
using PublisherBackend.CustomerCommunications.Storage.Models;
using PublisherBackend.Model.Enums;

namespace PublisherBackend.CustomerCommunications.Create
{
	public class CommandHandler(
		IMediator mediator,
		CustomerCommunicationDbContext dbContext
	): IRequestHandler<Command, Contracts.CustomerCommunication>
	{
		private readonly IMediator _mediator = mediator;
		private readonly CustomerCommunicationDbContext _dbContext = dbContext;

		public async Task<Contracts.CustomerCommunication> Handle(Command request, CancellationToken cancellationToken)
		{
			await new Validator(_mediator)
				.ValidateAndThrowAsync(request, cancellationToken);

			var communicationDef = DbCustomerCommunication.SerializeChannel(request.Channel.Type, request.Channel.Def);
			// The lookup does not filter on DeletedAt, so a soft-deleted match is found and
			// restored instead of being duplicated.
			var communication = await _dbContext.CustomerCommunications
				.FirstOrDefaultAsync(
					x => x.PublisherId == request.PublisherId &&
					     x.CustomerId == request.CustomerId &&
					     x.Type == request.Channel.Type &&
					     EF.Functions.JsonContains(x.Value, communicationDef),
					cancellationToken);
			
			if (communication is null)
			{
				// The request's IsConfirmed applies only to newly created rows; an existing match
				// keeps its confirmation state.
				communication = new DbCustomerCommunication(
					request.PublisherId,
					request.CustomerId,
					request.Channel.Type,
					request.Channel.Def,
					request.IsConfirmed);
				_dbContext.CustomerCommunications.Add(communication);
			}
			else if (communication.DeletedAt is not null)
			{
				communication.DeletedAt = null;
				communication.UpdatedAt = DateTime.UtcNow;
			}
			await _dbContext.SaveChangesAsync(cancellationToken);

			if (communication.Type == CustomerCommunicationType.Email)
			{
				// Email verification is sent on every email create, including when an active row
				// already matched.
				await _mediator.Send(new Verify.Email.Command(communication.PublisherId, communication.Id));
			}
			
			var result = CustomerCommunicationMapper.Map(communication);
			result.TimeoutInSeconds = await _mediator.Send(
				new TimeoutRetriever.Query(result.PublisherId, result.CustomerId, result.Type));

			return result;
		}
	}
}
