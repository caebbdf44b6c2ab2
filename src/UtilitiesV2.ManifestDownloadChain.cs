/*
 * Builds a chain of F# closures that downloads an add-on manifest and reports progress, producing
 * a Choice of the manifest bytes or a ChoiceMessage. DownloadManifestFileBody starts the chain by
 * binding on UtilitiesV1.DownloadAllowedV1(appstate). ParseManifestUrl then turns the string into
 * an absolute Uri, DownloadFromUri reports the start and fetches the bytes, and DownloadCompleted
 * reports completion and returns them. Each stage copies the same captured fields (trackAction,
 * addon, manifestUrl, the telemetry and log functions) into the next, and the ChoiceMessage of the
 * first failing step ends the chain. The format closures curry a "%s: %s" printf format, and
 * DownloadManifestLogHandler forwards log lines to the logger adapter it asks ParameterStateV2
 * for.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;

namespace Addon.Common
{
    public static partial class UtilitiesV2
    {
        /// <summary>
        /// Projection passed to Option.map in DownloadManifestLogHandler; it reads the
        /// loggerAdapter field from the load parameters.
        /// </summary>
        [Serializable]
        internal sealed class LoggerAdapterOf : FSharpFunc<Addon.Interfaces.V2.LoadParametersV2, AddOn.Interfaces.V1.ILoggerAdapterV1>
        {
            [DebuggerNonUserCode]
            internal LoggerAdapterOf()
            {
            }

            public override AddOn.Interfaces.V1.ILoggerAdapterV1 Invoke(Addon.Interfaces.V2.LoadParametersV2 p) => p.loggerAdapter;
        }

        /// <summary>
        /// Three-argument log function (addon, level, message) with the same shape as logFunction;
        /// it fetches the current load parameters on every call instead of caching an adapter.
        /// </summary>
        [Serializable]
        internal sealed class DownloadManifestLogHandler<T> : OptimizedClosures.FSharpFunc<T, Utilities.LogLevel, string, Unit>
        {
            [DebuggerNonUserCode]
            internal DownloadManifestLogHandler()
            {
            }

            public override Unit Invoke(T addon, Utilities.LogLevel level, string msg)
            {
                // Sends a GetAdaptersRequest through ParameterStateV2.PostAndReply and maps the
                // optional LoadParametersV2 to its loggerAdapter. Only when that option is Some is
                // the adapter handed to DownloadManifestLogToAdapter with the addon, level and
                // message. When no parameters come back, the message is dropped without an error.
                OptionModule.Iterate<AddOn.Interfaces.V1.ILoggerAdapterV1>((FSharpFunc<AddOn.Interfaces.V1.ILoggerAdapterV1, Unit>) new DownloadManifestLogToAdapter<T>(addon, level, msg), OptionModule.Map<Addon.Interfaces.V2.LoadParametersV2, AddOn.Interfaces.V1.ILoggerAdapterV1>((FSharpFunc<Addon.Interfaces.V2.LoadParametersV2, AddOn.Interfaces.V1.ILoggerAdapterV1>) new LoggerAdapterOf(), ParameterStateV2.PostAndReply<FSharpOption<Addon.Interfaces.V2.LoadParametersV2>>((FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<Addon.Interfaces.V2.LoadParametersV2>>, LoadParameterMsgsV2>) new GetAdaptersRequest(), null)));
                // null is the runtime value of F# unit, which is the declared return type.
                return null;
            }
        }

        /// <summary>
        /// Second stage of the curried "%s: %s" formatter for the start message: it holds the
        /// function left after the action text was applied and finishes it with the URL.
        /// </summary>
        [Serializable]
        internal sealed class DownloadStartFormatRest : FSharpFunc<string, string>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> format;

            [DebuggerNonUserCode]
            internal DownloadStartFormatRest(FSharpFunc<string, string> format) => this.format = format;

            public override string Invoke(string second) => this.format.Invoke(second);
        }

        /// <summary>
        /// First stage of the start-message formatter, so that InvokeFast in DownloadFromUri can
        /// apply both strings; for action text A and URL U the result is "A: U".
        /// </summary>
        [Serializable]
        internal sealed class DownloadStartFormat : FSharpFunc<string, FSharpFunc<string, string>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> format;

            [DebuggerNonUserCode]
            internal DownloadStartFormat(FSharpFunc<string, FSharpFunc<string, string>> format) => this.format = format;

            public override FSharpFunc<string, string> Invoke(string first) => (FSharpFunc<string, string>) new UtilitiesV2.DownloadStartFormatRest(this.format.Invoke(first));
        }

        /// <summary>
        /// Same two-stage currying as DownloadStartFormatRest, used for the completion message
        /// built in DownloadCompleted.
        /// </summary>
        [Serializable]
        internal sealed class DownloadCompleteFormatRest : FSharpFunc<string, string>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> format;

            [DebuggerNonUserCode]
            internal DownloadCompleteFormatRest(FSharpFunc<string, string> format) => this.format = format;

            public override string Invoke(string second) => this.format.Invoke(second);
        }

        /// <summary>
        /// Completion counterpart of DownloadStartFormat; it wraps the printf function so
        /// DownloadCompleted can apply the action text and URL in one InvokeFast call.
        /// </summary>
        [Serializable]
        internal sealed class DownloadCompleteFormat : FSharpFunc<string, FSharpFunc<string, string>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> format;

            [DebuggerNonUserCode]
            internal DownloadCompleteFormat(FSharpFunc<string, FSharpFunc<string, string>> format) => this.format = format;

            public override FSharpFunc<string, string> Invoke(string first) => (FSharpFunc<string, string>) new UtilitiesV2.DownloadCompleteFormatRest(this.format.Invoke(first));
        }

        /// <summary>
        /// Final stage, bound only after the downloader produced bytes, so a failed download never
        /// reports DownloadComplete.
        /// </summary>
        [Serializable]
        internal sealed class DownloadCompleted<T> : FSharpFunc<byte[], FSharpChoice<byte[], Utilities.ChoiceMessage>>
        {
            /// <summary>
            /// Selects the reporting path: true sends telemetry, false writes an Info log line; a
            /// single call never does both.
            /// </summary>
            public bool trackAction;
            public T addon;
            public string manifestUrl;
            /// <summary>
            /// Curried telemetry call taking the action, an optional detail string, optional extra
            /// properties and the addon; this chain always passes the manifest URL as detail and no
            /// properties.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction;
            /// <summary>
            /// Curried log call taking the addon, a level and the message text.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction;

            /// <summary>
            /// Captures the state copied from DownloadFromUri; none of it is checked here.
            /// </summary>
            [DebuggerNonUserCode]
            internal DownloadCompleted(bool trackAction, T addon, string manifestUrl, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction, FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction)
            {
                this.trackAction = trackAction;
                this.addon = addon;
                this.manifestUrl = manifestUrl;
                this.telemetryFunction = telemetryFunction;
                this.logFunction = logFunction;
            }

            public override FSharpChoice<byte[], Utilities.ChoiceMessage> Invoke(byte[] bytes)
            {
                // The null argument is F# None for the properties map, so the event carries only
                // the action, the URL and the addon.
                if (this.trackAction)
                    FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, T, Unit>(this.telemetryFunction, Utilities.AddonActionStrings.DownloadComplete, FSharpOption<string>.Some(this.manifestUrl), null, this.addon);
                else
                    FSharpFunc<T, Utilities.LogLevel>.InvokeFast<string, Unit>(this.logFunction, this.addon, Utilities.LogLevel.Info, FSharpFunc<string, string>.InvokeFast<string>((FSharpFunc<string, FSharpFunc<string, string>>) new UtilitiesV2.DownloadCompleteFormat(ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"))), Utilities.AddonActionStrings.DownloadComplete.ToString(), this.manifestUrl));
                // Passes the bytes through unchanged as the success case, so the chain's result is
                // exactly what the downloader returned.
                return Utilities.either.Return<byte[], Utilities.ChoiceMessage>(bytes);
            }
        }

        /// <summary>
        /// Stage bound after the URL parses; it reports DownloadStart before attempting the
        /// download, so a start event or log line is emitted even when the download then fails.
        /// </summary>
        [Serializable]
        internal sealed class DownloadFromUri<T> : FSharpFunc<Uri, FSharpChoice<byte[], Utilities.ChoiceMessage>>
        {
            public bool trackAction;
            public T addon;
            /// <summary>
            /// Source of the bytes; only DownloadByteArray is called on it.
            /// </summary>
            public AddOn.Interfaces.V1.IDownloaderV1 downloader;
            public string manifestUrl;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction;

            [DebuggerNonUserCode]
            internal DownloadFromUri(bool trackAction, T addon, AddOn.Interfaces.V1.IDownloaderV1 downloader, string manifestUrl, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction, FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction)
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
                // Same telemetry-or-log choice as in DownloadCompleted, with DownloadStart as the
                // action.
                if (this.trackAction)
                    FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, T, Unit>(this.telemetryFunction, Utilities.AddonActionStrings.DownloadStart, FSharpOption<string>.Some(this.manifestUrl), null, this.addon);
                else
                    FSharpFunc<T, Utilities.LogLevel>.InvokeFast<string, Unit>(this.logFunction, this.addon, Utilities.LogLevel.Info, FSharpFunc<string, string>.InvokeFast<string>((FSharpFunc<string, FSharpFunc<string, string>>) new UtilitiesV2.DownloadStartFormat(ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"))), Utilities.AddonActionStrings.DownloadStart.ToString(), this.manifestUrl));
                // OptionToChoice pairs DownloadByteArray's result with an Action message tagged
                // FailureServiceTagCsv with detail "downloading" for the failure case. On success
                // the bytes flow into DownloadCompleted. Otherwise Bind returns that message and
                // the completion step is skipped.
                return either.Bind<byte[], Utilities.ChoiceMessage, byte[]>(Utilities.OptionToChoice<Utilities.ChoiceMessage, byte[]>(Utilities.ChoiceMessage.NewAction(new Tuple<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(Utilities.AddonActionStrings.FailureServiceTagCsv, FSharpOption<string>.Some("downloading"), null)), this.downloader.DownloadByteArray(uri)), (FSharpFunc<byte[], FSharpChoice<byte[], Utilities.ChoiceMessage>>) new UtilitiesV2.DownloadCompleted<T>(this.trackAction, this.addon, this.manifestUrl, this.telemetryFunction, this.logFunction));
            }
        }

        /// <summary>
        /// Stage bound after the download-allowed check; it validates manifestUrl before any
        /// reporting happens, so a bad URL yields no start event or log line.
        /// </summary>
        [Serializable]
        internal sealed class ParseManifestUrl<T> : FSharpFunc<Unit, FSharpChoice<byte[], Utilities.ChoiceMessage>>
        {
            public bool trackAction;
            public T addon;
            public AddOn.Interfaces.V1.IDownloaderV1 downloader;
            /// <summary>
            /// Used for parsing and also as the detail or message text in every report further down
            /// the chain.
            /// </summary>
            public string manifestUrl;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction;

            [DebuggerNonUserCode]
            internal ParseManifestUrl(bool trackAction, T addon, AddOn.Interfaces.V1.IDownloaderV1 downloader, string manifestUrl, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction, FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction)
            {
                this.trackAction = trackAction;
                this.addon = addon;
                this.downloader = downloader;
                this.manifestUrl = manifestUrl;
                this.telemetryFunction = telemetryFunction;
                this.logFunction = logFunction;
            }

            public override FSharpChoice<byte[], Utilities.ChoiceMessage> Invoke(Unit unitValue)
            {
                FSharpx.Choice.EitherBuilder either = Utilities.either;
                Uri uri;
                FSharpChoice<Uri, Utilities.ChoiceMessage> choice;
                // Only absolute URIs are accepted. A relative string such as "manifests/a.json",
                // or a null string, makes TryCreate return false, and the chain ends with a
                // Parsing action carrying "Failed to parse url".
                if (Uri.TryCreate(this.manifestUrl, UriKind.Absolute, out uri))
                    choice = FSharpChoice<Uri, Utilities.ChoiceMessage>.NewChoice1Of2(uri);
                else
                    choice = FSharpChoice<Uri, Utilities.ChoiceMessage>.NewChoice2Of2(Utilities.ChoiceMessage.NewAction(new Tuple<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(Utilities.AddonActionStrings.Parsing, FSharpOption<string>.Some("Failed to parse url"), null)));
                // Bind forwards the parsed Uri to DownloadFromUri, which still carries manifestUrl
                // as a string for its reports.
                return either.Bind<Uri, Utilities.ChoiceMessage, byte[]>(choice, (FSharpFunc<Uri, FSharpChoice<byte[], Utilities.ChoiceMessage>>) new UtilitiesV2.DownloadFromUri<T>(this.trackAction, this.addon, this.downloader, this.manifestUrl, this.telemetryFunction, this.logFunction));
            }
        }

        /// <summary>
        /// Entry of the chain, taking unit so the work runs only when invoked; it is the only stage
        /// that holds the app-state adapter.
        /// </summary>
        [Serializable]
        internal sealed class DownloadManifestFileBody<T> : FSharpFunc<Unit, FSharpChoice<byte[], Utilities.ChoiceMessage>>
        {
            public bool trackAction;
            public T addon;
            public AddOn.Interfaces.V1.IDownloaderV1 downloader;
            /// <summary>
            /// Read only by DownloadAllowedV1 and not passed further down the chain.
            /// </summary>
            public AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate;
            public string manifestUrl;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction;

            [DebuggerNonUserCode]
            internal DownloadManifestFileBody(bool trackAction, T addon, AddOn.Interfaces.V1.IDownloaderV1 downloader, AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate, string manifestUrl, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction, FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction)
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
            /// If DownloadAllowedV1 returns its failure case, Bind returns that ChoiceMessage and
            /// no URL parsing, reporting or download takes place.
            /// </summary>
            public override FSharpChoice<byte[], Utilities.ChoiceMessage> Invoke(Unit unitVar) => Utilities.either.Bind<Unit, Utilities.ChoiceMessage, byte[]>(UtilitiesV1.DownloadAllowedV1(this.appstate), (FSharpFunc<Unit, FSharpChoice<byte[], Utilities.ChoiceMessage>>) new UtilitiesV2.ParseManifestUrl<T>(this.trackAction, this.addon, this.downloader, this.manifestUrl, this.telemetryFunction, this.logFunction));
        }

        /// <summary>
        /// Turns one map entry into a "key: value" line; for Key "size" and Value "10" it yields
        /// "size: 10".
        /// </summary>
        [Serializable]
        internal sealed class FormatKeyValuePair : FSharpFunc<KeyValuePair<string, string>, string>
        {
            [DebuggerNonUserCode]
            internal FormatKeyValuePair()
            {
            }

            /// <summary>
            /// KeyValueFormat wraps the printf function so InvokeFast can supply the key and the
            /// value in one call.
            /// </summary>
            public override string Invoke(KeyValuePair<string, string> kvp) => FSharpFunc<string, string>.InvokeFast<string>((FSharpFunc<string, FSharpFunc<string, string>>)new UtilitiesV2.KeyValueFormat(ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"))), kvp.Key, kvp.Value);
        }

        [Serializable]
        internal sealed partial class JoinMetaEntries : FSharpFunc<FSharpMap<string, string>, string>
        {
            /// <summary>
            /// Parameterless constructor; this closure captures no state.
            /// </summary>
            [DebuggerNonUserCode]
            internal JoinMetaEntries()
            {
            }

        }
    }
}
