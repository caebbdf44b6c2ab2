/*
 * Downloads a manifest file's bytes through a chain of F# closures run in the FSharpx either
 * workflow. Choice1Of2 carries the value, and Choice2Of2 carries a ChoiceMessage that stops the
 * chain. DownloadManifestFile starts the run; CheckDownloadAllowed consults the app state,
 * ParseManifestUrl turns the string into an absolute Uri, DownloadFromUri fetches the bytes, and
 * ReportDownloadComplete reports success and passes the bytes out. Each step copies the same
 * addon, downloader, URL, trackAction flag and two reporting functions into the next closure it
 * builds. The remaining classes forward log calls to an ILoggerAdapterV1, either one they hold or
 * one looked up from the loaded parameters on each call.
 */
namespace Addon.Common
{
    using System;
    using Microsoft.FSharp.Core;
    using AddOn.Interfaces.V1;
    using static Addon.Common.Utilities;
    using System.Net.Http;
    using Microsoft.FSharp.Collections;
    using Microsoft.FSharp.Control;
    using System.IO.Compression;
    using FSharpx;
using Microsoft.FSharp.Linq.RuntimeHelpers;
using OptionModule = Microsoft.FSharp.Core.OptionModule;

    public static partial class UtilitiesV4
    {
        internal sealed partial class ReportDownloadComplete<T> : FSharpFunc<byte[], FSharpChoice<byte[], ChoiceMessage>>
        {
            /// <summary>
            /// When true, completion goes only to telemetryFunction; when false, it is written only
            /// as an Info log line, never both.
            /// </summary>
            public bool trackAction;
            public T addon;
            public string manifestUrl;
            /// <summary>
            /// Curried telemetry sink taking action, optional detail text, optional property map
            /// and the addon; this chain always passes the URL as detail and None for the map.
            /// </summary>
            public FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction;
            /// <summary>
            /// Curried logger taking addon, level and message, in that order.
            /// </summary>
            public FSharpFunc<T, FSharpFunc<LogLevel, FSharpFunc<string, Unit>>> logFunction;
            [global::System.Diagnostics.DebuggerNonUserCode]
            internal ReportDownloadComplete(bool trackAction, T addon, string manifestUrl, FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction, FSharpFunc<T, FSharpFunc<LogLevel, FSharpFunc<string, Unit>>> logFunction)
            {
                // The constructor only stores the captured values and makes no null checks, so a
                // missing function shows up only when an event is reported.
                this.trackAction = trackAction;
                this.addon = addon;
                this.manifestUrl = manifestUrl;
                this.telemetryFunction = telemetryFunction;
                this.logFunction = logFunction;
            }
            /// <summary>
            /// Receives the bytes that DownloadFromUri obtained, so it runs only after a successful
            /// download.
            /// </summary>
            public override FSharpChoice<byte[], ChoiceMessage> Invoke(byte[] _arg4)
{
                if (trackAction) 
                {
                    // The null argument is how F# represents None, here for the property map.
                    FSharpFunc<AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, T, Unit>(telemetryFunction, AddonActionStrings.DownloadComplete, FSharpOption<string>.Some(manifestUrl), null, addon);
                }
                else 
                {
                    FSharpFunc<T, FSharpFunc<LogLevel, FSharpFunc<string, Unit>>> b = logFunction;
                    T c = addon;
                    LogLevel e = LogLevel.Info;
                    // Builds a two-argument sprintf formatter; with the DownloadComplete action
                    // text and a URL "u", the message reads "DownloadComplete: u".
                    FSharpFunc<string, FSharpFunc<string, string>> a = ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"));
                    FSharpFunc<T, LogLevel>.InvokeFast<string, Unit>(b, c, e, FSharpFunc<string, string>.InvokeFast<string>(new DownloadCompleteMessageFormat(a), AddonActionStrings.DownloadComplete.ToString(), manifestUrl));
                }
                // Reporting never alters the result: the same array, even an empty one, is
                // returned as the success case and becomes the output of the whole chain.
                return either.Return<byte[], ChoiceMessage>(_arg4);
            }
        }
        /// <summary>
        /// Third step of the chain. It reports the start, downloads the bytes, then continues with
        /// ReportDownloadComplete.
        /// </summary>
        [Serializable]
        internal sealed class DownloadFromUri<T> : FSharpFunc<Uri, FSharpChoice<byte[], ChoiceMessage>>
        {
            /// <summary>
            /// Same meaning as in ReportDownloadComplete, applied here to the DownloadStart event.
            /// </summary>
            public bool trackAction;
            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public T addon;
            /// <summary>
            /// Supplies DownloadByteArray, whose optional result decides whether the chain ends
            /// with bytes or with a failure action.
            /// </summary>
            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public IDownloaderV1 downloader;
            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public string manifestUrl;
            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction;
            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<T, FSharpFunc<LogLevel, FSharpFunc<string, Unit>>> logFunction;
            [global::System.Diagnostics.DebuggerNonUserCode]
            internal DownloadFromUri(bool trackAction, T addon, IDownloaderV1 downloader, string manifestUrl, FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction, FSharpFunc<T, FSharpFunc<LogLevel, FSharpFunc<string, Unit>>> logFunction)
            {
                this.trackAction = trackAction;
                this.addon = addon;
                this.downloader = downloader;
                this.manifestUrl = manifestUrl;
                this.telemetryFunction = telemetryFunction;
                this.logFunction = logFunction;
            }
            /// <summary>
            /// Receives the Uri produced by ParseManifestUrl; the start event is reported before
            /// the download is attempted, so it is emitted even when the download then fails.
            /// </summary>
            public override FSharpChoice<byte[], ChoiceMessage> Invoke(Uri _arg3)
{
                if (trackAction) 
                {
                    // Reports the original manifestUrl string rather than the parsed Uri, so the
                    // recorded text is exactly what the caller passed in.
                    FSharpFunc<AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, T, Unit>(telemetryFunction, AddonActionStrings.DownloadStart, FSharpOption<string>.Some(manifestUrl), null, addon);
                }
                else 
                {
                    FSharpFunc<T, FSharpFunc<LogLevel, FSharpFunc<string, Unit>>> c = logFunction;
                    T e = addon;
                    LogLevel f = LogLevel.Info;
                    // Same formatter as for completion; with a URL "u" the message reads
                    // "DownloadStart: u".
                    FSharpFunc<string, FSharpFunc<string, string>> a = ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"));
                    FSharpFunc<T, LogLevel>.InvokeFast<string, Unit>(c, e, f, FSharpFunc<string, string>.InvokeFast<string>(new DownloadStartMessageFormat(a), AddonActionStrings.DownloadStart.ToString(), manifestUrl));
                }
                // A None from DownloadByteArray becomes a FailureServiceTagCsv action tagged
                // "downloading", and the bytes are never reported as complete. Only a Some value
                // reaches ReportDownloadComplete, which logs completion.
                return either.Bind(Utilities.OptionToChoice<ChoiceMessage, byte[]>(ChoiceMessage.NewAction(new Tuple<AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(AddonActionStrings.FailureServiceTagCsv, FSharpOption<string>.Some("downloading"), null)), downloader.DownloadByteArray(_arg3)), new ReportDownloadComplete<T>(trackAction, addon, manifestUrl, telemetryFunction, logFunction));
            }
        }
        /// <summary>
        /// Second step: validates the manifest URL before any reporting or network call happens.
        /// </summary>
        [Serializable]
        internal sealed class ParseManifestUrl<T> : FSharpFunc<Unit, FSharpChoice<byte[], ChoiceMessage>>
        {
            /// <summary>
            /// Apart from manifestUrl, the fields here are not read by this step and only travel on
            /// to DownloadFromUri.
            /// </summary>
            public bool trackAction;
            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public T addon;
            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public IDownloaderV1 downloader;
            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public string manifestUrl;
            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction;
            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<T, FSharpFunc<LogLevel, FSharpFunc<string, Unit>>> logFunction;
            [global::System.Diagnostics.DebuggerNonUserCode]
            internal ParseManifestUrl(bool trackAction, T addon, IDownloaderV1 downloader, string manifestUrl, FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction, FSharpFunc<T, FSharpFunc<LogLevel, FSharpFunc<string, Unit>>> logFunction)
            {
                this.trackAction = trackAction;
                this.addon = addon;
                this.downloader = downloader;
                this.manifestUrl = manifestUrl;
                this.telemetryFunction = telemetryFunction;
                this.logFunction = logFunction;
            }
            /// <summary>
            /// Converts the URL string into a Uri, or into a Parsing action that ends the chain.
            /// </summary>
            public override FSharpChoice<byte[], ChoiceMessage> Invoke(Unit _arg1)
{
                Uri a;
                FSharpChoice<Uri, ChoiceMessage> c;
                // Only absolute URIs pass; a relative string such as "files/manifest.csv" fails
                // TryCreate, and neither a DownloadStart event nor a download occurs.
                if (global::System.Uri.TryCreate(manifestUrl, UriKind.Absolute, out a))
                {
                    c = FSharpChoice<Uri, ChoiceMessage>.NewChoice1Of2(a);
                }
                else
                {
                    // The failure action carries the detail text "Failed to parse url" and None
                    // for the property map.
                    c = FSharpChoice<Uri, ChoiceMessage>.NewChoice2Of2(ChoiceMessage.NewAction(new Tuple<AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(AddonActionStrings.Parsing, FSharpOption<string>.Some("Failed to parse url"), null)));
                }
                // The DownloadFromUri closure is constructed on both branches, but either.Bind
                // invokes it only for Choice1Of2; a Choice2Of2 is returned as is.
                return either.Bind(c, new DownloadFromUri<T>(trackAction, addon, downloader, manifestUrl, telemetryFunction, logFunction));
            }
        }
        /// <summary>
        /// First step: gates the whole download on the app-state check.
        /// </summary>
        [Serializable]
        internal sealed class CheckDownloadAllowed<T> : FSharpFunc<Unit, FSharpChoice<byte[], ChoiceMessage>>
        {
            /// <summary>
            /// Every field except appstate is only passed on to ParseManifestUrl; this step reads
            /// none of them.
            /// </summary>
            public bool trackAction;
            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public T addon;
            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public IDownloaderV1 downloader;
            /// <summary>
            /// Read only by this step and not carried to later steps.
            /// </summary>
            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public IAppStateDataStoreAdapterV1 appstate;
            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public string manifestUrl;
            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction;
            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<T, FSharpFunc<LogLevel, FSharpFunc<string, Unit>>> logFunction;
            [global::System.Diagnostics.DebuggerNonUserCode]
            internal CheckDownloadAllowed(bool trackAction, T addon, IDownloaderV1 downloader, IAppStateDataStoreAdapterV1 appstate, string manifestUrl, FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction, FSharpFunc<T, FSharpFunc<LogLevel, FSharpFunc<string, Unit>>> logFunction)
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
            /// Starts the chain with the app-state check, the first step that can stop it.
            /// </summary>
            public override FSharpChoice<byte[], ChoiceMessage> Invoke(Unit unitVar)
            {
                // A Choice2Of2 from DownloadAllowedV1 becomes the chain's result unchanged, and no
                // parsing, logging or download follows; its success value is the unit that
                // ParseManifestUrl takes as input.
                return either.Bind(UtilitiesV1.DownloadAllowedV1(appstate), new ParseManifestUrl<T>(trackAction, addon, downloader, manifestUrl, telemetryFunction, logFunction));
            }
        }
        /// <summary>
        /// Entry point of the chain, invoked with addon, downloader, app state and URL in one
        /// optimized four-argument call.
        /// </summary>
        [Serializable]
        internal sealed class DownloadManifestFile<T> : OptimizedClosures.FSharpFunc<T, IDownloaderV1, IAppStateDataStoreAdapterV1, string, FSharpChoice<byte[], ChoiceMessage>>
        {
            /// <summary>
            /// The only setting fixed at construction; everything else arrives per call.
            /// </summary>
            public bool trackAction;
            [global::System.Diagnostics.DebuggerNonUserCode]
            internal DownloadManifestFile(bool trackAction)
            {
                this.trackAction = trackAction;
            }
            /// <summary>
            /// Each call builds a fresh set of closures, so separate runs share no captured state.
            /// </summary>
            public override FSharpChoice<byte[], ChoiceMessage> Invoke(T addon, IDownloaderV1 downloader, IAppStateDataStoreAdapterV1 appstate, string manifestUrl)
{
                // The telemetry sink and logger are created here on every call rather than taken
                // as arguments, so a caller cannot supply its own.
                FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> a = new LogAddonActionUsingParametersClosure<T>();
                FSharpFunc<T, FSharpFunc<LogLevel, FSharpFunc<string, Unit>>> b = new LogToLoadedAdapter<T>();
                // either.Run invokes the CheckDownloadAllowed closure, and only then does the
                // first step execute.
                return either.Run(new CheckDownloadAllowed<T>(trackAction, addon, downloader, appstate, manifestUrl, a, b));
            }
        }
        /// <summary>
        /// Forwards its three arguments unchanged to ILoggerAdapterV1.Error, with no checks on the
        /// message or the number.
        /// </summary>
        [Serializable]
        internal sealed class LogErrorToAdapter : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public ILoggerAdapterV1 logger;
            [global::System.Diagnostics.DebuggerNonUserCode]
            internal LogErrorToAdapter(ILoggerAdapterV1 logger)
            {
                this.logger = logger;
            }
            public override Unit Invoke(string arg00, int arg10, string arg20)
{
                logger.Error(arg00, arg10, arg20);
                // F# represents Unit as null, so this return is the closure's () result.
                return null;
            }
        }
        /// <summary>
        /// Same forwarding as LogErrorToAdapter, but to Warn.
        /// </summary>
        [Serializable]
        internal sealed class LogWarnToAdapter : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public ILoggerAdapterV1 logger;
            [global::System.Diagnostics.DebuggerNonUserCode]
            internal LogWarnToAdapter(ILoggerAdapterV1 logger)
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
        /// Same forwarding as LogErrorToAdapter, but to Info.
        /// </summary>
        [Serializable]
        internal sealed class LogInfoToAdapter : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public ILoggerAdapterV1 logger;
            [global::System.Diagnostics.DebuggerNonUserCode]
            internal LogInfoToAdapter(ILoggerAdapterV1 logger)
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
        /// Same forwarding as LogErrorToAdapter, but to Debug.
        /// </summary>
        [Serializable]
        internal sealed class LogDebugToAdapter : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public ILoggerAdapterV1 logger;
            [global::System.Diagnostics.DebuggerNonUserCode]
            internal LogDebugToAdapter(ILoggerAdapterV1 logger)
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
        /// The logger DownloadManifestFile uses; unlike the adapters above it holds no logger and
        /// looks one up on every call.
        /// </summary>
        [Serializable]
        internal sealed class LogToLoadedAdapter<T> : OptimizedClosures.FSharpFunc<T, LogLevel, string, Unit>
        {
            [global::System.Diagnostics.DebuggerNonUserCode]
            internal LogToLoadedAdapter()
            {
            }
            /// <summary>
            /// Resolves a logger at call time and writes the message to it, or drops the message
            /// when none is available.
            /// </summary>
            public override Unit Invoke(T addon, LogLevel level, string msg)
            {
                // PostAndReply with RequestAdapters returns an optional LoadParametersV4;
                // SelectLoggerAdapter maps it to an ILoggerAdapterV1, and LogToAdapter writes
                // addon, level and message to that logger. When the reply is None, Iterate does
                // nothing and the message is dropped without an error.
                OptionModule.Iterate<ILoggerAdapterV1>(new LogToAdapter<T>(addon, level, msg), OptionModule.Map<Addon.Interfaces.V4.LoadParametersV4, ILoggerAdapterV1>(new SelectLoggerAdapter(), ParameterStateV4.PostAndReply<FSharpOption<Addon.Interfaces.V4.LoadParametersV4>>(new RequestAdapters(), null)));
                // Returns Unit whether or not anything was logged, so callers cannot tell a
                // dropped message from a written one.
                return null;
            }
        }
    }
}
