/*
 * Contract for sending one message to many device tokens, with one method for Apple devices and
 * one for Google devices.
 */
using System.Collections.Generic;

namespace Alrinor.Spider.BusinessCenter.PushNotifications.Interface
{
    public interface IPushNotificationBroker
    {
        bool SendAPN(IEnumerable<string> mobileDeviceTokens, string message);
        bool SendGCM(IEnumerable<string> mobileDeviceTokens, string message);
    }
}
