/*
 * Provides a message type for a mailbox that holds optional load parameters, shared function
 * values kept on Startup.UtilitiesV2, and entry points for telemetry, logging, resumable
 * downloads, manifest and CSV checks, and translations. TelemetryAddonActionV2 and LogAddonV2 ask
 * ParameterStateV2 for its current parameters with PostAndReply, pick the needed adapters, and act
 * only when parameters are present. The download, CSV and translation methods build closure
 * objects around their arguments and run them through Utilities.either, which yields either a
 * value or a Utilities.ChoiceMessage. The two resume-download methods also catch exceptions and
 * turn them into the failure key "failure_download_resume_helper".
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Net;
using System.IO.Compression;
using System.Net.Http;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Addon.Common;
using AddOn.Interfaces.V1;
using Addon.Interfaces.V2;
using System.Runtime.CompilerServices;


namespace Addon.Common
{
    [CompilationMappingAttribute(SourceConstructFlags.Module)]
    public static partial class UtilitiesV2
    {
        [Serializable]
        [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
        [DebuggerDisplay("{__DebugDisplay(),nq}")]
        [CompilationMappingAttribute(SourceConstructFlags.SumType)]
        public abstract partial class LoadParameterMsgsV2 : IEquatable<LoadParameterMsgsV2>, IStructuralEquatable
        {
            /// <summary>
            /// The internal constructor stops code outside this assembly from deriving new cases,
            /// so callers build messages through NewLoad and NewGetAdapters.
            /// </summary>
            [DebuggerNonUserCode]
            internal LoadParameterMsgsV2()
            {
            }

            /// <summary>
            /// UnionCase index 0 matches the value Tag reports for Load.
            /// </summary>
            [CompilationMappingAttribute(SourceConstructFlags.UnionCase, 0)]
            public static LoadParameterMsgsV2 NewLoad(LoadParametersV2 item)
            {
                // A Load message carries the parameters it delivers to the mailbox.
                return new Load(item);
            }

            [DebuggerNonUserCode]
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public bool IsLoad
            {
                [DebuggerNonUserCode]
                get
                {
                    return this is Load;
                }
            }

            /// <summary>
            /// UnionCase index 1 matches the value Tag reports for GetAdapters.
            /// </summary>
            [CompilationMappingAttribute(SourceConstructFlags.UnionCase, 1)]
            public static LoadParameterMsgsV2 NewGetAdapters(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV2>> item)
            {
                // The reply channel lets a receiver answer with the optional parameters;
                // PostAndReply waits for that answer.
                return new GetAdapters(item);
            }

            [DebuggerNonUserCode]
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public bool IsGetAdapters
            {
                [DebuggerNonUserCode]
                get
                {
                    return this is GetAdapters;
                }
            }

            [DebuggerNonUserCode]
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public int Tag
            {
                [DebuggerNonUserCode]
                get
                {
                    // Tag is 1 for GetAdapters and 0 otherwise, so Load gets 0. Both equality
                    // methods compare Tag before any cast, so each cast below assumes both sides
                    // are the same case.
                    return this is GetAdapters ? 1 : 0;
                }
            }

            [SpecialName]
            [DebuggerNonUserCode]
            internal object __DebugDisplay()
            {
                // Debug view uses the "%+0.8A" structured format, which gives a shorter rendering
                // than ToString's "%+A".
                var format = new PrintfFormat<FSharpFunc<LoadParameterMsgsV2, string>, Unit, string, string, string>("%+0.8A");
                return ExtraTopLevelOperators.PrintFormatToString(format).Invoke(this);
            }

            public override string ToString()
            {
                var format = new PrintfFormat<FSharpFunc<LoadParameterMsgsV2, string>, Unit, string, string, LoadParameterMsgsV2>("%+A");
                return ExtraTopLevelOperators.PrintFormatToString(format).Invoke(this);
            }

            public int GetHashCode(IEqualityComparer comp)
            {
                // The case tag is folded into the hash so a Load and a GetAdapters with equal
                // field hashes still tend to differ.
                int tag = Tag;
                int fieldHash;
                Load load = this as Load;
                if (load != null)
                {
                    // Load delegates to its parameters' own comparer-aware hash.
                    fieldHash = load.item.GetHashCode(comp);
                }
                else
                {
                    // GetAdapters hashes its reply channel with the generic hash under the same
                    // comparer.
                    fieldHash = LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, ((GetAdapters)this).item);
                }
                // Worked example: for GetAdapters, tag 1 gives (1 << 6) + (1 >> 2) = 64 + 0 = 64,
                // so the result is the constant plus fieldHash + 64; for Load, tag 0 adds nothing
                // beyond fieldHash.
                return -1640531527 + (fieldHash + ((tag << 6) + (tag >> 2)));
            }

            public sealed override int GetHashCode()
            {
                // The parameterless hash uses the generic equality comparer, so it stays
                // consistent with the comparer-based Equals for ordinary use.
                return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
            }

            public bool Equals(object obj, IEqualityComparer comp)
            {
                LoadParameterMsgsV2 other = obj as LoadParameterMsgsV2;
                // A null argument, a non-message object, or a different case is unequal before any
                // field is read.
                if (other == null || Tag != other.Tag)
                {
                    return false;
                }
                Load load = this as Load;
                if (load != null)
                {
                    // other is cast to Load only after the tag check has shown it is the same
                    // case.
                    return load.item.Equals(((Load)other).item, comp);
                }
                // Reply channels are compared with generic equality under the supplied comparer.
                return LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, ((GetAdapters)this).item, ((GetAdapters)other).item);
            }

            public bool Equals(LoadParameterMsgsV2 obj)
            {
                // Same tag gate as the comparer overload, so mixed cases are never equal.
                if (obj == null || Tag != obj.Tag)
                {
                    return false;
                }
                Load load = this as Load;
                if (load != null)
                {
                    return load.item.Equals(((Load)obj).item);
                }
                // Without a comparer, reply channels fall back to the generic equality intrinsic.
                return LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic(((GetAdapters)this).item, ((GetAdapters)obj).item);
            }
        }

        [CompilationMappingAttribute(SourceConstructFlags.Value)]
        public static FSharpMailboxProcessor<UtilitiesV2.LoadParameterMsgsV2> ParameterStateV2
        {
            get
            {
                // Every read returns the same mailbox instance stored in Startup.UtilitiesV2, so
                // all callers share one parameter state.
                return global::Addon.Common.Startup.UtilitiesV2.parameterStateV2;
            }
        }
        
        internal static FSharpAsync<TResult> ParameterStateLoopV2<TResult>(FSharpMailboxProcessor<UtilitiesV2.LoadParameterMsgsV2> inbox, FSharpOption<LoadParametersV2> parameters)
        {
            // Delay defers the receive step until the async runs; ReceiveNext captures the inbox
            // and the parameters passed in.
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<TResult>(new Addon.Common.UtilitiesV2.ReceiveNext<TResult>(inbox, parameters));
        }
        
        [CompilationArgumentCounts(new int[]
            {
                1,
                1,
                1,
                1
            })]
        public static  void TelemetryAddonActionV2<T>(Utilities.AddonActionStrings action, FSharpOption<string> details, FSharpOption<FSharpMap<string, string>> metaData, T addon)
        {
            // PostAndReply sends a request and blocks until a reply carrying the optional
            // parameters arrives; null leaves the timeout unset. Map picks the telemetry and
            // logger adapters from the parameters, and Iterate runs the telemetry action only on
            // Some. When no parameters are loaded, nothing is sent.
            OptionModule.Iterate<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>(new Addon.Common.UtilitiesV2.TelemetryAction<T>(action, details, metaData, addon), OptionModule.Map<LoadParametersV2, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>(new Addon.Common.UtilitiesV2.SelectAdapters(), Addon.Common.UtilitiesV2.ParameterStateV2.PostAndReply<FSharpOption<LoadParametersV2>>(new Addon.Common.UtilitiesV2.GetAdaptersMessage(), null)));
        }
        
        [CompilationArgumentCounts(new int[]
            {
                1,
                1,
                1
            })]
        public static  void LogAddonV2<T>(T addon, Utilities.LogLevel level, string msg)
        {
            // Same flow as TelemetryAddonActionV2 but selects only the logger adapter. With no
            // loaded parameters the message is dropped without error.
            OptionModule.Iterate<ILoggerAdapterV1>(new Addon.Common.UtilitiesV2.LogMessage<T>(addon, level, msg), OptionModule.Map<LoadParametersV2, ILoggerAdapterV1>(new Addon.Common.UtilitiesV2.SelectLoggerAdapter(), Addon.Common.UtilitiesV2.ParameterStateV2.PostAndReply<FSharpOption<LoadParametersV2>>(new Addon.Common.UtilitiesV2.RequestLoggerAdapters(), null)));
        }
        
        [CompilationMappingAttribute(SourceConstructFlags.Value)]
        public static FSharpFunc<IReaverAdapter.V1.DeviceV1, FSharpList<IReaverAdapter.V1.DeviceV1>> FlattenDeviceTreeV2
        {
            get
            {
                // Like the accessors that follow, this returns a function value shared through
                // Startup.UtilitiesV2 rather than building a new one.
                return global::Addon.Common.Startup.UtilitiesV2.getDeviceClassList;
            }
        }
        
        [CompilationMappingAttribute(SourceConstructFlags.Value)]
        public static FSharpFunc<IReaverAdapter.V1.DevicePropertyV1, FSharpList<IReaverAdapter.V1.DevicePropertyV1>> FlattenPropertyTreeV2
        {
            get
            {
                // Returns the shared function that maps one property to a list of properties.
                return global::Addon.Common.Startup.UtilitiesV2.getDevicePropertiesForDevice;
            }
        }
        
        [CompilationMappingAttribute(SourceConstructFlags.Value)]
        public static FSharpFunc<string, FSharpFunc<IReaverAdapter.V1.DeviceV1, FSharpOption<string>>> FindDeviceTreePropV2
        {
            get
            {
                // Curried: the property name is applied first, then the device; the result is None
                // when nothing is found.
                return global::Addon.Common.Startup.UtilitiesV2.getSimpleDevicePropertyFromDevice;
            }
        }
        
        [CompilationMappingAttribute(SourceConstructFlags.Value)]
        public static FSharpFunc<FSharpOption<IReaverAdapter.V1.DeviceV1>, FSharpOption<string>> GetServiceTagV2
        {
            get
            {
                // Takes an optional device, so a missing device can be passed straight in.
                return global::Addon.Common.Startup.UtilitiesV2.getDeviceId;
            }
        }
        
        [CompilationArgumentCounts(new int[]
            {
                1,
                1
            })]
        public static FSharpChoice<string, Utilities.ChoiceMessage> BuildLocalDestinationPathV2(IReaverAdapter.V2.IReaverAdapterV2 reaver, string suffix)
        {
            // The reaver is wrapped in ReaverVersion so the shared path helper can work from it;
            // the suffix is passed through unchanged.
            return Utilities.BuildLocalDestinationPathHelper(new Addon.Common.UtilitiesV2.ReaverVersion(reaver), suffix);
        }
        
        [CompilationMappingAttribute(SourceConstructFlags.Value)]
        public static FSharpFunc<IAppStateDataStoreAdapterV1, FSharpChoice<Unit, Utilities.ChoiceMessage>> DownloadAllowedV2
        {
            get
            {
                // The function yields unit on the first choice and a ChoiceMessage on the second.
                return global::Addon.Common.Startup.UtilitiesV2.getStateChoice;
            }
        }
        
        [CompilationMappingAttribute(SourceConstructFlags.Value)]
        public static FSharpFunc<IAppStateDataStoreAdapterV1, FSharpOption<Utilities.ProxySettings>> GetProxySettingsV2
        {
            get
            {
                // Returns the shared function that reads optional proxy settings from app state.
                return global::Addon.Common.Startup.UtilitiesV2.getProxySettings;
            }
        }
        
        [CompilationMappingAttribute(SourceConstructFlags.Value)]
        public static FSharpFunc<IAppStateDataStoreAdapterV1, FSharpOption<WebProxy>> CreateWebProxyV2
        {
            get
            {
                // Gives None when no proxy applies, so callers must handle the no-proxy case.
                return global::Addon.Common.Startup.UtilitiesV2.getWinProxy;
            }
        }
        
        [CompilationMappingAttribute(SourceConstructFlags.Value)]
        public static FSharpFunc<string, FSharpFunc<IAppStateDataStoreAdapterV1, FSharpChoice<string, Utilities.ChoiceMessage>>> ETagRequestV2
        {
            get
            {
                // Curried: the string argument is applied first, then the app state.
                return global::Addon.Common.Startup.UtilitiesV2.getAppStateFilePath;
            }
        }
        
        [CompilationArgumentCounts(new int[]
            {
                1,
                1,
                1
            })]
        public static FSharpChoice<Unit, Utilities.ChoiceMessage> ConditionalDownloadWithResumeV2<T>(T addon, IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources)
        {
            UtilitiesV1.IDownloadResumeHelper downloadResumeHelper;
            FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> handler;
            FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logHandler;
            FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> curriedLogHandler;
            FSharpChoice<Unit, Utilities.ChoiceMessage> res;
            // A new default resume helper is made for each call and handed to the download body.
            downloadResumeHelper = new UtilitiesV1.DefaultDownloadResumeHelper();
            handler = new Addon.Common.UtilitiesV2.LogAction<T>();
            logHandler = new Addon.Common.UtilitiesV2.LogToAdapters<T>();
            // LogOrTrack binds addon and resources so later steps pass only action, details,
            // metadata and log level to report an event.
            curriedLogHandler = new Addon.Common.UtilitiesV2.LogOrTrack<T>(addon, downloaderResources, handler, logHandler);
            try
            {
                // Run executes the body inside the either builder. The surrounding catch turns any
                // exception raised inside it into a second-choice result.
                res = Utilities.either.Run(new Addon.Common.UtilitiesV2.ConditionalDownloadWithResume<T>(addon, appstate, downloaderResources, downloadResumeHelper, logHandler, curriedLogHandler));
            }
            catch (Exception exn6)
            {
                // Non-Exception throws arrive wrapped in RuntimeWrappedException; the inner object
                // is taken so the Except message holds the thrown value.
                object curr = exn6 is RuntimeWrappedException ? ((RuntimeWrappedException)exn6).WrappedException : exn6;
                Exception ex = (Exception)curr;
                // The failure key is the same one the resume download uses.
                res = FSharpChoice<Unit, Utilities.ChoiceMessage>.NewChoice2Of2(Utilities.ChoiceMessage.NewExcept(new Tuple<Exception, string>(ex, "failure_download_resume_helper")));
            }
            return res;
        }
        
        [CompilationArgumentCounts(new int[]
            {
                1,
                1,
                1
            })]
        public static FSharpChoice<Unit, Utilities.ChoiceMessage> DownloadWithResumeV2<T>(T addon, IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources)
        {
            FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> handler;
            FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logHandler;
            FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> curriedLogHandler;
            FSharpTypeFunc writeHelper;
            FSharpTypeFunc tryDeleteBaseDir;
            FSharpTypeFunc verifyFile;
            FSharpTypeFunc requestHeader;
            FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> x;
            FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> res;
            // Unlike ConditionalDownloadWithResumeV2, telemetry here goes through
            // LogAndTrackCustomEventWithPayload3.
            handler = new Addon.Common.UtilitiesV2.LogAndTrackCustomEventWithPayload3<T>();
            logHandler = new Addon.Common.UtilitiesV2.LogToAdapters<T>();
            curriedLogHandler = new Addon.Common.UtilitiesV2.LogOrTrack<T>(addon, downloaderResources, handler, logHandler);
            // Each step shares the same resources and curried logger: the writer of the response
            // body, the folder delete, the file length check and the header request.
            writeHelper = new Addon.Common.UtilitiesV2.HandleResponseTypeFunc(downloaderResources, curriedLogHandler);
            tryDeleteBaseDir = new Addon.Common.UtilitiesV2.CleanupTypeFunc(downloaderResources, curriedLogHandler);
            verifyFile = new Addon.Common.UtilitiesV2.VerifyLocalFileLengthTypeFunc(downloaderResources, curriedLogHandler);
            requestHeader = new Addon.Common.UtilitiesV2.GetLengthAndETagTypeFunc(appstate, downloaderResources, curriedLogHandler);
            try
            {
                // The result type keeps early failures apart from other outcomes so only some of
                // them are reported to the caller.
                x = Utilities.either.Run(new Addon.Common.UtilitiesV2.ResumeDownloadCheck<T>(addon, appstate, downloaderResources, logHandler, curriedLogHandler, writeHelper, tryDeleteBaseDir, verifyFile, requestHeader));
            }
            catch (Exception exn)
            {
                object curr = exn is RuntimeWrappedException ? ((RuntimeWrappedException)exn).WrappedException : exn;
                Exception ex = (Exception)curr;
                // Exceptions are recorded as EarlyFailure so they take the failure path below.
                x = FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>.NewChoice2Of2(Utilities.ChoiceOverload<Unit>.NewEarlyFailure(Utilities.ChoiceMessage.NewExcept(new Tuple<Exception, string>(ex, "failure_download_resume_helper"))));
            }
            res = x;
            // Only an EarlyFailure becomes a failure result; any other second choice is reported
            // as success, the same as the first choice.
            if (res.IsChoice2Of2)
            {
                FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>.Choice2Of2 _v = (FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>.Choice2Of2)res;
                if (_v.Item.IsEarlyFailure)
                {
                    Utilities.ChoiceMessage msg = ((Utilities.ChoiceOverload<Unit>.EarlyFailure)_v.Item).item;
                    return FSharpChoice<Unit, Utilities.ChoiceMessage>.NewChoice2Of2(msg);
                }
                
            }
            // null is the unit value for the success case.
            return FSharpChoice<Unit, Utilities.ChoiceMessage>.NewChoice1Of2(null);
        }
        
        [CompilationArgumentCounts(new int[]
            {
                1,
                1,
                1,
                1,
                1
            })]
        public static FSharpChoice<byte[], Utilities.ChoiceMessage> DownloadManifestFileV2<T>(bool trackAction, T addon, IDownloaderV1 downloader, IAppStateDataStoreAdapterV1 appstate, string manifestUrl)
        {
            FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> handler;
            FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logHandler;
            handler = new Addon.Common.UtilitiesV2.TrackAction<T>();
            // The manifest download uses its own telemetry and log handlers.
            logHandler = new Addon.Common.UtilitiesV2.DownloadManifestLogHandler<T>();
            // trackAction is passed to the body along with the telemetry and log handlers.
            return Utilities.either.Run(new Addon.Common.UtilitiesV2.DownloadManifestFileBody<T>(trackAction, addon, downloader, appstate, manifestUrl, handler, logHandler));
        }
        
        [CompilationArgumentCounts(new int[]
            {
                1,
                1,
                1,
                1,
                1,
                1,
                1,
                1
            })]
        public static FSharpChoice<Unit, Utilities.ChoiceMessage> ServiceTagInCSVV2<T>(T addon, IDownloaderV1 downloader, IAppStateDataStoreAdapterV1 appstate, string csvUrl, string serviceTag, string etagKey, string targetedKey, bool trackAction)
        {
            FSharpFunc<T, FSharpFunc<IDownloaderV1, FSharpFunc<IAppStateDataStoreAdapterV1, FSharpFunc<string, FSharpChoice<byte[], Utilities.ChoiceMessage>>>>> inner;
            FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logHandler;
            // trackAction is fixed inside the manifest downloader that CheckServiceTagCsv receives
            // as inner, so the CSV fetch follows the same tracking choice.
            inner = new Addon.Common.UtilitiesV2.DownloadManifest<T>(trackAction);
            logHandler = new Addon.Common.UtilitiesV2.ServiceTagLogHandler<T>();
            // The etag and targeting keys go to the body unchanged along with the CSV URL and
            // service tag.
            return Utilities.either.Run(new Addon.Common.UtilitiesV2.CheckServiceTagCsv<T>(addon, downloader, appstate, csvUrl, serviceTag, etagKey, targetedKey, inner, logHandler));
        }
        
        [CompilationArgumentCounts(new int[]
            {
                1,
                1,
                1,
                1,
                1
            })]
        public static FSharpChoice<string, Utilities.ChoiceMessage> GetDefaultTranslationV2<T>(T addon, string name, string language, string defaultLanguage, Assembly notificationAssembly)
        {
            // Name, language, fallback language and assembly all go into the body, which runs
            // inside the either builder.
            return Utilities.either.Run(new Addon.Common.UtilitiesV2.TranslationWithFallback<T>(addon, name, language, defaultLanguage, notificationAssembly));
        }
        
        [CompilationArgumentCounts(new int[]
            {
                1,
                1,
                1,
                1,
                1
            })]
        public static FSharpChoice<string, Utilities.ChoiceMessage> GetDefaultTranslationFromJson<T>(T addon, string name, string language, string defaultLanguage, FSharp.Data.Runtime.BaseTypes.IJsonDocument[] jsonTranslations)
        {
            FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logHandler;
            logHandler = new Addon.Common.UtilitiesV2.TranslationJsonLogHandler<T>();
            // Same fallback shape as GetDefaultTranslationV2, but translations come from the given
            // JSON documents instead of an assembly, with a dedicated log handler.
            return Utilities.either.Run(new Addon.Common.UtilitiesV2.GetTranslationWithFallback<T>(addon, name, language, defaultLanguage, jsonTranslations, logHandler));
        }
    }
}
