/*
 * Implements the broker interface with sends that ignore the tokens and the message and always
 * return true, so callers see success although nothing is queued.
 */
using System.Collections.Generic;

using Alrinor.Spider.BusinessCenter.PushNotifications.Interface;
// ReSharper disable IdentifierTypo

namespace Alrinor.Spider.BusinessCenter.PushNotifications.Impl
{
    public class EmptyPushNotificationsBroker : IPushNotificationBroker
    {
        public bool SendAPN(IEnumerable<string> mobileDeviceTokens, string message)
        {
            return true;
        }
        public bool SendGCM(IEnumerable<string> mobileDeviceTokens, string message)
        {
            return true;
        }
    }
}
