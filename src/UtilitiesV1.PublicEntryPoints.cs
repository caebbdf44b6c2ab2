/*
 * Exposes public entry points that build F# function objects and workflow steps, run each step
 * through Utilities.either, and return an FSharpChoice whose second case carries a ChoiceMessage.
 * Most operations come in pairs. The HelperV1 form takes its telemetry, logging or download
 * strategies from the caller. The V1 form builds default strategies and then does the same work.
 * The resume-download and process-execution entry points catch exceptions and turn them into
 * ChoiceMessage.Except values tagged with a fixed string, while the manifest, CSV and translation
 * entry points have no catch of their own. LoadParameterMsgs is an F# union of messages: Load
 * carries LoadParametersV1 and GetAdapters carries a reply channel, and both have structural
 * equality and hashing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

using Microsoft.FSharp.Core;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Collections;

using AddOn.Interfaces.V1;

namespace Addon.Common
{
    using static Addon.Common.Utilities;

    public static partial class UtilitiesV1
    {
        /// <summary>
        /// Runs the resumable-download workflow with caller-supplied telemetry and log functions,
        /// and reduces its outcome to either success or a ChoiceMessage failure.
        /// </summary>
        public static FSharpChoice<Unit, ChoiceMessage> DownloadWithResumeHelperV1<T>(T addon, IAppStateDataStoreAdapterV1 appstate, ResumeDownloaderResources downloaderResources, FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction, FSharpFunc<T, FSharpFunc<LogLevel, FSharpFunc<string, Unit>>> logFunction)
        {
            // The T parameter drops out of the telemetry type here and a LogLevel parameter
            // appears, so the add-on is supplied once. This single LogAndTrack instance is then
            // shared by the four function objects below, so all their reporting goes through the
            // same caller functions.
            FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> wrappedTelemetry = new LogAndTrack<T>(addon, downloaderResources, telemetryFunction, logFunction);
            // These four function objects share the same downloaderResources and wrappedTelemetry.
            // They are handed to the step positionally, so reordering the step's constructor
            // arguments would swap their roles.
            FSharpTypeFunc wrappedLogFunction = new ResponseHandlerFactory(downloaderResources, wrappedTelemetry);
            FSharpTypeFunc elevateAsync = new ClearDownloadResources(downloaderResources, wrappedTelemetry);
            FSharpTypeFunc retrieveDownloaderResources = new ValidateDownloadSize(downloaderResources, wrappedTelemetry);
            FSharpTypeFunc isActiveDownloadMatching = new ReadDownloadState(appstate, downloaderResources, wrappedTelemetry);
            FSharpChoice<Unit, ChoiceOverload<Unit>> eitherChoiceOverload;

            // The try turns any exception thrown while the step runs into an EarlyFailure, so the
            // method reports failures as values instead of throwing.
            try
            {
                eitherChoiceOverload = Utilities.either.Run(new DownloadWithResumeStep<T>(addon, appstate, downloaderResources, logFunction, wrappedTelemetry, wrappedLogFunction, elevateAsync, retrieveDownloaderResources, isActiveDownloadMatching));
            }
            catch (Exception exception)
            {
                // A RuntimeWrappedException is unwrapped so the ChoiceMessage holds the wrapped
                // object rather than the wrapper.
                var ex = (Exception)(exception is System.Runtime.CompilerServices.RuntimeWrappedException ? ((System.Runtime.CompilerServices.RuntimeWrappedException)exception).WrappedException : exception);

                // The tag "failure_download_resume_helper" marks where the exception was caught.
                // DownloadWithResumeV1 uses the same tag, so the two entry points cannot be told
                // apart by it.
                eitherChoiceOverload = FSharpChoice<Unit, ChoiceOverload<Unit>>.NewChoice2Of2(ChoiceOverload<Unit>.NewEarlyFailure(ChoiceMessage.NewExcept(new Tuple<Exception, string>(ex, "failure_download_resume_helper"))));
            }

            // Only an EarlyFailure becomes Choice2Of2. A Choice1Of2, a null result, or a
            // Choice2Of2 holding any other ChoiceOverload case all fall through to the success
            // return.
            if (eitherChoiceOverload != null && eitherChoiceOverload.IsChoice2Of2)
            {
                var choice2Of2 = (FSharpChoice<Unit, ChoiceOverload<Unit>>.Choice2Of2)eitherChoiceOverload;

                if (choice2Of2.Item is ChoiceOverload<Unit>.EarlyFailure)
                {
                    return FSharpChoice<Unit, ChoiceMessage>.NewChoice2Of2(((ChoiceOverload<Unit>.EarlyFailure)choice2Of2.Item).item);
                }
            }

            // F# represents unit as null, so Choice1Of2(null) is the success value.
            return FSharpChoice<Unit, ChoiceMessage>.NewChoice1Of2(null);
        }

        /// <summary>
        /// Follows the same flow as DownloadWithResumeHelperV1, but builds default
        /// LogAndTrackAction telemetry and LogToAdapter logging, and runs ResumableDownload instead
        /// of DownloadWithResumeStep.
        /// </summary>
        public static FSharpChoice<Unit, ChoiceMessage> DownloadWithResumeV1<T>(T addon, IAppStateDataStoreAdapterV1 appstate, ResumeDownloaderResources downloaderResources)
        {
            FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction = new LogAndTrackAction<T>();
            FSharpFunc<T, FSharpFunc<LogLevel, FSharpFunc<string, Unit>>> logFunction = new LogToAdapter<T>();
            FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> wrappedTelemetry = new LogAndTrack<T>(addon, downloaderResources, telemetryFunction, logFunction);
            FSharpTypeFunc wrappedLogFunction = new ResponseHandlerFactory(downloaderResources, wrappedTelemetry);
            FSharpTypeFunc elevateAsync = new ClearDownloadResources(downloaderResources, wrappedTelemetry);
            FSharpTypeFunc retrieveDownloaderResources = new ValidateDownloadSize(downloaderResources, wrappedTelemetry);
            FSharpTypeFunc isActiveDownloadMatching = new ReadDownloadState(appstate, downloaderResources, wrappedTelemetry);
            FSharpChoice<Unit, ChoiceOverload<Unit>> eitherChoiceOverload;

            try
            {
                eitherChoiceOverload = Utilities.either.Run(new ResumableDownload<T>(addon, appstate, downloaderResources, logFunction, wrappedTelemetry, wrappedLogFunction, elevateAsync, retrieveDownloaderResources, isActiveDownloadMatching));
            }
            catch (Exception exception)
            {
                // Exceptions are handled exactly as in the helper, including the same unwrapping
                // and the same failure tag.
                var ex = (Exception)(exception is System.Runtime.CompilerServices.RuntimeWrappedException ? ((System.Runtime.CompilerServices.RuntimeWrappedException)exception).WrappedException : exception);

                eitherChoiceOverload = FSharpChoice<Unit, ChoiceOverload<Unit>>.NewChoice2Of2(ChoiceOverload<Unit>.NewEarlyFailure(ChoiceMessage.NewExcept(new Tuple<Exception, string>(ex, "failure_download_resume_helper"))));
            }

            // Uses the same reduction as the helper: only an EarlyFailure is reported as failure,
            // and everything else counts as success.
            if (eitherChoiceOverload != null && eitherChoiceOverload.IsChoice2Of2)
            {
                var choice2Of2 = (FSharpChoice<Unit, ChoiceOverload<Unit>>.Choice2Of2)eitherChoiceOverload;

                if (choice2Of2.Item is ChoiceOverload<Unit>.EarlyFailure)
                {
                    return FSharpChoice<Unit, ChoiceMessage>.NewChoice2Of2(((ChoiceOverload<Unit>.EarlyFailure)choice2Of2.Item).item);
                }
            }

            return FSharpChoice<Unit, ChoiceMessage>.NewChoice1Of2(null);
        }

        /// <summary>
        /// Runs ExecutableRunner for the given path and returns its Choice unchanged, since this
        /// workflow already yields a ChoiceMessage and there is no ChoiceOverload to unwrap.
        /// </summary>
        public static FSharpChoice<Unit, ChoiceMessage> ExecuteProcessWithExitCode<T>(T addon, string executablePath, IReaverAdapter.V1.IReaverAdapterV1 reaverAdapter, bool trackAddon)
        {
            FSharpChoice<Unit, ChoiceMessage> eitherChoiceMessage;

            try
            {
                eitherChoiceMessage = Utilities.either.Run(new ExecutableRunner<T>(addon, executablePath, reaverAdapter, trackAddon));
            }
            catch (Exception exception)
            {
                var ex = (Exception)(exception is System.Runtime.CompilerServices.RuntimeWrappedException ? ((System.Runtime.CompilerServices.RuntimeWrappedException)exception).WrappedException : exception);

                // Every exception becomes Except tagged "driver_install_failure", whatever
                // executable was being run.
                eitherChoiceMessage = FSharpChoice<Unit, ChoiceMessage>.NewChoice2Of2(ChoiceMessage.NewExcept(new Tuple<Exception, string>(ex, "driver_install_failure")));
            }

            return eitherChoiceMessage;
        }

        /// <summary>
        /// Returns the manifest bytes as Choice1Of2. There is no try/catch here, so an exception
        /// escaping Utilities.either.Run reaches the caller instead of becoming a ChoiceMessage.
        /// </summary>
        public static FSharpChoice<byte[], ChoiceMessage> DownloadManifestFileHelperV1<T>(FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction, FSharpFunc<T, FSharpFunc<LogLevel, FSharpFunc<string, Unit>>> logFunction, Boolean trackAction, T addon, IDownloaderV1 downloader, IAppStateDataStoreAdapterV1 appstate, String manifestUrl)
        {
            // The caller's telemetry and log functions go to CheckAllowedThenDownloadFunc ahead of
            // the add-on and download inputs.
            return Utilities.either.Run(new CheckAllowedThenDownloadFunc<T>(telemetryFunction, logFunction, trackAction, addon, downloader, appstate, manifestUrl));
        }

        /// <summary>
        /// Builds default TrackAddonActionFunc telemetry and LogAddonMsgFunc logging. Like the
        /// helper, it has no catch, so exceptions escaping Run reach the caller.
        /// </summary>
        public static FSharpChoice<byte[], ChoiceMessage> DownloadManifestFileV1<T>(Boolean trackAction, T addon, IDownloaderV1 downloader, IAppStateDataStoreAdapterV1 appstate, String manifestUrl)
        {
            FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction = new TrackAddonActionFunc<T>();
            FSharpFunc<T, FSharpFunc<LogLevel, FSharpFunc<string, Unit>>> logFunction = new LogAddonMsgFunc<T>();

            // DownloadIfAllowedFunc takes the two functions last, the reverse of
            // CheckAllowedThenDownloadFunc's order, so argument order must be matched to each
            // constructor separately.
            return Utilities.either.Run(new DownloadIfAllowedFunc<T>(trackAction, addon, downloader, appstate, manifestUrl, telemetryFunction, logFunction));
        }

        /// <summary>
        /// Every stage of the service-tag check is injected: the etag lookup by key, the CSV
        /// download, decompression of the bytes into an optional line array, and comparison of the
        /// tag against those lines.
        /// </summary>
        public static FSharpChoice<Unit, ChoiceMessage> ServiceTagInCSVHelperV1<T>(T addon, IDownloaderV1 downloader, IAppStateDataStoreAdapterV1 appstate, FSharpFunc<string, FSharpFunc<IAppStateDataStoreAdapterV1, FSharpChoice<string, ChoiceMessage>>> retrieveEtag, FSharpFunc<T, FSharpFunc<IDownloaderV1, FSharpFunc<IAppStateDataStoreAdapterV1, FSharpFunc<string, FSharpChoice<byte[], ChoiceMessage>>>>> csvDownloader, FSharpFunc<byte[], FSharpOption<string[]>> decompressCSV, FSharpFunc<string, FSharpFunc<string[], Boolean>> compareParsedCSV, String csvUrl, String serviceTag, String etagKey, String targetedKey, FSharpFunc<T, FSharpFunc<LogLevel, FSharpFunc<string, Unit>>> logger)
        {
            // The URL, tag and both keys are passed through unchanged, so the step decides how
            // etagKey and targetedKey are used in appstate.
            return Utilities.either.Run(new CheckServiceTagInCsvHelperFunc<T>(addon, downloader, appstate, retrieveEtag, csvDownloader, decompressCSV, compareParsedCSV, csvUrl, serviceTag, etagKey, targetedKey, logger));
        }

        /// <summary>
        /// Supplies only a DefaultGetBytes downloader configured with trackAction and a
        /// LogToAdapter logger. CheckServiceTagInCsv receives no etag retriever, decompressor or
        /// comparer from here, unlike the helper variant.
        /// </summary>
        public static FSharpChoice<Unit, ChoiceMessage> ServiceTagInCSVV1<T>(T addon, IDownloaderV1 downloader, IAppStateDataStoreAdapterV1 appstate, String csvUrl, String serviceTag, String etagKey, String targetedKey, Boolean trackAction)
        {
            FSharpFunc<T, FSharpFunc<IDownloaderV1, FSharpFunc<IAppStateDataStoreAdapterV1, FSharpFunc<string, FSharpChoice<byte[], ChoiceMessage>>>>> csvDownloader = new DefaultGetBytes<T>(trackAction);
            FSharpFunc<T, FSharpFunc<LogLevel, FSharpFunc<string, Unit>>> logger = new LogToAdapter<T>();

            return Utilities.either.Run(new CheckServiceTagInCsv<T>(addon, downloader, appstate, csvUrl, serviceTag, etagKey, targetedKey, csvDownloader, logger));
        }

        /// <summary>
        /// Loads the JSON translations embedded in notificationAssembly and passes them to
        /// GetTranslationFromJson through either.Bind. The lookup gets DriveLogging&lt;T&gt;() as
        /// its log function.
        /// </summary>
        public static FSharpChoice<String, ChoiceMessage> GetDefaultTranslationHelperV1<T>(T addon, String name, String language, String defaultLanguage, Assembly notificationAssembly, FSharpFunc<T, FSharpFunc<LogLevel, FSharpFunc<string, Unit>>> logFunction)
        {
            return Utilities.either.Bind<FSharp.Data.Runtime.BaseTypes.IJsonDocument[], ChoiceMessage, String>(Utilities.LoadJsonTranslationsFromAssembly(notificationAssembly), FSharpFunc<FSharp.Data.Runtime.BaseTypes.IJsonDocument[], FSharpChoice<String, ChoiceMessage>>.FromConverter(jsonTranslations => GetTranslationFromJson<T>(addon, name, language, defaultLanguage, jsonTranslations, DriveLogging<T>())));
        }

        public static FSharpChoice<String, ChoiceMessage> GetDefaultTranslationV1<T>(T addon, String name, String language, String defaultLanguage, Assembly notificationAssembly)
        {
            // Same body as the helper. name, language and defaultLanguage are forwarded unchanged
            // to the JSON lookup.
            return Utilities.either.Bind<FSharp.Data.Runtime.BaseTypes.IJsonDocument[], ChoiceMessage, String>(Utilities.LoadJsonTranslationsFromAssembly(notificationAssembly), FSharpFunc<FSharp.Data.Runtime.BaseTypes.IJsonDocument[], FSharpChoice<String, ChoiceMessage>>.FromConverter(jsonTranslations => GetTranslationFromJson<T>(addon, name, language, defaultLanguage, jsonTranslations, DriveLogging<T>())));
        }

        public static FSharpChoice<String, ChoiceMessage> GetDefaultTranslationFromJsonHelperV1<T>(T addon, String name, String language, String defaultLanguage, FSharp.Data.Runtime.BaseTypes.IJsonDocument[] jsonTranslations, FSharpFunc<T, FSharpFunc<LogLevel, FSharpFunc<string, Unit>>> logFunction)
        {
            // Skips loading from an assembly and passes the caller's documents and log function
            // straight to the lookup.
            return GetTranslationFromJson<T>(addon, name, language, defaultLanguage, jsonTranslations, logFunction);
        }

        public static FSharpChoice<String, ChoiceMessage> GetDefaultTranslationFromJsonV1<T>(T addon, String name, String language, String defaultLanguage, FSharp.Data.Runtime.BaseTypes.IJsonDocument[] jsonTranslations)
        {
            // The default log function is DriveLogging<T>(), the same one the assembly-based
            // variants use.
            FSharpFunc<T, FSharpFunc<LogLevel, FSharpFunc<string, Unit>>> logFunction = DriveLogging<T>();

            return GetTranslationFromJson<T>(addon, name, language, defaultLanguage, jsonTranslations, logFunction);
        }

        [Serializable]
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        [System.Diagnostics.DebuggerDisplay("{__DebugDisplay(),nq}")]
        [CompilationMapping(SourceConstructFlags.SumType)]
        public abstract partial class LoadParameterMsgs : IEquatable<LoadParameterMsgs>, IStructuralEquatable
        {
            /// <summary>
            /// The internal constructor stops new cases from being derived outside this assembly.
            /// Instances come from NewLoad and NewGetAdapters.
            /// </summary>
            [System.Diagnostics.DebuggerNonUserCodeAttribute()]
            internal LoadParameterMsgs()
            {
            }
            /// <summary>
            /// Union case 0, which wraps the given parameters in a Load instance.
            /// </summary>
            [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
            public static UtilitiesV1.LoadParameterMsgs NewLoad(global::AddOn.Interfaces.V1.LoadParametersV1 item)
            {
                return new UtilitiesV1.LoadParameterMsgs.Load(item);
            }
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            [System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public bool IsLoad
            {
                [System.Diagnostics.DebuggerNonUserCodeAttribute()]
                get
                {
                    return this is UtilitiesV1.LoadParameterMsgs.Load;
                }
            }
            /// <summary>
            /// Union case 1. The FSharpAsyncReplyChannel lets whoever receives this message send
            /// back an optional LoadParametersV1 to the sender.
            /// </summary>
            [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
            public static UtilitiesV1.LoadParameterMsgs NewGetAdapters(FSharpAsyncReplyChannel<FSharpOption<global::AddOn.Interfaces.V1.LoadParametersV1>> item)
            {
                return new UtilitiesV1.LoadParameterMsgs.GetAdapters(item);
            }
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            [System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public bool IsGetAdapters
            {
                [System.Diagnostics.DebuggerNonUserCodeAttribute()]
                get
                {
                    return this is UtilitiesV1.LoadParameterMsgs.GetAdapters;
                }
            }
            /// <summary>
            /// Matches the UnionCase numbers on the factories: 1 for GetAdapters, 0 for any other
            /// instance, which includes Load.
            /// </summary>
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never), System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public int Tag
            {
                [System.Diagnostics.DebuggerNonUserCodeAttribute()]
                get
                {
                    int result;
                    if (this is UtilitiesV1.LoadParameterMsgs.GetAdapters)
                        result = 1;
                    else
                        result = 0;
                    return result;
                }
            }
            /// <summary>
            /// Backs the DebuggerDisplay attribute on the class, formatting the value with F#'s %A
            /// structured printing using the + flag and 0.8 width and precision.
            /// </summary>
            [System.Runtime.CompilerServices.SpecialName, System.Diagnostics.DebuggerNonUserCodeAttribute()]
            internal object __DebugDisplay()
            {
                return Microsoft.FSharp.Core.ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<UtilitiesV1.LoadParameterMsgs, string>>(new Microsoft.FSharp.Core.PrintfFormat<FSharpFunc<UtilitiesV1.LoadParameterMsgs, string>, Unit, string, string, string>("%+0.8A")).Invoke(this);
            }
            /// <summary>
            /// Uses plain %+A, the same structured format without the debugger view's width and
            /// precision.
            /// </summary>
            public override string ToString()
            {
                return Microsoft.FSharp.Core.ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<UtilitiesV1.LoadParameterMsgs, string>>(new Microsoft.FSharp.Core.PrintfFormat<FSharpFunc<UtilitiesV1.LoadParameterMsgs, string>, Unit, string, string, UtilitiesV1.LoadParameterMsgs>("%+A")).Invoke(this);
            }

            /// <summary>
            /// Adds a constant, the item's hash and the tag term (tag &lt;&lt; 6) + (tag &gt;&gt;
            /// 2). For Load, tag 0 adds nothing, giving -1640531527 + itemHash. For GetAdapters,
            /// tag 1 gives 64 + 0, giving -1640531527 + itemHash + 64.
            /// </summary>
            public int GetHashCode(IEqualityComparer comp)
            {
                if (this != null)
                {
                    int tag = 0;
                    if (this is UtilitiesV1.LoadParameterMsgs.Load)
                    {
                        var x = (UtilitiesV1.LoadParameterMsgs.Load)this;
                        tag = 0;
                        // Load delegates to the comparer-aware GetHashCode of LoadParametersV1.
                        return -1640531527 + x.item.GetHashCode(comp) + ((tag << 6) + (tag >> 2));
                    }
                    else
                    {
                        var x = (UtilitiesV1.LoadParameterMsgs.GetAdapters)this;
                        tag = 1;
                        // The reply channel is hashed through F#'s generic hashing with the same
                        // comparer.
                        return -1640531527 + global::Microsoft.FSharp.Core.LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<FSharpAsyncReplyChannel<FSharpOption<global::AddOn.Interfaces.V1.LoadParametersV1>>>(comp, x.item) + (tag << 6) + (tag >> 2);
                    }
                }
                else
                    return 0;
            }

            /// <summary>
            /// Sealed, and hashes with F#'s GenericEqualityComparer, the comparer that callers of
            /// the parameterless overload get by default.
            /// </summary>
            public sealed override int GetHashCode()
            {
                return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
            }
            /// <summary>
            /// Comparer-aware equality. It returns false for arguments that are not
            /// LoadParameterMsgs and for mismatched cases; otherwise the two items are compared
            /// using comp.
            /// </summary>
            public bool Equals(object obj, IEqualityComparer comp)
            {
                if (this != null)
                {
                    var obj2 = obj as UtilitiesV1.LoadParameterMsgs;

                    if (obj2 != null)
                    {
                        // The case check compares GetAdapters membership as 1/0 flags rather than
                        // reading Tag. This works because the two cases are told apart only by
                        // whether an instance is GetAdapters.
                        if ((this is UtilitiesV1.LoadParameterMsgs.GetAdapters ? 1 : 0) == (obj2 is UtilitiesV1.LoadParameterMsgs.GetAdapters ? 1 : 0))
                            if (this is UtilitiesV1.LoadParameterMsgs.Load)
                            {
                                var thiz = (UtilitiesV1.LoadParameterMsgs.Load)this;
                                var other = (UtilitiesV1.LoadParameterMsgs.Load)obj2;

                                return thiz.item.Equals((object)other.item, comp);
                            }
                            else
                            {
                                var thiz = (UtilitiesV1.LoadParameterMsgs.GetAdapters)this;
                                var other = (UtilitiesV1.LoadParameterMsgs.GetAdapters)obj2;

                                return global::Microsoft.FSharp.Core.LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<FSharpAsyncReplyChannel<FSharpOption<global::AddOn.Interfaces.V1.LoadParametersV1>>>(comp, thiz.item, other.item);
                            }
                        else
                            return false;
                    }
                    else
                        return false;
                }
                else
                    return (obj == null);
            }

            /// <summary>
            /// Typed equality that compares Tag values first and then the item of the matching
            /// case. A Load item uses its own Equals, and a GetAdapters channel uses F#'s generic
            /// equality.
            /// </summary>
            public bool Equals(UtilitiesV1.LoadParameterMsgs obj)
            {
                if (this != null)
                {
                    if (obj != null)
                    {
                        var obj2 = (UtilitiesV1.LoadParameterMsgs)obj;
                        int thisTag = this.Tag;
                        int tag = obj2.Tag;

                        if (thisTag == tag)
                        {
                            if (this is UtilitiesV1.LoadParameterMsgs.Load)
                            {
                                var thiz = (UtilitiesV1.LoadParameterMsgs.Load)this;

                                return thiz.item.Equals(((UtilitiesV1.LoadParameterMsgs.Load)obj2).item);
                            }
                            else
                            {
                                var thiz = (UtilitiesV1.LoadParameterMsgs.GetAdapters)this;

                                return global::Microsoft.FSharp.Core.LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<FSharpAsyncReplyChannel<FSharpOption<global::AddOn.Interfaces.V1.LoadParametersV1>>>(thiz.item, ((UtilitiesV1.LoadParameterMsgs.GetAdapters)obj2).item);
                            }
                        }
                        else
                            return false;
                    }
                    else
                        return false;
                }
                else
                    return (obj == null);
            }

            /// <summary>
            /// Objects that are not LoadParameterMsgs, null included, are unequal. Anything else is
            /// sent to the typed Equals.
            /// </summary>
            public sealed override bool Equals(object obj)
            {
                var obj2 = obj as UtilitiesV1.LoadParameterMsgs;

                if (obj2 != null)
                {
                    return this.Equals(obj2);
                }
                else
                    return false;
            }
        }
    }
}
