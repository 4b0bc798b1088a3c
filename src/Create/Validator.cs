/*
 * Checks that the customer ID is given and exists for the publisher, that the channel type is a
 * defined enum value, and that the channel passes ValueValidator, reported under "@".
 */
using FluentValidation;
using MediatR;
using PublisherBackend.CustomerCommunications.Contracts.Create;
using PublisherBackend.CustomerManagement.Contracts.CheckCustomersExist;

namespace PublisherBackend.CustomerCommunications.Create
{
	public class Validator: AbstractValidator<Command>
	{
		public Validator(IMediator mediator)
		{
			// The stop cascade skips the existence lookup when the ID is empty.
			RuleFor(r => r.CustomerId)
				.Cascade(CascadeMode.Stop)
				.NotEmpty()
				.WithMessage("missing")
				.MustAsync(async (request, id, ct) =>
				{
					return await mediator.Send(new Query([id], request.PublisherId), ct);
				})
				.WithMessage("notFound");

			RuleFor(r => r.Channel.Type)
				.IsInEnum()
				.WithMessage("invalid");
		
			RuleFor(r => r.Channel)
				.SetValidator(new ValueValidator())
				.OverridePropertyName("@");
		}
	}
}
