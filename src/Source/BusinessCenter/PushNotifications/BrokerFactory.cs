/*
 * Builds a push notification broker from the "SBC:push." configuration keys. Apple push is set up
 * when a certificate file is named, and Google push when an endpoint URL key is present. The real
 * broker gets whichever settings exist; when neither exists the method returns null, so callers
 * must check the result.
 */
using System;
using System.IO;
using System.Reflection;
using Alrinor.Spider.BusinessCenter.PushNotifications.Interface;
using Microsoft.Extensions.Configuration;

namespace Alrinor.Spider.BusinessCenter.PushNotifications.Impl
{
    public static class BrokerFactory
    {
        public static IPushNotificationBroker Create(IConfiguration appSettings, Action<string> unregisterHandler,
            Action<string, string> registerUpdateHandler, Action<Exception> exceptionLogger)
        {
            SettingsAPN settingsAPN = null;
            SettingsGCM settingsGCM = null;
            Assembly entryAssembly = Assembly.GetEntryAssembly();
            if (entryAssembly != null && !string.IsNullOrEmpty(appSettings["SBC:push.apn.certificateFile"]))
            {
                // The certificate path is resolved against the entry assembly's folder, falling
                // back to the current directory; Path.Combine returns the setting unchanged when
                // it is already absolute.
                string assemblyDirectory = Path.GetDirectoryName(new Uri(entryAssembly.CodeBase).LocalPath) ?? Environment.CurrentDirectory;
                string path = Path.Combine(assemblyDirectory, appSettings["SBC:push.apn.certificateFile"]);
                byte[] certificateBytes = File.ReadAllBytes(path);
                // Once a certificate is named, this key must hold "true" or "false"; otherwise
                // bool.Parse throws.
                bool useProduction = bool.Parse(appSettings["SBC:push.apn.useProduction"]);
                settingsAPN = new SettingsAPN(useProduction, certificateBytes, appSettings["SBC:push.apn.certificatePass"]);
            }
            // Only a missing key skips Google push; an empty URL still builds settings.
            if (appSettings["SBC:push.gcm.url"] != null)
            {
                settingsGCM = new SettingsGCM(appSettings["SBC:push.gcm.url"], appSettings["SBC:push.gcm.appId"], appSettings["SBC:push.gcm.senderId"]);
            }
            if (settingsAPN != null || settingsGCM != null)
            {
                return new PushNotificationBroker(settingsAPN, settingsGCM, unregisterHandler, registerUpdateHandler, exceptionLogger);
            }
            return null;
        }
    }
}
