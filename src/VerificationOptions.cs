/*
 * Holds the salt mixed into every generated verification code.
 */
namespace PublisherBackend.CustomerCommunications;

public class VerificationOptions
{
    public string Salt { get; set; } = null!;
}
