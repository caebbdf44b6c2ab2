/*
 * Builds the function objects behind a gated manifest download, curried string formatting, and
 * addon telemetry and logging. DownloadIfAllowed is a deferred step: when invoked, it asks
 * UtilitiesV1.DownloadAllowedV1 whether downloads are allowed and only then runs ParseManifestUrl
 * with its stored inputs. TrackAction and LogMessage both post a GetAdapters request to the shared
 * UtilitiesV1.ParameterStateV1 agent, wait for its reply, and act only when load parameters come
 * back. The format classes are curried wrappers: each Invoke takes one string argument and passes
 * the partial result to the next wrapper in the chain. LogError, LogWarn, LogInfo and LogDebug
 * pass three arguments straight to the matching ILoggerAdapterV1 method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Security.Cryptography;

using Microsoft.FSharp.Core;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Collections;
using FSharp.Data;

using AddOn.Interfaces.V1;


namespace Addon.Common
{
    [CompilationMapping(SourceConstructFlags.Module)]
    public static partial class UtilitiesV3
    {
        /// <summary>
        /// Unit-taking closure that holds everything a manifest download needs, so the permission
        /// check and the download happen only when Invoke is called. Its result is either the
        /// downloaded bytes or a ChoiceMessage describing the failure.
        /// </summary>
        [Serializable]
        internal sealed class DownloadIfAllowed<T> : FSharpFunc<Unit, FSharpChoice<byte[], Utilities.ChoiceMessage>>
        {
            /// <summary>
            /// Passed through to ParseManifestUrl unchanged. This class never reads it.
            /// </summary>
            public bool trackAction;
            /// <summary>
            /// Addon the download is for; passed on unchanged to ParseManifestUrl.
            /// </summary>
            public T addon;
            /// <summary>
            /// Downloader handed to ParseManifestUrl; this class never calls it.
            /// </summary>
            public IDownloaderV1 downloader;
            /// <summary>
            /// Read only by the DownloadAllowedV1 check in Invoke.
            /// </summary>
            public IAppStateDataStoreAdapterV1 appstate;
            /// <summary>
            /// Manifest address passed unchanged to ParseManifestUrl; it is not checked here.
            /// </summary>
            public string manifestUrl;

            /// <summary>
            /// Curried telemetry callback that takes an action, optional details, optional metadata
            /// map, and the addon. It is passed on to ParseManifestUrl.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction;
            /// <summary>
            /// Curried log callback that takes the addon, a level and a message. It is passed on to
            /// ParseManifestUrl.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction;

            /// <summary>
            /// Stores every argument as given, with no null checks, so a missing dependency only
            /// shows up once Invoke reaches the step that uses it.
            /// </summary>
            [DebuggerNonUserCode]
            internal DownloadIfAllowed(bool trackAction, T addon, IDownloaderV1 downloader, IAppStateDataStoreAdapterV1 appstate, string manifestUrl, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction, FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction)
            {
                this.trackAction = trackAction;
                this.addon = addon;
                this.downloader = downloader;
                this.appstate = appstate;
                this.manifestUrl = manifestUrl;
                this.telemetryFunction = telemetryFunction;
                this.logFunction = logFunction;
            }
            /// <summary>
            /// DownloadAllowedV1 runs again on every invocation, so the permission result is never
            /// cached in this object.
            /// </summary>
            public override FSharpChoice<byte[], Utilities.ChoiceMessage> Invoke(Unit unitVar)
            {
                // The bind runs the ParseManifestUrl step only when DownloadAllowedV1 reports success. When the
                // stored app state disallows the download, that failure ChoiceMessage is returned
                // as is, and nothing is downloaded, tracked or logged. appstate is used only for
                // this check and is not passed on to ParseManifestUrl.
                return Utilities.either.Bind<Unit, Utilities.ChoiceMessage, byte[]>(UtilitiesV1.DownloadAllowedV1(appstate), new ParseManifestUrl<T>(trackAction, addon, downloader, manifestUrl, telemetryFunction, logFunction));
            }
        }

        /// <summary>
        /// Final stage of the KeyValueFormat chain. It applies the already partially applied
        /// function to the second string.
        /// </summary>
        [Serializable]
        internal sealed class KeyValueFormatLast : FSharpFunc<string, string>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> clo2;

            [DebuggerNonUserCode]
            internal KeyValueFormatLast(FSharpFunc<string, string> clo2)
            {
                this.clo2 = clo2;
            }
            /// <summary>
            /// For example, if clo2 came from applying a two-string formatter to "k", then
            /// Invoke("v") returns that formatter's result for ("k", "v").
            /// </summary>
            public override string Invoke(string arg20)
            {
                return clo2.Invoke(arg20);
            }
        }

        /// <summary>
        /// Curried two-string formatter wrapper. Applying the first string returns a
        /// KeyValueFormatLast that waits for the second, so the final string matches calling clo1
        /// with both arguments directly.
        /// </summary>
        [Serializable]
        internal sealed class KeyValueFormat : FSharpFunc<string, FSharpFunc<string, string>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> clo1;

            [DebuggerNonUserCode]
            internal KeyValueFormat(FSharpFunc<string, FSharpFunc<string, string>> clo1)
            {
                this.clo1 = clo1;
            }
            /// <summary>
            /// clo1 is called as soon as the first argument arrives, so any work or exception in
            /// that first stage happens here, before the second string is supplied.
            /// </summary>
            public override FSharpFunc<string, string> Invoke(string arg10)
            {
                FSharpFunc<string, string> next = clo1.Invoke(arg10);
                return new KeyValueFormatLast(next);
            }
        }



        /// <summary>
        /// Second stage of TwoArgFormat. It forwards the remaining string to the partial function
        /// it holds.
        /// </summary>
        [Serializable]
        internal sealed class TwoArgFormatLast : FSharpFunc<string, string>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> clo2;

            [DebuggerNonUserCode]
            internal TwoArgFormatLast(FSharpFunc<string, string> clo2)
            {
                this.clo2 = clo2;
            }
            public override string Invoke(string arg20)
            {
                return clo2.Invoke(arg20);
            }
        }

        /// <summary>
        /// Same currying pattern as KeyValueFormat. The first Invoke returns a TwoArgFormatLast and
        /// the second produces the string.
        /// </summary>
        [Serializable]
        internal sealed class TwoArgFormat : FSharpFunc<string, FSharpFunc<string, string>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> clo1;

            [DebuggerNonUserCode]
            internal TwoArgFormat(FSharpFunc<string, FSharpFunc<string, string>> clo1)
            {
                this.clo1 = clo1;
            }
            /// <summary>
            /// Trace: Invoke("a") returns a wrapper around clo1("a"), and calling that wrapper with
            /// "b" returns clo1("a")("b").
            /// </summary>
            public override FSharpFunc<string, string> Invoke(string arg10)
            {
                FSharpFunc<string, string> next = clo1.Invoke(arg10);
                return new TwoArgFormatLast(next);
            }
        }

        /// <summary>
        /// Last stage of the three-argument chain. It receives the third string and returns the
        /// formatted result.
        /// </summary>
        [Serializable]
        internal sealed class ThreeArgFormatLast : FSharpFunc<string, string>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> clo3;

            [DebuggerNonUserCode]
            internal ThreeArgFormatLast(FSharpFunc<string, string> clo3)
            {
                this.clo3 = clo3;
            }
            public override string Invoke(string arg30)
            {
                return clo3.Invoke(arg30);
            }
        }


        /// <summary>
        /// Entry point of a three-string curried formatter. Each argument is applied in its own
        /// Invoke call before the result is produced.
        /// </summary>
        [Serializable]
        internal sealed class ThreeArgFormat : FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> clo1;

            [DebuggerNonUserCode]
            internal ThreeArgFormat(FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> clo1)
            {
                this.clo1 = clo1;
            }
            /// <summary>
            /// The partial result after the first string is wrapped in ThreeArgFormatSecond, which
            /// receives the second argument.
            /// </summary>
            public override FSharpFunc<string, FSharpFunc<string, string>> Invoke(string arg10)
            {
                FSharpFunc<string, FSharpFunc<string, string>> next = clo1.Invoke(arg10);
                return new ThreeArgFormatSecond(next);
            }
        }

        /// <summary>
        /// Second stage of SecondTwoArgFormat. It forwards the remaining string unchanged.
        /// </summary>
        [Serializable]
        internal sealed class SecondTwoArgFormatLast : FSharpFunc<string, string>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> clo2;

            [DebuggerNonUserCode]
            internal SecondTwoArgFormatLast(FSharpFunc<string, string> clo2)
            {
                this.clo2 = clo2;
            }
            public override string Invoke(string arg20)
            {
                return clo2.Invoke(arg20);
            }
        }

        /// <summary>
        /// Another two-string curried wrapper with the same two-stage shape as TwoArgFormat.
        /// </summary>
        [Serializable]
        internal sealed class SecondTwoArgFormat : FSharpFunc<string, FSharpFunc<string, string>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> clo1;

            [DebuggerNonUserCode]
            internal SecondTwoArgFormat(FSharpFunc<string, FSharpFunc<string, string>> clo1)
            {
                this.clo1 = clo1;
            }
            public override FSharpFunc<string, string> Invoke(string arg10)
            {
                FSharpFunc<string, string> next = clo1.Invoke(arg10);
                return new SecondTwoArgFormatLast(next);
            }
        }


        /// <summary>
        /// Projects the load parameters to the pair of telemetry and logger adapters that
        /// TrackAction needs.
        /// </summary>
        [Serializable]
        internal sealed class SelectAdaptersV1 : FSharpFunc<LoadParametersV1, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>
        {
            [DebuggerNonUserCode]
            internal SelectAdaptersV1()
            {
            }
            public override Tuple<ITelemetryAdapterV1, ILoggerAdapterV1> Invoke(LoadParametersV1 p)
            {
                return new Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>(p.telemetryAdapter, p.loggerAdapter);
            }
        }

        /// <summary>
        /// Builds the GetAdapters message around the reply channel that PostAndReply supplies, so
        /// the agent can answer with the current load parameters or None.
        /// </summary>
        [Serializable]
        internal sealed class RequestAdaptersForTelemetry : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>>, UtilitiesV1.LoadParameterMsgs>
        {
            [DebuggerNonUserCode]
            internal RequestAdaptersForTelemetry()
            {
            }
            public override UtilitiesV1.LoadParameterMsgs Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>> rc)
            {
                return UtilitiesV1.LoadParameterMsgs.NewGetAdapters(rc);
            }
        }

        /// <summary>
        /// Telemetry entry point. On each call it fetches the current adapters from the parameter
        /// agent instead of holding them in fields.
        /// </summary>
        [Serializable]
        internal sealed class TrackAction<T> : OptimizedClosures.FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>, T, Unit>
        {
            [DebuggerNonUserCode]
            internal TrackAction()
            {
            }
            public override Unit Invoke(Utilities.AddonActionStrings action, FSharpOption<string> details, FSharpOption<FSharpMap<string, string>> metaData, T addon)
            {
                // PostAndReply waits synchronously for the agent's answer; passing null leaves the
                // timeout unset. If the agent replies None, Map yields None and Iterate does
                // nothing, so the event is dropped without an error.
                OptionModule.Iterate<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>(new TrackWithAdapters<T>(action, details, metaData, addon), OptionModule.Map<LoadParametersV1, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>(new SelectAdaptersV1(), UtilitiesV1.ParameterStateV1.PostAndReply<FSharpOption<LoadParametersV1>>(new RequestAdaptersForTelemetry(), null)));
                // The F# unit value is represented as null in compiled code, so returning null is
                // the normal result.
                return null;
            }
        }

        /// <summary>
        /// Adapts logger.Error to a three-argument F# function. The string, int and string are
        /// passed through in the same order.
        /// </summary>
        [Serializable]
        internal sealed class LogError : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public ILoggerAdapterV1 logger;

            [DebuggerNonUserCode]
            internal LogError(ILoggerAdapterV1 logger)
            {
                this.logger = logger;
            }
            /// <summary>
            /// No filtering or formatting happens here; any exception from the adapter reaches the
            /// caller.
            /// </summary>
            public override Unit Invoke(string arg00, int arg10, string arg20)
            {
                logger.Error(arg00, arg10, arg20);
                return null;
            }
        }

        /// <summary>
        /// Same pass-through as LogError, targeting logger.Warn.
        /// </summary>
        [Serializable]
        internal sealed class LogWarn : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public ILoggerAdapterV1 logger;

            [DebuggerNonUserCode]
            internal LogWarn(ILoggerAdapterV1 logger)
            {
                this.logger = logger;
            }
            public override Unit Invoke(string arg00, int arg10, string arg20)
            {
                logger.Warn(arg00, arg10, arg20);
                return null;
            }
        }

        /// <summary>
        /// Same pass-through as LogError, targeting logger.Info.
        /// </summary>
        [Serializable]
        internal sealed class LogInfo : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public ILoggerAdapterV1 logger;

            [DebuggerNonUserCode]
            internal LogInfo(ILoggerAdapterV1 logger)
            {
                this.logger = logger;
            }
            public override Unit Invoke(string arg00, int arg10, string arg20)
            {
                logger.Info(arg00, arg10, arg20);
                return null;
            }
        }

        /// <summary>
        /// Same pass-through as LogError, targeting logger.Debug.
        /// </summary>
        [Serializable]
        internal sealed class LogDebug : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public ILoggerAdapterV1 logger;

            [DebuggerNonUserCode]
            internal LogDebug(ILoggerAdapterV1 logger)
            {
                this.logger = logger;
            }
            public override Unit Invoke(string arg00, int arg10, string arg20)
            {
                logger.Debug(arg00, arg10, arg20);
                return null;
            }
        }


        /// <summary>
        /// Keeps only the logger adapter from the load parameters and ignores telemetry.
        /// </summary>
        [Serializable]
        internal sealed class SelectLogger : FSharpFunc<LoadParametersV1, ILoggerAdapterV1>
        {
            [DebuggerNonUserCode]
            internal SelectLogger()
            {
            }
            public override ILoggerAdapterV1 Invoke(LoadParametersV1 p)
            {
                return p.loggerAdapter;
            }
        }

        /// <summary>
        /// Sends the same GetAdapters request as RequestAdaptersForTelemetry. It is a separate
        /// instance for the logging path.
        /// </summary>
        [Serializable]
        internal sealed class RequestAdaptersForLog : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>>, UtilitiesV1.LoadParameterMsgs>
        {
            [DebuggerNonUserCode]
            internal RequestAdaptersForLog()
            {
            }
            public override UtilitiesV1.LoadParameterMsgs Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>> rc)
            {
                return UtilitiesV1.LoadParameterMsgs.NewGetAdapters(rc);
            }
        }

        /// <summary>
        /// Implements the addon log callback. It looks up the logger when called, so a logger
        /// registered later is used by later calls.
        /// </summary>
        [Serializable]
        internal sealed class LogMessage<T> : OptimizedClosures.FSharpFunc<T, Utilities.LogLevel, string, Unit>
        {
            [DebuggerNonUserCode]
            internal LogMessage()
            {
            }
            public override Unit Invoke(T addon, Utilities.LogLevel level, string msg)
            {
                // Same lookup as TrackAction, but only the logger is selected. When the agent has
                // no load parameters, the message is discarded silently.
                OptionModule.Iterate(new LogWithLogger<T>(addon, level, msg), OptionModule.Map(new SelectLogger(), UtilitiesV1.ParameterStateV1.PostAndReply<FSharpOption<LoadParametersV1>>(new RequestAdaptersForLog(), null)));
                return null;
            }
        }

        /// <summary>
        /// Last stage of ThirdTwoArgFormat. It applies the held partial function to the second
        /// string.
        /// </summary>
        [Serializable]
        internal sealed class ThirdTwoArgFormatLast : FSharpFunc<string, string>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> clo2;

            [DebuggerNonUserCode]
            internal ThirdTwoArgFormatLast(FSharpFunc<string, string> clo2)
            {
                this.clo2 = clo2;
            }
            public override string Invoke(string arg20)
            {
                return clo2.Invoke(arg20);
            }
        }

        [Serializable]
        internal sealed partial class ThirdTwoArgFormat : FSharpFunc<string, FSharpFunc<string, string>>
        {
            /// <summary>
            /// Curried two-string function whose first argument is applied by this class's Invoke.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> clo1;
        }
    }
}
