/*
 * Confirms a customer communication channel when the request's code equals the helper's generated
 * code and the helper's cache entry for the channel still exists. On success the cache entry is
 * removed, the channel is marked confirmed and saved, and a "CommunicationChannelVerified" event
 * is posted to the publisher's event endpoint. Email channels also get a verification flag through
 * the Add command and an email-confirmation command. IsSuccess is false for a missing channel,
 * wrong code, inactive entry or an already confirmed channel.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PublisherBackend.ConfigHub.Client;
using PublisherBackend.CustomerCommunications.Contracts.Confirm;
using PublisherBackend.CustomerCommunications.Helpers;
using PublisherBackend.CustomerCommunications.Storage;
using Core.Storage.EntityFrameworkCore;
using PublisherBackend.Model.Enums;
using PublisherBackend.Scenarios.Events;
using AddVerificationCommand = PublisherBackend.CustomerCommunications.Contracts.ChannelVerificationCache.Add.Command;
using ConfirmEmailCommand = PublisherBackend.TokenRetriever.Contracts.ConfirmEmail.Command;

namespace PublisherBackend.CustomerCommunications.Confirm
{
	public class CommandHandler(
		CustomerCommunicationDbContext dbContext,
		ILogger<CreateChannels.CommandHandler> logger,
		ICommunicationVerificationHelper verificationHelper,
		IMediator mediator,
		IHttpClientFactory httpClientFactory,
		IConfigHubClient configHub)
		: IRequestHandler<Command, ResultElement>
	{
		private readonly CustomerCommunicationDbContext _dbContext = dbContext;
		private readonly ILogger<CreateChannels.CommandHandler> _logger = logger;
		private readonly ICommunicationVerificationHelper _verificationHelper = verificationHelper;
		private readonly IMediator _mediator = mediator;
		private readonly IHttpClientFactory _httpClientFactory = httpClientFactory;
		private readonly IConfigHubClient _configHub = configHub;

		public async Task<ResultElement> Handle(Command request, CancellationToken ct)
		{
			var channel = await _dbContext.CustomerCommunications.NotDeleted()
				.FirstOrDefaultAsync(x => x.Id == request.ChannelId, ct);
			if (channel is null)
			{
				_logger.LogWarning("Failed to find communication channel with ID '{id}'.", request.ChannelId);
				// When no channel is found, the result has an empty customer ID; later failures
				// carry the channel's customer ID.
				return new ResultElement(string.Empty, false);
			}
			var result = new ResultElement(channel.CustomerId, true);

			// The helper is given the customer ID, the decoded channel value and the type, and its
			// code is compared with the request's code by equality.
			var actualVerificationCode = _verificationHelper.GenerateVerificationCode(
				channel.CustomerId,
				CommunicationSerializer.RetrieveCommunicationValue(channel.Type, channel.Value),
				channel.Type);
			if (actualVerificationCode != request.Code)
			{
				_logger.LogWarning("Failed confirm communication channel with ID '{id}', verification code is wrong.", request.ChannelId);
				return result with {IsSuccess = false};
			}
			var communicationValue = CommunicationSerializer.RetrieveCommunicationValue(channel.Type, channel.Value);
			// A matching code is not enough on its own: the helper must still find the cache entry
			// for this channel and value.
			if (!await _verificationHelper.GetFromCacheAsync(channel.PublisherId, channel.CustomerId, channel.Type, communicationValue))
			{
				_logger.LogWarning("Failed confirm communication channel with ID '{id}', verification link is not active.", request.ChannelId);
				return result with { IsSuccess = false };
			}

			if (channel.Type == CustomerCommunicationType.Email)
			{
				// The Add command runs before the cache entry is removed, so if it throws, the
				// entry is left in place for another attempt.
				await _mediator.Send(
					new AddVerificationCommand(channel.PublisherId, channel.CustomerId, channel.Type),
					ct);
			}
			await _verificationHelper.RemoveFromCacheAsync(
				channel.PublisherId, channel.CustomerId, channel.Type, communicationValue);

			var utcNow = DateTime.UtcNow;
			// Only the first confirmation saves and posts the event; an already confirmed channel
			// reports IsSuccess false but still runs the steps below.
			if (!channel.IsConfirmed)
			{
				channel.IsConfirmed = true;
				channel.UpdatedAt = utcNow;
				await _dbContext.SaveChangesAsync(ct);

				// The definition embeds the whole channel entity, so its serialized fields form
				// the event payload.
				var eventRequest = new Event
				{
					Id = Guid.NewGuid().ToString("N"),
					CustomerId = result.CustomerId,
					PublisherId = channel.PublisherId,
					Type = "CommunicationChannelVerified",
					Definition = JObject.FromObject(new { Channel = channel })
				};
				var content = new StringContent(JsonConvert.SerializeObject(eventRequest), System.Text.Encoding.UTF8, "application/json");
				var httpClient = await _httpClientFactory.CreateEventHttpClient(_configHub, channel.PublisherId);
				await httpClient.PostAsync("/v4/events", content, ct);
			}
			else
			{
				result = result with { IsSuccess = false };
			}
			
			if (channel.Type == CustomerCommunicationType.Email)
			{
				// Sent without the cancellation token, so cancelling the request does not cancel
				// this step.
				await _mediator.Send(new ConfirmEmailCommand(channel.CustomerId, channel.PublisherId, false));
			}
			_logger.LogInformation(
				$"Communication channel with ID '{channel.Id}' for publisher '{channel.PublisherId}' " +
				$"and customer '{channel.CustomerId}' was confirmed successfully.");
			return result;
		}
	}
}
