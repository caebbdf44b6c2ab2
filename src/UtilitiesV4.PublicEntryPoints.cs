/*
 * Public V4 entry points that adapt add-on calls onto shared helpers in Utilities, UtilitiesV1 and
 * UtilitiesV3, plus a two-case message type for a mailbox that holds the loaded V4 parameters. The
 * resume-download helpers build telemetry, log and report closures and run a workflow. When those
 * workflows throw, the exception becomes a Choice2Of2 result tagged
 * "failure_download_resume_helper" instead of escaping. Logging and telemetry ask the
 * ParameterStateV4 mailbox for the current parameters with a GetAdapters message and act only when
 * the reply is Some. Most remaining members are static properties returning functions stored in
 * UtilitiesV4Startup.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using AddOn.Interfaces.V1;
using FSharp.Data.Runtime.BaseTypes;
using IReaverAdapter.V3;
using IReaverAdapter.V4;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

namespace Addon.Common{
  [CompilationMapping(SourceConstructFlags.Module)]
  public static partial class UtilitiesV4{

    [Serializable]
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    [DebuggerDisplay("{__DebugDisplay(),nq}")]
    [CompilationMapping(SourceConstructFlags.SumType)]
    public abstract partial class LoadParameterMsgsV4 : IEquatable<LoadParameterMsgsV4>, IStructuralEquatable{
      /// <summary>
      /// The internal constructor keeps types outside this assembly from adding cases; Tag, Equals
      /// and GetHashCode all treat every instance as either Load or GetAdapters.
      /// </summary>
      [DebuggerNonUserCode]
      internal LoadParameterMsgsV4(){
      }

      /// <summary>
      /// Case 0: wraps the parameters handed to the mailbox so they can become its stored state.
      /// </summary>
      [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
      public static LoadParameterMsgsV4 NewLoad(Addon.Interfaces.V4.LoadParametersV4 item){
        return new LoadParameterMsgsV4.Load(item);
      }

      [DebuggerNonUserCode]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public bool IsLoad{
        [DebuggerNonUserCode] get => this is LoadParameterMsgsV4.Load;
      }

      /// <summary>
      /// Case 1: carries the reply channel the mailbox answers with its current parameters option,
      /// which is None if nothing has been stored.
      /// </summary>
      [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
      public static LoadParameterMsgsV4 NewGetAdapters(FSharpAsyncReplyChannel<FSharpOption<Addon.Interfaces.V4.LoadParametersV4>> item) => new LoadParameterMsgsV4.GetAdapters(item);

      [DebuggerNonUserCode]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public bool IsGetAdapters{
        [DebuggerNonUserCode] get => this is LoadParameterMsgsV4.GetAdapters;
      }

      [DebuggerNonUserCode]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public int Tag{
        // Any instance that is not GetAdapters reports 0, matching the UnionCase index of Load.
        [DebuggerNonUserCode] get => this is LoadParameterMsgsV4.GetAdapters ? 1 : 0;
      }

      /// <summary>
      /// The "%+0.8A" format prints the case name with its field for the debugger view.
      /// </summary>
      [SpecialName, DebuggerNonUserCode]
      internal object __DebugDisplay() => ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<LoadParameterMsgsV4, string>>(new PrintfFormat<FSharpFunc<LoadParameterMsgsV4, string>, Unit, string, string, string>("%+0.8A")).Invoke(this);

      public override string ToString() => ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<LoadParameterMsgsV4, string>>(new PrintfFormat<FSharpFunc<LoadParameterMsgsV4, string>, Unit, string, string, LoadParameterMsgsV4>("%+A")).Invoke(this);

      /// <summary>
      /// Both cases start from the same constant and add the field hash. Load uses the parameters'
      /// own structural hash with comp. GetAdapters hashes the reply channel generically and adds
      /// (1 &lt;&lt; 6) + (1 &gt;&gt; 2), which is 64 + 0 = 64.
      /// </summary>
      public int GetHashCode(IEqualityComparer comp){
        if (this is LoadParameterMsgsV4.Load){
          LoadParameterMsgsV4.Load load = (LoadParameterMsgsV4.Load) this;
          return -1640531527 + load.item.GetHashCode(comp);
        }
        // Anything that is not Load is cast to GetAdapters here; any other derived type would
        // throw InvalidCastException.
        LoadParameterMsgsV4.GetAdapters getAdapters = (LoadParameterMsgsV4.GetAdapters) this;
        return -1640531527 + (LanguagePrimitives.GenericHashWithComparer(comp, getAdapters.item) + ((1 << 6) + (1 >> 2)));
      }

      /// <summary>
      /// Uses the generic equality comparer so the plain hash follows the same structural rules as
      /// the comparer overload.
      /// </summary>
      public sealed override int GetHashCode() => this.GetHashCode(LanguagePrimitives.GenericEqualityComparer);

      /// <summary>
      /// Returns true only when both values are the same case and their fields match. Mixed cases,
      /// a null obj or a non-message obj all give false. GetAdapters compares reply channels with
      /// GenericEqualityWithComparer, while Load defers to the parameters' structural Equals.
      /// </summary>
      public bool Equals(object obj, IEqualityComparer comp) => this is LoadParameterMsgsV4 && obj is LoadParameterMsgsV4 ? this is LoadParameterMsgsV4.GetAdapters && obj is LoadParameterMsgsV4.GetAdapters ? LanguagePrimitives.GenericEqualityWithComparer(comp, ((LoadParameterMsgsV4.GetAdapters) this).item, ((LoadParameterMsgsV4.GetAdapters) obj).item) : this is LoadParameterMsgsV4.Load && obj is LoadParameterMsgsV4.Load ? ((LoadParameterMsgsV4.Load) this).item.Equals((object) ((LoadParameterMsgsV4.Load) obj).item, comp) : false : false;
    }

    /// <summary>
    /// Wraps the V4 reaver in a version closure so the shared path helper can be used; the result
    /// is the path or a ChoiceMessage.
    /// </summary>
    [CompilationArgumentCounts(new int[] { 1, 1 })]
    public static FSharpChoice<string, Utilities.ChoiceMessage> BuildLocalDestinationPathV1(IReaverAdapterV4 reaver, string suffix) => Utilities.BuildLocalDestinationPathHelper(new IReaverAdapterVersionClosure(reaver), suffix);

    [CompilationArgumentCounts(new int[] { 1, 1, 1 })]
    public static FSharpChoice<Unit, Utilities.ChoiceMessage> ConditionalDownloadWithResumeV4<T>(T addon, IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources){
      // A fresh default resume helper is created on every call, so no resume state is shared
      // between calls through this object.
      UtilitiesV1.IDownloadResumeHelper defaultDownloadResumeHelper = new UtilitiesV1.DefaultDownloadResumeHelper();
      FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetry = new LogAddonActionUsingParametersClosure<T>();
      FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> log = new LogMessage<T>();
      // report closes over addon and resources so a single call can both log at a level and record
      // the add-on action through telemetry.
      FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> report = new LogAndTrack<T>(addon, downloaderResources, telemetry, log);
      FSharpChoice<Unit, Utilities.ChoiceMessage> result;
      try{
        result = ConditionalDownloadWithResume<T>(addon, appstate, downloaderResources, defaultDownloadResumeHelper, log, report);
      }
      catch (Exception ex){
        // Unwraps RuntimeWrappedException so the reported exception is the thrown object rather
        // than the wrapper.
        Exception exception = ex is RuntimeWrappedException ? (Exception) ((RuntimeWrappedException) ex).WrappedException : ex;
        // Failures surface as Except carrying the exception and a fixed tag that callers can match
        // on.
        result = FSharpChoice<Unit, Utilities.ChoiceMessage>.NewChoice2Of2(Utilities.ChoiceMessage.NewExcept(new Tuple<Exception, string>(exception, "failure_download_resume_helper")));
      }
      return result;
    }

    [CompilationArgumentCounts(new int[] { 1, 1, 1 })]
    public static FSharpChoice<Unit, Utilities.ChoiceMessage> DownloadWithResumeV4<T>(T addon, IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources){
      FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetry = new LogAndTrackAction<T>();
      FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> log = new LogLevelImplClosure<T>();
      FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> report = new LogAndTrack<T>(addon, downloaderResources, telemetry, log);
      // Each stage gets the same resources and report function; the start closure receives them in
      // this order, with the app-state stage last.
      FSharpTypeFunc stageOne = new ResponseHandlerFunc(downloaderResources, report);
      FSharpTypeFunc stageTwo = new GuidHandlerFunc(downloaderResources, report);
      FSharpTypeFunc stageThree = new DownloadWithResumeHelperV2Helper(downloaderResources, report);
      FSharpTypeFunc stageWithAppState = new CutProduceHelper(appstate, downloaderResources, report);
      FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> result;
      try{
        result = Utilities.either.Run(new DownloadWithResumeStart<T>(addon, appstate, downloaderResources, log, report, stageOne, stageTwo, stageThree, stageWithAppState));
      }
      catch (Exception ex){
        Exception exception = ex is RuntimeWrappedException ? (Exception) ((RuntimeWrappedException) ex).WrappedException : ex;
        // An exception is turned into EarlyFailure so it goes through the same result mapping as a
        // workflow failure.
        result = FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>.NewChoice2Of2(Utilities.ChoiceOverload<Unit>.NewEarlyFailure(Utilities.ChoiceMessage.NewExcept(new Tuple<Exception, string>(exception, "failure_download_resume_helper"))));
      }
      FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> fSharpChoice = result;
      // Only EarlyFailure becomes a failure result. Success, and every other ChoiceOverload case,
      // returns Choice1Of2(null), null being the Unit value. For example, a run ending in
      // EarlyFailure(msg) returns Choice2Of2(msg), and any other outcome reports success.
      if (fSharpChoice is FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>.Choice2Of2){
        FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>.Choice2Of2 choice2Of2 = (FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>.Choice2Of2) fSharpChoice;
        Utilities.ChoiceOverload<Unit> fSharpChoice1 = choice2Of2.Item;
        if (fSharpChoice1 is Utilities.ChoiceOverload<Unit>.EarlyFailure)
          return FSharpChoice<Unit, Utilities.ChoiceMessage>.NewChoice2Of2(((Utilities.ChoiceOverload<Unit>.EarlyFailure) fSharpChoice1).item);
      }
      return FSharpChoice<Unit, Utilities.ChoiceMessage>.NewChoice1Of2(null);
    }

    /// <summary>
    /// Every read returns the same mailbox instance held in UtilitiesV4Startup, so all callers
    /// share one parameter state.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.Value)]
    public static FSharpMailboxProcessor<LoadParameterMsgsV4> ParameterStateV4 => UtilitiesV4Startup.parameterStateV4;

    /// <summary>
    /// Delay means the receive loop does no work until the returned async is started. parameters is
    /// the state the loop begins with.
    /// </summary>
    internal static FSharpAsync<TResult> ProcessParameterMessages<TResult>(FSharpMailboxProcessor<LoadParameterMsgsV4> inbox, FSharpOption<Addon.Interfaces.V4.LoadParametersV4> parameters) => ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<TResult>(new ParameterReceiveLoop<TResult>(inbox, parameters));

    /// <summary>
    /// Stored function that expands a device tree into a list of devices.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.Value)]
    public static FSharpFunc<DeviceV3, FSharpList<DeviceV3>> FlattenDeviceTreeV4 => UtilitiesV4Startup.flattenDeviceTreeV4;

    [CompilationMapping(SourceConstructFlags.Value)]
    public static FSharpFunc<DevicePropertyV3, FSharpList<DevicePropertyV3>> FlattenPropertyTreeV4 => UtilitiesV4Startup.flattenPropertyTreeV4;

    /// <summary>
    /// Curried: the property name comes first, then the device, and the result is None when no
    /// value is found.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.Value)]
    public static FSharpFunc<string, FSharpFunc<DeviceV3, FSharpOption<DevicePropertyValueV3>>> FindDeviceTreePropV4 => UtilitiesV4Startup.findDeviceTreePropV4;

    [CompilationMapping(SourceConstructFlags.Value)]
    public static FSharpFunc<FSharpOption<DeviceV3>, FSharpOption<string>> GetServiceTagV4 => UtilitiesV4Startup.getServiceTagV4;

    /// <summary>
    /// Returns Choice1Of2 unit when app state allows downloading, and a ChoiceMessage otherwise.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.Value)]
    public static FSharpFunc<IAppStateDataStoreAdapterV1, FSharpChoice<Unit, Utilities.ChoiceMessage>> DownloadAllowedV4 => UtilitiesV4Startup.downloadAllowedV4;

    [CompilationMapping(SourceConstructFlags.Value)]
    public static FSharpFunc<IAppStateDataStoreAdapterV1, FSharpOption<Utilities.ProxySettings>> GetProxySettingsV4 => UtilitiesV4Startup.getProxySettingsV4;

    /// <summary>
    /// The proxy is None when no proxy can be created from the app state.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.Value)]
    public static FSharpFunc<IAppStateDataStoreAdapterV1, FSharpOption<WebProxy>> CreateWebProxyV4 => UtilitiesV4Startup.createWebProxyV4;

    [CompilationMapping(SourceConstructFlags.Value)]
    public static FSharpFunc<string, FSharpFunc<IAppStateDataStoreAdapterV1, FSharpChoice<string, Utilities.ChoiceMessage>>> ETagRequestV4 => UtilitiesV4Startup.eTagRequestV4;

    /// <summary>
    /// PostAndReply blocks until the mailbox answers, and a null timeout passes None for that
    /// argument. A None reply maps to None, and Iterate then skips the notification without raising
    /// an error.
    /// </summary>
    [CompilationArgumentCounts(new int[] { 1, 1, 1, 1 })]
    public static void TelemetryAddonActionV4<T>(Utilities.AddonActionStrings action, FSharpOption<string> details, FSharpOption<FSharpMap<string, string>> metaData, T addon) => OptionModule.Iterate(new NotifyAdapters<T>(action, details, metaData, addon), OptionModule.Map(new GetAdaptersFromParameters(), ParameterStateV4.PostAndReply<FSharpOption<Addon.Interfaces.V4.LoadParametersV4>>(new RequestAdapters(), null)));

    /// <summary>
    /// Follows the same request-and-skip path as telemetry: the message is dropped when no
    /// parameters are loaded.
    /// </summary>
    [CompilationArgumentCounts(new int[] { 1, 1, 1 })]
    public static void LogAddonV4<T>(T addon, Utilities.LogLevel level, string msg) => OptionModule.Iterate(new LogMessageClosure<T>(addon, level, msg), OptionModule.Map(new LoggerAdapterClosure(), ParameterStateV4.PostAndReply<FSharpOption<Addon.Interfaces.V4.LoadParametersV4>>(new GetAdaptersMessageClosure(), null)));

    [CompilationArgumentCounts(new int[] { 1, 1, 1, 1, 1 })]
    public static FSharpChoice<byte[], Utilities.ChoiceMessage> DownloadManifestFileV4<T>(bool trackAction, T addon, IDownloaderV1 downloader, IAppStateDataStoreAdapterV1 appstate, string manifestUrl){
      FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetry = new LogAndTrackAction<T>();
      FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> log = new LogLevelImplClosure<T>();
      // Unlike the resume helpers, this method has no exception handler of its own. trackAction is
      // passed through so the closure can decide whether to record the download.
      return Utilities.either.Run(new DownloadIfAllowedClosure<T>(trackAction, addon, downloader, appstate, manifestUrl, telemetry, log));
    }

    [CompilationArgumentCounts(new int[] { 1, 1, 1, 1, 1, 1, 1, 1 })]
    public static FSharpChoice<Unit, Utilities.ChoiceMessage> ServiceTagInCSVV4<T>(T addon, IDownloaderV1 downloader, IAppStateDataStoreAdapterV1 appstate, string csvUrl, string serviceTag, string etagKey, string targetedKey, bool trackAction){
      // Only trackAction is bound here; CheckServiceTagCsv supplies addon, downloader, app state
      // and URL when it downloads the CSV.
      FSharpFunc<T, FSharpFunc<IDownloaderV1, FSharpFunc<IAppStateDataStoreAdapterV1, FSharpFunc<string, FSharpChoice<byte[], Utilities.ChoiceMessage>>>>> fSharpFunc = new DownloadManifestFile<T>(trackAction);
      FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> log = new LogToLoadedAdapter<T>();
      return Utilities.either.Run(new UtilitiesV3.CheckServiceTagCsv<T>(addon, downloader, appstate, csvUrl, serviceTag, etagKey, targetedKey, fSharpFunc, log));
    }

    /// <summary>
    /// The translation lookup runs inside the either workflow, so a failed step returns a
    /// ChoiceMessage.
    /// </summary>
    [CompilationArgumentCounts(new int[] { 1, 1, 1, 1, 1 })]
    public static FSharpChoice<string, Utilities.ChoiceMessage> GetDefaultTranslationV4<T>(T addon, string name, string language, string defaultLanguage, Assembly notificationAssembly) => Utilities.either.Run(new DefaultTranslationBody<T>(addon, name, language, defaultLanguage, notificationAssembly));

    [CompilationArgumentCounts(new int[] { 1, 1, 1, 1, 1 })]
    public static FSharpChoice<string, Utilities.ChoiceMessage> GetDefaultTranslationFromJsonV4<T>(T addon, string name, string language, string defaultLanguage, IJsonDocument[] jsonTranslations){
      // addon must implement IAddOnV1; otherwise the cast throws InvalidCastException before any
      // lookup runs.
      return getTranslationFromJson((IAddOnV1)addon, name, language, defaultLanguage, jsonTranslations);
    }
  }
}
