/*
 * Builds Redis keys for per-channel verification flags from the publisher ID and a customer key,
 * with the template picked by channel type.
 */
using System;
using PublisherBackend.Model.Enums;

namespace PublisherBackend.CustomerCommunications.ChannelVerificationCache
{
	public class Consts
	{
		public const string KeyTemplateCommon = "action-verification.{0}.{1}";
		public const string KeyTemplateEmail ="action-email-verification.{0}.{1}";
		public const string KeyTemplatePhone = "action-phone-verification.{0}.{1}";
		public const string KeyTemplateTelegram = "action-telegram-verification.{0}.{1}";

		public static string GetKey(Guid publisherId, string customerId, CustomerCommunicationType channelType)
		{
			// Types without their own template use the common one; e.g. Email with customer "c1"
			// gives "action-email-verification.{publisherId}.c1".
			return channelType switch
			{
				CustomerCommunicationType.Email => string.Format(KeyTemplateEmail, publisherId, customerId),
				CustomerCommunicationType.Phone => string.Format(KeyTemplatePhone, publisherId, customerId),
				CustomerCommunicationType.Telegram => string.Format(KeyTemplateTelegram, publisherId, customerId),
				_ => string.Format(KeyTemplateCommon, publisherId, customerId)
			};
		}
	}
}
