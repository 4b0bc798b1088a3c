/*
 * A MediatR request record whose handler answers with a Contracts.CustomerCommunication.
 */
using MediatR;
using Newtonsoft.Json.Linq;

namespace PublisherBackend.CustomerCommunications.Update;

/// <summary>
/// ShouldVerifyAnyway defaults to false when callers omit it.
/// </summary>
public sealed record Command(Guid Id,
                             Guid PublisherId,
                             string CustomerId,
                             JObject Value,
                             bool ShouldVerifyAnyway = false) : IRequest<Contracts.CustomerCommunication>;
