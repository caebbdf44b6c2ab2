/*
 * Decides whether a resumable download should run at all, and supplies the small curried function
 * objects used around it for logging, metadata formatting and telemetry. The generic resume step
 * reads three things: the size of the file on disk, and the stored length and tag from app state.
 * From these it picks a full, partial or no request, then runs the permission check through the
 * either builder. Next it hands the chosen request type to the non-generic step, which stops on no
 * request and otherwise runs the next download stage. The custom-event entry point asks the
 * parameter agent for adapters and passes them to the telemetry action only when the agent returns
 * some.
 */
using Addon.Interfaces.V2;
using AddOn.Interfaces.V1;
using FSharp.Data;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using static Microsoft.FSharp.Core.ExtraTopLevelOperators;
using Microsoft.FSharp.Reflection;
using System.Runtime.CompilerServices;

namespace Addon.Common
{
    using static Utilities;

    public static partial class UtilitiesV2
    {
        internal sealed partial class ConditionalDownloadWithResume: FSharpFunc<Unit, FSharpChoice<Unit, ChoiceMessage>>
        {
            /// <summary>
            /// Runs as the continuation of Bind, so it is reached only after the permission check
            /// succeeded or was skipped. On NO_REQUEST it returns success with a null payload,
            /// which is the runtime value of F# unit, and the file already on disk is left
            /// untouched. Any other request type builds the next stage with the same app state,
            /// resources, helper, tracker, expected size and request type, and invokes it at once.
            /// </summary>
            public override FSharpChoice<Unit, ChoiceMessage> Invoke(Unit _arg1)
            {
                FSharpx.Choice.EitherBuilder _builder = Utilities.either;

                FSharpChoice<Unit, ChoiceMessage> _aFactory = requestType.IsNO_REQUEST? 
                                                FSharpChoice<Unit, ChoiceMessage>.NewChoice1Of2(null):
                                                new ConditionalDownloadWithResume2(appstate, downloaderResources, mDownLoaderHelper, logAndTrack, expectedFileSize, requestType).Invoke(null)
                                                ;

                // ReturnFrom hands the computed choice back unchanged, so a failure message from
                // the next stage reaches the caller as it is.
                return _builder.ReturnFrom(_aFactory);
            }
        }

        /// <summary>
        /// Entry step of the conditional download. It captures the addon value and the services
        /// needed to size the local file, read app state and log; T is only passed through to the
        /// log function.
        /// </summary>
        [Serializable]
        internal sealed class ConditionalDownloadWithResume<T>: FSharpFunc<Unit, FSharpChoice<Unit, ChoiceMessage>>
        {
            /// <summary>
            /// Given to logFunction as its first argument so each log line is attributed to this
            /// addon.
            /// </summary>
            public T addon;

            public IAppStateDataStoreAdapterV1 appstate;
            public ResumeDownloaderResources downloaderResources;

            /// <summary>
            /// Supplies the size of the destination file; a None result is treated as having no
            /// file to resume.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public UtilitiesV1.IDownloadResumeHelper mDownLoaderHelper;

            /// <summary>
            /// Curried as addon, then level, then message; it is called with all three at once
            /// through InvokeFast.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction;

            /// <summary>
            /// Curried as action, details, optional metadata and level; it is also handed on to the
            /// non-generic step.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack;

            [DebuggerNonUserCode]
            internal ConditionalDownloadWithResume(T addon, IAppStateDataStoreAdapterV1 appstate, ResumeDownloaderResources downloaderResources, UtilitiesV1.IDownloadResumeHelper mDownLoaderHelper, FSharpFunc<T, FSharpFunc<LogLevel, FSharpFunc<string, Unit>>> logFunction, FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack) {
                this.addon = addon;
                this.appstate = appstate;
                this.downloaderResources = downloaderResources;
                this.mDownLoaderHelper = mDownLoaderHelper;
                this.logFunction = logFunction;
                this.logAndTrack = logAndTrack;
            }
            public override FSharpChoice<Unit, ChoiceMessage> Invoke(Unit unitVar)
            {
                // The URL is logged before any file or state lookup, so every call leaves a trace
                // even if a later step throws.
                string arg20 = downloaderResources.RequestUrl.ToString();
                FSharpFunc<T, LogLevel>.InvokeFast<string, Unit>(logFunction, addon, LogLevel.Info, 
                    PrintFormatToString<FSharpFunc<string, string>>(
                        new PrintfFormat<FSharpFunc<string, string>, Unit, string, string, string>("ConditionalDownloadWithResume called with url: %s")
                        ).Invoke(arg20)
                    );
                
                var currentFileSize = mDownLoaderHelper.GetFileSize(downloaderResources.DestPath);
                // The expected size comes from the app state entry parsed by parseInt64. A
                // missing entry stays None rather than becoming zero, so an empty file is never
                // taken as complete when no size was stored.
                var _expectedFileSize = OptionModule.Map<string, long>(parseInt64, appstate.RequestEntry(downloaderResources.ContentLengthKey));
                // The stored tag marks an earlier request that can be continued; without it a
                // partial file cannot be resumed and a full download is chosen instead.
                var _partialRequestMarker = appstate.RequestEntry(downloaderResources.EtagKey);

                // The tests run in this order, and the first match wins. With no file on disk the
                // result is FULL. With a 500-byte file and a stored length of 500 it is
                // NO_REQUEST. With a 500-byte file, a stored length of 1000 and no tag it is FULL.
                // With that same file, length and a stored tag, it is PARTIAL(tag, 500). The
                // completeness test comes before the tag test, so a finished file is not fetched
                // again when no tag was stored.
                var requestType = currentFileSize == null              ? UtilitiesV1.REQUEST_TYPE.FULL     //we don't have a current size, so full download anyway
                                 : (_expectedFileSize != null && currentFileSize.Value == _expectedFileSize.Value) ? UtilitiesV1.REQUEST_TYPE.NO_REQUEST //check if it's fully downloaded
                                 : _partialRequestMarker == null        ? UtilitiesV1.REQUEST_TYPE.FULL     //we have a current file, so there must have been a mark if supporting partial downloads                   
                                 : UtilitiesV1.REQUEST_TYPE.NewPARTIAL(_partialRequestMarker.Value, currentFileSize.Value) //request is okay, send it
                                 ;

                // Repeats the completeness test so the verification event is tracked only when the
                // file on disk matches the stored length; a missing size on either side skips the
                // event.
                if (currentFileSize != null && _expectedFileSize != null && currentFileSize.Value == _expectedFileSize.Value)
                {
                    FSharpFunc<AddonActionStrings, FSharpOption<string>>.InvokeFast(logAndTrack, 
                        AddonActionStrings.Verification, FSharpOption<string>.Some("file_on_disk"), null, LogLevel.Info
                        );
                }

                FSharpx.Choice.EitherBuilder _builder = Utilities.either;

                // NO_REQUEST short-circuits the permission check with a success, so a complete
                // file is accepted even when downloads are not allowed; any other request must
                // pass DownloadAllowedV1 first.
                FSharpChoice<Unit, ChoiceMessage> _aFactory = requestType.IsNO_REQUEST? 
                    FSharpChoice<Unit, ChoiceMessage>.NewChoice1Of2(null)
                    : UtilitiesV1.DownloadAllowedV1(appstate);

                // Bind runs the continuation only when the first choice is Choice1Of2. A
                // Choice2Of2 message from the permission check is returned without building the
                // next stage.
                return _builder.Bind(_aFactory, new ConditionalDownloadWithResume(appstate, downloaderResources, mDownLoaderHelper, logAndTrack, _expectedFileSize, requestType));
            }
        }

        [Serializable]
        internal sealed class ConvertMetaDataToString00 : FSharpFunc<string, string> {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> clo2;

            [DebuggerNonUserCode]
            internal ConvertMetaDataToString00(FSharpFunc<string, string> clo2) {
                this.clo2 = clo2;
            }
            public override string Invoke(string arg20) {
                return this.clo2.Invoke(arg20);
            }
        }

        /// <summary>
        /// Outer layer: applies the two-argument format function to the key and wraps the remaining
        /// one-argument function in the innermost layer.
        /// </summary>
        [Serializable]
        internal sealed class ConvertMetaDataToString01 : FSharpFunc<string, FSharpFunc<string, string>> {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> clo1;

            [DebuggerNonUserCode]
            internal ConvertMetaDataToString01(FSharpFunc<string, FSharpFunc<string, string>> clo1) {
                this.clo1 = clo1;
            }
            public override FSharpFunc<string, string> Invoke(string arg10) {
                FSharpFunc<string, string> arg20 = this.clo1.Invoke(arg10);
                return new ConvertMetaDataToString00(arg20);
            }
        }
        [Serializable]
        internal sealed class ConvertMetaDataToString11 : FSharpFunc<KeyValuePair<string, string>, string> {

            [DebuggerNonUserCode]
            internal ConvertMetaDataToString11() {
            }
            public override string Invoke(KeyValuePair<string, string> kvp) {
                // A fresh curried formatter for the key-colon-value pattern is built for each
                // entry.
                FSharpFunc<string, FSharpFunc<string, string>> clo4 =
                        PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(
                                new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s")
                            );
                // InvokeFast feeds the key and then the value through the two layers; for key
                // "size" and value "10" the result is "size: 10".
                return FSharpFunc<string, string>.InvokeFast(
                                new ConvertMetaDataToString01(clo4), kvp.Key, kvp.Value
                            );
            }
        }

        [Serializable]
        internal sealed class ConvertMetaDataToString : FSharpFunc<FSharpMap<string, string>, string> {

            [DebuggerNonUserCode]
            internal ConvertMetaDataToString() {
            }
            /// <summary>
            /// Formats each entry as key, colon, value and joins the entries with semicolons, with
            /// no trailing separator. F# maps enumerate in key order, so a map built from b to 2
            /// and a to 1 gives "a: 1;b: 2", and an empty map gives the empty string.
            /// </summary>
            public override string Invoke(FSharpMap<string, string> meta) {
                return string.Join(";", 
                                SeqModule.Map(new ConvertMetaDataToString11(), meta)
                                );
            }
        }
    
        [Serializable]
        internal sealed class LogAndTrackCustomEventWithPayload00 : FSharpFunc<string, string> {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> clo2;

            [DebuggerNonUserCode]
            internal LogAndTrackCustomEventWithPayload00(FSharpFunc<string, string> clo2) {
                this.clo2 = clo2;
            }
            public override string Invoke(string arg20) {
                return this.clo2.Invoke(arg20);
            }
        }

        /// <summary>
        /// Applies the two-argument function to the first string and wraps what remains in the
        /// innermost layer above.
        /// </summary>
        [Serializable]
        internal sealed class LogAndTrackCustomEventWithPayload01 : FSharpFunc<string, FSharpFunc<string, string>> {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> clo1;
            
            [DebuggerNonUserCode]
            internal LogAndTrackCustomEventWithPayload01(FSharpFunc<string, FSharpFunc<string, string>> clo1) {
                this.clo1 = clo1;
            }
            public override FSharpFunc<string, string> Invoke(string arg10) {
                FSharpFunc<string, string> arg20 = this.clo1.Invoke(arg10);
                return new LogAndTrackCustomEventWithPayload00(arg20);
            }
        }

        /// <summary>
        /// Innermost layer of a three-string formatter chain; it takes the final argument.
        /// </summary>
        [Serializable]
        internal sealed class LogAndTrackCustomEventWithPayload10 : FSharpFunc<string, string> {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> clo3;

            [DebuggerNonUserCode]
            internal LogAndTrackCustomEventWithPayload10(FSharpFunc<string, string> clo3) {
                this.clo3 = clo3;
            }
            public override string Invoke(string arg30) {
                return this.clo3.Invoke(arg30);
            }
        }

        /// <summary>
        /// Middle layer: applies the held function to the second string and wraps the rest in the
        /// innermost layer.
        /// </summary>
        [Serializable]
        internal sealed class LogAndTrackCustomEventWithPayload11 : FSharpFunc<string, FSharpFunc<string, string>> {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> clo2;

            [DebuggerNonUserCode]
            internal LogAndTrackCustomEventWithPayload11(FSharpFunc<string, FSharpFunc<string, string>> clo2) {
                this.clo2 = clo2;
            }
            public override FSharpFunc<string, string> Invoke(string arg20) {
                FSharpFunc<string, string> arg30 = this.clo2.Invoke(arg20);
                return new LogAndTrackCustomEventWithPayload10(arg30);
            }
        }

        /// <summary>
        /// Outermost layer of the three-string chain: applying it to the first, second and third
        /// strings in turn yields the formatted text.
        /// </summary>
        [Serializable]
        internal sealed class LogAndTrackCustomEventWithPayload12 : FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> clo1;

            [DebuggerNonUserCode]
            internal LogAndTrackCustomEventWithPayload12(FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> clo1) {
                this.clo1 = clo1;
            }
            public override FSharpFunc<string, FSharpFunc<string, string>> Invoke(string arg10) {
                FSharpFunc<string, FSharpFunc<string, string>> arg20 = this.clo1.Invoke(arg10);
                return new LogAndTrackCustomEventWithPayload11(arg20);
            }
        }

        /// <summary>
        /// Innermost layer of a second two-string chain; it applies the held function to the last
        /// argument.
        /// </summary>
        [Serializable]
        internal sealed class LogAndTrackCustomEventWithPayload13 : FSharpFunc<string, string> {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> clo2;

            [DebuggerNonUserCode]
            internal LogAndTrackCustomEventWithPayload13(FSharpFunc<string, string> clo2) {
                this.clo2 = clo2;
            }
            public override string Invoke(string arg20) {
                return this.clo2.Invoke(arg20);
            }
        }

        /// <summary>
        /// Applies the two-argument function to the first string and wraps the remainder in the
        /// layer above.
        /// </summary>
        [Serializable]
        internal sealed class LogAndTrackCustomEventWithPayload14 : FSharpFunc<string, FSharpFunc<string, string>> {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> clo1;

            [DebuggerNonUserCode]
            internal LogAndTrackCustomEventWithPayload14(FSharpFunc<string, FSharpFunc<string, string>> clo1) {
                this.clo1 = clo1;
            }
            public override FSharpFunc<string, string> Invoke(string arg10) {
                FSharpFunc<string, string> arg20 = this.clo1.Invoke(arg10);
                return new LogAndTrackCustomEventWithPayload13(arg20);
            }
        }

        /// <summary>
        /// Telemetry callback that holds the event's action, details, metadata and addon. It runs
        /// only once the adapter pair is available and hands the whole pair to TelemetryAction
        /// along with the stored event fields.
        /// </summary>
        [Serializable]
        internal sealed class LogAndTrackCustomEventWithPayload02<T> : FSharpFunc<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>, Unit> {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public AddonActionStrings action;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<string> details;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<FSharpMap<string, string>> metaData;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public T addon;
            
            [DebuggerNonUserCode]
            internal LogAndTrackCustomEventWithPayload02(AddonActionStrings action, FSharpOption<string> details, FSharpOption<FSharpMap<string, string>> metaData, T addon) 
            {
                this.action = action;
                this.details = details;
                this.metaData = metaData;
                this.addon = addon;
            }
            public override Unit Invoke(Tuple<ITelemetryAdapterV1, ILoggerAdapterV1> tupledArg){
                ITelemetryAdapterV1 _telemetry_ = tupledArg.Item1;
                ILoggerAdapterV1 _logger_ = tupledArg.Item2;

                return new TelemetryAction<T>(action, details, metaData, addon).Invoke(tupledArg);
            }
        }
        
        /// <summary>
        /// Picks the telemetry and logger adapters out of the loaded parameters as the pair the
        /// callback expects.
        /// </summary>
        [Serializable]
        internal sealed class LogAndTrackCustomEventWithPayload20 : FSharpFunc<LoadParametersV2, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>> {
            [DebuggerNonUserCode]
            internal LogAndTrackCustomEventWithPayload20() {
            }
            public override Tuple<ITelemetryAdapterV1, ILoggerAdapterV1> Invoke(LoadParametersV2 p) {
                return new Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>(p.telemetryAdapter, p.loggerAdapter);
            }
        }
        
        /// <summary>
        /// Wraps the reply channel in a GetAdapters message, so the agent can answer with an
        /// optional LoadParametersV2.
        /// </summary>
        [Serializable]
        internal sealed class LogAndTrackCustomEventWithPayload21 : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV2>>, LoadParameterMsgsV2> {
            [DebuggerNonUserCode]
            internal LogAndTrackCustomEventWithPayload21() {
            }
            public override LoadParameterMsgsV2 Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV2>> rc) {
                return LoadParameterMsgsV2.NewGetAdapters(rc);
            }
        }
        /// <summary>
        /// Entry point for a custom event; it takes action, details, metadata and addon all at
        /// once.
        /// </summary>
        [Serializable]
        internal sealed class LogAndTrackCustomEventWithPayload3<T> : OptimizedClosures.FSharpFunc<AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>, T, Unit> {
            [DebuggerNonUserCode]
            internal LogAndTrackCustomEventWithPayload3() {
            }
            public override Unit Invoke(AddonActionStrings action, FSharpOption<string> details, FSharpOption<FSharpMap<string, string>> metaData, T addon)
            {
                
                // Asks the parameter agent for its current parameters, projects them to the
                // adapter pair, then runs the callback. A None reply makes both Map and Iterate do
                // nothing, so the event is dropped without an error. The null second argument
                // leaves the timeout option as None, so the call waits for the agent's reply.
                OptionModule.Iterate(
                        new LogAndTrackCustomEventWithPayload02<T>(action, details, metaData, addon)
                        , 
                        OptionModule.Map(
                            new LogAndTrackCustomEventWithPayload20()
                            ,
                            UtilitiesV2.ParameterStateV2.PostAndReply(
                                    new LogAndTrackCustomEventWithPayload21()
                                    ,
                                    null
                                )
                        )
                    );
                // null is how F# unit is represented at run time.
                return null;
            }
        }

        /// <summary>
        /// Forwards its three arguments unchanged, in the same order, to the logger's Info method.
        /// The error and warning classes below differ only in which logger method they call.
        /// </summary>
        [Serializable]
        internal sealed class LogWithLevelInformation : OptimizedClosures.FSharpFunc<string, int, string, Unit> {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public ILoggerAdapterV1 logger;
            [DebuggerNonUserCode]
            internal LogWithLevelInformation(ILoggerAdapterV1 logger) {
                this.logger = logger;
            }
            /// <summary>
            /// Returns null as the unit result required by the closure signature.
            /// </summary>
            public override Unit Invoke(string arg00, int arg10, string arg20) {
                this.logger.Info(arg00, arg10, arg20);
                return null;
            }
        }

        /// <summary>
        /// Same forwarding as the information closure, but to the logger's Error method.
        /// </summary>
        [Serializable]
        internal sealed class LogWithLevelError : OptimizedClosures.FSharpFunc<string, int, string, Unit> {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public ILoggerAdapterV1 logger;
            [DebuggerNonUserCode]
            internal LogWithLevelError(ILoggerAdapterV1 logger) {
                this.logger = logger;
            }
            public override Unit Invoke(string arg00, int arg10, string arg20) {
                this.logger.Error(arg00, arg10, arg20);
                return null;
            }
        }

        /// <summary>
        /// Same forwarding as the information closure, but to the logger's Warn method.
        /// </summary>
        [Serializable]
        internal sealed class LogWithLevelWarning : OptimizedClosures.FSharpFunc<string, int, string, Unit> {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public ILoggerAdapterV1 logger;
            [DebuggerNonUserCode]
            internal LogWithLevelWarning(ILoggerAdapterV1 logger) {
                this.logger = logger;
            }
            public override Unit Invoke(string arg00, int arg10, string arg20) {
                this.logger.Warn(arg00, arg10, arg20);
                return null;
            }
        }

        [Serializable]
        internal sealed partial class LogWithLevelDefault : OptimizedClosures.FSharpFunc<string, int, string, Unit> {
            /// <summary>
            /// Logger used by the default-level closure; it is set once by the constructor and not
            /// changed here.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public ILoggerAdapterV1 logger;
            [DebuggerNonUserCode]
            internal LogWithLevelDefault(ILoggerAdapterV1 logger) {
                this.logger = logger;
            }
        }
    }
}
