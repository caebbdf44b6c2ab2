/*
 * Checks whether a given service tag appears in a hosted, compressed CSV and caches the outcome in
 * the app-state store; it also looks up translations with a fallback to a default language.
 * CheckServiceTagCsv reads the CSV's current ETag and compares it with the stored one. When the
 * stored answer cannot be reused, it runs DownloadServiceTagCsv, which downloads the bytes and
 * binds them into DecompressServiceTags, which in turn binds the parsed tags into ServiceTagMatch.
 * These four classes share the appstate store and its etagKey and targetedKey entries. The
 * targeted entry is cleared before each download and set to "true" only on a match, and
 * ServiceTagMatch writes the ETag only after the CSV has been decompressed.
 * TranslationWithFallback logs through adapters obtained from ParameterStateV1 with the small
 * closures around it, and the three logger classes each forward a three-argument call to one log
 * level.
 */
using System;
using AddOn.Interfaces.V1;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

namespace Addon.Common
{
    public static partial class UtilitiesV2
    {
        internal partial class ServiceTagMatch : FSharpFunc<string[], FSharpChoice<Unit, Utilities.ChoiceMessage>>
        {
            /// <summary>
            /// Last step of the CSV check, reached with the tags parsed from a decompressed CSV.
            /// Both branches record hostedEtag under etagKey, so an unchanged CSV is recognised on
            /// the next run whether or not the tag matched. Only a match also writes targetedKey as
            /// "true", and CheckServiceTagCsv later tests that entry for presence.
            /// </summary>
            public override FSharpChoice<Unit, Utilities.ChoiceMessage> Invoke(string[] serviceTags)
            {
                var either = Utilities.either;
                FSharpChoice<Unit, Utilities.ChoiceMessage> result;
                if (Utilities.CompareParsedCSV(serviceTag, serviceTags))
                {
                    appstate.AddEntry(etagKey, hostedEtag);
                    appstate.AddEntry(targetedKey, "true");
                    // F# unit is represented by null, so NewChoice1Of2(null) is the plain success
                    // value.
                    result = FSharpChoice<Unit, Utilities.ChoiceMessage>.NewChoice1Of2(null);
                }
                else
                {
                    appstate.AddEntry(etagKey, hostedEtag);
                    // A service tag absent from the list is reported as a FailureServiceTagCsv
                    // action tagged "not_on_csv" with no extra map. targetedKey stays absent
                    // because DownloadServiceTagCsv cleared it before the download.
                    result = FSharpChoice<Unit, Utilities.ChoiceMessage>.NewChoice2Of2(Utilities.ChoiceMessage.NewAction(Tuple.Create(Utilities.AddonActionStrings.FailureServiceTagCsv, FSharpOption<string>.Some("not_on_csv"), (FSharpOption<FSharpMap<string, string>>)null)));
                }
                return either.ReturnFrom(result);
            }
        }

        /// <summary>
        /// Middle step of the check: turns the downloaded bytes into tag strings, then hands them
        /// to ServiceTagMatch with the same store, keys and ETag it was built with.
        /// </summary>
        internal class DecompressServiceTags : FSharpFunc<byte[], FSharpChoice<Unit, Utilities.ChoiceMessage>>
        {
            public IAppStateDataStoreAdapterV1 appstate;
            public string serviceTag;
            public string etagKey;
            public string targetedKey;
            public string hostedEtag;

            internal DecompressServiceTags(IAppStateDataStoreAdapterV1 appstate, string serviceTag, string etagKey, string targetedKey, string hostedEtag)
            {
                this.appstate = appstate;
                this.serviceTag = serviceTag;
                this.etagKey = etagKey;
                this.targetedKey = targetedKey;
                this.hostedEtag = hostedEtag;
            }

            public override FSharpChoice<Unit, Utilities.ChoiceMessage> Invoke(byte[] downloadedCsv)
            {
                // OptionToChoice turns a missing decompression result into a FailureServiceTagCsv
                // action tagged "decompressing". This keeps a download that cannot be decompressed
                // apart from a tag that is not on the list.
                var serviceTags = Utilities.OptionToChoice(Utilities.ChoiceMessage.NewAction(Tuple.Create(Utilities.AddonActionStrings.FailureServiceTagCsv, FSharpOption<string>.Some("decompressing"), (FSharpOption<FSharpMap<string, string>>)null)), Utilities.UncompressServiceTags(downloadedCsv));

                var innerBuilder = Utilities.either;

                // On success, Bind passes the parsed string array to ServiceTagMatch, which is the
                // only class here that writes the etag entry.
                return innerBuilder.Bind(serviceTags, new ServiceTagMatch(appstate, serviceTag, etagKey, targetedKey, hostedEtag));
            }
        }

        /// <summary>
        /// Runs the download for CheckServiceTagCsv once it has decided that the stored answer
        /// cannot be reused.
        /// </summary>
        internal class DownloadServiceTagCsv<T> : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceMessage>>
        {
            public T addon;
            public IDownloaderV1 downloader;
            public IAppStateDataStoreAdapterV1 appstate;
            public string csvUrl;
            public string serviceTag;
            public string etagKey;
            public string targetedKey;
            /// <summary>
            /// Curried downloader that takes the addon, downloader, store and URL and returns the
            /// CSV bytes or a failure message. The caller supplies it, so the transfer itself
            /// happens outside this class.
            /// </summary>
            public FSharpFunc<T, FSharpFunc<IDownloaderV1, FSharpFunc<IAppStateDataStoreAdapterV1, FSharpFunc<string, FSharpChoice<byte[], Utilities.ChoiceMessage>>>>> csvDownloader;
            /// <summary>
            /// ETag that CheckServiceTagCsv just read for csvUrl. It reaches the store only if
            /// decompression succeeds.
            /// </summary>
            public string hostedEtag;

            internal DownloadServiceTagCsv(T addon, IDownloaderV1 downloader, IAppStateDataStoreAdapterV1 appstate, string csvUrl, string serviceTag, string etagKey, string targetedKey, FSharpFunc<T, FSharpFunc<IDownloaderV1, FSharpFunc<IAppStateDataStoreAdapterV1, FSharpFunc<string, FSharpChoice<byte[], Utilities.ChoiceMessage>>>>> csvDownloader, string hostedEtag)
            {
                this.addon = addon;
                this.downloader = downloader;
                this.appstate = appstate;
                this.csvUrl = csvUrl;
                this.serviceTag = serviceTag;
                this.etagKey = etagKey;
                this.targetedKey = targetedKey;
                this.csvDownloader = csvDownloader;
                this.hostedEtag = hostedEtag;
            }

            public override FSharpChoice<Unit, Utilities.ChoiceMessage> Invoke(Unit unitVar)
            {
                // The targeted flag is cleared first. If the download or decompression then fails,
                // or the tag does not match, no earlier "true" survives to make CheckServiceTagCsv
                // report a match.
                appstate.RemoveEntry(targetedKey);

                // InvokeFast applies all four curried arguments in a single call.
                var downloaded = FSharpFunc<T, IDownloaderV1>.InvokeFast<IAppStateDataStoreAdapterV1, string, FSharpChoice<byte[], Utilities.ChoiceMessage>>(csvDownloader, addon, downloader, appstate, csvUrl);

                var either = Utilities.either;
                return either.Bind(downloaded, new DecompressServiceTags(appstate, serviceTag, etagKey, targetedKey, hostedEtag));
            }
        }

        /// <summary>
        /// Entry point of the service-tag check: logs the URL, fetches the CSV's current ETag, and
        /// either answers from the stored state or runs a fresh download.
        /// </summary>
        internal class CheckServiceTagCsv<T> : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceMessage>>
        {
            public T addon;
            public IDownloaderV1 downloader;
            public IAppStateDataStoreAdapterV1 appstate;
            public string csvUrl;
            public string serviceTag;
            public string etagKey;
            public string targetedKey;
            public FSharpFunc<T, FSharpFunc<IDownloaderV1, FSharpFunc<IAppStateDataStoreAdapterV1, FSharpFunc<string, FSharpChoice<byte[], Utilities.ChoiceMessage>>>>> csvDownloader;
            /// <summary>
            /// Curried logger that takes the addon, a level and the text.
            /// </summary>
            public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logger;

            internal CheckServiceTagCsv(T addon, IDownloaderV1 downloader, IAppStateDataStoreAdapterV1 appstate, string csvUrl, string serviceTag, string etagKey, string targetedKey, FSharpFunc<T, FSharpFunc<IDownloaderV1, FSharpFunc<IAppStateDataStoreAdapterV1, FSharpFunc<string, FSharpChoice<byte[], Utilities.ChoiceMessage>>>>> csvDownloader, FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logger)
            {
                this.addon = addon;
                this.downloader = downloader;
                this.appstate = appstate;
                this.csvUrl = csvUrl;
                this.serviceTag = serviceTag;
                this.etagKey = etagKey;
                this.targetedKey = targetedKey;
                this.csvDownloader = csvDownloader;
                this.logger = logger;
            }

            public override FSharpChoice<Unit, Utilities.ChoiceMessage> Invoke(Unit unitVar)
            {
                // Writes "CSV URL: " followed by csvUrl at Info level through the supplied logger.
                FSharpFunc<T, Utilities.LogLevel>.InvokeFast<string, Unit>(logger, addon, Utilities.LogLevel.Info, ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, string>>(new PrintfFormat<FSharpFunc<string, string>, Unit, string, string, string>("CSV URL: %s")).Invoke(csvUrl));

                var either = Utilities.either;
                // ETagRequestV2 receives the URL and the store; a Choice2Of2 result means no ETag
                // was obtained.
                var etagResult = FSharpFunc<string, IAppStateDataStoreAdapterV1>.InvokeFast<FSharpChoice<string, Utilities.ChoiceMessage>>(UtilitiesV2.ETagRequestV2, csvUrl, appstate);
                FSharpChoice<Unit, Utilities.ChoiceMessage> result;

                // Without an ETag the cache cannot be validated, so the last stored outcome is
                // reused. A present targeted entry counts as a match and an absent one as
                // "not_on_csv". Nothing is downloaded on this path.
                if (etagResult is FSharpChoice<string, Utilities.ChoiceMessage>.Choice2Of2)
                {
                    if (appstate.RequestEntry(targetedKey) == null)
                    {
                        result = FSharpChoice<Unit, Utilities.ChoiceMessage>.NewChoice2Of2(Utilities.ChoiceMessage.NewAction(Tuple.Create(Utilities.AddonActionStrings.FailureServiceTagCsv, FSharpOption<string>.Some("not_on_csv"), (FSharpOption<FSharpMap<string, string>>)null)));
                    }
                    else
                    {
                        result = FSharpChoice<Unit, Utilities.ChoiceMessage>.NewChoice1Of2(null);
                    }
                }
                else
                {
                    var success = (FSharpChoice<string, Utilities.ChoiceMessage>.Choice1Of2)etagResult;
                    var headEtag = success.Item;
                    var storedEtag = appstate.RequestEntry(etagKey);
                    var storedTargeted = appstate.RequestEntry(targetedKey);
                    // A cache hit needs a stored ETag, a present targeted entry, and a stored ETag
                    // value equal to headEtag under ordinal comparison. Example: stored "abc" with
                    // targeted "true" and headEtag "abc" returns success at once, while headEtag
                    // "abd" falls through to a download.
                    if (storedEtag != null)
                    {
                        if (storedTargeted != null && string.Equals(storedEtag.Value, headEtag))
                        {
                            result = FSharpChoice<Unit, Utilities.ChoiceMessage>.NewChoice1Of2(null);
                            return either.ReturnFrom(result);
                        }
                    }
                    // Reached on an ETag mismatch, when no ETag is stored, or when the previous
                    // run left no targeted entry. A non-match never writes targetedKey, so a tag
                    // missing from the list causes a fresh download on every check even when the
                    // ETag is unchanged.
                    result = either.Run(new DownloadServiceTagCsv<T>(addon, downloader, appstate, csvUrl, serviceTag, etagKey, targetedKey, csvDownloader, headEtag));
                }

                return either.ReturnFrom(result);
            }
        }

        /// <summary>
        /// Wraps a one-argument string function and forwards each call to it, so FormatCurried can
        /// return a closure after receiving its first argument.
        /// </summary>
        internal class FormatTail : FSharpFunc<string, string>
        {
            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> clo2;

            [global::System.Diagnostics.DebuggerNonUserCode]
            internal FormatTail(FSharpFunc<string, string> clo2)
            {
                this.clo2 = clo2;
            }

            public override string Invoke(string arg20)
            {
                return this.clo2.Invoke(arg20);
            }
        }

        /// <summary>
        /// Adapts a curried two-string formatter so that InvokeFast can apply both arguments. The
        /// first argument goes to clo1, and the partly applied result is wrapped in FormatTail.
        /// </summary>
        internal class FormatCurried : FSharpFunc<string, FSharpFunc<string, string>>
        {
            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> clo1;

            [global::System.Diagnostics.DebuggerNonUserCode]
            internal FormatCurried(FSharpFunc<string, FSharpFunc<string, string>> clo1)
            {
                this.clo1 = clo1;
            }

            public override FSharpFunc<string, string> Invoke(string arg10)
            {
                FSharpFunc<string, string> applied = this.clo1.Invoke(arg10);
                return new UtilitiesV2.FormatTail(applied);
            }
        }

        /// <summary>
        /// Writes msg at Warn level through LogMessage with the given logger; used for a missing
        /// translation.
        /// </summary>
        internal class LogMissingTranslation<T> : FSharpFunc<ILoggerAdapterV1, Unit>
        {
            public T addon;

            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public string msg;

            [global::System.Diagnostics.DebuggerNonUserCode]
            internal LogMissingTranslation(T addon, string msg)
            {
                this.addon = addon;
                this.msg = msg;
            }

            public override Unit Invoke(ILoggerAdapterV1 logger)
            {
                // A new LogMessage is built with the stored addon, level and text, then invoked at
                // once with the logger passed in.
                return new UtilitiesV2.LogMessage<T>(addon, Utilities.LogLevel.Warn, msg).Invoke(logger);
            }
        }

        /// <summary>
        /// Wraps a reply channel in a GetAdapters message, the request that ParameterStateV1
        /// answers with the load parameters, if any.
        /// </summary>
        internal class GetAdaptersMessageV1 : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>>, UtilitiesV1.LoadParameterMsgs>
        {
            [global::System.Diagnostics.DebuggerNonUserCode]
            internal GetAdaptersMessageV1()
            {
            }

            public override UtilitiesV1.LoadParameterMsgs Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>> rc)
            {
                return UtilitiesV1.LoadParameterMsgs.NewGetAdapters(rc);
            }
        }

        /// <summary>
        /// Same as LogMissingTranslation but at Info level, for the notice that the default
        /// language will be tried.
        /// </summary>
        internal class LogDefaultLanguageAttempt<T> : FSharpFunc<ILoggerAdapterV1, Unit>
        {
            public T addon;

            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public string msg;

            [global::System.Diagnostics.DebuggerNonUserCode]
            internal LogDefaultLanguageAttempt(T addon, string msg)
            {
                this.addon = addon;
                this.msg = msg;
            }

            public override Unit Invoke(ILoggerAdapterV1 logger)
            {
                return new UtilitiesV2.LogMessage<T>(addon, Utilities.LogLevel.Info, msg).Invoke(logger);
            }
        }

        /// <summary>
        /// Picks loggerAdapter out of the load parameters for the second log line in
        /// TranslationWithFallback.
        /// </summary>
        internal class SelectFallbackLogger : FSharpFunc<LoadParametersV1, ILoggerAdapterV1>
        {
            [global::System.Diagnostics.DebuggerNonUserCode]
            internal SelectFallbackLogger()
            {
            }

            public override ILoggerAdapterV1 Invoke(LoadParametersV1 p)
            {
                return p.loggerAdapter;
            }
        }

        /// <summary>
        /// Builds the same GetAdapters message as GetAdaptersMessageV1, for the second request in
        /// TranslationWithFallback.
        /// </summary>
        internal class GetFallbackAdaptersMessage : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>>, UtilitiesV1.LoadParameterMsgs>
        {
            [global::System.Diagnostics.DebuggerNonUserCode]
            internal GetFallbackAdaptersMessage()
            {
            }

            public override UtilitiesV1.LoadParameterMsgs Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>> rc)
            {
                return UtilitiesV1.LoadParameterMsgs.NewGetAdapters(rc);
            }
        }

        /// <summary>
        /// Looks up the named translation for language in notificationAssembly. Only when that
        /// lookup fails with DoNotTrigger does it log two lines and try defaultLanguage once.
        /// </summary>
        internal class TranslationWithFallback<T> : FSharpFunc<Unit, FSharpChoice<string, Utilities.ChoiceMessage>>
        {
            public T addon;
            public string name;
            public string language;
            public string defaultLanguage;
            public System.Reflection.Assembly notificationAssembly;

            [global::System.Diagnostics.DebuggerNonUserCode]
            internal TranslationWithFallback(T addon, string name, string language, string defaultLanguage, System.Reflection.Assembly notificationAssembly)
            {
                this.addon = addon;
                this.name = name;
                this.language = language;
                this.defaultLanguage = defaultLanguage;
                this.notificationAssembly = notificationAssembly;
            }

            public override FSharpChoice<string, Utilities.ChoiceMessage> Invoke(Unit unitVar)
            {
                var either = Utilities.either;
                FSharpChoice<string, Utilities.ChoiceMessage> translation;

                var result = Utilities.GetTranslation(name, language, notificationAssembly);

                if (result is FSharpChoice<string, Utilities.ChoiceMessage>.Choice2Of2)
                {
                    var errorMsg = result as FSharpChoice<string, Utilities.ChoiceMessage>.Choice2Of2;

                    // Only a DoNotTrigger failure starts the fallback; any other failure message
                    // is returned unchanged, just like a success.
                    if (errorMsg.Item is Utilities.ChoiceMessage.DoNotTrigger)
                    {
                        var format = ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("warning: %s_%s_missing"));

                        // Fills the format with language first, then name. For language "fr" and
                        // name "welcome" the text is "warning: fr_welcome_missing".
                        var msg = FSharpFunc<string, string>.InvokeFast(new UtilitiesV2.FormatCurried(format), language, name);

                        // Asks ParameterStateV1 for the load parameters and waits for the reply,
                        // passing null (F#'s None) as the timeout. When the reply is None,
                        // Option.map and Option.iter skip the call, so no warning is written, but
                        // the fallback still runs.
                        OptionModule.Iterate(new UtilitiesV2.LogMissingTranslation<T>(addon, msg),
                            OptionModule.Map(new UtilitiesV2.SelectLogger(), UtilitiesV1.ParameterStateV1.PostAndReply<FSharpOption<LoadParametersV1>>(new UtilitiesV2.GetAdaptersMessageV1(), null)));

                        // Reuses msg for the second line, e.g. "Attempting to retrieve default
                        // language: en" when defaultLanguage is "en".
                        msg = ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<string, string>, Unit, string, string, string>("Attempting to retrieve default language: %s")).Invoke(defaultLanguage);

                        // A second, separate request to ParameterStateV1, so each log line costs
                        // its own round trip; SelectFallbackLogger picks the logger from the
                        // reply.
                        OptionModule.Iterate(new UtilitiesV2.LogDefaultLanguageAttempt<T>(addon, msg),
                            OptionModule.Map(new UtilitiesV2.SelectFallbackLogger(), UtilitiesV1.ParameterStateV1.PostAndReply<FSharpOption<LoadParametersV1>>(new UtilitiesV2.GetFallbackAdaptersMessage(), null)));

                        // The default-language result is returned as is, success or failure, with
                        // no further fallback. If defaultLanguage equals language, the same lookup
                        // simply runs again and fails the same way.
                        translation = Utilities.GetTranslation(name, defaultLanguage, notificationAssembly);
                    }
                    else
                    {
                        translation = result;
                    }
                }
                else
                {
                    translation = result;
                }

                return either.ReturnFrom(translation);
            }
        }

        /// <summary>
        /// Adapts ILoggerAdapterV1.Error into a three-argument F# function. The arguments pass
        /// through in order and unit (null) is returned.
        /// </summary>
        internal class ErrorLogger : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public ILoggerAdapterV1 logger;

            [global::System.Diagnostics.DebuggerNonUserCode]
            internal ErrorLogger(ILoggerAdapterV1 logger)
            {
                this.logger = logger;
            }

            public override Unit Invoke(string arg00, int arg10, string arg20)
            {
                this.logger.Error(arg00, arg10, arg20);
                return null;
            }
        }

        /// <summary>
        /// The same adapter for ILoggerAdapterV1.Warn.
        /// </summary>
        internal class WarnLogger : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public ILoggerAdapterV1 logger;

            [global::System.Diagnostics.DebuggerNonUserCode]
            internal WarnLogger(ILoggerAdapterV1 logger)
            {
                this.logger = logger;
            }

            public override Unit Invoke(string arg00, int arg10, string arg20)
            {
                this.logger.Warn(arg00, arg10, arg20);
                return null;
            }
        }

        /// <summary>
        /// The same adapter for ILoggerAdapterV1.Info.
        /// </summary>
        internal class InfoLogger : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public ILoggerAdapterV1 logger;

            [global::System.Diagnostics.DebuggerNonUserCode]
            internal InfoLogger(ILoggerAdapterV1 logger)
            {
                this.logger = logger;
            }

            public override Unit Invoke(string arg00, int arg10, string arg20)
            {
                this.logger.Info(arg00, arg10, arg20);
                return null;
            }
        }
    }
}
