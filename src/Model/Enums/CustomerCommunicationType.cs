namespace PublisherBackend.Model.Enums;

/// <summary>
/// Email must stay 0: SetEmailAsVerified compares the stored type with the constant (int)Email.
/// </summary>
public enum CustomerCommunicationType
{
    Email = 0,
    Phone = 1,
    Telegram = 2
}
