/*
 * Downloads a manifest as a byte array through a chain of F# closure steps run inside an either
 * (Choice) builder. It also supplies small adapters that route log calls to an ILoggerAdapterV1.
 * DownloadManifest starts the chain: CheckDownloadAllowedStep binds the result of
 * UtilitiesV1.DownloadAllowedV1 into ParseManifestUrlStep, which binds the parsed Uri into
 * DownloadStartStep, which downloads and binds into DownloadCompleteStep. Each step builds the
 * next one and passes it the same tracking flag, add-on, downloader, URL, telemetry and log
 * functions. A failure at any stage is a Choice2Of2 ChoiceMessage, and every later step is
 * skipped.
 */
using System;
using System.Diagnostics;
using Addon.Interfaces.V2;
using AddOn.Interfaces.V1;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

namespace Addon.Common
{
    public static partial class UtilitiesV2
    {
        internal partial class DownloadCompleteStep<T> : FSharpFunc<byte[], FSharpChoice<byte[], Utilities.ChoiceMessage>>
        {
            /// <summary>
            /// Runs only after a successful download. It reports completion, then wraps the same
            /// array as a success, so the result of the whole chain is the downloaded content.
            /// </summary>
            public override FSharpChoice<byte[], Utilities.ChoiceMessage> Invoke(byte[] bytes)
            {
                // Boxing to a nullable bool and comparing with true gives the same answer as
                // testing trackAction directly. Telemetry and Info logging exclude each other, so
                // a completion is never reported both ways.
                if ((this.trackAction as Boolean?) == true)
                {
                    // Telemetry receives the action, the manifest URL as Some, None for the extra
                    // property map, and the add-on.
                    FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, T, Unit>(this.telemetryFunction, Utilities.AddonActionStrings.DownloadComplete, FSharpOption<string>.Some(this.manifestUrl), FSharpOption<FSharpMap<string, string>>.None, this.addon);
                }
                else
                {
                    FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction = this.logFunction;
                    T addon = this.addon;
                    Utilities.LogLevel info = Utilities.LogLevel.Info;
                    // The "%s: %s" format is curried over two strings. Given DownloadComplete and
                    // the URL, it yields "DownloadComplete: " followed by the URL text.
                    FSharpFunc<string, FSharpFunc<string, string>> format = global::Microsoft.FSharp.Core.ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"));
                    // Applies the formatter to the action name and the URL, then passes the text
                    // to the log function together with the add-on and Info level.
                    FSharpFunc<T, Utilities.LogLevel>.InvokeFast<string, Unit>(logFunction, addon, info, FSharpFunc<string, string>.InvokeFast<string>(new UtilitiesV2.PairFormatFirstD(format), Utilities.AddonActionStrings.DownloadComplete.ToString(), this.manifestUrl));
                }
                // Return builds a Choice1Of2 around the incoming array as given, with no check on
                // its length or content.
                return Utilities.either.Return<byte[], Utilities.ChoiceMessage>(bytes);
            }
        }

        /// <summary>
        /// Receives the absolute Uri from the parse step, announces the download, fetches the bytes
        /// and chains into DownloadCompleteStep.
        /// </summary>
        [Serializable]
        internal class DownloadStartStep<T> : FSharpFunc<Uri, FSharpChoice<byte[], Utilities.ChoiceMessage>>
        {
            /// <summary>
            /// Chooses how download start and completion are reported: true sends them to
            /// telemetry, false writes them as Info log lines.
            /// </summary>
            public Boolean trackAction;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public T addon;

            /// <summary>
            /// Source of the bytes. Only DownloadByteArray is called on it, with the Uri produced
            /// by the parse step.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public IDownloaderV1 downloader;

            /// <summary>
            /// The URL text as supplied. It is kept for telemetry and log messages, while the
            /// download itself uses the parsed Uri.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public string manifestUrl;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction;

            /// <summary>
            /// Stores every dependency so that Invoke can hand the same values to the completion
            /// step.
            /// </summary>
            internal DownloadStartStep(Boolean trackAction, T addon, IDownloaderV1 downloader, string manifestUrl, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction, FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction)
            {
                this.trackAction = trackAction;
                this.addon = addon;
                this.downloader = downloader;
                this.manifestUrl = manifestUrl;
                this.telemetryFunction = telemetryFunction;
                this.logFunction = logFunction;
            }

            /// <summary>
            /// Reports the start before fetching, so a start report appears even when the download
            /// then fails.
            /// </summary>
            public override FSharpChoice<byte[], Utilities.ChoiceMessage> Invoke(Uri uri)
            {
                global::FSharpx.Choice.EitherBuilder either = Utilities.either;
                if ((this.trackAction as Boolean?) == true)
                {
                    FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, T, Unit>(this.telemetryFunction, Utilities.AddonActionStrings.DownloadStart, FSharpOption<string>.Some(this.manifestUrl), FSharpOption<FSharpMap<string, string>>.None, this.addon);
                }
                else
                {
                    FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction = this.logFunction;
                    T addon = this.addon;
                    Utilities.LogLevel info = Utilities.LogLevel.Info;
                    FSharpFunc<string, FSharpFunc<string, string>> format = global::Microsoft.FSharp.Core.ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"));
                    // Uses the same formatting as the completion step and produces "DownloadStart:
                    // " followed by the URL.
                    FSharpFunc<T, Utilities.LogLevel>.InvokeFast<string, Unit>(logFunction, addon, info, FSharpFunc<string, string>.InvokeFast<string>(new UtilitiesV2.PairFormatFirstC(format), Utilities.AddonActionStrings.DownloadStart.ToString(), this.manifestUrl));
                }
                // DownloadByteArray returns an option. OptionToChoice turns None into a
                // FailureServiceTagCsv action tagged "downloading" and turns Some into success.
                // Bind runs DownloadCompleteStep only on success, so a failed download produces no
                // completion report.
                return either.Bind<byte[], Utilities.ChoiceMessage, byte[]>(Utilities.OptionToChoice<Utilities.ChoiceMessage, byte[]>(Utilities.ChoiceMessage.NewAction(new Tuple<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(Utilities.AddonActionStrings.FailureServiceTagCsv, FSharpOption<string>.Some("downloading"), FSharpOption<FSharpMap<string, string>>.None)), this.downloader.DownloadByteArray(uri)), new DownloadCompleteStep<T>(this.trackAction, this.addon, this.manifestUrl, this.telemetryFunction, this.logFunction));
            }
        }

        /// <summary>
        /// Runs once the download is allowed and turns the stored URL text into an absolute Uri
        /// before any download work begins.
        /// </summary>
        [Serializable]
        internal class ParseManifestUrlStep<T> : FSharpFunc<Unit, FSharpChoice<byte[], Utilities.ChoiceMessage>>
        {
            public Boolean trackAction;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public T addon;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public IDownloaderV1 downloader;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public string manifestUrl;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction;

            /// <summary>
            /// Captures the values needed to build DownloadStartStep after the parse succeeds.
            /// </summary>
            internal ParseManifestUrlStep(Boolean trackAction, T addon, IDownloaderV1 downloader, string manifestUrl, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction, FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction)
            {
                this.trackAction = trackAction;
                this.addon = addon;
                this.downloader = downloader;
                this.manifestUrl = manifestUrl;
                this.telemetryFunction = telemetryFunction;
                this.logFunction = logFunction;
            }

            public override FSharpChoice<byte[], Utilities.ChoiceMessage> Invoke(Unit unit)
            {
                global::FSharpx.Choice.EitherBuilder either = Utilities.either;
                FSharpChoice<Uri, Utilities.ChoiceMessage> parsedUrl;
                Uri uri;
                // Only absolute URLs pass. A relative text such as "files/manifest.csv" fails
                // here, so the chain ends with a Parsing message and neither the start report nor
                // the download happens.
                if (Uri.TryCreate(this.manifestUrl, UriKind.Absolute, out uri))
                {
                    parsedUrl = FSharpChoice<Uri, Utilities.ChoiceMessage>.NewChoice1Of2(uri);
                }
                else
                {
                    // The failure carries the Parsing action and the text "Failed to parse url".
                    // The URL text itself is not part of the message.
                    parsedUrl = FSharpChoice<Uri, Utilities.ChoiceMessage>.NewChoice2Of2(
                        Utilities.ChoiceMessage.NewAction(new Tuple<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(Utilities.AddonActionStrings.Parsing, FSharpOption<string>.Some("Failed to parse url"), FSharpOption<FSharpMap<string, string>>.None)));
                }
                // Bind forwards the Uri to DownloadStartStep, or returns the parse failure
                // unchanged without building a download.
                return either.Bind(parsedUrl, new DownloadStartStep<T>(this.trackAction, this.addon, this.downloader, this.manifestUrl, this.telemetryFunction, this.logFunction));
            }
        }

        /// <summary>
        /// First step of the chain. It holds the app-state adapter, which only this step uses.
        /// </summary>
        [Serializable]
        internal class CheckDownloadAllowedStep<T> : FSharpFunc<Unit, FSharpChoice<byte[], Utilities.ChoiceMessage>>
        {
            public Boolean trackAction;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public T addon;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public IDownloaderV1 downloader;

            /// <summary>
            /// Used only to ask DownloadAllowedV1 whether a download may run. It is not passed on
            /// to later steps.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public IAppStateDataStoreAdapterV1 appstate;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public string manifestUrl;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction;

            internal CheckDownloadAllowedStep(Boolean trackAction, T addon, IDownloaderV1 downloader, IAppStateDataStoreAdapterV1 appstate, string manifestUrl, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction, FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction)
            {
                this.trackAction = trackAction;
                this.addon = addon;
                this.downloader = downloader;
                this.appstate = appstate;
                this.manifestUrl = manifestUrl;
                this.telemetryFunction = telemetryFunction;
                this.logFunction = logFunction;
            }

            public override FSharpChoice<byte[], Utilities.ChoiceMessage> Invoke(Unit unit)
            {
                // DownloadAllowedV1 yields a unit-or-ChoiceMessage choice. On success,
                // ParseManifestUrlStep runs next. On failure, the URL is never parsed and that
                // failure becomes the overall result.
                return Utilities.either.Bind(UtilitiesV1.DownloadAllowedV1(this.appstate), new ParseManifestUrlStep<T>(this.trackAction, this.addon, this.downloader, this.manifestUrl, this.telemetryFunction, this.logFunction));
            }
        }

        /// <summary>
        /// Entry closure taking four curried arguments: add-on, downloader, app state and URL. The
        /// tracking flag is fixed when the closure is constructed.
        /// </summary>
        [Serializable]
        internal class DownloadManifest<T> : OptimizedClosures.FSharpFunc<T, IDownloaderV1, IAppStateDataStoreAdapterV1, string, FSharpChoice<byte[], Utilities.ChoiceMessage>>
        {
            public Boolean trackAction;

            internal DownloadManifest(Boolean trackAction) => this.trackAction = trackAction;
            public override FSharpChoice<byte[], Utilities.ChoiceMessage> Invoke(T addon, IDownloaderV1 downloader, IAppStateDataStoreAdapterV1 appstate, string manifestUrl)
            {
                // Fresh telemetry and log function instances are created on every call and handed
                // down the whole chain.
                FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetry = new TelemetryFunction<T>();
                FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> log = new LogFunction<T>();
                // Run starts the chain inside the either builder. All fields are copied into each
                // step so that later steps can still reach them.
                return Utilities.either.Run(new CheckDownloadAllowedStep<T>(trackAction, addon, downloader, appstate, manifestUrl, telemetry, log));
            }
        }

        /// <summary>
        /// Adapts a curried three-argument call (source, event id, message) to
        /// ILoggerAdapterV1.Error. The four Log*Func classes differ only in which logger method
        /// they call.
        /// </summary>
        [Serializable]
        internal class LogErrorFunc : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public ILoggerAdapterV1 logger;

            internal LogErrorFunc(ILoggerAdapterV1 logger) => this.logger = logger;
            public override Unit Invoke(string source, int eventId, string message)
            {
                this.logger.Error(source, eventId, message);
                // F# represents the unit value as null, so returning null is how these closures
                // return unit.
                return null;
            }
        }

        /// <summary>
        /// Same shape as LogErrorFunc, forwarding to Warn.
        /// </summary>
        [Serializable]
        internal class LogWarnFunc : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public ILoggerAdapterV1 logger;

            internal LogWarnFunc(ILoggerAdapterV1 logger) => this.logger = logger;
            public override Unit Invoke(string source, int eventId, string message)
            {
                this.logger.Warn(source, eventId, message);
                return null;
            }
        }

        /// <summary>
        /// Same shape as LogErrorFunc, forwarding to Info.
        /// </summary>
        [Serializable]
        internal class LogInfoFunc : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public ILoggerAdapterV1 logger;

            internal LogInfoFunc(ILoggerAdapterV1 logger) => this.logger = logger;
            public override Unit Invoke(string source, int eventId, string message)
            {
                this.logger.Info(source, eventId, message);
                return null;
            }
        }

        /// <summary>
        /// Same shape as LogErrorFunc, forwarding to Debug.
        /// </summary>
        [Serializable]
        internal class LogDebugFunc : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public ILoggerAdapterV1 logger;

            internal LogDebugFunc(ILoggerAdapterV1 logger) => this.logger = logger;
            public override Unit Invoke(string source, int eventId, string message)
            {
                this.logger.Debug(source, eventId, message);
                return null;
            }
        }

        [Serializable]
        internal partial class LogWithAdapter<T> : FSharpFunc<ILoggerAdapterV1, Unit>
        {
            /// <summary>
            /// The add-on, level and message are captured so that the log write can wait until a
            /// logger adapter has been obtained.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public T addon;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Utilities.LogLevel level;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public string msg;

            internal LogWithAdapter(T addon, Utilities.LogLevel level, string msg)
            {
                this.addon = addon;
                this.level = level;
                this.msg = msg;
            }

            /// <summary>
            /// Builds a LogMessage from the captured values, applies it to the supplied logger and
            /// returns its unit result.
            /// </summary>
            public override Unit Invoke(ILoggerAdapterV1 logger)
            {
                return new UtilitiesV2.LogMessage<T>(addon, level, msg).Invoke(logger);
            }
        }

        /// <summary>
        /// Log function taking add-on, level and message. It looks up the logger adapter again on
        /// every call instead of holding one.
        /// </summary>
        [Serializable]
        internal class ServiceTagLogHandler<T> : OptimizedClosures.FSharpFunc<T, Utilities.LogLevel, string, Unit>
        {
            internal ServiceTagLogHandler()
            {
            }

            public override Unit Invoke(T addon, Utilities.LogLevel level, string msg)
            {
                // The log action is built first but runs only if an adapter is found below.
                FSharpFunc<ILoggerAdapterV1, Unit> action = new UtilitiesV2.LogWithAdapter<T>(addon, level, msg);
                // Asks ParameterStateV2 for the current load parameters with a GetAdaptersMessage.
                // The null second argument is F#'s representation of None for the optional
                // parameter.
                FSharpOption<LoadParametersV2> input = UtilitiesV2.ParameterStateV2.PostAndReply<FSharpOption<LoadParametersV2>>(new UtilitiesV2.GetAdaptersMessage(), null);
                // Map extracts the logger adapter when parameters exist, and Iterate runs the
                // action only for Some. When no parameters are loaded, the message is dropped
                // without any error.
                OptionModule.Iterate<ILoggerAdapterV1>(action, OptionModule.Map(new UtilitiesV2.GetLoggerAdapter(), input));
                return null;
            }
        }

        [Serializable]
        internal partial class ServiceTagMatch : FSharpFunc<string[], FSharpChoice<Unit, Utilities.ChoiceMessage>>
        {
            /// <summary>
            /// The constructor stores these five values unchanged for this closure, which maps a
            /// string array to a unit-or-ChoiceMessage choice.
            /// </summary>
            public IAppStateDataStoreAdapterV1 appstate;

            public string serviceTag;

            public string etagKey;

            public string targetedKey;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public string hostedEtag;

            internal ServiceTagMatch(IAppStateDataStoreAdapterV1 appstate, string serviceTag, string etagKey, string targetedKey, string hostedEtag)
            {
                this.appstate = appstate;
                this.serviceTag = serviceTag;
                this.etagKey = etagKey;
                this.targetedKey = targetedKey;
                this.hostedEtag = hostedEtag;
            }
        }
    }
}
