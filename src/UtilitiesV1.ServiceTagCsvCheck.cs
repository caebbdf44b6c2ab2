/*
 * Builds F# closures for three jobs: downloading bytes for an addon, writing addon log lines to a
 * logger adapter, and checking a service tag against a hosted, compressed CSV list. Each step
 * returns a Choice, where Choice2Of2 carries a ChoiceMessage, and the either builder's Bind stops
 * the chain at the first Choice2Of2. The default download runs DefaultGetBytes, then
 * GetBytesIfAllowed, then DownloadManifestClosure, then DownloadStartStep. Logging asks
 * ParameterStateV1 for the load parameters and writes through their logger adapter. The CSV check
 * reads the hosted ETag, may skip the download, and otherwise downloads, decompresses and
 * compares, recording the ETag and a targeted flag in app state.
 */
using System;

using AddOn.Interfaces.V1;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

namespace Addon.Common
{
    public static partial class UtilitiesV1
    {
        // HTTP utils

        internal sealed partial class DownloadManifestClosure<T> : FSharpFunc<Unit, FSharpChoice<byte[], Utilities.ChoiceMessage>>
        {
            /// <summary>
            /// Stores the captured inputs so that, once the URL parses, Invoke can pass them
            /// unchanged to DownloadStartStep.
            /// </summary>
            internal DownloadManifestClosure(bool trackAction, T addon, IDownloaderV1 downloader, string manifestUrl, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction, FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction)
            {
                this.trackAction = trackAction;
                this.addon = addon;
                this.downloader = downloader;
                this.manifestUrl = manifestUrl;
                this.telemetryFunction = telemetryFunction;
                this.logFunction = logFunction;
            }

            /// <summary>
            /// The URL is parsed first. A relative or malformed string such as "manifest.json"
            /// gives Choice2Of2 with a Parsing action and the text "Failed to parse url", and Bind
            /// then never starts the download step.
            /// </summary>
            public override FSharpChoice<byte[], Utilities.ChoiceMessage> Invoke(Unit unitVar)
            {
                FSharpx.Choice.EitherBuilder either = Utilities.either;
                Uri uri;
                FSharpChoice<Uri, Utilities.ChoiceMessage> parsedUri;

                // UriKind.Absolute rejects relative references, and Uri.TryCreate returns false
                // rather than throwing when manifestUrl is null.
                if (Uri.TryCreate(manifestUrl, UriKind.Absolute, out uri))
                {
                    parsedUri = FSharpChoice<Uri, Utilities.ChoiceMessage>.NewChoice1Of2(uri);
                }
                else
                {
                    // The null third tuple item is F#'s None for the optional property map, so
                    // this failure carries only the action and the message.
                    parsedUri = FSharpChoice<Uri, Utilities.ChoiceMessage>.NewChoice2Of2(Utilities.ChoiceMessage.NewAction(new Tuple<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(Utilities.AddonActionStrings.Parsing, FSharpOption<string>.Some("Failed to parse url"), null)));
                }

                // On success the parsed Uri is the input to DownloadStartStep, which also receives
                // trackAction, the addon, the downloader, the raw URL string, telemetry and
                // logging.
                return either.Bind<Uri, Utilities.ChoiceMessage, byte[]>(parsedUri, new DownloadStartStep<T>(trackAction, addon, downloader, manifestUrl, telemetryFunction, logFunction));
            }
        }

        /// <summary>
        /// Holds every input of the default fetch. The app state is used only for the allowed check
        /// here and is not passed on to the manifest step.
        /// </summary>
        internal sealed class GetBytesIfAllowed<T> : FSharpFunc<Unit, FSharpChoice<byte[], Utilities.ChoiceMessage>>
        {
            public bool trackAction;
            public T addon;
            public IDownloaderV1 downloader;
            public IAppStateDataStoreAdapterV1 appstate;
            public string manifestUrl;
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction;
            public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction;

            internal GetBytesIfAllowed(bool trackAction, T addon, IDownloaderV1 downloader, IAppStateDataStoreAdapterV1 appstate, string manifestUrl, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction, FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction)
            {
                this.trackAction = trackAction;
                this.addon = addon;
                this.downloader = downloader;
                this.appstate = appstate;
                this.manifestUrl = manifestUrl;
                this.telemetryFunction = telemetryFunction;
                this.logFunction = logFunction;
            }

            public override FSharpChoice<byte[], Utilities.ChoiceMessage> Invoke(Unit unitVar)
            {
                // If DownloadAllowedV1 returns Choice2Of2, that message is the result and the URL
                // is never parsed. Only its Choice1Of2 (unit) continues into
                // DownloadManifestClosure.
                return Utilities.either.Bind<Unit, Utilities.ChoiceMessage, byte[]>(UtilitiesV1.DownloadAllowedV1(appstate), new DownloadManifestClosure<T>(trackAction, addon, downloader, manifestUrl, telemetryFunction, logFunction));
            }
        }

        /// <summary>
        /// A four-argument curried function (addon, downloader, appstate, url) with the same shape
        /// as the csvDownloader taken by the CSV check, so it can be passed in that role.
        /// trackAction is the only captured value and is forwarded down the chain.
        /// </summary>
        internal sealed class DefaultGetBytes<T> : OptimizedClosures.FSharpFunc<T, IDownloaderV1, IAppStateDataStoreAdapterV1, string, FSharpChoice<byte[], Utilities.ChoiceMessage>>
        {
            public bool trackAction;

            internal DefaultGetBytes(bool trackAction)
            {
                this.trackAction = trackAction;
            }

            public override FSharpChoice<byte[], Utilities.ChoiceMessage> Invoke(T addon, IDownloaderV1 downloader, IAppStateDataStoreAdapterV1 appstate, string manifestUrl)
            {
                // Each call builds new telemetry and log closures and hands them down with
                // trackAction, so no closure state is shared between calls.
                FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction = new TrackActionClosure<T>();
                FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction = new LogMsgSinkClosure<T>();
                // The whole chain (allowed check, URL parse, download) is wrapped in the either
                // builder through Run, so each step short-circuits on the first Choice2Of2.
                return Utilities.either.Run(new GetBytesIfAllowed<T>(trackAction, addon, downloader, appstate, manifestUrl, telemetryFunction, logFunction));
            }
        }

        /// <summary>
        /// Adapts logger.Error to a three-argument F# function (source, event id, message). This
        /// lets WriteToLogger choose a writer per level and call them all the same way. Returning
        /// null gives F#'s unit value.
        /// </summary>
        internal sealed class ErrorWriter : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            public ILoggerAdapterV1 logger;

            internal ErrorWriter(ILoggerAdapterV1 logger)
            {
                this.logger = logger;
            }

            public override Unit Invoke(string source, int eventId, string message)
            {
                logger.Error(source, eventId, message);
                return null;
            }
        }

        /// <summary>
        /// Same adapter shape as ErrorWriter, routed to logger.Warn.
        /// </summary>
        internal sealed class WarnWriter : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            public ILoggerAdapterV1 logger;

            internal WarnWriter(ILoggerAdapterV1 logger)
            {
                this.logger = logger;
            }

            public override Unit Invoke(string source, int eventId, string message)
            {
                logger.Warn(source, eventId, message);
                return null;
            }
        }

        /// <summary>
        /// Same adapter shape as ErrorWriter, routed to logger.Info.
        /// </summary>
        internal sealed class InfoWriter : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            public ILoggerAdapterV1 logger;

            internal InfoWriter(ILoggerAdapterV1 logger)
            {
                this.logger = logger;
            }

            public override Unit Invoke(string source, int eventId, string message)
            {
                logger.Info(source, eventId, message);
                return null;
            }
        }

        /// <summary>
        /// Same adapter shape as ErrorWriter, routed to logger.Debug.
        /// </summary>
        internal sealed class DebugWriter : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            public ILoggerAdapterV1 logger;

            internal DebugWriter(ILoggerAdapterV1 logger)
            {
                this.logger = logger;
            }

            public override Unit Invoke(string source, int eventId, string message)
            {
                logger.Debug(source, eventId, message);
                return null;
            }
        }

        /// <summary>
        /// Captures one pending log entry and writes it when given a logger adapter. Option.Iterate
        /// invokes it only when load parameters exist.
        /// </summary>
        internal sealed class WriteToLogger<T> : FSharpFunc<ILoggerAdapterV1, Unit>
        {
            public T addon;
            public Utilities.LogLevel level;
            public string msg;

            internal WriteToLogger(T addon, Utilities.LogLevel level, string msg)
            {
                this.addon = addon;
                this.level = level;
                this.msg = msg;
            }

            public override Unit Invoke(ILoggerAdapterV1 logger)
            {
                OptimizedClosures.FSharpFunc<string, int, string, Unit> write;
                // Warn, Info and Debug map to their own writer methods. Any other level tag falls
                // through to ErrorWriter.
                switch (level.Tag)
                {
                    case Utilities.LogLevel.Tags.Warn:
                        write = new WarnWriter(logger);
                        break;
                    case Utilities.LogLevel.Tags.Info:
                        write = new InfoWriter(logger);
                        break;
                    case Utilities.LogLevel.Tags.Debug:
                        write = new DebugWriter(logger);
                        break;
                    default:
                        write = new ErrorWriter(logger);
                        break;
                }
                // Id and Version are read through dynamic binding, so T must expose an Id
                // convertible to string and a Version convertible to int. This is checked only at
                // runtime, by the binder.
                string id = ((dynamic)addon).Id;
                int version = ((dynamic)addon).Version;
                // The addon id becomes the log source and its version becomes the event id. For
                // example, an addon with Id "x" and Version 3 logs as source "x", event 3.
                return write.Invoke(id, version, msg);
            }
        }

        /// <summary>
        /// Projection used with Option.Map to take the logger adapter out of the load parameters.
        /// </summary>
        internal sealed class GetLoggerAdapter : FSharpFunc<LoadParametersV1, ILoggerAdapterV1>
        {
            internal GetLoggerAdapter()
            {
            }

            public override ILoggerAdapterV1 Invoke(LoadParametersV1 p)
            {
                return p.loggerAdapter;
            }
        }

        /// <summary>
        /// Wraps the reply channel in a GetAdapters message, the form PostAndReply needs to ask the
        /// parameter agent for its current load parameters.
        /// </summary>
        internal sealed class RequestAdapters : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>>, UtilitiesV1.LoadParameterMsgs>
        {
            internal RequestAdapters()
            {
            }

            public override UtilitiesV1.LoadParameterMsgs Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>> rc)
            {
                return UtilitiesV1.LoadParameterMsgs.NewGetAdapters(rc);
            }
        }

        /// <summary>
        /// Log function with the curried shape addon → level → message. It matches the logFunction
        /// and logger parameters used elsewhere in this class.
        /// </summary>
        internal sealed class LogToAdapter<T> : OptimizedClosures.FSharpFunc<T, Utilities.LogLevel, string, Unit>
        {
            internal LogToAdapter()
            {
            }

            public override Unit Invoke(T addon, Utilities.LogLevel level, string msg)
            {
                // PostAndReply blocks the caller until the agent replies. The null timeout is F#'s
                // None, so no timeout is applied.
                FSharpOption<LoadParametersV1> parameters = UtilitiesV1.ParameterStateV1.PostAndReply<FSharpOption<LoadParametersV1>>(new RequestAdapters(), null);
                // When the agent replies None, Map yields None and Iterate does nothing, so the
                // message is silently dropped before load parameters are set.
                OptionModule.Iterate<ILoggerAdapterV1>(new WriteToLogger<T>(addon, level, msg), OptionModule.Map<LoadParametersV1, ILoggerAdapterV1>(new GetLoggerAdapter(), parameters));
                return null;
            }
        }

        // CSV utils

        internal sealed class CheckParsedServiceTags : FSharpFunc<string[], FSharpChoice<Unit, Utilities.ChoiceMessage>>
        {
            public IAppStateDataStoreAdapterV1 appstate;
            public string serviceTag;
            /// <summary>
            /// etagKey and targetedKey name app-state entries; hostedEtag is the ETag just read for
            /// the CSV URL.
            /// </summary>
            public string etagKey;
            public string targetedKey;
            public string hostedEtag;

            internal CheckParsedServiceTags(IAppStateDataStoreAdapterV1 appstate, string serviceTag, string etagKey, string targetedKey, string hostedEtag)
            {
                this.appstate = appstate;
                this.serviceTag = serviceTag;
                this.etagKey = etagKey;
                this.targetedKey = targetedKey;
                this.hostedEtag = hostedEtag;
            }

            public override FSharpChoice<Unit, Utilities.ChoiceMessage> Invoke(string[] parsedCSV)
            {
                FSharpx.Choice.EitherBuilder either = Utilities.either;
                FSharpChoice<Unit, Utilities.ChoiceMessage> checkResult;

                // A true result from CompareParsedCSV means the service tag counts as listed in
                // the decompressed rows.
                if (Utilities.CompareParsedCSV(serviceTag, parsedCSV))
                {
                    // The ETag and the targeted flag "true" are written only on a match. Together
                    // they let a later check with an unchanged hosted ETag skip the download.
                    appstate.AddEntry(etagKey, hostedEtag);
                    appstate.AddEntry(targetedKey, "true");
                    checkResult = FSharpChoice<Unit, Utilities.ChoiceMessage>.NewChoice1Of2(null);
                }
                else
                {
                    // Only the ETag is stored here, and the targeted flag stays absent. A later
                    // check with the same hosted ETag therefore still downloads again, because the
                    // skip also requires the flag.
                    appstate.AddEntry(etagKey, hostedEtag);
                    checkResult = FSharpChoice<Unit, Utilities.ChoiceMessage>.NewChoice2Of2(Utilities.ChoiceMessage.NewAction(new Tuple<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(Utilities.AddonActionStrings.FailureServiceTagCsv, FSharpOption<string>.Some("not_on_csv"), null)));
                }

                // ReturnFrom passes the already-built Choice through unchanged.
                return either.ReturnFrom<FSharpChoice<Unit, Utilities.ChoiceMessage>>(checkResult);
            }
        }

        internal sealed class ParseServiceTagCsv : FSharpFunc<byte[], FSharpChoice<Unit, Utilities.ChoiceMessage>>
        {
            public IAppStateDataStoreAdapterV1 appstate;
            public string serviceTag;
            public string etagKey;
            public string targetedKey;
            public string hostedEtag;

            internal ParseServiceTagCsv(IAppStateDataStoreAdapterV1 appstate, string serviceTag, string etagKey, string targetedKey, string hostedEtag)
            {
                this.appstate = appstate;
                this.serviceTag = serviceTag;
                this.etagKey = etagKey;
                this.targetedKey = targetedKey;
                this.hostedEtag = hostedEtag;
            }

            public override FSharpChoice<Unit, Utilities.ChoiceMessage> Invoke(byte[] bytes)
            {
                // UncompressServiceTags gives an option. None becomes Choice2Of2 with
                // FailureServiceTagCsv and "decompressing", so no comparison runs and no ETag is
                // stored.
                var parsedCSV = Utilities.OptionToChoice<Utilities.ChoiceMessage, string[]>(Utilities.ChoiceMessage.NewAction(new Tuple<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(Utilities.AddonActionStrings.FailureServiceTagCsv, FSharpOption<string>.Some("decompressing"), null)), Utilities.UncompressServiceTags(bytes));
                // On successful decompression, the rows go to CheckParsedServiceTags, which writes
                // app state and gives the final outcome.
                return Utilities.either.Bind<string[], Utilities.ChoiceMessage, Unit>(parsedCSV, new CheckParsedServiceTags(appstate, serviceTag, etagKey, targetedKey, hostedEtag));
            }
        }

        internal sealed class DownloadServiceTagCsv<T> : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceMessage>>
        {
            public T addon;
            public IDownloaderV1 downloader;
            public IAppStateDataStoreAdapterV1 appstate;
            public string csvUrl;
            public string serviceTag;
            public string etagKey;
            public string targetedKey;
            public FSharpFunc<T, FSharpFunc<IDownloaderV1, FSharpFunc<IAppStateDataStoreAdapterV1, FSharpFunc<string, FSharpChoice<byte[], Utilities.ChoiceMessage>>>>> csvDownloader;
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
                // The targeted flag is cleared before downloading. Any later failure (download,
                // decompression or no match) leaves it absent, and only a match in
                // CheckParsedServiceTags writes it back.
                appstate.RemoveEntry(targetedKey);
                // InvokeFast applies the curried four-argument downloader in one call. A
                // DefaultGetBytes instance fits this parameter.
                var bytes = FSharpFunc<T, IDownloaderV1>.InvokeFast<IAppStateDataStoreAdapterV1, string, FSharpChoice<byte[], Utilities.ChoiceMessage>>(csvDownloader, addon, downloader, appstate, csvUrl);
                // hostedEtag is carried forward so the ETag is recorded only after bytes were
                // downloaded and decompressed.
                return Utilities.either.Bind<byte[], Utilities.ChoiceMessage, Unit>(bytes, new ParseServiceTagCsv(appstate, serviceTag, etagKey, targetedKey, hostedEtag));
            }
        }

        internal sealed partial class CheckServiceTagInCsv<T> : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceMessage>>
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
            /// Log function with the same addon → level → message shape as LogToAdapter. Here it is
            /// used only to record the CSV URL.
            /// </summary>
            public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logger;

            internal CheckServiceTagInCsv(T addon, IDownloaderV1 downloader, IAppStateDataStoreAdapterV1 appstate, string csvUrl, string serviceTag, string etagKey, string targetedKey, FSharpFunc<T, FSharpFunc<IDownloaderV1, FSharpFunc<IAppStateDataStoreAdapterV1, FSharpFunc<string, FSharpChoice<byte[], Utilities.ChoiceMessage>>>>> csvDownloader, FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logger)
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

            /// <summary>
            /// Same outcomes as the helper's check, with the ETag read by ETagRequestV1: without a
            /// hosted tag the stored targeted flag decides; a hosted tag equal to the stored one
            /// with a targeted flag stored skips the download; otherwise the list is downloaded,
            /// decompressed and compared.
            /// </summary>
            public override FSharpChoice<Unit, Utilities.ChoiceMessage> Invoke(Unit unitVar)
            {
                // The URL is logged at Info level through the format "CSV URL: %s" before any
                // network request is made.
                FSharpFunc<T, Utilities.LogLevel>.InvokeFast<string, Unit>(logger, addon, Utilities.LogLevel.Info, ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, string>>(new PrintfFormat<FSharpFunc<string, string>, Unit, string, string>("CSV URL: %s")).Invoke(csvUrl));
                FSharpChoice<string, Utilities.ChoiceMessage> hosted = UtilitiesV1.ETagRequestV1(csvUrl, appstate);
                FSharpChoice<Unit, Utilities.ChoiceMessage> result;
                // The message from a failed ETag request is discarded. If a targeted flag is
                // stored the result is success; if not, it is FailureServiceTagCsv with
                // "not_on_csv".
                if (hosted is FSharpChoice<string, Utilities.ChoiceMessage>.Choice2Of2)
                {
                    result = appstate.RequestEntry(targetedKey) == null
                        ? FSharpChoice<Unit, Utilities.ChoiceMessage>.NewChoice2Of2(Utilities.ChoiceMessage.NewAction(new Tuple<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(Utilities.AddonActionStrings.FailureServiceTagCsv, FSharpOption<string>.Some("not_on_csv"), null)))
                        : FSharpChoice<Unit, Utilities.ChoiceMessage>.NewChoice1Of2(null);
                }
                else
                {
                    // A two-case Choice leaves only Choice1Of2 here, so the cast yields the hosted
                    // ETag string.
                    string hostedEtag = ((FSharpChoice<string, Utilities.ChoiceMessage>.Choice1Of2)hosted).Item;
                    FSharpOption<string> storedEtag = appstate.RequestEntry(etagKey);
                    // string.Equals is ordinal and case-sensitive. A stored "abc" with hosted
                    // "abc" and the flag present returns success without downloading. A hosted
                    // "abd", a missing stored ETag or a missing flag each runs the download.
                    result = storedEtag != null && appstate.RequestEntry(targetedKey) != null && string.Equals(storedEtag.Value, hostedEtag)
                        ? FSharpChoice<Unit, Utilities.ChoiceMessage>.NewChoice1Of2(null)
                        : Utilities.either.Run(new DownloadServiceTagCsv<T>(addon, downloader, appstate, csvUrl, serviceTag, etagKey, targetedKey, csvDownloader, hostedEtag));
                }
                // ReturnFrom hands back the result chosen above unchanged, whichever branch
                // produced it.
                return Utilities.either.ReturnFrom<FSharpChoice<Unit, Utilities.ChoiceMessage>>(result);
            }
        }
    }
}
