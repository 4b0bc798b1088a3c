/*
 * A MediatR request keyed by publisher, customer and communication type, answered with a nullable
 * double.
 */
using MediatR;
using PublisherBackend.Model.Enums;

namespace PublisherBackend.CustomerCommunications.TimeoutRetriever;

public sealed record Query(Guid PublisherId, string CustomerId, CustomerCommunicationType Type) : IRequest<double?>;
