/*
 * Builds the email verification lock key from publisher and customer, giving
 * customer-communications.email-verification.{publisher}.{customer}.
 */
using System;

namespace PublisherBackend.CustomerCommunications.Verify;

public static class CacheKeyBuilder
{
    private const string EmailLockIdPattern = "customer-communications.email-verification.{0}.{1}";

    public static string GetEmailLockId(Guid publisherId, string customerId)
    {
        return string.Format(EmailLockIdPattern, publisherId, customerId);
    }
}
