/*
 * Wraps an add-on executable run and a content download in reporting steps that return
 * success-or-failure Choice values. ExecutableRunner reports the start, runs the executable under
 * user impersonation and binds its exit code into ProcessCompleteTracker, which reports the
 * completion and turns a nonzero code into a failure. Each report asks ParameterStateV1 for the
 * load parameters through a GetAdapters request and reaches the adapters only when parameters come
 * back. DownloadCompleteTracker reports a finished download and passes the bytes through
 * unchanged. A true tracking flag sends telemetry plus a log entry; a false flag only logs.
 */
using System;
using System.Globalization;
using AddOn.Interfaces.V1;
using IReaverAdapter.V1;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

namespace Addon.Common
{
    public static partial class UtilitiesV1
    {
        /// Requests the current load parameters for process-complete telemetry.
        internal sealed class ProcessCompleteAdaptersRequest : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>>, LoadParameterMsgs>
        {
            internal ProcessCompleteAdaptersRequest()
            {
            }

            /// <summary>
            /// Builds the GetAdapters message around the reply channel that PostAndReply supplies,
            /// so the parameter state answers on that channel with an optional LoadParametersV1.
            /// </summary>
            public override LoadParameterMsgs Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>> replyChannel)
            {
                return LoadParameterMsgs.NewGetAdapters(replyChannel);
            }
        }

        /// Logs a process-complete message through the logger.
        internal sealed class ProcessCompleteLogger<T> : FSharpFunc<ILoggerAdapterV1, Unit>
        {
            /// <summary>
            /// Read only through dynamic binding in Invoke, so any T with readable Id and Version
            /// members works; if T lacks them, the call fails at run time instead of at compile
            /// time.
            /// </summary>
            public T addon;
            public string msg;

            internal ProcessCompleteLogger(T addon, string msg)
            {
                this.addon = addon;
                this.msg = msg;
            }

            public override Unit Invoke(ILoggerAdapterV1 logger)
            {
                // Version must convert implicitly to int at run time, or the assignment throws.
                string id = ((dynamic)addon).Id;
                int version = ((dynamic)addon).Version;
                logger.Info(id, version, msg);
                // F# unit is represented as null, so this is the normal return value.
                return null;
            }
        }

        /// Requests the current load parameters for process-complete logging.
        internal sealed class ProcessCompleteLoggerRequest : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>>, LoadParameterMsgs>
        {
            internal ProcessCompleteLoggerRequest()
            {
            }

            /// <summary>
            /// Builds the same GetAdapters message as ProcessCompleteAdaptersRequest; the two
            /// differ only by the branch that posts them.
            /// </summary>
            public override LoadParameterMsgs Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>> replyChannel)
            {
                return LoadParameterMsgs.NewGetAdapters(replyChannel);
            }
        }

        /// Tracks or logs the exit code of the add-on executable.
        internal sealed class ProcessCompleteTracker<T> : FSharpFunc<int, FSharpChoice<Unit, Utilities.ChoiceMessage>>
        {
            public T addon;
            /// <summary>
            /// Chooses between the telemetry-plus-log report and the plain log line for the exit
            /// code.
            /// </summary>
            public bool trackAddon;

            internal ProcessCompleteTracker(T addon, bool trackAddon)
            {
                this.addon = addon;
                this.trackAddon = trackAddon;
            }

            public override FSharpChoice<Unit, Utilities.ChoiceMessage> Invoke(int exitCode)
            {
                if (trackAddon)
                {
                    // Formats the code without culture rules; for exit code 3 this gives "3",
                    // which is passed both as the log value and as the optional detail.
                    string exitCodeText = exitCode.ToString(CultureInfo.InvariantCulture);
                    // The reply option is mapped to the telemetry and logger pair, and the report
                    // runs only when that option has a value.
                    OptionModule.Iterate<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>(
                        new LogAndTelemeterC<T>(addon, Utilities.AddonActionStrings.ProcessComplete, exitCodeText, FSharpOption<string>.Some(exitCodeText), null),
                        OptionModule.Map<LoadParametersV1, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>(
                            new AdaptersSelectorC(),
                            ParameterStateV1.PostAndReply<FSharpOption<LoadParametersV1>>(new ProcessCompleteAdaptersRequest(), null)));
                }
                else
                {
                    // For exit code 3 the message is the action's ToString text, then ": 3".
                    string message = string.Format(CultureInfo.InvariantCulture, "{0}: {1}", Utilities.AddonActionStrings.ProcessComplete.ToString(), exitCode);
                    OptionModule.Iterate<ILoggerAdapterV1>(
                        new ProcessCompleteLogger<T>(addon, message),
                        OptionModule.Map<LoadParametersV1, ILoggerAdapterV1>(
                            new LoggerSelector(),
                            ParameterStateV1.PostAndReply<FSharpOption<LoadParametersV1>>(new ProcessCompleteLoggerRequest(), null)));
                }
                // The outcome does not depend on the report. When the parameter state replies with
                // no load parameters, Iterate does nothing and the exit code goes unreported. Only
                // exit code 0 succeeds; any other code fails as "driver_install_failure", the tag
                // ExecuteProcessWithExitCode gives its failures.
                if (exitCode != 0)
                {
                    // For exit code 3 this returns a failure holding an exception with message
                    // "exit code 3".
                    return FSharpChoice<Unit, Utilities.ChoiceMessage>.NewChoice2Of2(Utilities.ChoiceMessage.NewExcept(new Tuple<Exception, string>(new Exception(string.Format(CultureInfo.InvariantCulture, "exit code {0}", exitCode)), "driver_install_failure")));
                }
                // Wraps unit as the success case, so a zero exit code lets the surrounding chain
                // continue.
                return Utilities.either.Return<Unit, Utilities.ChoiceMessage>(null);
            }
        }

        /// Tracks the start of the add-on executable, runs it and tracks its completion.
        internal sealed class ExecutableRunner<T> : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceMessage>>
        {
            public T addon;
            public string executablePath;
            /// <summary>
            /// Supplies the impersonated launch; its optional exit code drives the rest of Invoke.
            /// </summary>
            public IReaverAdapterV1 reaverAdapter;
            /// <summary>
            /// Passed on to ProcessCompleteTracker, so the start report and the completion report
            /// use the same style.
            /// </summary>
            public bool trackAddon;

            internal ExecutableRunner(T addon, string executablePath, IReaverAdapterV1 reaverAdapter, bool trackAddon)
            {
                this.addon = addon;
                this.executablePath = executablePath;
                this.reaverAdapter = reaverAdapter;
                this.trackAddon = trackAddon;
            }

            public override FSharpChoice<Unit, Utilities.ChoiceMessage> Invoke(Unit unitVar)
            {
                // The start is reported before the executable runs, so a start entry is written
                // even when the launch later yields no exit code.
                if (trackAddon)
                {
                    OptionModule.Iterate<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>(
                        new LogAndTelemeterA<T>(addon, executablePath, Utilities.AddonActionStrings.ProcessStart, FSharpOption<string>.Some(executablePath), null),
                        OptionModule.Map<LoadParametersV1, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>(
                            new AdaptersSelectorA(),
                            ParameterStateV1.PostAndReply<FSharpOption<LoadParametersV1>>(new AdaptersRequestB(), null)));
                }
                else
                {
                    // Unlike the completion message, this format call passes no culture, so it
                    // uses the current culture.
                    string message = string.Format("{0}: {1}", Utilities.AddonActionStrings.ProcessStart.ToString(), executablePath);
                    OptionModule.Iterate<ILoggerAdapterV1>(
                        new LogMessageB<T>(addon, message),
                        OptionModule.Map<LoadParametersV1, ILoggerAdapterV1>(
                            new LoggerSelectorB(),
                            ParameterStateV1.PostAndReply<FSharpOption<LoadParametersV1>>(new AdaptersRequestC(), null)));
                }

                // Failure value used when the launch returns no exit code: a ProcessComplete
                // action whose detail is "none" and whose property map is empty.
                Utilities.ChoiceMessage runFailed = Utilities.ChoiceMessage.NewAction(
                    new Tuple<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(
                        Utilities.AddonActionStrings.ProcessComplete, FSharpOption<string>.Some("none"), null));

                // OptionToChoice turns an empty launch result into runFailed; Bind then skips
                // ProcessCompleteTracker for that failure, so the completion report only runs when
                // an exit code exists.
                return Utilities.either.Bind<int, Utilities.ChoiceMessage, Unit>(
                    Utilities.OptionToChoice<Utilities.ChoiceMessage, int>(runFailed, reaverAdapter.RunExecutableWithUserImpersonation(executablePath)),
                    new ProcessCompleteTracker<T>(addon, trackAddon));
            }
        }

        /// Tracks or logs a completed content download and passes the content on.
        internal sealed class DownloadCompleteTracker<T> : FSharpFunc<byte[], FSharpChoice<byte[], Utilities.ChoiceMessage>>
        {
            /// <summary>
            /// Curried reporter taking the action, an optional detail, an optional property map and
            /// the add-on, in that order.
            /// </summary>
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction;
            /// <summary>
            /// Curried logger taking the add-on, a level and the message text.
            /// </summary>
            public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction;
            public bool trackAction;
            public T addon;
            public string manifestUrl;

            internal DownloadCompleteTracker(
                FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction,
                FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction,
                bool trackAction,
                T addon,
                string manifestUrl)
            {
                this.telemetryFunction = telemetryFunction;
                this.logFunction = logFunction;
                this.trackAction = trackAction;
                this.addon = addon;
                this.manifestUrl = manifestUrl;
            }

            public override FSharpChoice<byte[], Utilities.ChoiceMessage> Invoke(byte[] content)
            {
                if (trackAction)
                {
                    // InvokeFast applies all four curried arguments in one call: DownloadComplete,
                    // the manifest address as detail, no property map (null), then the add-on.
                    FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, T, Unit>(
                        telemetryFunction, Utilities.AddonActionStrings.DownloadComplete, FSharpOption<string>.Some(manifestUrl), null, addon);
                }
                else
                {
                    string message = string.Format("{0}: {1}", Utilities.AddonActionStrings.DownloadComplete.ToString(), manifestUrl);
                    // Applies the add-on, Info level and message to the curried logger in one
                    // call.
                    FSharpFunc<T, Utilities.LogLevel>.InvokeFast<string, Unit>(logFunction, addon, Utilities.LogLevel.Info, message);
                }
                // The content is returned unchanged as success, so this step only adds a report
                // and cannot fail.
                return Utilities.either.Return<byte[], Utilities.ChoiceMessage>(content);
            }
        }

        /// Downloads the add-on content from a source address.
        internal sealed partial class DownloadContentsFunc<T> : FSharpFunc<Uri, FSharpChoice<byte[], Utilities.ChoiceMessage>>
        {
            /// <summary>
            /// Holds the same reporter, logger, flag, add-on and manifest address as
            /// DownloadCompleteTracker, plus the downloader.
            /// </summary>
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction;
            public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction;
            public bool trackAction;
            public T addon;
            /// <summary>
            /// Downloader used to fetch the content for a given Uri.
            /// </summary>
            public IDownloaderV1 downloader;
            public string manifestUrl;

            internal DownloadContentsFunc(
                FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction,
                FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction,
                bool trackAction,
                T addon,
                IDownloaderV1 downloader,
                string manifestUrl)
            {
                this.telemetryFunction = telemetryFunction;
                this.logFunction = logFunction;
                this.trackAction = trackAction;
                this.addon = addon;
                this.downloader = downloader;
                this.manifestUrl = manifestUrl;
            }
        }
    }
}
