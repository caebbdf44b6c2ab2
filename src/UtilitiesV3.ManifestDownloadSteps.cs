/*
 * Downloads an add-on's manifest as a chain of F# closure objects run through the either builder.
 * Each step returns a Choice: the first case carries a value on to the next step, and the second
 * carries a ChoiceMessage that stops the chain. Control runs from BaseDownloadFunc to a
 * download-allowed check, then to parsing the URL string into an absolute Uri, then to fetching
 * the bytes, and ends with a step that hands those bytes back. Each step copies the values the
 * next step needs into that step's constructor. The trackAction flag decides whether the start and
 * end of the download go out as telemetry or as Info log lines, which the small format classes
 * build from a curried "%s: %s" formatter.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Diagnostics.CodeAnalysis;
using FSharpx;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using AddOn.Interfaces.V1;

namespace Addon.Common
{
    public static partial class UtilitiesV3
    {
        internal sealed partial class ThirdTwoArgFormat : FSharpFunc<string, FSharpFunc<string, string>>
        {
            /// <summary>
            /// Keeps the curried two-argument formatter so that Invoke can apply its first argument
            /// later.
            /// </summary>
            [System.Diagnostics.DebuggerNonUserCode()]
            internal ThirdTwoArgFormat(FSharpFunc<string, FSharpFunc<string, string>> clo1)
            {
                this.clo1 = clo1;
            }

            /// <summary>
            /// Applies the first format argument and wraps the result in ThirdTwoArgFormatLast, which takes the second
            /// argument.
            /// </summary>
            public override FSharpFunc<string, string> Invoke(string first)
            {
                // Applying only the first argument gives a one-argument function that still waits
                // for the second string.
                FSharpFunc<string, string> formatted = this.clo1.Invoke(first);
                // The wrapper takes the second argument when the caller applies it, which
                // completes the formatted message.
                return new ThirdTwoArgFormatLast(formatted);
            }
        }

        /// <summary>
        /// Closing half of the formatter adapter. It receives the function that
        /// CompleteMessageFormat gets after applying the action text.
        /// </summary>
        [Serializable]
        internal sealed class CompleteMessageTail : FSharpFunc<string, string>
        {
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> formatter;

            [System.Diagnostics.DebuggerNonUserCode()]
            internal CompleteMessageTail(FSharpFunc<string, string> formatter)
            {
                this.formatter = formatter;
            }

            public override string Invoke(string second)
            {
                // Applies the second argument, the manifest URL, and gives back the finished
                // message.
                return this.formatter.Invoke(second);
            }
        }

        /// <summary>
        /// Opening half of the adapter that DownloadCompleted uses to build its completion log
        /// line.
        /// </summary>
        [Serializable]
        internal sealed class CompleteMessageFormat : FSharpFunc<string, FSharpFunc<string, string>>
        {
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> formatter;

            [System.Diagnostics.DebuggerNonUserCode()]
            internal CompleteMessageFormat(FSharpFunc<string, FSharpFunc<string, string>> formatter)
            {
                this.formatter = formatter;
            }

            public override FSharpFunc<string, string> Invoke(string first)
            {
                FSharpFunc<string, string> formatted = this.formatter.Invoke(first);
                // Wraps the partly applied formatter so the URL can be applied next.
                return new CompleteMessageTail(formatted);
            }
        }

        /// <summary>
        /// Final step of the chain. It reports that the download completed and passes the
        /// downloaded bytes through.
        /// </summary>
        [Serializable]
        internal sealed class DownloadCompleted<T> : FSharpFunc<byte[], FSharpChoice<byte[], Utilities.ChoiceMessage>>
        {
            /// <summary>
            /// True sends a DownloadComplete telemetry event. False writes an Info log line
            /// instead, so only one of the two happens.
            /// </summary>
            public bool trackAction;

            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public T addon;

            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public string manifestUrl;

            /// <summary>
            /// Curried over four arguments: action, optional detail, optional property map and the
            /// add-on.
            /// </summary>
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction;

            /// <summary>
            /// Curried over the add-on, the log level and the message text.
            /// </summary>
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction;

            [System.Diagnostics.DebuggerNonUserCode()]
            internal DownloadCompleted(bool trackAction, T addon, string manifestUrl, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction, FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction)
            {
                this.trackAction = trackAction;
                this.addon = addon;
                this.manifestUrl = manifestUrl;
                this.telemetryFunction = telemetryFunction;
                this.logFunction = logFunction;
            }

            /// <summary>
            /// Runs only after the download step succeeds, because it is passed as the continuation
            /// of Bind.
            /// </summary>
            public override FSharpChoice<byte[], Utilities.ChoiceMessage> Invoke(byte[] bytes)
            {
                if (trackAction)
                {
                    // The detail is the manifest URL. The property map is null, which is how F#
                    // represents None for an option.
                    FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, T, Unit>(telemetryFunction, Utilities.AddonActionStrings.DownloadComplete, FSharpOption<string>.Some(this.manifestUrl), null, this.addon);
                }
                else
                {
                    // The action's string form becomes the first part of the log message.
                    string action = Utilities.AddonActionStrings.DownloadComplete.ToString();
                    // Builds a curried string -> string -> string formatter. With action text A
                    // and URL U it gives "A: U".
                    FSharpFunc<string, FSharpFunc<string, string>> format = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"));
                    // InvokeFast applies the two arguments one at a time, because
                    // CompleteMessageFormat is not an optimized closure. It first calls
                    // Invoke(action), which returns a CompleteMessageTail, and then calls
                    // Invoke(manifestUrl) on that.
                    string message = FSharpFunc<string, string>.InvokeFast<string>(new CompleteMessageFormat(format), action, manifestUrl);
                    // Passes the add-on, the Info level and the message to the curried log
                    // function in a single call.
                    FSharpFunc<T, Utilities.LogLevel>.InvokeFast<string, Unit>(this.logFunction, this.addon, Utilities.LogLevel.Info, message);
                }

                // Return wraps the bytes unchanged in the success case, and that becomes the
                // result of the whole pipeline.
                return Utilities.either.Return<byte[], Utilities.ChoiceMessage>(bytes);
            }
        }

        /// <summary>
        /// Reports that the download is starting, then fetches the manifest from the parsed Uri.
        /// </summary>
        [Serializable]
        internal sealed class DownloadFromUri<T> : FSharpFunc<Uri, FSharpChoice<byte[], Utilities.ChoiceMessage>>
        {
            public bool trackAction;

            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public T addon;

            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public IDownloaderV1 downloader;

            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public string manifestUrl;

            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction;

            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction;

            [System.Diagnostics.DebuggerNonUserCode()]
            internal DownloadFromUri(bool trackAction, T addon, IDownloaderV1 downloader, string manifestUrl, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction, FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction)
            {
                this.trackAction = trackAction;
                this.addon = addon;
                this.downloader = downloader;
                this.manifestUrl = manifestUrl;
                this.telemetryFunction = telemetryFunction;
                this.logFunction = logFunction;
            }

            /// <summary>
            /// Receives a Uri only after ParseManifestUrl has succeeded. A URL that fails to parse
            /// never reaches here.
            /// </summary>
            public override FSharpChoice<byte[], Utilities.ChoiceMessage> Invoke(Uri uri)
            {
                FSharpx.Choice.EitherBuilder builder = Utilities.either;
                if (trackAction)
                {
                    // The start is reported before the fetch, so a DownloadStart event or log line
                    // appears even when the download fails.
                    FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, T, Unit>(telemetryFunction, Utilities.AddonActionStrings.DownloadStart, FSharpOption<string>.Some(this.manifestUrl), null, this.addon);
                }
                else
                {
                    string action = Utilities.AddonActionStrings.DownloadStart.ToString();
                    FSharpFunc<string, FSharpFunc<string, string>> format = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"));
                    // Formats the line the same way DownloadCompleted does, only with a different
                    // adapter class: "A: U" for action text A and URL U.
                    string message = FSharpFunc<string, string>.InvokeFast<string>(new ThirdTwoArgFormat(format), action, manifestUrl);
                    FSharpFunc<T, Utilities.LogLevel>.InvokeFast<string, Unit>(this.logFunction, this.addon, Utilities.LogLevel.Info, message);
                }

                // The downloader's optional result goes through OptionToChoice, with an Action
                // message tagged FailureServiceTagCsv and detail "downloading" as its error value.
                // Bind stops on that error case. It invokes DownloadCompleted only on success, so
                // completion is reported only once bytes have arrived.
                return builder.Bind<byte[], Utilities.ChoiceMessage, byte[]>(Utilities.OptionToChoice<Utilities.ChoiceMessage, byte[]>(Utilities.ChoiceMessage.NewAction(new Tuple<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(Utilities.AddonActionStrings.FailureServiceTagCsv, FSharpOption<string>.Some("downloading"), null)), this.downloader.DownloadByteArray(uri)), new DownloadCompleted<T>(trackAction, this.addon, manifestUrl, this.telemetryFunction, this.logFunction));
            }
        }

        /// <summary>
        /// Turns the manifest URL string into a Uri before any network work starts.
        /// </summary>
        [Serializable]
        internal sealed class ParseManifestUrl<T> : FSharpFunc<Unit, FSharpChoice<byte[], Utilities.ChoiceMessage>>
        {
            public bool trackAction;

            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public T addon;

            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public IDownloaderV1 downloader;

            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public string manifestUrl;

            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction;

            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction;

            [System.Diagnostics.DebuggerNonUserCode()]
            internal ParseManifestUrl(bool trackAction, T addon, IDownloaderV1 downloader, string manifestUrl, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction, FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction)
            {
                this.trackAction = trackAction;
                this.addon = addon;
                this.downloader = downloader;
                this.manifestUrl = manifestUrl;
                this.telemetryFunction = telemetryFunction;
                this.logFunction = logFunction;
            }

            /// <summary>
            /// The Unit argument only lets the either builder call this step as its continuation.
            /// </summary>
            public override FSharpChoice<byte[], Utilities.ChoiceMessage> Invoke(Unit unit)
            {
                FSharpx.Choice.EitherBuilder builder = Utilities.either;
                Uri item;
                // Only absolute URIs are accepted. A relative path, an empty string or null makes
                // TryCreate return false, which gives a Parsing error with detail "Failed to parse
                // url" instead of a Uri.
                FSharpChoice<Uri, Utilities.ChoiceMessage> item2 = (Uri.TryCreate(manifestUrl, UriKind.Absolute, out item)) ? (FSharpChoice<Uri, Utilities.ChoiceMessage>.NewChoice1Of2(item)) : (FSharpChoice<Uri, Utilities.ChoiceMessage>.NewChoice2Of2(Utilities.ChoiceMessage.NewAction(new Tuple<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(Utilities.AddonActionStrings.Parsing, FSharpOption<string>.Some("Failed to parse url"), null))));

                // If parsing failed, Bind returns that error at once and DownloadFromUri is never
                // invoked.
                return builder.Bind<Uri, Utilities.ChoiceMessage, byte[]>(item2, new DownloadFromUri<T>(trackAction, this.addon, this.downloader, this.manifestUrl, this.telemetryFunction, this.logFunction));
            }
        }

        /// <summary>
        /// First step of the chain. The app state must allow downloading before the URL is even
        /// parsed.
        /// </summary>
        [Serializable]
        internal sealed class CheckDownloadAllowed<T> : FSharpFunc<Unit, FSharpChoice<byte[], Utilities.ChoiceMessage>>
        {
            public bool trackAction;

            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public T addon;

            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public IDownloaderV1 downloader;

            /// <summary>
            /// Only this step uses the app state. It is not passed on to the later steps.
            /// </summary>
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public IAppStateDataStoreAdapterV1 appstate;

            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public string manifestUrl;

            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction;

            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction;

            [System.Diagnostics.DebuggerNonUserCode()]
            internal CheckDownloadAllowed(bool trackAction, T addon, IDownloaderV1 downloader, IAppStateDataStoreAdapterV1 appstate, string manifestUrl, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction, FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction)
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
                FSharpx.Choice.EitherBuilder builder = Utilities.either;
                // Gives Unit when a download may go ahead, or a ChoiceMessage explaining why it
                // may not.
                FSharpChoice<Unit, Utilities.ChoiceMessage> allowed = UtilitiesV1.DownloadAllowedV1(appstate);
                // A refusal short-circuits Bind. No URL parsing, no download and no telemetry or
                // log happen in that case.
                return builder.Bind<Unit, Utilities.ChoiceMessage, byte[]>(allowed, new ParseManifestUrl<T>(trackAction, this.addon, this.downloader, this.manifestUrl, this.telemetryFunction, this.logFunction));
            }
        }

        /// <summary>
        /// Entry point of the pipeline, written as an optimized four-argument closure so that all
        /// four arguments arrive in one call.
        /// </summary>
        [Serializable]
        internal sealed class BaseDownloadFunc<T> : OptimizedClosures.FSharpFunc<T, IDownloaderV1, IAppStateDataStoreAdapterV1, string, FSharpChoice<byte[], Utilities.ChoiceMessage>>
        {
            /// <summary>
            /// Set once when this closure is created, then copied into every step built on each
            /// call.
            /// </summary>
            public bool trackAction;

            [System.Diagnostics.DebuggerNonUserCode()]
            internal BaseDownloadFunc(bool trackAction)
            {
                this.trackAction = trackAction;
            }

            /// <summary>
            /// Each call builds a new chain of step objects, so no state is shared between calls.
            /// </summary>
            public override FSharpChoice<byte[], Utilities.ChoiceMessage> Invoke(T addon, IDownloaderV1 downloader, IAppStateDataStoreAdapterV1 appstate, string manifestUrl)
            {
                // The telemetry and log functions are created here on each call and threaded
                // through every step that reports progress.
                FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> item = new TrackAction<T>();
                FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> item2 = new LogMessage<T>();

                // The whole chain is wrapped in a function of Unit and handed to Run on the
                // either builder. Nothing below runs until Run invokes that function.
                return Utilities.either.Run(new CheckDownloadAllowed<T>(trackAction, addon, downloader, appstate, manifestUrl, item, item2));
            }
        }





        [Serializable]
        internal sealed partial class LogMessageToAdapterV3<T> : FSharpFunc<ILoggerAdapterV1, Unit>
        {
            /// <summary>
            /// The add-on whose Id and Version tag the log entry.
            /// </summary>
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public T addon;

            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public Utilities.LogLevel level;

            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public string msg;

            [System.Diagnostics.DebuggerNonUserCode()]
            internal LogMessageToAdapterV3(T addon, Utilities.LogLevel level, string msg)
            {
                this.addon = addon;
                this.level = level;
                this.msg = msg;
            }

            /// <summary>
            /// Logs msg at its level through the given adapter, under the add-on's Id and Version.
            /// </summary>
            public override Unit Invoke(ILoggerAdapterV1 logger) {
              // T carries Id and Version as properties the F# code read through a member constraint.
              string id = ((dynamic)addon).Id;
              // Both reads are bound at run time. If T has no Id or Version, or Version cannot be
              // converted to int, a RuntimeBinderException is thrown before anything is logged.
              int version = ((dynamic)addon).Version;
              OptimizedClosures.FSharpFunc<string, int, string, Unit> log;
              // The checks run from most to least severe, and the first level that matches picks
              // the adapter method.
              if (level.IsError) {
                log = new LogError(logger);
              }
              else if (level.IsWarn) {
                log = new LogWarn(logger);
              }
              else if (level.IsInfo) {
                log = new LogInfo(logger);
              }
              else {
                // Any level that is not Error, Warn or Info is logged as Debug.
                log = new LogDebug(logger);
              }
              // The three-argument optimized closure takes id, version and message in one direct
              // call.
              return log.Invoke(id, version, msg);
            }
        }

    }
}
