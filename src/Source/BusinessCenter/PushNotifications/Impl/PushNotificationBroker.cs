/*
 * Sends push notifications through PushSharp to Apple (APN) and Google (GCM) devices, starting one
 * service broker for each platform whose settings are supplied. A send only queues work on a
 * started broker, and delivery happens in the background. Token housekeeping goes back to the
 * caller through callbacks: a periodic Apple feedback check reports dead tokens, and Google
 * subscription-expired failures report removed or replaced tokens. Disposing stops the timer and
 * both brokers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Alrinor.Spider.BusinessCenter.PushNotifications.Interface;
using PushSharp.Apple;
using PushSharp.Core;
using PushSharp.Google;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
// ReSharper disable IdentifierTypo

namespace Alrinor.Spider.BusinessCenter.PushNotifications.Impl
{
    internal sealed class PushNotificationBroker : IPushNotificationBroker, IDisposable
    {
        private readonly ApnsServiceBroker _apnBroker;
        private readonly GcmServiceBroker _gcmBroker;
        private readonly Timer _apnFeedbackTimer;

        internal PushNotificationBroker(SettingsAPN settingsAPN, SettingsGCM settingsGCM, Action<string> unregisterHandler, 
            Action<string, string> registerUpdateHandler, Action<Exception> exceptionLogger)
        {
            if (settingsAPN != null)
            {
                _apnBroker = new ApnsServiceBroker(GetAPNConfig(settingsAPN));
                _apnBroker.Start();
                // The feedback timer exists only when an unregister handler can receive dead
                // tokens; its first check runs one hour after construction and then one runs every
                // four hours.
                if (unregisterHandler != null)
                {
                    _apnFeedbackTimer = new Timer(_ =>
                    {
                        try
                        {
                            // Each check uses a new feedback service, and every token it reports
                            // goes to the unregister handler; the timestamp is ignored.
                            FeedbackService feedbackService = new FeedbackService(GetAPNConfig(settingsAPN));
                            feedbackService.FeedbackReceived += (deviceToken, timestamp) => unregisterHandler(deviceToken);
                            feedbackService.Check();
                        }
                        catch (Exception ex)
                        {
                            // Errors from the check go to the optional logger, and errors thrown
                            // by the logger are swallowed, so no exception leaves the thread-pool
                            // timer callback.
                            try
                            {
                                exceptionLogger?.Invoke(ex);
                            }
                            catch
                            {
                                // ignored
                            }
                        }
                    }, null, TimeSpan.FromHours(1d), TimeSpan.FromHours(4d));
                }
            }
            if (settingsGCM != null)
            {
                GcmConfiguration config = new GcmConfiguration(settingsGCM.SenderId, settingsGCM.AppId, null)
                {
                    GcmUrl = settingsGCM.EndpointUrl,
                };
                _gcmBroker = new GcmServiceBroker(config);
                // Handle gets true for every inner exception, so all failures count as handled and
                // none is rethrown. Only an expired subscription calls back: a blank new id
                // unregisters the old token, otherwise the old token is swapped for the new one.
                // Either handler may be null here.
                _gcmBroker.OnNotificationFailed += (notification, aggregateEx) => aggregateEx.Handle(ex =>
                {
                    if (ex is DeviceSubscriptionExpiredException expiredException)
                    {
                        string oldDeviceToken = expiredException.OldSubscriptionId;
                        string newDeviceToken = expiredException.NewSubscriptionId;
                        if (string.IsNullOrWhiteSpace(newDeviceToken))
                        {
                            unregisterHandler?.Invoke(oldDeviceToken);
                        }
                        else
                        {
                            registerUpdateHandler?.Invoke(oldDeviceToken, newDeviceToken);
                        }
                    }
                    return true;
                });
                _gcmBroker.Start();
            }
        }

        /// <summary>
        /// Builds a new configuration on each call, for the broker and for every feedback check;
        /// UseProduction picks production servers over sandbox.
        /// </summary>
        private static ApnsConfiguration GetAPNConfig(SettingsAPN settingsAPN)
        {
            ApnsConfiguration.ApnsServerEnvironment environment = settingsAPN.UseProduction ? ApnsConfiguration.ApnsServerEnvironment.Production : ApnsConfiguration.ApnsServerEnvironment.Sandbox;
            return new ApnsConfiguration(environment, settingsAPN.CertificateBytes, settingsAPN.CertificatePassword, true);
        }

        /// <summary>
        /// The timer is disposed first so that no further feedback checks are scheduled while the
        /// brokers stop.
        /// </summary>
        void IDisposable.Dispose()
        {
            _apnFeedbackTimer?.Dispose();
            _apnBroker?.Stop(false);
            _gcmBroker?.Stop(false);
            (_apnBroker as IDisposable)?.Dispose();
            (_gcmBroker as IDisposable)?.Dispose();
        }
        /// <summary>
        /// Returns false only when Apple push is not configured; true means the notifications were
        /// queued, not delivered.
        /// </summary>
        bool IPushNotificationBroker.SendAPN(IEnumerable<string> mobileDeviceTokens, string message)
        {
            if (_apnBroker != null)
            {
                // Select is lazy, so the loop builds one notification and payload per token; an
                // empty list queues nothing but still returns true.
                IEnumerable<ApnsNotification> notifications = mobileDeviceTokens.Select(x => new ApnsNotification(x, CreateAPNPayload(message)));

                foreach (ApnsNotification notification in notifications)
                {
                    _apnBroker.QueueNotification(notification);
                }
                return true;
            }

            return false;
        }
        bool IPushNotificationBroker.SendGCM(IEnumerable<string> mobileDeviceTokens, string message)
        {
            if (_gcmBroker != null)
            {
                // Unlike Apple, all tokens share one notification, and ToList fixes the token list
                // at queue time.
                GcmNotification notification = new GcmNotification
                {
                    RegistrationIds = mobileDeviceTokens.ToList(),
                    Data = CreateGCMPayload(message),
                };
                _gcmBroker.QueueNotification(notification);
                return true;
            }

            return false;
        }
        /// <summary>
        /// Produces the data object {"text": message}.
        /// </summary>
        private static JObject CreateGCMPayload(string message)
        {
            var data = new
            {
                text = message,
            };

            string json = JsonConvert.SerializeObject(data);
            return JObject.Parse(json);
        }
        /// <summary>
        /// Produces {"aps": {"alert": message, "badge": 1, "content-available": 1}}, so the badge
        /// is always set to 1.
        /// </summary>
        private static JObject CreateAPNPayload(string message)
        {
            var data = new
            {
                aps = new Dictionary<string, object>
                {
                    { "alert", message },
                    { "badge", 1 },
                    { "content-available", 1 },
                },
            };

            string json = JsonConvert.SerializeObject(data);
            return JObject.Parse(json);
        }
    }
}
