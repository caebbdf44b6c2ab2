/*
 * Sends add-on log messages to whatever logger adapter the shared parameter agent currently holds,
 * and looks up translations, retrying once in a default language when the first lookup fails.
 * Every lookup miss is reported through the same logging path, so translation fallbacks show up in
 * the add-on's log. DefaultTranslationBody packages the assembly-based lookup as a deferred F#
 * function taking unit, so the lookup and its logging run only when that function is invoked.
 */
using System;
using System.Reflection;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Control;
using FSharp.Data.Runtime.BaseTypes;
using AddOn.Interfaces.V1;
using Addon.Interfaces.V4;

namespace Addon.Common
{
    public static partial class UtilitiesV4
    {
        /// <summary>
        /// Logs a specified message to the central logger depending on the specified logging level.
        /// </summary>
        /// <param name = "addon"> The addon object. </param>
        /// <param name = "level"> The level of the logger to be used. </param>
        /// <param name = "msg"> The text message to be displayed </param>
        /// <remarks> This is a generic function that really should be considered as an Addon member.</remarks>
        public static void logMsg<T>(T addon, Utilities.LogLevel level, string msg) where T : IAddOnV1
        {
            // Asks the parameter agent for its adapters through a request-reply message and waits
            // for the answer; the null second argument is F#'s None for the optional parameter.
            FSharpOption<LoadParametersV4> parameters =
                ParameterStateV4.PostAndReply(
                    FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV4>>, LoadParameterMsgsV4>.FromConverter(
                        rc => LoadParameterMsgsV4.NewGetAdapters(rc)),
                    null);
            // F# represents None as null, so if no parameters have been loaded yet the message is
            // silently dropped.
            if (parameters == null)
            {
                return;
            }

            ILoggerAdapterV1 logger = parameters.Value.loggerAdapter;
            // Only Warn, Info and Debug are matched explicitly; Error and any other tag fall
            // through to logger.Error.
            switch (level.Tag)
            {
                case Utilities.LogLevel.Tags.Warn:
                    logger.Warn(addon.Name, (int)addon.Id, msg);
                    break;
                case Utilities.LogLevel.Tags.Info:
                    logger.Info(addon.Name, (int)addon.Id, msg);
                    break;
                case Utilities.LogLevel.Tags.Debug:
                    logger.Debug(addon.Name, (int)addon.Id, msg);
                    break;
                default:
                    logger.Error(addon.Name, (int)addon.Id, msg);
                    break;
            }
        }

        /// <summary>
        /// Forwards unchanged to logMsg; both fallback paths below log through this name.
        /// </summary>
        public static void logFunction<T>(T addon, Utilities.LogLevel level, string msg) where T : IAddOnV1
        {
            logMsg(addon, level, msg);
        }

        /// <summary>
        /// Extracts translations from the Json File
        /// </summary>
        public static FSharpChoice<string, Utilities.ChoiceMessage> getTranslationFromJson<T>(T addon, string name, string language, string defaultLanguage, IJsonDocument[] jsonTranslations) where T : IAddOnV1
        {
            FSharpChoice<string, Utilities.ChoiceMessage> translation = Utilities.GetTranslationFromJson(name, language, jsonTranslations);

            var missing = translation as FSharpChoice<string, Utilities.ChoiceMessage>.Choice2Of2;
            // Only a Choice2Of2 whose message is DoNotTrigger causes the retry; a successful
            // Choice1Of2 or any other failure message is returned as is. For example, with
            // language "fr", name "title" and default "en", a DoNotTrigger miss logs "warning:
            // fr_title_missing" and then looks up "en".
            if (missing != null && missing.Item.IsDoNotTrigger)
            {
                logFunction(addon, Utilities.LogLevel.Warn, string.Format("warning: {0}_{1}_missing", language, name));
                logFunction(addon, Utilities.LogLevel.Info, string.Format("Attempting to retrieve default language: {0}", defaultLanguage));
                // The default-language result is returned whatever it is; there is no further
                // fallback.
                translation = Utilities.GetTranslationFromJson(name, defaultLanguage, jsonTranslations);
            }

            return Utilities.either.ReturnFrom(translation);
        }

        /// <summary>
        /// getTranslationFromJson over the assembly's Translation.json, for GetDefaultTranslationV4.
        /// </summary>
        [Serializable]
        internal sealed class DefaultTranslationBody<T> : FSharpFunc<Unit, FSharpChoice<string, Utilities.ChoiceMessage>>
        {
            /// <summary>
            /// Captured arguments of the deferred lookup, set once by the constructor and read when
            /// Invoke runs.
            /// </summary>
            public T addon;
            public string name;
            public string language;
            public string defaultLanguage;
            public Assembly notificationAssembly;

            internal DefaultTranslationBody(T addon, string name, string language, string defaultLanguage, Assembly notificationAssembly)
            {
                this.addon = addon;
                this.name = name;
                this.language = language;
                this.defaultLanguage = defaultLanguage;
                this.notificationAssembly = notificationAssembly;
            }

            /// <summary>
            /// Applies the same one-retry rule as getTranslationFromJson, but draws on the given
            /// assembly instead of parsed JSON documents.
            /// </summary>
            public override FSharpChoice<string, Utilities.ChoiceMessage> Invoke(Unit unitVar)
            {
                FSharpChoice<string, Utilities.ChoiceMessage> translation = Utilities.GetTranslation(name, language, notificationAssembly);
                var missing = translation as FSharpChoice<string, Utilities.ChoiceMessage>.Choice2Of2;
                if (missing != null && missing.Item.IsDoNotTrigger)
                {
                    // T has no IAddOnV1 constraint on this class, so the cast is needed and throws
                    // InvalidCastException if the captured addon does not implement it.
                    logFunction((IAddOnV1)addon, Utilities.LogLevel.Warn, string.Format("warning: {0}_{1}_missing", language, name));
                    logFunction((IAddOnV1)addon, Utilities.LogLevel.Info, string.Format("Attempting to retrieve default language: {0}", defaultLanguage));
                    translation = Utilities.GetTranslation(name, defaultLanguage, notificationAssembly);
                }
                return Utilities.either.ReturnFrom(translation);
            }
        }
    }
}
