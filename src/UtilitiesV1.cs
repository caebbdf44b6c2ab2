/*
 * Helpers that add-ons call to log, report telemetry, read settings from the app-state store, walk
 * device trees and run downloads. Logging and telemetry first ask the ParameterStateV1 mailbox for
 * the current LoadParametersV1 and do nothing when it replies with None. Most results are
 * FSharpChoice values: Choice1Of2 lets the caller continue, Choice2Of2 carries a ChoiceMessage
 * (DoNotTrigger, Action or Except). Multi-step operations are closures run through
 * Utilities.either, so a step returning Choice2Of2 becomes the result of the whole call.
 */
using System;
using System.Net;
using System.Threading;
using System.Runtime.CompilerServices;
using AddOn.Interfaces.V1;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Collections;
using IReaverAdapter.V1;
using static Microsoft.FSharp.Core.ExtraTopLevelOperators;

namespace Addon.Common
{
    [CompilationMapping(SourceConstructFlags.Module)]
    public static partial class UtilitiesV1
    {
        /// <summary>
        /// Shared mailbox holding the loaded parameters; it is exposed from Startup so every helper
        /// here posts to the same agent.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.Value)]
        public static FSharpMailboxProcessor<LoadParameterMsgs> ParameterStateV1
        {
            get { return Addon.Common.Startup.UtilitiesV1.parameterState; }
        }

        internal static FSharpAsync<TResult> Loop<TResult>(FSharpMailboxProcessor<Addon.Common.UtilitiesV1.LoadParameterMsgs> inbox, FSharpOption<AddOn.Interfaces.V1.LoadParametersV1> parameters)
        {
            // Delegates to LoadParametersLoop; the parameters argument is the state the loop
            // starts with.
            return LoadParametersLoop<TResult>(inbox, parameters);
        }

        [CompilationArgumentCounts(new[] { 1, 1, 1, 1 })]
        public static void TelemetryAddonActionV1<T>(Utilities.AddonActionStrings action, FSharpOption<string> details, FSharpOption<FSharpMap<string, string>> metaData, T addon)
        {
            // Blocks on PostAndReply until the agent replies (null passes no timeout), maps the
            // parameters to their telemetry and logger adapters, and tracks the action only when
            // parameters are present.
            OptionModule.Iterate<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>(
              new TrackActionWithAdapters<T>(action, details, metaData, addon), 
              OptionModule.Map<LoadParametersV1, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>(
                new TelemetryAndLoggerSelector(), 
                ParameterStateV1.PostAndReply<FSharpOption<LoadParametersV1>>(
                  new TelemetryAndLoggerRequest(), 
                  null)));
        }

        [CompilationArgumentCounts(new[] { 1, 1, 1, 1 })]
        public static void LogAddonHelperV1<T>(T addon, Utilities.LogLevel level, string msg, ILoggerAdapterV1 logger)
        {
            // Unlike LogAddonV1, this writes straight to the given logger and never queries the
            // parameter mailbox, so it works before parameters are loaded.
            new WriteToLogger<T>(addon, level, msg).Invoke(logger);
        }

        [CompilationArgumentCounts(new[] { 1, 1, 1 })]
        public static void LogAddonV1<T>(T addon, Utilities.LogLevel level, string msg)
        {
            // When the mailbox replies with None, the message is silently dropped.
            OptionModule.Iterate<ILoggerAdapterV1>(
              new WriteToLogger<T>(addon, level, msg), 
              OptionModule.Map<LoadParametersV1, ILoggerAdapterV1>(
                new LoggerSelector(), 
                ParameterStateV1.PostAndReply<FSharpOption<LoadParametersV1>>(
                  new LoggerRequest(), 
                  null)));
        }

        [CompilationArgumentCounts(new[] { 1, 1 })]
        public static FSharpOption<bool> RequestAppstateValueBoolV1(Addon.Common.Utilities.AppStateKey key, IAppStateDataStoreAdapterV1 appState)
        {
            // The key is built with BuildAppStateKey first; a missing entry, or one the conversion
            // yields no value for, gives None.
            return OptionModule.Bind<string, bool>(new StringToBoolClosure(), appState.RequestEntry(Addon.Common.Utilities.BuildAppStateKey(key)));
        }

        [CompilationArgumentCounts(new[] { 1, 1 })]
        public static FSharpChoice<Unit, Utilities.ChoiceMessage> GetMaxAttemptsV1(IAppStateDataStoreAdapterV1 appstate, string maxAttemptKey)
        {
            // A missing entry means no attempt has been recorded, so the caller may proceed.
            FSharpOption<string> option = appstate.RequestEntry(maxAttemptKey);
            if (option != null)
            {
                // Stored values "1" and "2" still allow a run; any other stored value, such as "3"
                // or "abc", yields DoNotTrigger with max_attempts_reached.
                if (string.Equals(option.Value, "1"))
                {
                    return FSharpChoice<Unit, Utilities.ChoiceMessage>.NewChoice1Of2(null);
                }
                if (string.Equals(option.Value, "2"))
                {
                    return FSharpChoice<Unit, Utilities.ChoiceMessage>.NewChoice1Of2(null);
                }
                return FSharpChoice<Unit, Utilities.ChoiceMessage>.NewChoice2Of2(Utilities.ChoiceMessage.NewDoNotTrigger(new Tuple<string, FSharpOption<string>>("max_attempts_reached", null)));
            }
            return FSharpChoice<Unit, Utilities.ChoiceMessage>.NewChoice1Of2(null);
        }

        [CompilationArgumentCounts(new[] { 1, 1, 1, 1, 1 })]
        public static FSharpChoice<Unit, Utilities.ChoiceMessage> UpdateMaxAttemptsHelperV1<T>(T addon, bool trackAction, IAppStateDataStoreAdapterV1 appstate, string maxAttemptKey, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction)
        {
            // Same as UpdateMaxAttemptsV1 but lets the caller supply the telemetry function, e.g.
            // to observe tracking in tests.
            return Addon.Common.Utilities.either.Run( 
              new CountAttemptClosure<T>(addon, trackAction, appstate, maxAttemptKey, telemetryFunction));
        }

        [CompilationArgumentCounts(new[] { 1, 1, 1, 1 })]
        public static FSharpChoice<Unit, Utilities.ChoiceMessage> UpdateMaxAttemptsV1<T>(T addon, bool trackAction, IAppStateDataStoreAdapterV1 appstate, string maxAttemptKey)
        {
            // Default telemetry function passed to the attempt-counting closure.
            FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> callFromTailDummy = new LogAndTrackAction<T>();
            return Addon.Common.Utilities.either.Run(new CountAttemptClosure<T>(addon, trackAction, appstate, maxAttemptKey, callFromTailDummy));
        }

        public static FSharpList<DeviceV1> FlattenDeviceTreeV1(DeviceV1 device)
        {
            // Pre-order flattening: the device comes first, then each child's flattened list in
            // order; a root R with children A (child A1) and B gives [R; A; A1; B].
            return FSharpList<DeviceV1>.Cons(device, SeqModule.ToList<DeviceV1>(SeqModule.Collect<DeviceV1, FSharpList<DeviceV1>, DeviceV1>(FSharpFunc<DeviceV1, FSharpList<DeviceV1>>.FromConverter(FlattenDeviceTreeV1), device.children)));
        }

        public static FSharpList<DevicePropertyV1> FlattenPropertyTreeV1(DevicePropertyV1 property)
        {
            // The property comes first, followed by the lists FlattenProperty yields for each
            // nested property, in order.
            return FSharpList<DevicePropertyV1>.Cons(property, SeqModule.ToList<DevicePropertyV1>(SeqModule.Collect<DevicePropertyV1, FSharpList<DevicePropertyV1>, DevicePropertyV1>(FlattenProperty(), property.properties)));
        }

        [CompilationArgumentCounts(new[] { 1, 1, 1, 1 })]
        public static bool VerifySysInfoUpdateV1<T>(T addon, DeviceV1 rootDevice, string addonHashKey, IAppStateDataStoreAdapterV1 appstate)
        {
            string str;
            string str2;
            // The root device's hash code, as text, is the value compared against and stored in
            // the cache.
            str2 = rootDevice.GetHashCode().ToString();
            str = PrintFormatToString<FSharpFunc<string, string>>(new PrintfFormat<FSharpFunc<string, string>, Unit, string, string, string>("Current sysinfo hash: %s")).Invoke(str2);
            // Both the current and cached hash are logged before comparing, when a logger is
            // available.
            OptionModule.Iterate<ILoggerAdapterV1>(new LogMessageB<T>(addon, str), OptionModule.Map<LoadParametersV1, ILoggerAdapterV1>(new LoggerSelector(), ParameterStateV1.PostAndReply<FSharpOption<LoadParametersV1>>(new LoggerRequest(), null)));
            FSharpOption<string> option = appstate.RequestEntry(addonHashKey);
            str = PrintFormatToString<FSharpFunc<FSharpOption<string>, string>>(new PrintfFormat<FSharpFunc<FSharpOption<string>, string>, Unit, string, string, FSharpOption<string>>("Cached sysinfo hash: %A")).Invoke(option);
            OptionModule.Iterate<ILoggerAdapterV1>(new LogMessageB<T>(addon, str), OptionModule.Map<LoadParametersV1, ILoggerAdapterV1>(new LoggerSelector(), ParameterStateV1.PostAndReply<FSharpOption<LoadParametersV1>>(new LoggerRequest(), null)));
            // Returns false only when a cached hash exists and equals the current one; otherwise
            // the new hash is stored and true reports that sysinfo changed.
            if (option != null)
            {
                if (string.Equals(str2, option.Value))
                {
                    return false;
                }
            }
            appstate.AddEntry(addonHashKey, str2);
            return true;
        }

        [CompilationArgumentCounts(new[] { 1, 1 })]
        public static FSharpOption<string> FindDeviceTreePropV1(string key, DeviceV1 device)
        {
            // Looks first through this device's own properties, flattened, for one matching the
            // key.
            FSharpOption<DevicePropertyV1> option = SeqModule.TryFind<DevicePropertyV1>(HasKey(key), SeqModule.Collect<DevicePropertyV1, FSharpList<DevicePropertyV1>, DevicePropertyV1>(FlattenProperty(), device.properties));
            if (option == null)
            {
                // Only when nothing matched here are the children searched, folding from None
                // through each child.
                return SeqModule.Fold<DeviceV1, FSharpOption<string>>(FindInChildren(key), null, device.children);
            }
            DevicePropertyV1 property = option.Value;
            // A matching property with an empty values list gives None.
            return SeqModule.TryHead<string>(property.values);
        }

        public static FSharpOption<string> GetServiceTagV1(FSharpOption<DeviceV1> root)
        {
            // A None root gives None without searching.
            return OptionModule.Bind<DeviceV1, string>(FSharpFunc<DeviceV1, FSharpOption<string>>.FromConverter(device => FindDeviceTreePropV1("ServiceTag", device)), root);
        }

        [CompilationArgumentCounts(new[] { 1, 1 })]
        public static FSharpChoice<string, Utilities.ChoiceMessage> BuildLocalDestinationPathV1(IReaverAdapterV1 reaver, string suffix)
        {
            // The version is read through a thunk, so reaver.GetVersion runs only when the helper
            // asks for it.
            return Utilities.BuildLocalDestinationPathHelper(FSharpFunc<Unit, FSharpOption<Version>>.FromConverter(unitVar => reaver.GetVersion()), suffix);
        }

        public static FSharpChoice<Unit, Utilities.ChoiceMessage> DownloadAllowedV1(IAppStateDataStoreAdapterV1 appstate)
        {
            // Downloading is blocked only by an explicit false under phobos.download; a missing
            // entry or one without a bool value allows it.
            FSharpOption<bool> option = OptionModule.Bind<string, bool>(new StringToBoolClosure(), appstate.RequestEntry("phobos.download"));
            if (option != null)
            {
                if (!option.Value)
                {
                    // Reported as a DownloadNotEnabled action so the caller can track why nothing
                    // was fetched.
                    return FSharpChoice<Unit, Utilities.ChoiceMessage>.NewChoice2Of2(Utilities.ChoiceMessage.NewAction(new Tuple<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(Utilities.AddonActionStrings.DownloadNotEnabled, null, null)));
                }
            }
            return FSharpChoice<Unit, Utilities.ChoiceMessage>.NewChoice1Of2(null);
        }

        [CompilationArgumentCounts(new[] { 1, 1, 1, 1, 1, 1, 1, 1 })]
        public static FSharpChoice<string, Utilities.ChoiceMessage> DownloadFileV1<T>(T addon, IDownloaderV1 downloader, IAppStateDataStoreAdapterV1 appstate, CancellationToken cancellationToken, string destDir, string destFullPath, string installerUrl, bool trackAction)
        {
            return Addon.Common.Utilities.either.Run(new DownloadInstallerBody<T>(addon, downloader, appstate, cancellationToken, destDir, destFullPath, installerUrl, trackAction));
        }

        public static FSharpOption<Utilities.ProxySettings> GetProxySettingsV1(IAppStateDataStoreAdapterV1 appstate)
        {
            FSharpOption<string> option = appstate.RequestEntry("phobos.proxytype");
            // Only a phobos.proxytype of "manual", compared case-insensitively, enables a proxy;
            // any other or missing value returns None.
            bool flag = (option != null) && string.Equals(option.Value.ToLowerInvariant(), "manual");
            if (flag)
            {
                // A missing or unparsable port stays None rather than failing; the url, user and
                // password entries are passed on as options too.
                FSharpOption<int> option2 = OptionModule.Bind<string, int>(new ParseIntOption(), appstate.RequestEntry("phobos.proxyport"));
                return FSharpOption<Utilities.ProxySettings>.Some(new Utilities.ProxySettings(appstate.RequestEntry("phobos.proxyurl"), option2, appstate.RequestEntry("phobos.proxyuser"), appstate.RequestEntry("phobos.proxypassword")));
            }
            return null;
        }

        public static FSharpOption<WebProxy> CreateWebProxyV1(IAppStateDataStoreAdapterV1 appstate)
        {
            // None whenever GetProxySettingsV1 returns None or CreateProxy yields no proxy.
            return OptionModule.Bind<Utilities.ProxySettings, WebProxy>(new CreateProxy(), Addon.Common.UtilitiesV1.GetProxySettingsV1(appstate));
        }

        [CompilationArgumentCounts(new[] { 1, 1 })]
        public static FSharpChoice<string, Utilities.ChoiceMessage> ETagRequestV1(string url, IAppStateDataStoreAdapterV1 appstate)
        {
            // The ETag is fetched only after DownloadAllowedV1 returns Choice1Of2; otherwise its
            // DownloadNotEnabled message is returned unchanged.
            return FSharpx.Choice.bind<Unit, string, Utilities.ChoiceMessage>(new Addon.Common.UtilitiesV1.FetchEtagThunk(url, appstate), Addon.Common.UtilitiesV1.DownloadAllowedV1(appstate));
        }

        [CompilationArgumentCounts(new[] { 1, 1, 1, 1, 1, 1 })]
        public static FSharpChoice<Unit, Utilities.ChoiceMessage> ConditionalDownloadWithResumeHelperV1<T>(T addon, UtilitiesV1.IDownloadResumeHelper mDownLoaderHelper, IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction, FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction)
        {
            // Combines the supplied telemetry and log functions with the downloader resources into
            // one function that also takes a log level.
            FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> TelemetryFunctionWrapper = new LogAndTrack<T>(addon, downloaderResources, telemetryFunction, logFunction);
            FSharpChoice<Unit, Utilities.ChoiceMessage> choice;
            try
            {
                // Exceptions thrown inside the steps are turned into an Except message instead of
                // leaving this method.
                return Addon.Common.Utilities.either.Run(new ConditionalDownloadMultiPartStep<T>(addon, mDownLoaderHelper, appstate, downloaderResources, logFunction, TelemetryFunctionWrapper));
            }
            catch (Exception exception)
            {
                // A RuntimeWrappedException is unwrapped so the reported exception is the inner
                // object.
                object wrappedException = exception is RuntimeWrappedException ? ((RuntimeWrappedException)exception).WrappedException : exception;
                choice = FSharpChoice<Unit, Utilities.ChoiceMessage>.NewChoice2Of2(Utilities.ChoiceMessage.NewExcept(new Tuple<Exception, string>((Exception)wrappedException, "failure_download_resume_helper")));
            }
            return choice;
        }

        [CompilationArgumentCounts(new[] { 1, 1, 1 })]
        public static FSharpChoice<Unit, Utilities.ChoiceMessage> ConditionalDownloadWithResumeV1<T>(T addon, IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources)
        {
            // Default collaborators: the standard resume helper, telemetry through
            // LogAndTrackAction and logging through LogToAdapter.
            UtilitiesV1.IDownloadResumeHelper downloadResumeHelper = new UtilitiesV1.DefaultDownloadResumeHelper();
            FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction = new LogAndTrackAction<T>();
            FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction = new LogToAdapter<T>();
            FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> TelemetryFunctionWrapper = new LogAndTrack<T>(addon, downloaderResources, telemetryFunction, logFunction);
            FSharpChoice<Unit, Utilities.ChoiceMessage> choice;
            try
            {
                // Runs the resume body through either; a Choice2Of2 from any step stops the
                // remaining steps.
                return Addon.Common.Utilities.either.Run(new ConditionalDownloadWithResumeBody<T>(addon, appstate, downloaderResources, downloadResumeHelper, logFunction, TelemetryFunctionWrapper));
            }
            catch (Exception exception)
            {
                object wrappedException = exception is RuntimeWrappedException ? ((RuntimeWrappedException)exception).WrappedException : exception;
                // Uses the same failure tag as the helper variant, so both entry points report
                // identical exception messages.
                choice = FSharpChoice<Unit, Utilities.ChoiceMessage>.NewChoice2Of2(Utilities.ChoiceMessage.NewExcept(new Tuple<Exception, string>((Exception)wrappedException, "failure_download_resume_helper")));
            }
            return choice;
        }
    }
}
