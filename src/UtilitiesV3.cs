/*
 * Provides the V3 add-on helpers: a mailbox that holds load parameters for logging and telemetry,
 * searches over device and property trees, and wrappers that run download, CSV and translation
 * computations. The logging and telemetry entry points post a GetAdapters request to
 * ParameterStateV3 and block until it replies; on a None reply nothing is logged or tracked.
 * Device lookups flatten each property tree depth-first and search a device's own properties
 * before any child device. The download, CSV and translation wrappers build curried telemetry and
 * log closures and run their bodies through Utilities.either, returning FSharpChoice values whose
 * second case carries a ChoiceMessage.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using IReaverAdapter.V3;
using AddOn.Interfaces.V1;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Addon.Interfaces.V3;
using FSharp.Data.Runtime.BaseTypes;

namespace Addon.Common {
  using ChoiceMessage = Utilities.ChoiceMessage;
  using LogLevel = Utilities.LogLevel;
  using AddonActionStrings = Utilities.AddonActionStrings;

  [CompilationMapping(SourceConstructFlags.Module)]
  public static partial class UtilitiesV3 {
    [Serializable]
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    [DebuggerDisplay("{__DebugDisplay(),nq}")]
    [CompilationMapping(SourceConstructFlags.SumType)]
    public abstract partial class LoadParameterMsgsV3 : IEquatable<LoadParameterMsgsV3>, IStructuralEquatable {
      /// <summary>
      /// The internal constructor stops other assemblies from deriving more cases, so Tag and
      /// GetHashCode can treat anything that is not one of the two nested cases as the other.
      /// </summary>
      [DebuggerNonUserCode]
      internal LoadParameterMsgsV3() {
        
      }
      
      /// <summary>
      /// Case 0 wraps a LoadParametersV3 value; IsLoad and Tag report it as Load and 0.
      /// </summary>
      [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
      public static LoadParameterMsgsV3 NewLoad(LoadParametersV3 item) {
        return new LoadParameterMsgsV3.Load(item);
      }
      
      [DebuggerNonUserCode, DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public bool IsLoad {
        [DebuggerNonUserCode]
        get {
          return this is LoadParameterMsgsV3.Load;
        }
      }
      
      /// <summary>
      /// Case 1 carries a reply channel typed to FSharpOption&lt;LoadParametersV3&gt;, the type
      /// that PostAndReply returns in TelemetryAddonActionV3 and LogAddonV3.
      /// </summary>
      [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
      public static LoadParameterMsgsV3 NewGetAdapters(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV3>> item) {
        return new LoadParameterMsgsV3.GetAdapters(item);
      }
      
      [DebuggerNonUserCode, DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public bool IsGetAdapters {
        [DebuggerNonUserCode]
        get {
          return this is LoadParameterMsgsV3.GetAdapters;
        }
      }
      
      /// <summary>
      /// Any instance that is not GetAdapters reports 0, so Load is 0 and GetAdapters is 1,
      /// matching the UnionCase indices on the factory methods.
      /// </summary>
      [DebuggerNonUserCode, DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public int Tag {
        [DebuggerNonUserCode]
        get {
          int result;
          if (this is LoadParameterMsgsV3.GetAdapters) {
            result = 1;
          }
          else {
            result = 0;
          }
          return result;
        }
      }
      
      /// <summary>
      /// Supplies the DebuggerDisplay text using F# structured %A formatting of this value;
      /// ToString below uses the same format without the width and precision parts.
      /// </summary>
      [SpecialName, DebuggerNonUserCode]
      internal object __DebugDisplay()
      {
        return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<LoadParameterMsgsV3, string>>(new PrintfFormat<FSharpFunc<LoadParameterMsgsV3, string>, Unit, string, string, string>("%+0.8A")).Invoke(this);
      }
      
      public override string ToString() {
        return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<LoadParameterMsgsV3, string>>(new PrintfFormat<FSharpFunc<LoadParameterMsgsV3, string>, Unit, string, string, LoadParameterMsgsV3>("%+A")).Invoke(this);
      }
      
      /// <summary>
      /// The hash mixes a case number with the payload hash: num starts as 0 for Load or 1 for
      /// GetAdapters, then becomes the fixed constant plus the payload hash plus (num &lt;&lt; 6) +
      /// (num &gt;&gt; 2), wrapping in unchecked int arithmetic. For GetAdapters with a payload
      /// hash of 10: (1 &lt;&lt; 6) + (1 &gt;&gt; 2) = 64, so the result is -1640531527 + 10 + 64 =
      /// -1640531453.
      /// </summary>
      public int GetHashCode(IEqualityComparer comp) {
        if (this != null) {
          int num = 0;
          if (this is LoadParameterMsgsV3.Load) {
            LoadParameterMsgsV3.Load load = (LoadParameterMsgsV3.Load)this;
            num = 0;
            num = -1640531527 + (load.item.GetHashCode(comp) + ((num << 6) + (num >> 2)));
          }
          else {
            // Any instance that is not Load is cast to GetAdapters here.
            LoadParameterMsgsV3.GetAdapters getAdapters = (LoadParameterMsgsV3.GetAdapters)this;
            num = 1;
            num = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV3>>>(comp, getAdapters.item) + ((num << 6) + (num >> 2)));
          }
          return num;
        }
        return 0;
      }
      
      /// <summary>
      /// F#'s generic equality comparer makes the payloads hash structurally.
      /// </summary>
      public sealed override int GetHashCode() {
        return this.GetHashCode(LanguagePrimitives.GenericEqualityComparer);
      }
    }
    /// <summary>
    /// The one mailbox that the logging and telemetry helpers query; it is read from
    /// Startup.UtilitiesV3.parameterStateV3 on every access, not created here.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.Value)]
    public static FSharpMailboxProcessor<LoadParameterMsgsV3> ParameterStateV3 {
      get {
        return Startup.UtilitiesV3.parameterStateV3;
      }
    }
    
    /// <summary>
    /// Delay defers building the ReceiveNext step until the async runs, so calling this only
    /// creates the workflow; inbox and the current parameters are captured for that step.
    /// </summary>
    internal static FSharpAsync<TResult> ParameterStateLoop<TResult>(FSharpMailboxProcessor<LoadParameterMsgsV3> inbox, FSharpOption<LoadParametersV3> parameters) {
      return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<TResult>(new ReceiveNext<TResult>(inbox, parameters));
    }
    
    [CompilationArgumentCounts(new int[] { 1, 1, 1, 1 })]
    public static void TelemetryAddonActionV3<T>(AddonActionStrings action, FSharpOption<string> details, FSharpOption<FSharpMap<string, string>> metaData, T addon) {
      // PostAndReply with a null timeout waits without limit for the reply. On None, Map and
      // Iterate have nothing to work on, so the action is dropped without notice; otherwise
      // SelectAdapters turns the parameters into a telemetry and logger adapter pair for
      // TrackWithAdapters.
      OptionModule.Iterate<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>(new TrackWithAdapters<T>(action, details, metaData, addon), OptionModule.Map<LoadParametersV3, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>(new SelectAdapters(), ParameterStateV3.PostAndReply<FSharpOption<LoadParametersV3>>(new NewGetAdaptersMessage(), null)));
      return;
    }
    
    [CompilationArgumentCounts(new int[] { 1, 1, 1 })]
    public static void LogAddonV3<T>(T addon, LogLevel level, string msg) {
      // The same blocking query as TelemetryAddonActionV3, but only an ILoggerAdapterV1 is taken
      // from the parameters; a None reply means the message is not logged.
      OptionModule.Iterate<ILoggerAdapterV1>(new LogWithAdapter<T>(addon, level, msg), OptionModule.Map<LoadParametersV3, ILoggerAdapterV1>(new SelectLoggerAdapter(), ParameterStateV3.PostAndReply<FSharpOption<LoadParametersV3>>(new GetAdaptersRequest(), null)));
      return;
    }
    
    /// <summary>
    /// Pre-order flattening: the device comes first, then each child's own flattened list in order,
    /// through FlattenDeviceChildren calling back here. A root A with children B (which has child
    /// C) and D yields [A; B; C; D]. Recursion depth follows tree depth.
    /// </summary>
    public static FSharpList<DeviceV3> FlattenDeviceTreeV3(DeviceV3 device) {
      return FSharpList<DeviceV3>.Cons(device, SeqModule.ToList<DeviceV3>(SeqModule.Collect<DeviceV3, FSharpList<DeviceV3>, DeviceV3>(new FlattenDeviceChildren(), device.children)));
    }
    
    /// <summary>
    /// Uses the same pre-order scheme for nested properties, recursing through
    /// FlattenPropertyChildren.
    /// </summary>
    public static FSharpList<DevicePropertyV3> FlattenPropertyTreeV3(DevicePropertyV3 property) {
      return FSharpList<DevicePropertyV3>.Cons(property, SeqModule.ToList<DevicePropertyV3>(SeqModule.Collect<DevicePropertyV3, FSharpList<DevicePropertyV3>, DevicePropertyV3>(new FlattenPropertyChildren(), property.properties)));
    }
    
    [CompilationArgumentCounts(new int[] { 1, 1 })]
    public static FSharpOption<DevicePropertyValueV3> FindDeviceTreePropV3(string key, DeviceV3 device) {
      // Every property of this device, nested ones included, is checked before any child device;
      // TryFind keeps the first key match in pre-order.
      FSharpOption<DevicePropertyV3> fSharpOption = SeqModule.TryFind<DevicePropertyV3>(new PropertyKeyMatches(key), SeqModule.Collect<DevicePropertyV3, FSharpList<DevicePropertyV3>, DevicePropertyV3>(new FlattenDeviceProperties(), device.properties));
      FSharpOption<DevicePropertyValueV3> result;
      if (fSharpOption == null) {
        // When nothing matches here, the fold starts from None and hands each child to
        // FindInChildDevices, which recurses into this method until a value turns up. A device
        // with no children gives None.
        result = SeqModule.Fold<DeviceV3, FSharpOption<DevicePropertyValueV3>>(new FindInChildDevices(key), null, device.children);
      }
      else {
        DevicePropertyV3 value = fSharpOption.Value;
        // A matching property returns its first value, or None if its value list is empty; child
        // devices are not searched in that case, even if one holds the same key with values.
        result = SeqModule.TryHead<DevicePropertyValueV3>(value.values);
      }
      return result;
    }
    
    /// <summary>
    /// Returns None when root is None or no property key equals "ServiceTag" after trimming and
    /// lowercasing; otherwise returns the LocalizedString of the first value found.
    /// </summary>
    public static FSharpOption<string> GetServiceTagV3(FSharpOption<DeviceV3> root) {
      return OptionModule.Map<DevicePropertyValueV3, string>(new PropertyValueToString(), OptionModule.Bind<DeviceV3, DevicePropertyValueV3>(new FindServiceTagProperty(), root));
    }
    
    [CompilationArgumentCounts(new int[] { 1, 1 })]
    public static FSharpChoice<string, ChoiceMessage> BuildLocalDestinationPathV3(IReaverAdapterV3 reaver, string suffix) {
      // The reaver is wrapped as a unit -> Version option function because the shared Utilities
      // helper takes a function of that type.
      return Utilities.BuildLocalDestinationPathHelper(new ReaverAdapterWrapper(reaver), suffix);
    }
    
    [CompilationArgumentCounts(new int[] { 1, 1, 1 })]
    public static FSharpChoice<Unit, ChoiceMessage> ConditionalDownloadWithResumeV3<T>(T addon, IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources) {
      // The helper and the closures below all go to ConditionalDownloadWithResumeBody.
      // logWithLevel binds addon and downloaderResources to the telemetry and log functions, so
      // the body reports with only an action, details, metadata and level.
      UtilitiesV1.IDownloadResumeHelper helper = new UtilitiesV1.DefaultDownloadResumeHelper();
      FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> logAction = new TrackActionV3<T>();
      FSharpFunc<T, FSharpFunc<LogLevel, FSharpFunc<string, Unit>>> logger = new LogToAdapters<T>();
      FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logWithLevel = new LogOrTrack<T>(addon, downloaderResources, logAction, logger);
      FSharpChoice<Unit, ChoiceMessage> result;
      // An exception that escapes the either computation becomes a failure value instead of
      // propagating; a RuntimeWrappedException is unwrapped first so that the ChoiceMessage
      // carries the object that was thrown.
      try {
        result = Utilities.either.Run(new UtilitiesV1.ConditionalDownloadWithResumeBody<T>(addon, appstate, downloaderResources, helper, logger, logWithLevel));
      }
      catch (Exception ex) {
        object wrappedException = ex is RuntimeWrappedException ? ((RuntimeWrappedException)ex).WrappedException : ex;
        Exception ex2 = (Exception)wrappedException;
        // DownloadWithResumeV3 uses the same key, so both resume paths report an escaped exception
        // the same way.
        result = FSharpChoice<Unit, ChoiceMessage>.NewChoice2Of2(ChoiceMessage.NewExcept(new Tuple<Exception, string>(ex2, "failure_download_resume_helper")));
      }
      return result;
    }
    
    [CompilationArgumentCounts(new int[] { 1, 1, 1 })]
    public static FSharpChoice<Unit, ChoiceMessage> DownloadWithResumeV3<T>(T addon, IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources) {
      FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> logAction = new TrackActionV3<T>();
      FSharpFunc<T, FSharpFunc<LogLevel, FSharpFunc<string, Unit>>> logger = new LogV3<T>();
      FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logWithLevel = new LogPostAsResource<T>(addon, downloaderResources, logAction, logger);
      // The four handler type functions capture downloaderResources and logWithLevel, and the last
      // one also captures appstate. They are passed by position to DownloadWithResumeBody, so the
      // argument order below must match its parameters.
      FSharpTypeFunc onHTTPAvailableResumeFileHandleRequestError = new GetResumeOffsetTypeFunc(downloaderResources, logWithLevel);
      FSharpTypeFunc onHTTPAvailableResumeMemoryStreamHandleRequestError = new CleanupResumeDirectoryTypeFunc(downloaderResources, logWithLevel);
      FSharpTypeFunc onDownloadAnalyzeOffsetsHandleRequestError = new VerifyDownloadSizeTypeFunc(downloaderResources, logWithLevel);
      FSharpTypeFunc onDownloadFailedSizeGreaterOrEqualHandleRequestError = new ReadResumeStateTypeFunc(appstate, downloaderResources, logWithLevel);
      FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> source;
      try {
        source = Utilities.either.Run(new DownloadWithResumeBody<T>(addon, appstate, downloaderResources, logger, logWithLevel, onHTTPAvailableResumeFileHandleRequestError, onHTTPAvailableResumeMemoryStreamHandleRequestError, onDownloadAnalyzeOffsetsHandleRequestError, onDownloadFailedSizeGreaterOrEqualHandleRequestError));
      }
      catch (Exception ex) {
        object wrappedException = ex is RuntimeWrappedException ? ((RuntimeWrappedException)ex).WrappedException : ex;
        Exception ex2 = (Exception)wrappedException;
        // An escaped exception is stored as EarlyFailure so it goes through the same conversion
        // below as failures from the body.
        source = FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>.NewChoice2Of2(Utilities.ChoiceOverload<Unit>.NewEarlyFailure(ChoiceMessage.NewExcept(new Tuple<Exception, string>(ex2, "failure_download_resume_helper"))));
      }
      FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> fSharpChoice = source;
      // Only an EarlyFailure becomes Choice2Of2 with its ChoiceMessage; Choice1Of2 and any other
      // ChoiceOverload case fall through to a unit success.
      if (fSharpChoice is FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>.Choice2Of2) {
        FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>.Choice2Of2 choice2Of = (FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>.Choice2Of2)(object)fSharpChoice;
        if (choice2Of.Item is Utilities.ChoiceOverload<Unit>.EarlyFailure) {
          ChoiceMessage item = ((Utilities.ChoiceOverload<Unit>.EarlyFailure)(object)choice2Of.Item).item;
          return FSharpChoice<Unit, ChoiceMessage>.NewChoice2Of2(item);
        }
      }
      // null is the F# unit value.
      return FSharpChoice<Unit, ChoiceMessage>.NewChoice1Of2(null);
    }
    
    [CompilationArgumentCounts(new int[] { 1, 1, 1, 1, 1 })]
    public static FSharpChoice<byte[], ChoiceMessage> DownloadManifestFileV3<T>(bool trackAction, T addon, IDownloaderV1 downloader, IAppStateDataStoreAdapterV1 appstate, string manifestUrl) {
      FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> logAction = new TrackActionV3<T>();
      FSharpFunc<T, FSharpFunc<LogLevel, FSharpFunc<string, Unit>>> logger = new LogV3<T>();
      // No try/catch here, unlike the resume downloads, so an exception the either computation
      // does not handle reaches the caller. trackAction is passed through unchanged.
      return Utilities.either.Run(new DownloadIfAllowed<T>(trackAction, addon, downloader, appstate, manifestUrl, logAction, logger));
    }
    
    [CompilationArgumentCounts(new int[] { 1, 1, 1, 1, 1, 1, 1, 1 })]
    public static FSharpChoice<Unit, ChoiceMessage> ServiceTagInCSVV3<T>(T addon, IDownloaderV1 downloader, IAppStateDataStoreAdapterV1 appstate, string csvUrl, string serviceTag, string etagKey, string targetedKey, bool trackAction) {
      // trackAction is fixed into the download function now, leaving a curried addon -> downloader
      // -> appstate -> url function for CheckServiceTagCsv.
      FSharpFunc<T, FSharpFunc<IDownloaderV1, FSharpFunc<IAppStateDataStoreAdapterV1, FSharpFunc<string, FSharpChoice<byte[], ChoiceMessage>>>>> requestCSV = new BaseDownloadFunc<T>(trackAction);
      FSharpFunc<T, FSharpFunc<LogLevel, FSharpFunc<string, Unit>>> logger = new LogToAdapterV3<T>();
      // etagKey and targetedKey are passed unchanged alongside serviceTag; the result is unit or a
      // ChoiceMessage.
      return Utilities.either.Run(new CheckServiceTagCsv<T>(addon, downloader, appstate, csvUrl, serviceTag, etagKey, targetedKey, requestCSV, logger));
    }
    
    [CompilationArgumentCounts(new int[] { 1, 1, 1, 1, 1 })]
    public static FSharpChoice<string, ChoiceMessage> GetDefaultTranslationV3<T>(T addon, string name, string language, string defaultLanguage, Assembly notificationAssembly) {
      // No logger is built here, unlike GetDefaultTranslationFromJsonV3; all five arguments go
      // straight into TranslationWithFallback.
      return Utilities.either.Run(new TranslationWithFallback<T>(addon, name, language, defaultLanguage, notificationAssembly));
    }
    
    [CompilationArgumentCounts(new int[] { 1, 1, 1, 1, 1 })]
    public static FSharpChoice<string, ChoiceMessage> GetDefaultTranslationFromJsonV3<T>(T addon, string name, string language, string defaultLanguage, IJsonDocument[] jsonTranslations) {
      // Apart from jsonTranslations taking the place of the assembly, this logger closure is the
      // only extra input compared with GetDefaultTranslationV3.
      FSharpFunc<T, FSharpFunc<LogLevel, FSharpFunc<string, Unit>>> logger = new LogThroughParameterState<T>();
      return Utilities.either.Run(new JsonTranslationWithFallback<T>(addon, name, language, defaultLanguage, jsonTranslations, logger));
    }

    [Serializable]
    internal sealed class FlattenDeviceChildren : FSharpFunc<DeviceV3, FSharpList<DeviceV3>> {
      internal FlattenDeviceChildren() {
      }

      /// <summary>
      /// Recursing back into FlattenDeviceTreeV3 gives each child its full subtree.
      /// </summary>
      public override FSharpList<DeviceV3> Invoke(DeviceV3 child) {
        return FlattenDeviceTreeV3(child);
      }
    }

    [Serializable]
    internal sealed class FlattenPropertyChildren : FSharpFunc<DevicePropertyV3, FSharpList<DevicePropertyV3>> {
      internal FlattenPropertyChildren() {
      }

      public override FSharpList<DevicePropertyV3> Invoke(DevicePropertyV3 property) {
        return FlattenPropertyTreeV3(property);
      }
    }

    /// <summary>
    /// FindDeviceTreePropV3 uses this closure on a device's top-level properties; it flattens
    /// exactly as FlattenPropertyChildren does.
    /// </summary>
    [Serializable]
    internal sealed class FlattenDeviceProperties : FSharpFunc<DevicePropertyV3, FSharpList<DevicePropertyV3>> {
      internal FlattenDeviceProperties() {
      }

      public override FSharpList<DevicePropertyV3> Invoke(DevicePropertyV3 property) {
        return FlattenPropertyTreeV3(property);
      }
    }

    [Serializable]
    internal sealed class PropertyKeyMatches : FSharpFunc<DevicePropertyV3, bool> {
      public string key;

      internal PropertyKeyMatches(string key) {
        this.key = key;
      }

      public override bool Invoke(DevicePropertyV3 prop) {
        // Both sides are trimmed and lowercased, so " Serial " matches "serial".
        return string.Equals(prop.key.Trim().ToLowerInvariant(), key.Trim().ToLowerInvariant());
      }
    }

    [Serializable]
    internal sealed class FindInChildDevices : OptimizedClosures.FSharpFunc<FSharpOption<DevicePropertyValueV3>, DeviceV3, FSharpOption<DevicePropertyValueV3>> {
      /// <summary>
      /// The key is fixed at construction so the fold reuses one closure for all children.
      /// </summary>
      public string key;

      internal FindInChildDevices(string key) {
        this.key = key;
      }

      public override FSharpOption<DevicePropertyValueV3> Invoke(FSharpOption<DevicePropertyValueV3> prevState, DeviceV3 nextChild) {
        // The first child that yields a value wins; later children are not searched.
        return prevState == null ? FindDeviceTreePropV3(key, nextChild) : prevState;
      }
    }

    [Serializable]
    internal sealed class FindServiceTagProperty : FSharpFunc<DeviceV3, FSharpOption<DevicePropertyValueV3>> {
      internal FindServiceTagProperty() {
      }

      public override FSharpOption<DevicePropertyValueV3> Invoke(DeviceV3 root) {
        // Key matching trims and lowercases both sides, so a key of "servicetag" or " ServiceTag "
        // in the tree also matches.
        return FindDeviceTreePropV3("ServiceTag", root);
      }
    }

    [Serializable]
    internal sealed class PropertyValueToString : FSharpFunc<DevicePropertyValueV3, string> {
      internal PropertyValueToString() {
      }

      public override string Invoke(DevicePropertyValueV3 value) {
        // GetServiceTagV3 returns this localized form as the service tag.
        return value.LocalizedString;
      }
    }

    [Serializable]
    internal sealed class ReaverAdapterWrapper : FSharpFunc<Unit, FSharpOption<Version>> {
      /// <summary>
      /// The reaver is captured so that GetVersion runs each time the function is invoked, not when
      /// it is wrapped.
      /// </summary>
      public IReaverAdapterV3 reaver;

      internal ReaverAdapterWrapper(IReaverAdapterV3 reaver) {
        this.reaver = reaver;
      }

      /// <summary>
      /// The host's version as the reaver reports it; None when it has none.
      /// </summary>
      public override FSharpOption<Version> Invoke(Unit unitVar) {
        return reaver.GetVersion();
      }
    }
  }
}
