/*
 * Decides whether a service tag appears in a remote CSV, caching the outcome in an app-state
 * store, and adds small logging and formatting closures. CheckServiceTagCsv drives the flow: it
 * logs the URL, asks for the hosted ETag, and either answers from the cached ETag and targeted
 * flag or runs DownloadServiceTagCsv. That step clears the targeted flag, downloads the compressed
 * CSV, and hands the bytes to CheckDecompressedServiceTags, which decompresses them and passes the
 * tags to StoreServiceTagMatch. Each stage returns a Choice, and the either builder's Bind stops
 * at the first Choice2Of2, so later stages run only after earlier ones succeed. The logging
 * closures find the host's logger adapter by asking a parameter agent for the loaded parameters.
 */
using System;
using System.Reflection;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;

using EitherBuilder = FSharpx.Choice.EitherBuilder;

using Addon.Interfaces.V3;

using static Addon.Common.Utilities;

namespace Addon.Common
{
    [CompilationMapping(SourceConstructFlags.Module)]
    public static partial class UtilitiesV3
    {
        internal sealed partial class LogMessageToAdapterV3<T> : FSharpFunc<AddOn.Interfaces.V1.ILoggerAdapterV1, Unit>
        {
        }

        /// <summary>
        /// Projection used with OptionModule.Map to turn loaded V3 load parameters into their
        /// logger adapter.
        /// </summary>
        [Serializable]
        internal sealed class LoggerAdapterOfParametersV3 : FSharpFunc<LoadParametersV3, AddOn.Interfaces.V1.ILoggerAdapterV1>
        {
            internal LoggerAdapterOfParametersV3()
            {
            }

            public override AddOn.Interfaces.V1.ILoggerAdapterV1 Invoke(LoadParametersV3 p)
            {
                return p.loggerAdapter;
            }
        }

        [Serializable]
        internal sealed class GetAdaptersMessageV3 : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV3>>, LoadParameterMsgsV3>
        {
            internal GetAdaptersMessageV3()
            {
            }

            /// <summary>
            /// Builds the GetAdapters message around the reply channel, so the parameter agent can
            /// reply with the current load parameters or None.
            /// </summary>
            public override LoadParameterMsgsV3 Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV3>> rc)
            {
                return LoadParameterMsgsV3.NewGetAdapters(rc);
            }
        }

        /// <summary>
        /// Logs through the host adapter when one is loaded, and otherwise does nothing. The addon
        /// value is only passed along to LogMessageToAdapterV3.
        /// </summary>
        [Serializable]
        internal sealed class LogToAdapterV3<T> : OptimizedClosures.FSharpFunc<T, LogLevel, string, Unit>
        {
            internal LogToAdapterV3()
            {
            }

            public override Unit Invoke(T addon, LogLevel level, string msg)
            {
                // Reads right to left: post GetAdapters and wait for the reply, map Some
                // parameters to their logger adapter, then log through it; if no parameters are
                // loaded the result is None and Iterate does nothing. The null argument is F#'s
                // None for the optional PostAndReply argument.
                OptionModule.Iterate(new LogMessageToAdapterV3<T>(addon, level, msg), OptionModule.Map(new LoggerAdapterOfParametersV3(), ParameterStateV3.PostAndReply(new GetAdaptersMessageV3(), null)));
                // Null is the F# unit value.
                return null;
            }
        }

        /// <summary>
        /// Last stage of the CSV check: gets the parsed tag list and records the outcome in the app
        /// state.
        /// </summary>
        [Serializable]
        internal sealed class StoreServiceTagMatch : FSharpFunc<string[], FSharpChoice<Unit, ChoiceMessage>>
        {
            /// <summary>
            /// Store that receives the hosted ETag and, on a match, the targeted flag.
            /// </summary>
            public AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate;
            public string serviceTag;
            public string etagKey;
            /// <summary>
            /// Key for the targeted flag, which is written only as "true" and is later checked only
            /// for presence.
            /// </summary>
            public string targetedKey;
            /// <summary>
            /// ETag returned by the server for this CSV; it is stored whether or not the tag
            /// matches.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public string hostedEtag;

            internal StoreServiceTagMatch(AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate, string serviceTag, string etagKey, string targetedKey, string hostedEtag)
            {
                this.appstate = appstate;
                this.serviceTag = serviceTag;
                this.etagKey = etagKey;
                this.targetedKey = targetedKey;
                this.hostedEtag = hostedEtag;
            }

            public override FSharpChoice<Unit, ChoiceMessage> Invoke(string[] tags)
            {
                FSharpChoice<Unit, ChoiceMessage> result;
                // CompareParsedCSV decides whether serviceTag is among the parsed tags.
                if (CompareParsedCSV(serviceTag, tags))
                {
                    // Storing the ETag together with the flag lets CheckServiceTagCsv skip the
                    // next download while the hosted ETag stays the same.
                    appstate.AddEntry(etagKey, hostedEtag);
                    appstate.AddEntry(targetedKey, "true");
                    result = FSharpChoice<Unit, ChoiceMessage>.NewChoice1Of2(null);
                }
                else
                {
                    // On a miss only the ETag is stored and targetedKey remains removed, so
                    // CheckServiceTagCsv's shortcut, which needs both entries, does not apply and
                    // the next check downloads again.
                    appstate.AddEntry(etagKey, hostedEtag);
                    // Failure carries the FailureServiceTagCsv action with the detail
                    // "not_on_csv".
                    result = FSharpChoice<Unit, ChoiceMessage>.NewChoice2Of2(ChoiceMessage.NewAction(new Tuple<AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(AddonActionStrings.FailureServiceTagCsv, FSharpOption<string>.Some("not_on_csv"), null)));
                }
                return either.ReturnFrom<FSharpChoice<Unit, ChoiceMessage>>(result);
            }
        }

        /// <summary>
        /// Middle stage: decompresses the downloaded bytes and passes the tag array on to
        /// StoreServiceTagMatch.
        /// </summary>
        [Serializable]
        internal sealed class CheckDecompressedServiceTags : FSharpFunc<byte[], FSharpChoice<Unit, ChoiceMessage>>
        {
            public AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate;
            public string serviceTag;
            public string etagKey;
            public string targetedKey;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public string hostedEtag;

            internal CheckDecompressedServiceTags(AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate, string serviceTag, string etagKey, string targetedKey, string hostedEtag)
            {
                this.appstate = appstate;
                this.serviceTag = serviceTag;
                this.etagKey = etagKey;
                this.targetedKey = targetedKey;
                this.hostedEtag = hostedEtag;
            }

            public override FSharpChoice<Unit, ChoiceMessage> Invoke(byte[] compressed)
            {
                // UncompressServiceTags yields an option; OptionToChoice turns None into a
                // FailureServiceTagCsv failure with "decompressing", and Bind calls
                // StoreServiceTagMatch only for Some.
                return either.Bind(Utilities.OptionToChoice(ChoiceMessage.NewAction(new Tuple<AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(AddonActionStrings.FailureServiceTagCsv, FSharpOption<string>.Some("decompressing"), null)), Utilities.UncompressServiceTags(compressed)), new StoreServiceTagMatch(appstate, serviceTag, etagKey, targetedKey, hostedEtag));
            }
        }

        /// <summary>
        /// Refresh stage, run when the cached answer cannot be used: downloads the CSV and feeds it
        /// through the decompression and match stages.
        /// </summary>
        [Serializable]
        internal sealed class DownloadServiceTagCsv<T> : FSharpFunc<Unit, FSharpChoice<Unit, ChoiceMessage>>
        {
            public T addon;
            public AddOn.Interfaces.V1.IDownloaderV1 downloader;
            public AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate;
            public string csvUrl;
            public string serviceTag;
            public string etagKey;
            public string targetedKey;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<T, FSharpFunc<AddOn.Interfaces.V1.IDownloaderV1, FSharpFunc<AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1, FSharpFunc<string, FSharpChoice<byte[], ChoiceMessage>>>>> csvDownloader;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public string hostedEtag;

            internal DownloadServiceTagCsv(T addon, AddOn.Interfaces.V1.IDownloaderV1 downloader, AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate, string csvUrl, string serviceTag, string etagKey, string targetedKey, FSharpFunc<T, FSharpFunc<AddOn.Interfaces.V1.IDownloaderV1, FSharpFunc<AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1, FSharpFunc<string, FSharpChoice<byte[], ChoiceMessage>>>>> csvDownloader, string hostedEtag)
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

            public override FSharpChoice<Unit, ChoiceMessage> Invoke(Unit unitVar)
            {
                // Clearing the targeted flag first means a failed download or decompression, or a
                // miss, leaves no earlier positive answer behind.
                appstate.RemoveEntry(targetedKey);
                // InvokeFast applies all four curried arguments at once; Bind continues into
                // CheckDecompressedServiceTags only if the download produced bytes.
                return either.Bind(FSharpFunc<T, AddOn.Interfaces.V1.IDownloaderV1>.InvokeFast(csvDownloader, addon, downloader, appstate, csvUrl), new CheckDecompressedServiceTags(appstate, serviceTag, etagKey, targetedKey, hostedEtag));
            }
        }

        /// <summary>
        /// Entry closure for the service-tag check.
        /// </summary>
        [Serializable]
        internal sealed class CheckServiceTagCsv<T> : FSharpFunc<Unit, FSharpChoice<Unit, ChoiceMessage>>
        {
            public T addon;
            public AddOn.Interfaces.V1.IDownloaderV1 downloader;
            public AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate;
            public string csvUrl;
            public string serviceTag;
            public string etagKey;
            public string targetedKey;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<T, FSharpFunc<AddOn.Interfaces.V1.IDownloaderV1, FSharpFunc<AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1, FSharpFunc<string, FSharpChoice<byte[], ChoiceMessage>>>>> csvDownloader;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<T, FSharpFunc<LogLevel, FSharpFunc<string, Unit>>> logger;

            internal CheckServiceTagCsv(T addon, AddOn.Interfaces.V1.IDownloaderV1 downloader, AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate, string csvUrl, string serviceTag, string etagKey, string targetedKey, FSharpFunc<T, FSharpFunc<AddOn.Interfaces.V1.IDownloaderV1, FSharpFunc<AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1, FSharpFunc<string, FSharpChoice<byte[], ChoiceMessage>>>>> csvDownloader, FSharpFunc<T, FSharpFunc<LogLevel, FSharpFunc<string, Unit>>> logger)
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

            public override FSharpChoice<Unit, ChoiceMessage> Invoke(Unit unitVar)
            {
                // Formats "CSV URL: %s" with csvUrl and logs it at Info before any network work.
                FSharpFunc<T, LogLevel>.InvokeFast(logger, addon, LogLevel.Info, ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, string>>(new PrintfFormat<FSharpFunc<string, string>, Unit, string, string, string>("CSV URL: %s")).Invoke(csvUrl));
                // A Choice1Of2 holds the hosted ETag; Choice2Of2 means the ETag request failed.
                FSharpChoice<string, ChoiceMessage> etagResult = UtilitiesV3.ETagRequestV3(csvUrl, appstate);
                FSharpChoice<Unit, ChoiceMessage> result;
                if (etagResult is FSharpChoice<string, ChoiceMessage>.Choice2Of2)
                {
                    // When no ETag is available the cached flag alone decides: RequestEntry
                    // returns an option and null is None, so a missing flag reports "not_on_csv"
                    // and a present one reports success without downloading.
                    if (appstate.RequestEntry(targetedKey) == null)
                        result = FSharpChoice<Unit, ChoiceMessage>.NewChoice2Of2(ChoiceMessage.NewAction(new Tuple<AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(AddonActionStrings.FailureServiceTagCsv, FSharpOption<string>.Some("not_on_csv"), null)));
                    else
                        result = FSharpChoice<Unit, ChoiceMessage>.NewChoice1Of2(null);
                }
                else
                {
                    string hostedEtag = ((FSharpChoice<string, ChoiceMessage>.Choice1Of2)etagResult).Item;
                    FSharpOption<string> storedEtag = appstate.RequestEntry(etagKey);
                    FSharpOption<string> targeted = appstate.RequestEntry(targetedKey);
                    // Example: stored ETag "abc", flag present and hosted "abc" returns success
                    // with no download; a hosted "abd", or a missing ETag or flag, goes to the
                    // download below.
                    if (storedEtag != null && targeted != null && string.Equals(storedEtag.Value, hostedEtag))
                        result = FSharpChoice<Unit, ChoiceMessage>.NewChoice1Of2(null);
                    else
                        result = either.Run(new DownloadServiceTagCsv<T>(addon, downloader, appstate, csvUrl, serviceTag, etagKey, targetedKey, csvDownloader, hostedEtag));
                }
                // Returns whichever result was chosen above through the either builder.
                return either.ReturnFrom<FSharpChoice<Unit, ChoiceMessage>>(result);
            }
        }

        /// <summary>
        /// Wraps a string-to-string function so its result is another FSharpFunc closure object.
        /// </summary>
        [Serializable]
        internal sealed class StringFormatter : FSharpFunc<string, string>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> format;

            internal StringFormatter(FSharpFunc<string, string> format)
            {
                this.format = format;
            }

            public override string Invoke(string arg)
            {
                return format.Invoke(arg);
            }
        }

        /// <summary>
        /// Wraps a two-argument curried string function.
        /// </summary>
        [Serializable]
        internal sealed class CurriedStringFormatter : FSharpFunc<string, FSharpFunc<string, string>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> format;

            internal CurriedStringFormatter(FSharpFunc<string, FSharpFunc<string, string>> format)
            {
                this.format = format;
            }

            public override FSharpFunc<string, string> Invoke(string arg)
            {
                // Applies the first argument, then wraps the partial function in StringFormatter
                // so the second argument produces the final string.
                FSharpFunc<string, string> partial = format.Invoke(arg);
                return new StringFormatter(partial);
            }
        }

        /// <summary>
        /// Closure that logs a stored message as a warning for a given adapter.
        /// </summary>
        [Serializable]
        internal sealed class LogMessageToAdapterV1<T> : FSharpFunc<AddOn.Interfaces.V1.ILoggerAdapterV1, Unit>
        {
            public T addon;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public string msg;

            internal LogMessageToAdapterV1(T addon, string msg)
            {
                this.addon = addon;
                this.msg = msg;
            }

            /// <summary>
            /// Logs msg through the adapter's Warn, under the add-on's Id and Version.
            /// </summary>
            public override Unit Invoke(AddOn.Interfaces.V1.ILoggerAdapterV1 logger) {
              // Id and Version are read through dynamic binding, so T must expose them at run
              // time; Version must convert to int or the binder throws.
              string id = ((dynamic)addon).Id;
              int version = ((dynamic)addon).Version;
              logger.Warn(id, version, msg);
              return null;
            }
        }

        /// <summary>
        /// Projection from V1 load parameters to their logger adapter.
        /// </summary>
        [Serializable]
        internal sealed class LoggerAdapterOfParametersV1 : FSharpFunc<AddOn.Interfaces.V1.LoadParametersV1, AddOn.Interfaces.V1.ILoggerAdapterV1>
        {
            internal LoggerAdapterOfParametersV1()
            {
            }

            public override AddOn.Interfaces.V1.ILoggerAdapterV1 Invoke(AddOn.Interfaces.V1.LoadParametersV1 p)
            {
                return p.loggerAdapter;
            }
        }

        [Serializable]
        internal sealed class GetAdaptersMessageV1 : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<AddOn.Interfaces.V1.LoadParametersV1>>, UtilitiesV1.LoadParameterMsgs>
        {
            internal GetAdaptersMessageV1()
            {
            }

            /// <summary>
            /// Wraps the reply channel in the V1 GetAdapters message for the V1 parameter agent.
            /// </summary>
            public override UtilitiesV1.LoadParameterMsgs Invoke(FSharpAsyncReplyChannel<FSharpOption<AddOn.Interfaces.V1.LoadParametersV1>> rc)
            {
                return UtilitiesV1.LoadParameterMsgs.NewGetAdapters(rc);
            }
        }

        /// <summary>
        /// Same as LogMessageToAdapterV1 but logs at Info instead of Warn.
        /// </summary>
        [Serializable]
        internal sealed class LogTextToAdapterV1<T> : FSharpFunc<AddOn.Interfaces.V1.ILoggerAdapterV1, Unit>
        {
            public T addon;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public string msg;

            internal LogTextToAdapterV1(T addon, string msg)
            {
                this.addon = addon;
                this.msg = msg;
            }

            /// <summary>
            /// Logs msg through the adapter's Info, under the add-on's Id and Version.
            /// </summary>
            public override Unit Invoke(AddOn.Interfaces.V1.ILoggerAdapterV1 logger) {
              // As in LogMessageToAdapterV1, Id and Version are bound dynamically and Version must
              // convert to int.
              string id = ((dynamic)addon).Id;
              int version = ((dynamic)addon).Version;
              logger.Info(id, version, msg);
              return null;
            }
        }

        /// <summary>
        /// Same projection as LoggerAdapterOfParametersV1, as a separate closure class.
        /// </summary>
        [Serializable]
        internal sealed class LoggerAdapterOfParametersV1B : FSharpFunc<AddOn.Interfaces.V1.LoadParametersV1, AddOn.Interfaces.V1.ILoggerAdapterV1>
        {
            internal LoggerAdapterOfParametersV1B()
            {
            }

            public override AddOn.Interfaces.V1.ILoggerAdapterV1 Invoke(AddOn.Interfaces.V1.LoadParametersV1 p)
            {
                return p.loggerAdapter;
            }
        }

        /// <summary>
        /// Builds the same V1 GetAdapters message as GetAdaptersMessageV1.
        /// </summary>
        [Serializable]
        internal sealed class GetAdaptersMessageV1B : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<AddOn.Interfaces.V1.LoadParametersV1>>, UtilitiesV1.LoadParameterMsgs>
        {
            internal GetAdaptersMessageV1B()
            {
            }

            public override UtilitiesV1.LoadParameterMsgs Invoke(FSharpAsyncReplyChannel<FSharpOption<AddOn.Interfaces.V1.LoadParametersV1>> rc)
            {
                return UtilitiesV1.LoadParameterMsgs.NewGetAdapters(rc);
            }
        }

        [Serializable]
        internal sealed partial class TranslationWithFallback<T> : FSharpFunc<Unit, FSharpChoice<string, ChoiceMessage>>
        {
            /// <summary>
            /// Captured state for a unit-to-Choice closure whose result is a string or a
            /// ChoiceMessage.
            /// </summary>
            public T addon;
            public string name;
            /// <summary>
            /// The requested language; defaultLanguage is kept alongside it as the other language.
            /// </summary>
            public string language;
            public string defaultLanguage;
            /// <summary>
            /// Assembly supplied by the caller and kept with the other captured values.
            /// </summary>
            public Assembly notificationAssembly;

            internal TranslationWithFallback(T addon, string name, string language, string defaultLanguage, Assembly notificationAssembly)
            {
                this.addon = addon;
                this.name = name;
                this.language = language;
                this.defaultLanguage = defaultLanguage;
                this.notificationAssembly = notificationAssembly;
            }
        }
    }
}
