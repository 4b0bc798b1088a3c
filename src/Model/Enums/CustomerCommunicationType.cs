/*
 * Channel kinds; EF stores these numbers in the Type column.
 */
namespace PublisherBackend.Model.Enums;

public enum CustomerCommunicationType
{
    Email = 0,
    Phone = 1,
    Telegram = 2
}
