/*
 * Builds a manifest download as a chain of F# closure classes that return either the downloaded
 * bytes or a ChoiceMessage describing the first failure. DownloadIfAllowedFunc checks
 * DownloadAllowedV1 against app state. ParseManifestUrlFunc then turns the URL into an absolute
 * Uri, DownloadFromUriFunc reports the start and fetches the bytes, and OnDownloadCompleteFunc
 * reports completion and passes the bytes on. Each step is joined with the either builder's Bind,
 * so an error at any stage skips all later stages. Every stage copies the same captured values
 * (trackAction, addon, manifestUrl, telemetry and log functions) into the next stage's
 * constructor. The remaining closures forward log calls to a logger adapter or apply the curried
 * "%s: %s" formatter.
 */
using System;
using System.Diagnostics;
using AddOn.Interfaces.V1;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

namespace Addon.Common
{
    public static partial class UtilitiesV1
    {
        /// <summary>
        /// Executes the logger info function.
        /// </summary>
        internal sealed partial class LogInfoFunc : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            /// <summary>
            /// Takes all three arguments at once through the OptimizedClosures base, so F# callers
            /// can apply them together without building intermediate curried closures, and forwards
            /// them unchanged to the logger's Info method.
            /// </summary>
            public override Unit Invoke(string message, int code, string detail)
            {
                this.logger.Info(message, code, detail);
                // F# represents unit as null at runtime, so null is the normal unit result here,
                // not a missing value.
                return null;
            }
        }

        /// <summary>
        /// Behaves like LogInfoFunc but sends the same three arguments to the Debug method of the
        /// logger it holds.
        /// </summary>
        [Serializable]
        internal sealed class LogDebugFunc : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            /// <summary>
            /// Hidden from debugger views; the field is only the captured logger that Invoke calls.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public ILoggerAdapterV1 logger;

            [DebuggerNonUserCode]
            internal LogDebugFunc(ILoggerAdapterV1 logger)
            {
                this.logger = logger;
            }

            public override Unit Invoke(string message, int code, string detail)
            {
                // Passes message, code and detail through in the same order they arrive; nothing
                // is formatted or checked here.
                this.logger.Debug(message, code, detail);
                return null;
            }
        }

        /// <summary>
        /// Just get the logger
        /// </summary>
        [Serializable]
        internal sealed class GetLoggerAdapterFunc : FSharpFunc<LoadParametersV1, ILoggerAdapterV1>
        {
            [DebuggerNonUserCode]
            internal GetLoggerAdapterFunc()
            {
            }

            /// <summary>
            /// Only reached through OptionModule.Map in LogAddonMsgFunc, so it runs only when load
            /// parameters were actually returned and never sees a None.
            /// </summary>
            public override ILoggerAdapterV1 Invoke(LoadParametersV1 p)
            {
                return p.loggerAdapter;
            }
        }

        [Serializable]
        internal sealed class GetAdaptersMsgFunc : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>>, LoadParameterMsgs>
        {
            [DebuggerNonUserCode]
            internal GetAdaptersMsgFunc()
            {
            }

            /// <summary>
            /// PostAndReply calls this with the reply channel it creates; wrapping that channel in
            /// a GetAdapters message lets the receiver answer with the optional load parameters.
            /// </summary>
            public override LoadParameterMsgs Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>> rc)
            {
                return LoadParameterMsgs.NewGetAdapters(rc);
            }
        }

        /// <summary>
        /// Curried log entry point taking an add-on, a level and a message; whether anything is
        /// written depends on the reply from ParameterStateV1.
        /// </summary>
        [Serializable]
        internal sealed class LogAddonMsgFunc<T> : OptimizedClosures.FSharpFunc<T, Utilities.LogLevel, string, Unit>
        {
            [DebuggerNonUserCode]
            internal LogAddonMsgFunc()
            {
            }

            public override Unit Invoke(T addon, Utilities.LogLevel level, string msg)
            {
                // The reply is an option of load parameters. When it is None, Map yields None and
                // Iterate never calls WriteToLogger, so the message is dropped without an
                // error. This is how logging is skipped when no logger has been set up.
                OptionModule.Iterate(new WriteToLogger<T>(addon, level, msg), OptionModule.Map(new GetLoggerAdapterFunc(), ParameterStateV1.PostAndReply(new GetAdaptersMsgFunc(), null)));
                return null;
            }
        }

        /// <summary>
        /// Holds the formatter after it has received its first string; Invoke supplies the second
        /// string and returns the finished text.
        /// </summary>
        [Serializable]
        internal sealed class StartUrlFormatFunc : FSharpFunc<string, string>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> format;

            [DebuggerNonUserCode]
            internal StartUrlFormatFunc(FSharpFunc<string, string> format)
            {
                this.format = format;
            }

            /// <summary>
            /// Pure pass-through, so the output is exactly what the wrapped formatter builds from
            /// the URL it receives.
            /// </summary>
            public override string Invoke(string value)
            {
                return this.format.Invoke(value);
            }
        }

        /// <summary>
        /// First step of the two-argument start message: Invoke applies the action text to the
        /// curried formatter and wraps the remaining one-argument function in StartUrlFormatFunc.
        /// </summary>
        [Serializable]
        internal sealed class StartFormatFunc : FSharpFunc<string, FSharpFunc<string, string>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> format;

            [DebuggerNonUserCode]
            internal StartFormatFunc(FSharpFunc<string, FSharpFunc<string, string>> format)
            {
                this.format = format;
            }

            public override FSharpFunc<string, string> Invoke(string value)
            {
                // The result still needs the URL; it is not a string yet.
                FSharpFunc<string, string> rest = this.format.Invoke(value);
                return new StartUrlFormatFunc(rest);
            }
        }

        /// <summary>
        /// Final step of the completion message, mirroring StartUrlFormatFunc: it applies the last
        /// string to the formatter.
        /// </summary>
        [Serializable]
        internal sealed class CompleteUrlFormatFunc : FSharpFunc<string, string>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> format;

            [DebuggerNonUserCode]
            internal CompleteUrlFormatFunc(FSharpFunc<string, string> format)
            {
                this.format = format;
            }

            public override string Invoke(string value)
            {
                return this.format.Invoke(value);
            }
        }

        /// <summary>
        /// Mirrors StartFormatFunc for the completion message; both pairs produce the same "%s: %s"
        /// shape and differ only in the action text passed in.
        /// </summary>
        [Serializable]
        internal sealed class CompleteFormatFunc : FSharpFunc<string, FSharpFunc<string, string>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> format;

            [DebuggerNonUserCode]
            internal CompleteFormatFunc(FSharpFunc<string, FSharpFunc<string, string>> format)
            {
                this.format = format;
            }

            public override FSharpFunc<string, string> Invoke(string value)
            {
                FSharpFunc<string, string> rest = this.format.Invoke(value);
                return new CompleteUrlFormatFunc(rest);
            }
        }

        /// <summary>
        /// Runs only as the Bind continuation after the download produced bytes. It reports
        /// completion and returns the same bytes as the success case, so it never turns a success
        /// into an error.
        /// </summary>
        [Serializable]
        internal sealed class OnDownloadCompleteFunc<T> : FSharpFunc<byte[], FSharpChoice<byte[], Utilities.ChoiceMessage>>
        {
            public bool trackAction;
            public T addon;
            public string manifestUrl;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction;

            [DebuggerNonUserCode]
            internal OnDownloadCompleteFunc(bool trackAction, T addon, string manifestUrl, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction, FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction)
            {
                this.trackAction = trackAction;
                this.addon = addon;
                this.manifestUrl = manifestUrl;
                this.telemetryFunction = telemetryFunction;
                this.logFunction = logFunction;
            }

            public override FSharpChoice<byte[], Utilities.ChoiceMessage> Invoke(byte[] bytes)
            {
                // trackAction chooses between telemetry and an Info log line; exactly one of the
                // two happens, never both.
                if (this.trackAction)
                {
                    // The telemetry function is curried as action, optional URL, optional property
                    // map, add-on, and is applied one argument at a time.
                    FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>> withAction = this.telemetryFunction.Invoke(Utilities.AddonActionStrings.DownloadComplete);
                    FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>> withUrl = withAction.Invoke(FSharpOption<string>.Some(this.manifestUrl));
                    T addon = this.addon;
                    // null is the F# None for the optional property map, so the completion event
                    // carries no extra properties.
                    FSharpFunc<T, Unit> withProperties = withUrl.Invoke(null);
                    withProperties.Invoke(addon);
                }
                else
                {
                    // The "%s: %s" format gives a curried function expecting two strings, wrapped
                    // below so it can be applied in a single InvokeFast call.
                    FSharpFunc<string, FSharpFunc<string, string>> format = ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"));
                    // Example: the DownloadComplete action's ToString text, then ": ", then the
                    // manifest URL, with the URL placed exactly as stored.
                    string message = FSharpFunc<string, string>.InvokeFast(new CompleteFormatFunc(format), Utilities.AddonActionStrings.DownloadComplete.ToString(), this.manifestUrl);
                    FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>> logForAddon = this.logFunction.Invoke(this.addon);
                    FSharpFunc<string, Unit> logInfo = logForAddon.Invoke(Utilities.LogLevel.Info);
                    logInfo.Invoke(message);
                }
                // Return wraps the unchanged byte array as the success case of the choice.
                return Utilities.either.Return<byte[], Utilities.ChoiceMessage>(bytes);
            }
        }

        /// <summary>
        /// Middle stage of the chain. Given a parsed Uri, it reports the download start, fetches
        /// the bytes and hands them to OnDownloadCompleteFunc.
        /// </summary>
        [Serializable]
        internal sealed class DownloadFromUriFunc<T> : FSharpFunc<Uri, FSharpChoice<byte[], Utilities.ChoiceMessage>>
        {
            public bool trackAction;
            public T addon;
            public IDownloaderV1 downloader;
            public string manifestUrl;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction;

            [DebuggerNonUserCode]
            internal DownloadFromUriFunc(bool trackAction, T addon, IDownloaderV1 downloader, string manifestUrl, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction, FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction)
            {
                this.trackAction = trackAction;
                this.addon = addon;
                this.downloader = downloader;
                this.manifestUrl = manifestUrl;
                this.telemetryFunction = telemetryFunction;
                this.logFunction = logFunction;
            }

            public override FSharpChoice<byte[], Utilities.ChoiceMessage> Invoke(Uri uri)
            {
                FSharpx.Choice.EitherBuilder either = Utilities.either;
                // The start is reported before the download is attempted, so a download that later
                // fails still leaves a start entry with no matching completion.
                if (this.trackAction)
                {
                    FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>> withAction = this.telemetryFunction.Invoke(Utilities.AddonActionStrings.DownloadStart);
                    FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>> withUrl = withAction.Invoke(FSharpOption<string>.Some(this.manifestUrl));
                    T addon = this.addon;
                    FSharpFunc<T, Unit> withProperties = withUrl.Invoke(null);
                    withProperties.Invoke(addon);
                }
                else
                {
                    FSharpFunc<string, FSharpFunc<string, string>> format = ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"));
                    // Builds the same two-part message as the completion path, with DownloadStart
                    // as the action text.
                    string message = FSharpFunc<string, string>.InvokeFast(new StartFormatFunc(format), Utilities.AddonActionStrings.DownloadStart.ToString(), this.manifestUrl);
                    FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>> logForAddon = this.logFunction.Invoke(this.addon);
                    FSharpFunc<string, Unit> logInfo = logForAddon.Invoke(Utilities.LogLevel.Info);
                    logInfo.Invoke(message);
                }
                // Built on every call, but it only matters as the error OptionToChoice uses in
                // place of a missing download result. It tags the failure with the
                // FailureServiceTagCsv action and the text "downloading".
                Utilities.ChoiceMessage failure = Utilities.ChoiceMessage.NewAction(new Tuple<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(Utilities.AddonActionStrings.FailureServiceTagCsv, FSharpOption<string>.Some("downloading"), null));
                FSharpFunc<byte[], FSharpChoice<byte[], Utilities.ChoiceMessage>> onComplete = new OnDownloadCompleteFunc<T>(this.trackAction, this.addon, this.manifestUrl, this.telemetryFunction, this.logFunction);
                // If the conversion yields the error case, Bind short-circuits and onComplete
                // never runs, so no completion is reported for a failed download.
                return either.Bind<byte[], Utilities.ChoiceMessage, byte[]>(Utilities.OptionToChoice<Utilities.ChoiceMessage, byte[]>(failure, this.downloader.DownloadByteArray(uri)), onComplete);
            }
        }

        /// <summary>
        /// Turns the stored manifest URL into a Uri and only then builds the download stage, so a
        /// bad URL never reaches the downloader.
        /// </summary>
        [Serializable]
        internal sealed class ParseManifestUrlFunc<T> : FSharpFunc<Unit, FSharpChoice<byte[], Utilities.ChoiceMessage>>
        {
            public bool trackAction;
            public T addon;
            public IDownloaderV1 downloader;
            public string manifestUrl;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction;

            [DebuggerNonUserCode]
            internal ParseManifestUrlFunc(bool trackAction, T addon, IDownloaderV1 downloader, string manifestUrl, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction, FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction)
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
                FSharpx.Choice.EitherBuilder either = Utilities.either;
                Uri uri;
                // UriKind.Absolute rejects relative input such as "manifest.json". TryCreate does
                // not throw, and a rejected string becomes a Parsing action message with the text
                // "Failed to parse url".
                FSharpChoice<Uri, Utilities.ChoiceMessage> parsed = Uri.TryCreate(this.manifestUrl, UriKind.Absolute, out uri) ? FSharpChoice<Uri, Utilities.ChoiceMessage>.NewChoice1Of2(uri) : FSharpChoice<Uri, Utilities.ChoiceMessage>.NewChoice2Of2(Utilities.ChoiceMessage.NewAction(new Tuple<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(Utilities.AddonActionStrings.Parsing, FSharpOption<string>.Some("Failed to parse url"), null)));
                FSharpFunc<Uri, FSharpChoice<byte[], Utilities.ChoiceMessage>> download = new DownloadFromUriFunc<T>(this.trackAction, this.addon, this.downloader, this.manifestUrl, this.telemetryFunction, this.logFunction);
                // With the error case, Bind returns the parse error as is and DownloadFromUriFunc
                // is not invoked, so no start event or log line is written.
                return either.Bind<Uri, Utilities.ChoiceMessage, byte[]>(parsed, download);
            }
        }

        /// <summary>
        /// Downloads the manifest if downloads are allowed on the machine. Failure does not throw a C# exception;
        /// it is returned as the error case of the choice.
        /// </summary>
        [Serializable]
        internal sealed class DownloadIfAllowedFunc<T> : FSharpFunc<Unit, FSharpChoice<byte[], Utilities.ChoiceMessage>>
        {
            /// <summary>
            /// Captured inputs for the whole chain; appstate is used only here, and the other
            /// values are passed on unchanged to the next stages.
            /// </summary>
            public bool trackAction;
            public T addon;
            public IDownloaderV1 downloader;
            public IAppStateDataStoreAdapterV1 appstate;
            public string manifestUrl;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction;

            [DebuggerNonUserCode]
            internal DownloadIfAllowedFunc(bool trackAction, T addon, IDownloaderV1 downloader, IAppStateDataStoreAdapterV1 appstate, string manifestUrl, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction, FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction)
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
            /// The entry point of the chain, invoked with unit. The allowed check runs first on
            /// each invocation, so the URL is parsed and downloaded only after DownloadAllowedV1
            /// returns success.
            /// </summary>
            public override FSharpChoice<byte[], Utilities.ChoiceMessage> Invoke(Unit unit)
            {
                FSharpx.Choice.EitherBuilder either = Utilities.either;
                FSharpChoice<Unit, Utilities.ChoiceMessage> allowed = UtilitiesV1.DownloadAllowedV1(this.appstate);
                FSharpFunc<Unit, FSharpChoice<byte[], Utilities.ChoiceMessage>> func = new ParseManifestUrlFunc<T>(this.trackAction, this.addon, this.downloader, this.manifestUrl, this.telemetryFunction, this.logFunction);
                // When downloads are not allowed, the error from DownloadAllowedV1 is returned
                // unchanged and nothing further is parsed, logged or fetched.
                return either.Bind<Unit, Utilities.ChoiceMessage, byte[]>(allowed, func);
            }
        }

        [Serializable]
        internal sealed partial class CompareServiceTagsFunc : FSharpFunc<string[], FSharpChoice<Unit, Utilities.ChoiceMessage>>
        {
            /// <summary>
            /// Captured values only; compareParsedCSV is curried, taking a string first and then a
            /// string array, and returning a bool.
            /// </summary>
            public IAppStateDataStoreAdapterV1 appstate;
            public FSharpFunc<string, FSharpFunc<string[], bool>> compareParsedCSV;
            public string serviceTag;
            public string etagKey;
            public string targetedKey;
            public string hostedEtag;

            [DebuggerNonUserCode]
            internal CompareServiceTagsFunc(IAppStateDataStoreAdapterV1 appstate, FSharpFunc<string, FSharpFunc<string[], bool>> compareParsedCSV, string serviceTag, string etagKey, string targetedKey, string hostedEtag)
            {
                // Stores each argument as given with no checks, so null or empty keys and tags
                // pass through to whatever later reads these fields.
                this.appstate = appstate;
                this.compareParsedCSV = compareParsedCSV;
                this.serviceTag = serviceTag;
                this.etagKey = etagKey;
                this.targetedKey = targetedKey;
                this.hostedEtag = hostedEtag;
            }
        }
    }
}
