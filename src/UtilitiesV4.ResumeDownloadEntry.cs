/*
 * Builds the chain of F# closures for a resumed download, plus helpers that log and track add-on
 * actions. DownloadWithResumeStart logs the request URL and compares the cached content length
 * with the size of any file already at the destination. On a match it ends with an early success;
 * otherwise it binds into DownloadAllowedCheck. That check either yields an early failure carrying
 * the refusal message or binds into ResumeDownloadStep with the same captured resources, cached
 * length and file size. LogAndTrackAction asks ParameterStateV4 for the load parameters, picks the
 * telemetry and logger adapters through SelectAdapters, and hands them to TrackAction only when
 * they are present. ErrorLog and WarnLog forward a file, number and text to the logger, and
 * FormatMetaDataEntry renders one metadata pair.
 */
using System;
using System.Collections.Generic;
using System.IO;
using AddOn.Interfaces.V1;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

namespace Addon.Common
{
    public static partial class UtilitiesV4
    {
        /// <summary>
        /// Stops the download early when downloading is not allowed, otherwise goes on with the resumed download.
        /// </summary>
        internal sealed partial class DownloadAllowedCheck : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
        {
            public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(Unit unitVar)
            {
                var downloadAllowed = UtilitiesV1.DownloadAllowedV1(appstate);
                // Only the Choice2Of2 case, which carries a message, counts as a refusal; any
                // other result from DownloadAllowedV1 is treated as allowed.
                var notAllowed = downloadAllowed as FSharpChoice<Unit, Utilities.ChoiceMessage>.Choice2Of2;
                // A refusal becomes an EarlyFailure wrapping that message in the second case; the
                // allowed path yields Choice1Of2 holding null, which is how F# represents the unit
                // value.
                var allowed = notAllowed != null
                    ? FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>.NewChoice2Of2(Utilities.ChoiceOverload<Unit>.NewEarlyFailure(notAllowed.Item))
                    : FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>.NewChoice1Of2(null);
                // ResumeDownloadStep gets the same appstate, resources and helpers, plus the
                // cached length and file size measured at the start, so nothing is read again
                // before the download step.
                return Utilities.either.Bind<Unit, Utilities.ChoiceOverload<Unit>, Unit>(allowed,
                    new ResumeDownloadStep(appstate, downloaderResources, logAndTrack, writeHelper, tryDeleteBaseDir, verifyFile, requestHeader, cachedContentLength, fileSizeOption));
            }
        }

        /// <summary>
        /// Start of a resumed download: a file on disk whose size matches the cached content length ends the download early.
        /// </summary>
        [Serializable]
        internal sealed class DownloadWithResumeStart<T> : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
        {
            /// <summary>
            /// Captured state for the whole chain; every field except addon and logFunction is
            /// passed on unchanged to DownloadAllowedCheck.
            /// </summary>
            public T addon;
            public IAppStateDataStoreAdapterV1 appstate;
            public Utilities.ResumeDownloaderResources downloaderResources;
            /// <summary>
            /// Curried logger taking the addon, then the level, then the message text.
            /// </summary>
            public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction;
            /// <summary>
            /// Curried tracker taking the action, optional details, optional metadata map and log
            /// level, in that order.
            /// </summary>
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
            /// <summary>
            /// Generic F# functions that this class only carries forward and never invokes itself.
            /// </summary>
            public FSharpTypeFunc writeHelper;
            public FSharpTypeFunc tryDeleteBaseDir;
            public FSharpTypeFunc verifyFile;
            public FSharpTypeFunc requestHeader;

            internal DownloadWithResumeStart(T addon,
                IAppStateDataStoreAdapterV1 appstate,
                Utilities.ResumeDownloaderResources downloaderResources,
                FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction,
                FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack,
                FSharpTypeFunc writeHelper,
                FSharpTypeFunc tryDeleteBaseDir,
                FSharpTypeFunc verifyFile,
                FSharpTypeFunc requestHeader)
            {
                this.addon = addon;
                this.appstate = appstate;
                this.downloaderResources = downloaderResources;
                this.logFunction = logFunction;
                this.logAndTrack = logAndTrack;
                this.writeHelper = writeHelper;
                this.tryDeleteBaseDir = tryDeleteBaseDir;
                this.verifyFile = verifyFile;
                this.requestHeader = requestHeader;
            }

            public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(Unit unitVar)
            {
                // Logging comes before any disk or state access, so every attempt records its URL
                // even if a later step throws.
                logFunction.Invoke(addon).Invoke(Utilities.LogLevel.Info).Invoke("DownloadWithResumed called with url: " + downloaderResources.RequestUrl.ToString());

                // The cached content length sits under the content-length key; a None result
                // means no length was recorded and a resume match is impossible.
                var cachedContentLength = appstate.RequestEntry(downloaderResources.ContentLengthKey);
                // Stays None (null) unless a non-empty file already exists at the destination
                // path.
                FSharpOption<long> fileSizeOption = null;
                if (File.Exists(downloaderResources.DestPath))
                {
                    var length = new FileInfo(downloaderResources.DestPath).Length;
                    // A zero-length file is treated like a missing one, so a cached length of "0"
                    // can never match it and an empty file is never taken as a finished download.
                    if (length != 0L)
                    {
                        fileSizeOption = FSharpOption<long>.Some(length);
                    }
                }

                FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> fileOnDisk;
                // ParseInt64 runs only when both values exist; a cached value that is not a valid
                // 64-bit integer throws here instead of falling through. Example: cached "1048576"
                // with a 1048576-byte file matches, while a 1048000-byte partial file does not.
                if (cachedContentLength != null && fileSizeOption != null
                    && LanguagePrimitives.ParseInt64(cachedContentLength.Value) == fileSizeOption.Value)
                {
                    // Records a Verification action with detail "file_on_disk", no metadata, at
                    // Info level.
                    logAndTrack.Invoke(Utilities.AddonActionStrings.Verification)
                        .Invoke(FSharpOption<string>.Some("file_on_disk"))
                        .Invoke(null)
                        .Invoke(Utilities.LogLevel.Info);
                    // Wraps an EarlySuccess holding null in the second case, the same case
                    // DownloadAllowedCheck uses for its refusal, keeping it apart from the
                    // continue value.
                    fileOnDisk = FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>.NewChoice2Of2(Utilities.ChoiceOverload<Unit>.NewEarlySuccess(null));
                }
                else
                {
                    fileOnDisk = FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>.NewChoice1Of2(null);
                }

                // The file-on-disk result is bound first and DownloadAllowedCheck second, so the
                // permission check receives the cached length and file size measured here.
                return Utilities.either.Bind<Unit, Utilities.ChoiceOverload<Unit>, Unit>(fileOnDisk,
                    new DownloadAllowedCheck(appstate, downloaderResources, logAndTrack, writeHelper, tryDeleteBaseDir, verifyFile, requestHeader, cachedContentLength, fileSizeOption));
            }
        }

        /// <summary>
        /// Formats one metadata entry as "key: value".
        /// </summary>
        [Serializable]
        internal sealed class FormatMetaDataEntry : FSharpFunc<KeyValuePair<string, string>, string>
        {
            internal FormatMetaDataEntry()
            {
            }

            public override string Invoke(KeyValuePair<string, string> kvp)
            {
                // Example: key "size" with value "42" gives "size: 42".
                return string.Format("{0}: {1}", kvp.Key, kvp.Value);
            }
        }

        /// <summary>
        /// Tracks an action with the telemetry and logger adapters.
        /// </summary>
        [Serializable]
        internal sealed partial class TrackAction<T> : FSharpFunc<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>, Unit>
        {
            public Utilities.AddonActionStrings action;
            public FSharpOption<string> details;
            public FSharpOption<FSharpMap<string, string>> metaData;
            public T addon;

            internal TrackAction(Utilities.AddonActionStrings action, FSharpOption<string> details, FSharpOption<FSharpMap<string, string>> metaData, T addon)
            {
                this.action = action;
                this.details = details;
                this.metaData = metaData;
                this.addon = addon;
            }

            public override Unit Invoke(Tuple<ITelemetryAdapterV1, ILoggerAdapterV1> adapters)
            {
                // Unpacks the adapter pair and passes it with the captured action, details,
                // metadata and addon to TrackWithAdapters; null is returned as the F# unit value.
                TrackWithAdapters(adapters.Item1, adapters.Item2, action, details, metaData, addon);
                return null;
            }
        }

        /// <summary>
        /// Picks the telemetry and logger adapters from the load parameters.
        /// </summary>
        [Serializable]
        internal sealed class SelectAdapters : FSharpFunc<Addon.Interfaces.V4.LoadParametersV4, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>
        {
            internal SelectAdapters()
            {
            }

            public override Tuple<ITelemetryAdapterV1, ILoggerAdapterV1> Invoke(Addon.Interfaces.V4.LoadParametersV4 p)
            {
                // Keeps only the two adapters the tracking step needs, telemetry first, logger
                // second.
                return new Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>(p.telemetryAdapter, p.loggerAdapter);
            }
        }

        /// <summary>
        /// Logs and tracks an action when adapters have been loaded.
        /// </summary>
        [Serializable]
        internal sealed class LogAndTrackAction<T> : OptimizedClosures.FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>, T, Unit>
        {
            internal LogAndTrackAction()
            {
            }

            public override Unit Invoke(Utilities.AddonActionStrings action, FSharpOption<string> details, FSharpOption<FSharpMap<string, string>> metaData, T addon)
            {
                // Sends GetAdaptersMessage to ParameterStateV4 and waits for the reply; a None
                // reply, meaning no load parameters, stays None after the map.
                var adapters = OptionModule.Map<Addon.Interfaces.V4.LoadParametersV4, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>(
                    new SelectAdapters(),
                    ParameterStateV4.PostAndReply<FSharpOption<Addon.Interfaces.V4.LoadParametersV4>>(new GetAdaptersMessage(), null));
                // Iterate runs TrackAction only when adapters exist, so an action issued while
                // none are available is skipped without error.
                OptionModule.Iterate<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>(new TrackAction<T>(action, details, metaData, addon), adapters);
                return null;
            }
        }

        /// <summary>
        /// Passes an error to the logger.
        /// </summary>
        [Serializable]
        internal sealed class ErrorLog : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            public ILoggerAdapterV1 logger;

            internal ErrorLog(ILoggerAdapterV1 logger)
            {
                this.logger = logger;
            }

            /// <summary>
            /// All three arguments go straight to logger.Error in the same order; null is returned
            /// as unit.
            /// </summary>
            public override Unit Invoke(string file, int num, string text)
            {
                logger.Error(file, num, text);
                return null;
            }
        }

        /// <summary>
        /// Passes a warning to the logger.
        /// </summary>
        [Serializable]
        internal sealed class WarnLog : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            public ILoggerAdapterV1 logger;

            internal WarnLog(ILoggerAdapterV1 logger)
            {
                this.logger = logger;
            }

            /// <summary>
            /// All three arguments go straight to logger.Warn in the same order; null is returned
            /// as unit.
            /// </summary>
            public override Unit Invoke(string file, int num, string text)
            {
                logger.Warn(file, num, text);
                return null;
            }
        }
    }
}
