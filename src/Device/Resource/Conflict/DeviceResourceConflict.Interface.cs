/*
 * Shows a warning notification for the newest resource-conflict system alert recorded in the event
 * data store during the last 30 days. checkTriggering picks that alert and checks that it has a
 * title and a message. It also keeps the last alert time and a display date in app state, so the
 * same alert keeps its first display date across repeated checks. buildHtml fills an embedded HTML
 * template from those trigger resources. handleAction records the user's response as a status
 * entry in app state. Every step is chained through Bind, so the first Choice2Of2 message ends the
 * chain and becomes the result.
 */
namespace Device.Resource.Conflict
{
    using System;
    using System.Globalization;
    using System.Linq;
    using System.Reflection;
    using Addon.Common;
    using Addon.Interfaces.V3;
    using AddOn.Interfaces.V1;
    using IEventDataStoreAdapter.V2;
    using Microsoft.FSharp.Control;
    using Microsoft.FSharp.Core;
    using ChoiceMessage = Addon.Common.Utilities.ChoiceMessage;
    using FSharpChoice = Microsoft.FSharp.Core.FSharpChoice<string, Addon.Common.Utilities.ChoiceMessage>;
    using FSharpChoiceTrigger = Microsoft.FSharp.Core.FSharpChoice<TestInterfaces.TriggerResources, Addon.Common.Utilities.ChoiceMessage>;
    using FSharpChoiceUnit = Microsoft.FSharp.Core.FSharpChoice<Microsoft.FSharp.Core.Unit, Addon.Common.Utilities.ChoiceMessage>;

    public static class DeviceResourceConflict
    {
        /// <summary>
        /// Notification built on NotificationBase.CustomAlert. Its three overrides decide whether
        /// to trigger, render the page and react to events from that page.
        /// </summary>
        public class l : NotificationBase.CustomAlert
        {
            public l() : base("Device.Resource.Conflict.Warning", 1)
            {
            }

            /// <summary>
            /// Wraps FSharpx Choice.bind for C# lambdas: the delegate becomes an FSharpFunc. On
            /// Choice1Of2 the value goes to next, and on Choice2Of2 the ChoiceMessage is passed on
            /// without calling next.
            /// </summary>
            private static FSharpChoice<TResult, ChoiceMessage> Bind<T, TResult>(FSharpChoice<T, ChoiceMessage> choice, Func<T, FSharpChoice<TResult, ChoiceMessage>> next) =>
                FSharpx.Choice.bind<T, TResult, ChoiceMessage>(FSharpFunc<T, FSharpChoice<TResult, ChoiceMessage>>.FromConverter(x => next(x)), choice);

            /// <summary>
            /// The null second tuple item is F#'s None, so the message carries only the reason.
            /// </summary>
            private static ChoiceMessage DoNotTrigger(string reason) =>
                ChoiceMessage.NewDoNotTrigger(new Tuple<string, FSharpOption<string>>(reason, null));

            private static void LogV1(Action<ILoggerAdapterV1> log)
            {
                // Posts a GetAdapters message with a reply channel to the V1 parameter state and
                // waits for the answer; the null timeout option means no timeout.
                var parameters = UtilitiesV1.ParameterStateV1.PostAndReply<FSharpOption<LoadParametersV1>>(
                    FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>>, UtilitiesV1.LoadParameterMsgs>.FromConverter(rc => UtilitiesV1.LoadParameterMsgs.NewGetAdapters(rc)),
                    null);
                // A null option is None, meaning no parameters are loaded, so the log action is
                // skipped without error.
                if (parameters != null)
                {
                    log(parameters.Value.loggerAdapter);
                }
            }

            /// <summary>
            /// Looks up a translated string and falls back to English only when the lookup fails
            /// with DoNotTrigger. For example, key "Dismiss" with language "fr" missing logs
            /// "warning: fr_Dismiss_missing" and returns the "en" lookup, which can still be
            /// Choice2Of2. Any other failure is returned as is.
            /// </summary>
            private static FSharpChoice GetTranslation(string key, string language, Assembly assembly, IToolboxCustomNotificationV3 notification)
            {
                var translation = Utilities.GetTranslation(key, language, assembly);
                if (translation.IsChoice2Of2 && ((FSharpChoice.Choice2Of2)translation).Item.IsDoNotTrigger)
                {
                    LogV1(logger => logger.Warn(notification.Id, notification.Version, string.Format("warning: {0}_{1}_missing", language, key)));
                    LogV1(logger => logger.Info(notification.Id, notification.Version, string.Format("Attempting to retrieve default language: {0}", "en")));
                    return Utilities.GetTranslation(key, "en", assembly);
                }
                return translation;
            }

            private static void LogAddonAction(IToolboxCustomNotificationV3 notification, Utilities.AddonActionStrings action, string value)
            {
                // Gets both adapters from the V3 parameter state in a single call, so the log line
                // and the telemetry event describe the same action and value.
                var parameters = UtilitiesV3.ParameterStateV3.PostAndReply<FSharpOption<LoadParametersV3>>(
                    FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV3>>, UtilitiesV3.LoadParameterMsgsV3>.FromConverter(rc => UtilitiesV3.LoadParameterMsgsV3.NewGetAdapters(rc)),
                    null);
                if (parameters != null)
                {
                    var telemetry = parameters.Value.telemetryAdapter;
                    var logger = parameters.Value.loggerAdapter;
                    logger.Info(notification.Id, notification.Version, string.Format("{0}: {1}", action.ToString(), value));
                    telemetry.TrackAddonAction(notification.Id, notification.Version, action.ToString(), FSharpOption<string>.Some(value), null);
                }
            }

            /// <summary>
            /// The three embedded resources load in order; if any one fails, its message is
            /// returned and no text is replaced.
            /// </summary>
            public override FSharpChoice buildHtml(LoadParametersV3 loadParameters, IToolboxCustomNotificationV3 notification, Assembly assembly, TestInterfaces.TriggerResources triggerResources) =>
                Bind(NotificationBase.loadResource("Notification.html", assembly), html =>
                    Bind(NotificationBase.loadResource("Notification.js", assembly), script =>
                        Bind(NotificationBase.loadResource("Notification.css", assembly), css =>
                        {
                            // Puts the notification's id and version into the script before it is
                            // placed in the HTML.
                            var js = script.Replace("{{id}}", notification.Id).Replace("{{version}}", notification.Version.ToString());
                            // The locale language selects both the translations and the date
                            // format used below.
                            var language = loadParameters.reaverAdapter.GetLocale().language;
                            // Both translations must succeed, using the English fallback, before
                            // the page is assembled.
                            return Bind(GetTranslation("Dismiss", language, assembly, notification), dismissText =>
                                Bind(GetTranslation("Device Manager", language, assembly, notification), deviceManagerText =>
                                    FSharpChoice.NewChoice1Of2(html.Replace("/*{{javascript}}*/", js)
                                         .Replace("/*{{css}}*/", css)
                                         .Replace("{{RTL}}", NotificationBase.textDirection(loadParameters))
                                         .Replace("{{Title}}", System.Net.WebUtility.HtmlEncode(triggerResources.Title))
                                         .Replace("{{Body}}", System.Net.WebUtility.HtmlEncode(triggerResources.Message))
                                         .Replace("{{Status_Icon}}", @"<svg class=""status_icon"" version=""1.1"" id=""Layer_1"" xmlns=""http://www.w3.org/2000/svg"" xmlns:xlink=""http://www.w3.org/1999/xlink"" x=""0px"" y=""0px""
            viewBox=""0 0 48 48"" style=""enable-background:new 0 0 48 48;"" xml:space=""preserve"">
            <style type=""text/css"">
            .st0{fill:#FFFFFF;}
            .st1{fill-rule:evenodd;clip-rule:evenodd;fill:#FF9900;}
            </style>
            <circle class=""st0"" cx=""24"" cy=""24"" r=""23""/>
            <path id=""warning-1"" class=""st1"" d=""M24,38.5c-1.4,0-2.5-1.1-2.5-2.5s1.1-2.5,2.5-2.5s2.5,1.1,2.5,2.5S25.4,38.5,24,38.5z M22,10h4
            v20h-4V10z M24,0C10.7,0,0,10.7,0,24s10.7,24,24,24s24-10.7,24-24S37.3,0,24,0z""/>
            </svg>
            ")
                                         .Replace("{{Display_Date}}", triggerResources.DisplayDate.ToLocalTime().ToString(TestInterfaces.getDateTimeFormat(language)))
                                         .Replace("{{Dismiss}}", dismissText)
                                         .Replace("{{DeviceManager}}", deviceManagerText))));
                        })));

            /// <summary>
            /// Resolves app state, then the event data store, which is an option and gives
            /// "event_datastore_missing" when absent. It then queries system events from the last
            /// 30 days. An alert's key is lowercased and trimmed before comparison, so "
            /// ResourceConflict " matches. Sorting by descending timestamp makes TryHead return the
            /// newest match, or "warning_not_found". A title or message that is empty or only
            /// whitespace stops the chain with its own reason.
            /// </summary>
            public override FSharpChoiceTrigger checkTriggering(LoadParametersV3 loadParameters, IToolboxCustomNotificationV3 notification) =>
                Bind(NotificationBase.getAppstate(loadParameters), appState =>
                    Bind(Utilities.OptionToChoice(DoNotTrigger("event_datastore_missing"), loadParameters.eventDataStoreAdapter), eventDataStore =>
                        Bind(Utilities.OptionToChoice(DoNotTrigger("warning_not_found"),
                                Microsoft.FSharp.Collections.SeqModule.TryHead(
                                    eventDataStore.GetSystemEvents(DateTime.UtcNow.Subtract(TimeSpan.FromDays(30)))
                                         .Where(x => String.Equals(x.Alert.Key.ToLowerInvariant().Trim(), "resourceconflict"))
                                         .OrderByDescending(x => x.Alert.TimeStamp))), conflict =>
                             Bind(String.IsNullOrWhiteSpace(conflict.Alert.Title) ? FSharpChoice.NewChoice2Of2(DoNotTrigger("title_missing")) : FSharpChoice.NewChoice1Of2(conflict.Alert.Title), title =>
                                 Bind(String.IsNullOrWhiteSpace(conflict.Alert.Message) ? FSharpChoice.NewChoice2Of2(DoNotTrigger("message_missing")) : FSharpChoice.NewChoice1Of2(conflict.Alert.Message), message =>
                                 {
                                     // Unlike the title and message, the device name is passed
                                     // through without checks.
                                     string deviceName = conflict.Alert.DeviceName;

                                     // Becomes true when the stored last-event time is absent,
                                     // unreadable, or older than this alert's time.
                                     var isNewEvent = false;
                                     // Stored as "yyyy-MM-ddTHH:mm:ssZ" with no fractional
                                     // seconds, so the alert's time is compared in that same form.
                                     var lastEvent = appState.RequestEntry(TestInterfaces.lastEventDate);
                                     // A missing entry means no alert has been recorded yet, which
                                     // the else branch treats as new.
                                     if (lastEvent != null)
                                     {
                                         // Item1 reports whether parsing succeeded and Item2 holds
                                         // the parsed time.
                                         var parsedLastEvent = Utilities.ParseISO8601(lastEvent.Value);
                                         // The alert time is formatted to whole seconds and parsed
                                         // back, so both sides of the >= have the same precision.
                                         // If both come to the same second, the alert is not new
                                         // and the state is left alone. If the stored value fails
                                         // to parse, the negated condition is true, so it is
                                         // overwritten and the alert counts as new.
                                         if (!(parsedLastEvent.Item1 && parsedLastEvent.Item2 >= Utilities.ParseISO8601(conflict.Alert.TimeStamp.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)).Item2)) { appState.AddEntry(TestInterfaces.lastEventDate, conflict.Alert.TimeStamp.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)); isNewEvent = true; }
                                     }
                                     else
                                     {
                                         // First alert seen: its time is stored and it counts as
                                         // new.
                                         appState.AddEntry(TestInterfaces.lastEventDate, conflict.Alert.TimeStamp.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));
                                         isNewEvent = true;
                                     }

                                     DateTime dateTime;
                                     // A new alert resets the display date to now. It also removes
                                     // the status entry, so an earlier dismissed, archived or read
                                     // status does not carry over to the new alert.
                                     if (isNewEvent) { appState.AddEntry(TestInterfaces.displayDateKey, (dateTime = DateTime.UtcNow).ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)); appState.RemoveEntry(TestInterfaces.statusKey); }
                                     else
                                     {
                                         // For an alert already seen, the stored display date is
                                         // reused so the shown date stays fixed across checks. A
                                         // missing or unreadable entry is replaced with the
                                         // current time, which is then stored.
                                         var displayTime = appState.RequestEntry(TestInterfaces.displayDateKey);
                                         if (displayTime != null)
                                         {
                                             var parsedDisplayTime = Utilities.ParseISO8601(displayTime.Value);
                                             if (parsedDisplayTime.Item1) { dateTime = parsedDisplayTime.Item2; }
                                             else { appState.AddEntry(TestInterfaces.displayDateKey, (dateTime = DateTime.UtcNow).ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)); }
                                         }
                                         else { appState.AddEntry(TestInterfaces.displayDateKey, (dateTime = DateTime.UtcNow).ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)); }
                                     }

                                     // The date here is UTC; buildHtml converts DisplayDate to
                                     // local time when it formats it.
                                     return FSharpChoiceTrigger.NewChoice1Of2(new TestInterfaces.TriggerResources(dateTime, deviceName, title, message));
                                 })))));

            /// <summary>
            /// Compares event names with the default ordinal, case-sensitive equality. Each status
            /// event overwrites the same status entry, so only the latest of dismiss, archive or
            /// read is kept. Unknown events change nothing, and the result is success whenever app
            /// state is available.
            /// </summary>
            public override FSharpChoiceUnit handleAction(string notificationEvent, System.Collections.Generic.IEnumerable<Tuple<string, string>> arguments, LoadParametersV3 loadParameters, IToolboxCustomNotificationV3 notification) =>
                Bind(NotificationBase.getAppstate(loadParameters), appState =>
                {
                    if (string.Equals(notificationEvent, "dismiss"))
                    {
                        // Only dismiss also records a click, with a navigate action to the
                        // overview page, before the status is written.
                        loadParameters.telemetryAdapter.TrackClick("button_dismiss", "/notifications/details", FSharpOption<string>.Some(notification.Id), FSharpOption<int>.Some(notification.Version), "navigate", FSharpOption<string>.Some("/notifications/overview"), null);
                        LogAddonAction(notification, Utilities.AddonActionStrings.SetAppstateValue, "dismissed");
                        appState.AddEntry(TestInterfaces.statusKey, "dismissed");
                    }
                    else if (string.Equals(notificationEvent, "archive"))
                    {
                        LogAddonAction(notification, Utilities.AddonActionStrings.SetAppstateValue, "archived");
                        appState.AddEntry(TestInterfaces.statusKey, "archived");
                    }
                    else if (string.Equals(notificationEvent, "read"))
                    {
                        LogAddonAction(notification, Utilities.AddonActionStrings.SetAppstateValue, "read");
                        appState.AddEntry(TestInterfaces.statusKey, "read");
                    }
                    else if (string.Equals(notificationEvent, "device_manager"))
                    {
                        // Records telemetry for the Device Manager link with a launch_exe action
                        // and leaves the stored status as it is.
                        loadParameters.telemetryAdapter.TrackClick("link_device_manager", "/notifications/details", FSharpOption<string>.Some(notification.Id), FSharpOption<int>.Some(notification.Version), "launch_exe", FSharpOption<string>.Some("devmgmt.msc"), null);
                    }
                    // Null is F#'s unit value, so this is a successful result with no payload.
                    return FSharpChoiceUnit.NewChoice1Of2(null);
                });
        }
    }
}
