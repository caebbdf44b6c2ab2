/*
 * Closure classes bridge F# functions and C# for three jobs: looking up a translation with a
 * fallback to a default language, sending log lines to a logger adapter at a chosen level, and
 * applying a two-argument format in curried steps. Both fallback closures make one lookup, retry
 * only on a DoNotTrigger failure, and log the miss before the retry. Logging closures ask a
 * parameter-state agent for the loaded parameters and write only when that reply holds an adapter.
 * A separate static startup class starts the V3 agent and wraps app-state helpers as curried F#
 * functions.
 */
using System;
using System.Diagnostics;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

namespace Addon.Common
{
    public static partial class UtilitiesV3
    {
        internal sealed partial class TranslationWithFallback<T> : FSharpFunc<Unit, FSharpChoice<string, Utilities.ChoiceMessage>>
        {
            /// <summary>
            /// Looks up name in language first. Only a DoNotTrigger failure leads to logging and a
            /// second lookup in defaultLanguage, whose result is returned unchanged even if it
            /// fails too. Every other success or failure comes back as is. Example: language "fr"
            /// and name "greeting" log "warning: fr_greeting_missing", then "Attempting to retrieve
            /// default language: en" if defaultLanguage is "en".
            /// </summary>
            public override FSharpChoice<string, Utilities.ChoiceMessage> Invoke(Unit unitVar)
            {
                FSharpx.Choice.EitherBuilder either1 = Utilities.either;
                var firstChoice = Utilities.GetTranslation(name, language, notificationAssembly);
                // The union case is found by a runtime type test on the Choice2Of2 subclass.
                // Choice1Of2 holds a found string and skips straight to the final return.
                if ((object)firstChoice is FSharpChoice<string, Utilities.ChoiceMessage>.Choice2Of2)
                {
                    var choice2 = (FSharpChoice<string, Utilities.ChoiceMessage>.Choice2Of2)(object)firstChoice;
                    // Other ChoiceMessage cases are real failures and are passed on without a
                    // retry.
                    if ((object)choice2.Item is Utilities.ChoiceMessage.DoNotTrigger)
                    {
                        // A format with two %s placeholders yields a curried function of two
                        // strings.
                        var warning1 = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(
                            new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>(
                                "warning: %s_%s_missing"));
                        // Arguments are applied in order, so language fills the first %s and name
                        // the second.
                        var warning2 = FSharpFunc<string, string>.InvokeFast<string>(
                            new CurriedStringFormatter(warning1), language, name);

                        var f01 = new LogMessageToAdapterV1<T>(addon, warning2);
                        // Passing null as the timeout sets none, so this call blocks until the V1
                        // agent replies. If no parameters are loaded, Map yields None and the
                        // warning is dropped.
                        var val01 = OptionModule.Map<AddOn.Interfaces.V1.LoadParametersV1, AddOn.Interfaces.V1.ILoggerAdapterV1>(
                            new LoggerAdapterOfParametersV1(),
                            UtilitiesV1.ParameterStateV1.PostAndReply<FSharpOption<AddOn.Interfaces.V1.LoadParametersV1>>(
                                new GetAdaptersMessageV1(), null));
                        // Iterate runs f01 only when an adapter exists. Logging never stops the
                        // fallback lookup below.
                        OptionModule.Iterate<AddOn.Interfaces.V1.ILoggerAdapterV1>(f01, val01);

                        var warning4 = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, string>>(
                            new PrintfFormat<FSharpFunc<string, string>, Unit, string, string, string>(
                                "Attempting to retrieve default language: %s")).Invoke(defaultLanguage);

                        // The second log line uses its own message and selector types but follows
                        // the same ask-the-agent-then-iterate pattern.
                        var f02 = new LogTextToAdapterV1<T>(addon, warning4);
                        var val02 = OptionModule.Map<AddOn.Interfaces.V1.LoadParametersV1, AddOn.Interfaces.V1.ILoggerAdapterV1>(
                            new LoggerAdapterOfParametersV1B(),
                            UtilitiesV1.ParameterStateV1.PostAndReply<FSharpOption<AddOn.Interfaces.V1.LoadParametersV1>>(
                                new GetAdaptersMessageV1B(), null));
                        OptionModule.Iterate<AddOn.Interfaces.V1.ILoggerAdapterV1>(f02, val02);

                        // No third attempt is made. If defaultLanguage equals language, the same
                        // lookup simply runs again.
                        var lastTry = Utilities.GetTranslation(name, defaultLanguage, notificationAssembly);
                        return either1.ReturnFrom<FSharpChoice<string, Utilities.ChoiceMessage>>(lastTry);
                    }
                    else
                    {
                        return either1.ReturnFrom(firstChoice);
                    }
                }
                else
                {
                    return either1.ReturnFrom(firstChoice);
                }
            }
        }

        /// <summary>
        /// Forwards a three-argument call straight to logger.Error. The Warn, Info and Debug
        /// classes below differ only in which logger method they call.
        /// </summary>
        [Serializable]
        internal sealed class ErrorLogCall : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public AddOn.Interfaces.V1.ILoggerAdapterV1 logger;
             
            [DebuggerNonUserCode]
            internal ErrorLogCall(AddOn.Interfaces.V1.ILoggerAdapterV1 logger)
            {
                this.logger = logger;
            }
             
            public override Unit Invoke(string arg00, int arg10, string arg20)
            {
                logger.Error(arg00, arg10, arg20);
                // A null reference is how Unit is represented on the C# side.
                return null;
            }
        }

        [Serializable]
        internal sealed class WarnLogCall : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public AddOn.Interfaces.V1.ILoggerAdapterV1 logger;
             
            [DebuggerNonUserCode]
            internal WarnLogCall(AddOn.Interfaces.V1.ILoggerAdapterV1 logger)
            {
                this.logger = logger;
            }
             
            public override Unit Invoke(string arg00, int arg10, string arg20)
            {
                logger.Warn(arg00, arg10, arg20);
                return null;
            }
        }

        [Serializable]
        internal sealed class InfoLogCall : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public AddOn.Interfaces.V1.ILoggerAdapterV1 logger;
             
            [DebuggerNonUserCode]
            internal InfoLogCall(AddOn.Interfaces.V1.ILoggerAdapterV1 logger)
            {
                this.logger = logger;
            }
             
            public override Unit Invoke(string arg00, int arg10, string arg20)
            {
                logger.Info(arg00, arg10, arg20);
                return null;
            }
        }

        [Serializable]
        internal sealed class DebugLogCall : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public AddOn.Interfaces.V1.ILoggerAdapterV1 logger;
             
            [DebuggerNonUserCode]
            internal DebugLogCall(AddOn.Interfaces.V1.ILoggerAdapterV1 logger)
            {
                this.logger = logger;
            }
             
            public override Unit Invoke(string arg00, int arg10, string arg20)
            {
                logger.Debug(arg00, arg10, arg20);
                return null;
            }
        }

        [Serializable]
        internal sealed partial class LogWithLevel<T> : FSharpFunc<AddOn.Interfaces.V1.ILoggerAdapterV1, Unit>
        {
            /// <summary>
            /// addon, level and msg are captured when the closure is built and read only when an
            /// adapter is supplied to Invoke.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public T addon;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Utilities.LogLevel level;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public string msg;
             
            [DebuggerNonUserCode]
            internal LogWithLevel(T addon, Utilities.LogLevel level, string msg)
            {
                this.addon = addon;
                this.level = level;
                this.msg = msg;
            }

            /// <summary>
            /// Logs msg at its level through the given adapter, under the add-on's Id and Version.
            /// </summary>
            public override Unit Invoke(AddOn.Interfaces.V1.ILoggerAdapterV1 logger) {
              // T carries Id and Version as properties the F# code read through a member constraint.
              string id = ((dynamic)addon).Id;
              // Both reads bind at runtime, so a T without Id or Version, or with a Version that
              // cannot convert to int, throws here.
              int version = ((dynamic)addon).Version;
              OptimizedClosures.FSharpFunc<string, int, string, Unit> log;
              // The checks run in order. Any level that is not Error, Warn or Info falls through
              // to Debug.
              if (level.IsError) {
                log = new ErrorLogCall(logger);
              }
              else if (level.IsWarn) {
                log = new WarnLogCall(logger);
              }
              else if (level.IsInfo) {
                log = new InfoLogCall(logger);
              }
              else {
                log = new DebugLogCall(logger);
              }
              // Arguments reach the logger as id, version and then the message text.
              return log.Invoke(id, version, msg);
            }
        }

        /// <summary>
        /// Projects LoadParametersV3 onto its logger adapter so Option.Map can turn an optional
        /// parameter set into an optional adapter.
        /// </summary>
        [Serializable]
        internal sealed class SelectLoggerAdapterV3 : FSharpFunc<Addon.Interfaces.V3.LoadParametersV3, AddOn.Interfaces.V1.ILoggerAdapterV1>
        {
            [DebuggerNonUserCode]
            internal SelectLoggerAdapterV3()
            {
            }
             
            public override AddOn.Interfaces.V1.ILoggerAdapterV1 Invoke(Addon.Interfaces.V3.LoadParametersV3 p)
            {
                return p.loggerAdapter;
            }
        }

        /// <summary>
        /// Wraps the reply channel given by PostAndReply in a GetAdapters message, so the agent can
        /// answer with its current parameters, or None.
        /// </summary>
        [Serializable]
        internal sealed class RequestAdaptersV3 : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<Addon.Interfaces.V3.LoadParametersV3>>,
            UtilitiesV3.LoadParameterMsgsV3>
        {
            [DebuggerNonUserCode]
            internal RequestAdaptersV3()
            {
            }
             
            public override UtilitiesV3.LoadParameterMsgsV3 Invoke(FSharpAsyncReplyChannel<
                FSharpOption<Addon.Interfaces.V3.LoadParametersV3>> rc)
            {
                return UtilitiesV3.LoadParameterMsgsV3.NewGetAdapters(rc);
            }
        }

        /// <summary>
        /// The default log function: it takes add-on, level and message in one call and needs no
        /// captured state.
        /// </summary>
        [Serializable]
        internal sealed class LogThroughParameterState<T> : OptimizedClosures.FSharpFunc<T, Utilities.LogLevel, string, Unit>
        {
            [DebuggerNonUserCode]
            internal LogThroughParameterState()
            {
            }
             
            /// <summary>
            /// Each call makes a round trip to the V3 agent and waits for the reply. Before
            /// parameters are loaded the reply is None and the message is silently dropped.
            /// </summary>
            public override Unit Invoke(T addon, Utilities.LogLevel level, string msg)
            {
                // The closure is built before the lookup, but it runs only if an adapter comes
                // back.
                var logAction = new LogWithLevel<T>(addon, level, msg);
                var loggerAdapter = OptionModule.Map<Addon.Interfaces.V3.LoadParametersV3, AddOn.Interfaces.V1.ILoggerAdapterV1>(
                    new SelectLoggerAdapterV3(),
                    UtilitiesV3.ParameterStateV3.PostAndReply<FSharpOption<Addon.Interfaces.V3.LoadParametersV3>>(
                        new RequestAdaptersV3(), null));
                OptionModule.Iterate<AddOn.Interfaces.V1.ILoggerAdapterV1>(logAction, loggerAdapter);
                return null;
            }
        }

        /// <summary>
        /// Holds the partly applied format function clo2 and supplies the last string to it.
        /// </summary>
        [Serializable]
        internal sealed class FormatLastArgument : FSharpFunc<string, string>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> clo2;
             
            [DebuggerNonUserCode]
            internal FormatLastArgument(FSharpFunc<string, string> clo2)
            {
                this.clo2 = clo2;
            }
             
            public override string Invoke(string arg20)
            {
                return clo2.Invoke(arg20);
            }
        }

        /// <summary>
        /// Splits a two-argument curried format into steps. Invoke applies arg10 to clo1 and
        /// returns a FormatLastArgument waiting for arg20. Example: with clo1 built from "warning:
        /// %s_%s_missing", Invoke("de") and then Invoke("title") give "warning: de_title_missing".
        /// </summary>
        [Serializable]
        internal sealed class FormatArguments : FSharpFunc<string, FSharpFunc<string, string>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> clo1;
             
            [DebuggerNonUserCode]
            internal FormatArguments(FSharpFunc<string, FSharpFunc<string, string>> clo1)
            {
                this.clo1 = clo1;
            }
             
            public override FSharpFunc<string, string> Invoke(string arg10)
            {
                var clo2 = clo1.Invoke(arg10);
                return new FormatLastArgument(clo2);
            }
        }

        /// <summary>
        /// Works like TranslationWithFallback but reads from the given JSON documents. It logs
        /// through the injected logFunction rather than asking the V1 agent for an adapter.
        /// </summary>
        [Serializable]
        internal sealed class JsonTranslationWithFallback<T> : FSharpFunc<Unit, FSharpChoice<string, Utilities.ChoiceMessage>>
        {
            public T addon;
            public string name;
            public string language;
            public string defaultLanguage;
            public FSharp.Data.Runtime.BaseTypes.IJsonDocument[] jsonTranslations;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction;
             
            [DebuggerNonUserCode]
            internal JsonTranslationWithFallback(T addon, string name, string language, string defaultLanguage, 
                    FSharp.Data.Runtime.BaseTypes.IJsonDocument[] jsonTranslations, 
                    FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction)
            {
                this.addon = addon;
                this.name = name;
                this.language = language;
                this.defaultLanguage = defaultLanguage;
                this.jsonTranslations = jsonTranslations;
                this.logFunction = logFunction;
            }
             
            /// <summary>
            /// The control flow matches the assembly-based variant: only a DoNotTrigger failure
            /// triggers the logs and the default-language retry.
            /// </summary>
            public override FSharpChoice<string, Utilities.ChoiceMessage> Invoke(Unit unitVar)
            {
                FSharpx.Choice.EitherBuilder either1 = Utilities.either;
                var firstChoice = Utilities.GetTranslationFromJson(name, language, jsonTranslations);
                if ((object)firstChoice is FSharpChoice<string, Utilities.ChoiceMessage>.Choice2Of2)
                {
                    var choice2 = (FSharpChoice<string, Utilities.ChoiceMessage>.Choice2Of2)(object)firstChoice;
                    if ((object)choice2.Item is Utilities.ChoiceMessage.DoNotTrigger)
                    {
                        var warning1 = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(
                            new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>(
                                "warning: %s_%s_missing"));
                        var warning2 = FSharpFunc<string, string>.InvokeFast<string>(
                            new FormatArguments(warning1), language, name);
                        // The miss is logged at Warn and the retry notice at Info. Whether
                        // anything is written depends on logFunction.
                        logFunction.Invoke(addon).Invoke(Utilities.LogLevel.Warn).Invoke(warning2);

                        var warning3 = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, string>>(
                            new PrintfFormat<
                                FSharpFunc<string, string>, Unit, string, string, string>("Attempting to retrieve default language: %s")).Invoke(defaultLanguage);
                        logFunction.Invoke(addon).Invoke(Utilities.LogLevel.Info).Invoke(warning3);
                    
                        // The same jsonTranslations array is searched again. Only the language
                        // changes.
                        var lastTry = Utilities.GetTranslationFromJson(name, defaultLanguage, jsonTranslations);
                        return either1.ReturnFrom<FSharpChoice<string, Utilities.ChoiceMessage>>(lastTry);
                    }
                    else
                    {
                        return either1.ReturnFrom(firstChoice);
                    }
                }
                else
                {
                    return either1.ReturnFrom(firstChoice);
                }
            }
        }
    }
}

namespace Addon.Common.Startup
{
    /// <summary>
    /// The static constructor runs once, before the first access to any of these fields, so the
    /// agent and the wrapped functions exist from then on.
    /// </summary>
    internal static class UtilitiesV3
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static readonly FSharpMailboxProcessor<Addon.Common.UtilitiesV3.LoadParameterMsgsV3> parameterStateV3;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static readonly FSharpFunc<AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1, FSharpChoice<Unit, Addon.Common.Utilities.ChoiceMessage>> appStateCheck;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static readonly FSharpFunc<AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1, FSharpOption<Addon.Common.Utilities.ProxySettings>> proxySettingsLookup;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static readonly FSharpFunc<AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1, FSharpOption<System.Net.WebProxy>> webProxyLookup;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static readonly FSharpFunc<string, FSharpFunc<AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1, FSharpChoice<string, Addon.Common.Utilities.ChoiceMessage>>> appStateValueLookup;

        static UtilitiesV3()
        {
            // Start begins processing messages at once. The null argument means no cancellation
            // token, so the agent runs for the life of the process.
            parameterStateV3 = FSharpMailboxProcessor<Addon.Common.UtilitiesV3.LoadParameterMsgsV3>.Start(
                new Addon.Common.UtilitiesV3.AgentLoop(), null);
            // FromConverter turns each static method into an F# function value, so F# callers can
            // pass it around or apply it.
            appStateCheck = FSharpFunc<AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1, FSharpChoice<Unit, Addon.Common.Utilities.ChoiceMessage>>.FromConverter(Addon.Common.UtilitiesV3.DownloadAllowedV3);
            proxySettingsLookup = FSharpFunc<AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1, FSharpOption<Addon.Common.Utilities.ProxySettings>>.FromConverter(Addon.Common.UtilitiesV3.GetProxySettingsV3);
            webProxyLookup = FSharpFunc<AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1, FSharpOption<System.Net.WebProxy>>.FromConverter(Addon.Common.UtilitiesV3.CreateWebProxyV3);
            // Curried so that url can be applied first. The returned function then takes the
            // app-state store and calls ETagRequestV3 with both.
            appStateValueLookup = FSharpFunc<string, FSharpFunc<AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1, FSharpChoice<string, Addon.Common.Utilities.ChoiceMessage>>>.FromConverter(
                url => FSharpFunc<AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1, FSharpChoice<string, Addon.Common.Utilities.ChoiceMessage>>.FromConverter(appstate => Addon.Common.UtilitiesV3.ETagRequestV3(url, appstate)));
        }
    }
}
