/*
 * Builds a manifest download as a chain of steps that each return either a value or a
 * ChoiceMessage error, and supplies small helpers for formatting, tracking and logging.
 * CheckAllowedThenDownloadFunc asks DownloadAllowedV1 whether downloading is permitted.
 * ParseUrlThenDownloadFunc then turns the manifest URL into an absolute Uri, and
 * DownloadContentsFunc reports the start, fetches the bytes and hands them to
 * DownloadCompleteTracker. Steps are joined through the either builder's Bind, so the first error
 * becomes the final result and later steps never run. Each step receives the same telemetry
 * function, log function, trackAction flag, addon and URL and passes them to the next. The other
 * types curry "%s: %s" formatters, join metadata maps, fetch adapters from ParameterStateV1 and
 * forward calls to a logger adapter.
 */
namespace Addon.Common {
  using AddOn.Interfaces.V1;
  using Microsoft.FSharp.Collections;
  using Microsoft.FSharp.Control;
  using Microsoft.FSharp.Core;
  using System;
  using System.Collections.Generic;
  
  public static partial class UtilitiesV1 {
    internal sealed partial class DownloadContentsFunc<T> : FSharpFunc<Uri, FSharpChoice<byte[], Utilities.ChoiceMessage>> {
      /// <summary>
      /// Receives the Uri produced by ParseUrlThenDownloadFunc. It reports the start of the
      /// download, fetches the bytes and binds the outcome to DownloadCompleteTracker.
      /// </summary>
      public override FSharpChoice<byte[], Utilities.ChoiceMessage> Invoke(Uri _arg3) {
        FSharpx.Choice.EitherBuilder eitherBuilder = Utilities.either;
        // trackAction picks one of two reporting routes for the start event: telemetry when true,
        // an Info log line when false. Exactly one of them runs.
        if (trackAction) {
          // The curried telemetry function is applied to four arguments at once: the DownloadStart
          // action, the URL as details, None for metadata (null is F#'s None), and the addon.
          FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, T, Microsoft.FSharp.Core.Unit>(telemetryFunction, Utilities.AddonActionStrings.DownloadStart, FSharpOption<string>.Some(manifestUrl), null, addon);
        } else {
          // A new "%s: %s" formatter is built on each call. It needs two string arguments before
          // it yields the message text.
          FSharpFunc<string, FSharpFunc<string, string>> format = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Microsoft.FSharp.Core.Unit, string, string, Tuple<string, string>>("%s: %s"));
          FSharpFunc<T, Utilities.LogLevel>.InvokeFast<string, Microsoft.FSharp.Core.Unit>(logFunction, addon, Utilities.LogLevel.Info, FSharpFunc<string, string>.InvokeFast<string>(new StartFormatFunc(format), Utilities.AddonActionStrings.DownloadStart.ToString(), manifestUrl));
        }
        // The error is built before the download runs, whether or not it will be needed. It tags
        // the failure as FailureServiceTagCsv with the detail "downloading" and no metadata.
        Utilities.ChoiceMessage error = Utilities.ChoiceMessage.NewAction(new Tuple<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(Utilities.AddonActionStrings.FailureServiceTagCsv, FSharpOption<string>.Some("downloading"), null));
        // OptionToChoice turns None into the error above, which ends the chain. Some(bytes) is
        // passed on to DownloadCompleteTracker, which gets the same reporting settings so it can report the outcome
        // the same way.
        return eitherBuilder.Bind<byte[], Utilities.ChoiceMessage, byte[]>(Utilities.OptionToChoice<Utilities.ChoiceMessage, byte[]>(error, downloader.DownloadByteArray(_arg3)), new DownloadCompleteTracker<T>(telemetryFunction, logFunction, trackAction, addon, manifestUrl));
      }
    }
    /// <summary>
    /// Second step of the chain. It holds the reporting settings, the downloader and the raw URL
    /// string, and passes all of them on to DownloadContentsFunc unchanged.
    /// </summary>
    [Serializable]
    internal sealed class ParseUrlThenDownloadFunc<T> : FSharpFunc<Microsoft.FSharp.Core.Unit, FSharpChoice<byte[], Utilities.ChoiceMessage>> {
      /// <summary>
      /// Curried telemetry callback taking the action, optional details, optional metadata map and
      /// the addon.
      /// </summary>
      public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Microsoft.FSharp.Core.Unit>>>> telemetryFunction;
      /// <summary>
      /// Curried log callback taking the addon, a level and the message text.
      /// </summary>
      public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Microsoft.FSharp.Core.Unit>>> logFunction;
      /// <summary>
      /// Picks telemetry (true) or an Info log (false) as the way the download start is reported.
      /// </summary>
      public bool trackAction;
      public T addon;
      /// <summary>
      /// Source of the bytes. It is used only once the URL has parsed.
      /// </summary>
      public IDownloaderV1 downloader;
      /// <summary>
      /// Raw string form of the manifest address. It is parsed here and also reused as the details
      /// text in reports.
      /// </summary>
      public string manifestUrl;
      [System.Diagnostics.DebuggerNonUserCodeAttribute]
      internal ParseUrlThenDownloadFunc(
        FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Microsoft.FSharp.Core.Unit>>>> telemetryFunction, 
        FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Microsoft.FSharp.Core.Unit>>> logFunction, 
        bool trackAction, 
        T addon, 
        IDownloaderV1 downloader, 
        string manifestUrl) {
        this.telemetryFunction = telemetryFunction;
        this.logFunction = logFunction;
        this.trackAction = trackAction;
        this.addon = addon;
        this.downloader = downloader;
        this.manifestUrl = manifestUrl;
      }
      /// <summary>
      /// Turns manifestUrl into a Uri, then continues into DownloadContentsFunc. A failure here returns a Parsing
      /// action with the text "Failed to parse url", and no download-start event is sent because
      /// DownloadContentsFunc never runs.
      /// </summary>
      public override FSharpChoice<byte[], Utilities.ChoiceMessage> Invoke(Microsoft.FSharp.Core.Unit _arg1) {
        FSharpx.Choice.EitherBuilder eitherBuilder = Utilities.either;
        Uri x;
        FSharpChoice<Uri, Utilities.ChoiceMessage> result;
        if (Uri.TryCreate(manifestUrl, UriKind.Absolute, out x)) {
          result = FSharpChoice<Uri, Utilities.ChoiceMessage>.NewChoice1Of2(x);
        } else {
          Utilities.ChoiceMessage error = Utilities.ChoiceMessage.NewAction(new Tuple<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(Utilities.AddonActionStrings.Parsing, FSharpOption<string>.Some("Failed to parse url"), null));
          result = FSharpChoice<Uri, Utilities.ChoiceMessage>.NewChoice2Of2(error);
        }
        // Bind runs DownloadContentsFunc only for Choice1Of2. A Choice2Of2 parsing error is
        // returned as the overall result.
        return eitherBuilder.Bind<Uri, Utilities.ChoiceMessage, byte[]>(result, new UtilitiesV1.DownloadContentsFunc<T>(telemetryFunction, logFunction, trackAction, addon, downloader, manifestUrl));
      }
    }
    /// <summary>
    /// Entry step of the chain. It adds the app-state adapter that the permission check needs and
    /// forwards everything else to ParseUrlThenDownloadFunc.
    /// </summary>
    [Serializable]
    internal sealed class CheckAllowedThenDownloadFunc<T> : FSharpFunc<Microsoft.FSharp.Core.Unit, FSharpChoice<byte[], Utilities.ChoiceMessage>> {
      public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Microsoft.FSharp.Core.Unit>>>> telemetryFunction;
      public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Microsoft.FSharp.Core.Unit>>> logFunction;
      public bool trackAction;
      public T addon;
      public IDownloaderV1 downloader;
      /// <summary>
      /// App-state adapter passed to DownloadAllowedV1. Whether a download may proceed depends on
      /// it.
      /// </summary>
      public IAppStateDataStoreAdapterV1 appstate;
      public string manifestUrl;
      [System.Diagnostics.DebuggerNonUserCodeAttribute]
      internal CheckAllowedThenDownloadFunc(
        FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Microsoft.FSharp.Core.Unit>>>> telemetryFunction, 
        FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Microsoft.FSharp.Core.Unit>>> logFunction, 
        bool trackAction, 
        T addon, 
        IDownloaderV1 downloader, 
        IAppStateDataStoreAdapterV1 appstate, 
        string manifestUrl) {
        this.telemetryFunction = telemetryFunction;
        this.logFunction = logFunction;
        this.trackAction = trackAction;
        this.addon = addon;
        this.downloader = downloader;
        this.appstate = appstate;
        this.manifestUrl = manifestUrl;
      }
      /// <summary>
      /// The check runs first, so a refused download neither parses the URL nor reports a start
      /// event.
      /// </summary>
      public override FSharpChoice<byte[], Utilities.ChoiceMessage> Invoke(Microsoft.FSharp.Core.Unit unitVar) {
        // The error from DownloadAllowedV1 is returned unchanged. Its Unit success value only
        // tells the chain to continue into ParseUrlThenDownloadFunc.
        return Utilities.either.Bind<Microsoft.FSharp.Core.Unit, Utilities.ChoiceMessage, byte[]>(
          UtilitiesV1.DownloadAllowedV1(appstate), 
          new UtilitiesV1.ParseUrlThenDownloadFunc<T>(telemetryFunction, logFunction, trackAction, addon, downloader, manifestUrl)
        );
      }
    }
    /// <summary>
    /// Inner half of the curried meta-entry formatter. It applies the already key-filled formatter
    /// to the value and returns the finished text.
    /// </summary>
    [Serializable]
    internal sealed class MetaEntryValueFormatFunc : FSharpFunc<string, string> {
      [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
      public FSharpFunc<string, string> clo2;
      [System.Diagnostics.DebuggerNonUserCodeAttribute]
      internal MetaEntryValueFormatFunc(FSharpFunc<string, string> clo2) {
        this.clo2 = clo2;
      }
      public override string Invoke(string arg20) {
        return clo2.Invoke(arg20);
      }
    }
    /// <summary>
    /// Outer half of the curried meta-entry formatter. It fills in the key and returns a
    /// MetaEntryValueFormatFunc waiting for the value.
    /// </summary>
    [Serializable]
    internal sealed class MetaEntryKeyFormatFunc : FSharpFunc<string, FSharpFunc<string, string>> {
      [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
      public FSharpFunc<string, FSharpFunc<string, string>> clo1;
      [System.Diagnostics.DebuggerNonUserCodeAttribute]
      internal MetaEntryKeyFormatFunc(FSharpFunc<string, FSharpFunc<string, string>> clo1) {
        this.clo1 = clo1;
      }
      public override FSharpFunc<string, string> Invoke(string arg10) {
        FSharpFunc<string, string> clo2 = clo1.Invoke(arg10);
        return new UtilitiesV1.MetaEntryValueFormatFunc(clo2);
      }
    }
    /// <summary>
    /// Formats one metadata pair as "key: value". For example, ("env", "prod") becomes "env: prod".
    /// </summary>
    [Serializable]
    internal sealed class FormatMetaEntryFunc : FSharpFunc<KeyValuePair<string, string>, string> {
      [System.Diagnostics.DebuggerNonUserCodeAttribute]
      internal FormatMetaEntryFunc() {
      }
      public override string Invoke(KeyValuePair<string, string> kvp) {
        // A fresh formatter is built on each call. It is then applied to the key and the value
        // through the MetaEntryKeyFormatFunc/MetaEntryValueFormatFunc wrappers.
        FSharpFunc<string, FSharpFunc<string, string>> clo1 = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Microsoft.FSharp.Core.Unit, string, string, Tuple<string, string>>("%s: %s"));
        // InvokeFast supplies key and value in one call, with the key going to the first %s and
        // the value to the second.
        return FSharpFunc<string, string>.InvokeFast<string>(new UtilitiesV1.MetaEntryKeyFormatFunc(clo1), kvp.Key, kvp.Value);
      }
    }
    /// <summary>
    /// Flattens a metadata map into one string of "key: value" entries joined by semicolons.
    /// </summary>
    [Serializable]
    internal sealed class FormatMetaDataFunc : FSharpFunc<FSharpMap<string, string>, string> {
      [System.Diagnostics.DebuggerNonUserCodeAttribute]
      internal FormatMetaDataFunc() {
      }
      public override string Invoke(FSharpMap<string, string> meta) {
        // An F# map enumerates in key order, so {"b"→"2", "a"→"1"} yields "a: 1;b: 2". An empty
        // map yields an empty string, and a single entry has no separator.
        return string.Join(";", SeqModule.Map<KeyValuePair<string, string>, string>(new UtilitiesV1.FormatMetaEntryFunc(), meta));
      }
    }
    /// <summary>
    /// Second stage of a curried two-string formatter. It applies the stored function to the last
    /// argument.
    /// </summary>
    [Serializable]
    internal sealed class PairFormatSecondFunc : FSharpFunc<string, string> {
      [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
      public FSharpFunc<string, string> clo2;
      [System.Diagnostics.DebuggerNonUserCodeAttribute]
      internal PairFormatSecondFunc(FSharpFunc<string, string> clo2) {
        this.clo2 = clo2;
      }
      public override string Invoke(string arg20) {
        return clo2.Invoke(arg20);
      }
    }
    /// <summary>
    /// First stage of a curried two-string formatter. It applies the first argument and wraps the
    /// result in PairFormatSecondFunc.
    /// </summary>
    [Serializable]
    internal sealed class PairFormatFirstFunc : FSharpFunc<string, FSharpFunc<string, string>> {
      [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
      public FSharpFunc<string, FSharpFunc<string, string>> clo1;
      [System.Diagnostics.DebuggerNonUserCodeAttribute]
      internal PairFormatFirstFunc(FSharpFunc<string, FSharpFunc<string, string>> clo1) {
        this.clo1 = clo1;
      }
      public override FSharpFunc<string, string> Invoke(string arg10) {
        FSharpFunc<string, string> clo2 = clo1.Invoke(arg10);
        return new UtilitiesV1.PairFormatSecondFunc(clo2);
      }
    }
    /// <summary>
    /// Last stage of a curried three-string formatter. It produces the final string.
    /// </summary>
    [Serializable]
    internal sealed class TripleFormatThirdFunc : FSharpFunc<string, string> {
      [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
      public FSharpFunc<string, string> clo3;
      [System.Diagnostics.DebuggerNonUserCodeAttribute]
      internal TripleFormatThirdFunc(FSharpFunc<string, string> clo3) {
        this.clo3 = clo3;
      }
      public override string Invoke(string arg30) {
        return clo3.Invoke(arg30);
      }
    }
    /// <summary>
    /// Middle stage of a curried three-string formatter. It applies the second argument and wraps
    /// the result in TripleFormatThirdFunc.
    /// </summary>
    [Serializable]
    internal sealed class TripleFormatSecondFunc : FSharpFunc<string, FSharpFunc<string, string>> {
      [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
      public FSharpFunc<string, FSharpFunc<string, string>> clo2;
      [System.Diagnostics.DebuggerNonUserCodeAttribute]
      internal TripleFormatSecondFunc(FSharpFunc<string, FSharpFunc<string, string>> clo2) {
        this.clo2 = clo2;
      }
      public override FSharpFunc<string, string> Invoke(string arg20) {
        FSharpFunc<string, string> clo3 = clo2.Invoke(arg20);
        return new UtilitiesV1.TripleFormatThirdFunc(clo3);
      }
    }
    /// <summary>
    /// First stage of a curried three-string formatter. Applying three strings in turn passes
    /// through TripleFormatSecondFunc and TripleFormatThirdFunc to the formatted text.
    /// </summary>
    [Serializable]
    internal sealed class TripleFormatFirstFunc : FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> {
      [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
      public FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> clo1;
      [System.Diagnostics.DebuggerNonUserCodeAttribute]
      internal TripleFormatFirstFunc(FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> clo1) {
        this.clo1 = clo1;
      }
      public override FSharpFunc<string, FSharpFunc<string, string>> Invoke(string arg10) {
        FSharpFunc<string, FSharpFunc<string, string>> clo2 = clo1.Invoke(arg10);
        return new UtilitiesV1.TripleFormatSecondFunc(clo2);
      }
    }
    /// <summary>
    /// Second stage of another curried two-string formatter, with the same shape as
    /// PairFormatSecondFunc.
    /// </summary>
    [Serializable]
    internal sealed class OtherPairFormatSecondFunc : FSharpFunc<string, string> {
      [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
      public FSharpFunc<string, string> clo2;
      [System.Diagnostics.DebuggerNonUserCodeAttribute]
      internal OtherPairFormatSecondFunc(FSharpFunc<string, string> clo2) {
        this.clo2 = clo2;
      }
      public override string Invoke(string arg20) {
        return clo2.Invoke(arg20);
      }
    }
    /// <summary>
    /// First stage of another curried two-string formatter. It fills the first argument and wraps
    /// the result in OtherPairFormatSecondFunc.
    /// </summary>
    [Serializable]
    internal sealed class OtherPairFormatFirstFunc : FSharpFunc<string, FSharpFunc<string, string>> {
      [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
      public FSharpFunc<string, FSharpFunc<string, string>> clo1;
      [System.Diagnostics.DebuggerNonUserCodeAttribute]
      internal OtherPairFormatFirstFunc(FSharpFunc<string, FSharpFunc<string, string>> clo1) {
        this.clo1 = clo1;
      }
      public override FSharpFunc<string, string> Invoke(string arg10) {
        FSharpFunc<string, string> clo2 = clo1.Invoke(arg10);
        return new UtilitiesV1.OtherPairFormatSecondFunc(clo2);
      }
    }
    [Serializable]
    internal sealed class GetTrackingAdaptersFunc : FSharpFunc<LoadParametersV1, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>> {
      [System.Diagnostics.DebuggerNonUserCodeAttribute]
      internal GetTrackingAdaptersFunc() {
      }
      /// <summary>
      /// Pulls the telemetry and logger adapters out of the load parameters as a pair, in that
      /// order.
      /// </summary>
      public override Tuple<ITelemetryAdapterV1, ILoggerAdapterV1> Invoke(LoadParametersV1 p) {
        return new Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>(p.telemetryAdapter, p.loggerAdapter);
      }
    }
    [Serializable]
    internal sealed class GetTrackingAdaptersMsgFunc : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>>, LoadParameterMsgs> {
      [System.Diagnostics.DebuggerNonUserCodeAttribute]
      internal GetTrackingAdaptersMsgFunc() {
      }
      /// <summary>
      /// Wraps the reply channel in a GetAdapters message so the parameter state can answer with
      /// its current load parameters, if any.
      /// </summary>
      public override LoadParameterMsgs Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>> rc) {
        return LoadParameterMsgs.NewGetAdapters(rc);
      }
    }
    /// <summary>
    /// Tracks an addon action using whatever adapters the parameter state currently holds. It asks
    /// again on every call, so it never keeps adapters between calls.
    /// </summary>
    [Serializable]
    internal sealed class TrackAddonActionFunc<T> : OptimizedClosures.FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>, T, Microsoft.FSharp.Core.Unit> {
      [System.Diagnostics.DebuggerNonUserCodeAttribute]
      internal TrackAddonActionFunc() {
      }
      public override Microsoft.FSharp.Core.Unit Invoke(Utilities.AddonActionStrings action, FSharpOption<string> details, FSharpOption<FSharpMap<string, string>> metaData, T addon) {
        // The message is posted and answered first. A None reply maps to None and Iterate then
        // does nothing, so the action is dropped silently when no load parameters are set.
        // Some(parameters) becomes an adapter pair passed to TrackActionWithAdapters with the
        // action, details, metadata and addon.
        OptionModule.Iterate<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>(
          new UtilitiesV1.TrackActionWithAdapters<T>(action, details, metaData, addon), 
          OptionModule.Map<LoadParametersV1, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>(
            new UtilitiesV1.GetTrackingAdaptersFunc(), 
            ParameterStateV1.PostAndReply<FSharpOption<LoadParametersV1>>(
              new UtilitiesV1.GetTrackingAdaptersMsgFunc(), 
              null
            )
          )
        );
        // Unit is represented as null, so returning null signals completion.
        return null;
      }
    }
    /// <summary>
    /// Three-argument log callback that forwards to the logger adapter's Error method.
    /// </summary>
    [Serializable]
    internal sealed class LogErrorFunc : OptimizedClosures.FSharpFunc<string, int, string, Microsoft.FSharp.Core.Unit> {
      [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
      public ILoggerAdapterV1 logger;
      [System.Diagnostics.DebuggerNonUserCodeAttribute]
      internal LogErrorFunc(ILoggerAdapterV1 logger) {
        this.logger = logger;
      }
      public override Microsoft.FSharp.Core.Unit Invoke(string arg00, int arg10, string arg20) {
        // The two strings and the int are passed through in the same order they were received.
        logger.Error(arg00, arg10, arg20);
        return null;
      }
    }
    /// <summary>
    /// Three-argument log callback that forwards to the logger adapter's Warn method, with the same
    /// argument order as LogErrorFunc.
    /// </summary>
    [Serializable]
    internal sealed class LogWarnFunc : OptimizedClosures.FSharpFunc<string, int, string, Microsoft.FSharp.Core.Unit> {
      [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
      public ILoggerAdapterV1 logger;
      [System.Diagnostics.DebuggerNonUserCodeAttribute]
      internal LogWarnFunc(ILoggerAdapterV1 logger) {
        this.logger = logger;
      }
      public override Microsoft.FSharp.Core.Unit Invoke(string arg00, int arg10, string arg20) {
        logger.Warn(arg00, arg10, arg20);
        return null;
      }
    }
    [Serializable]
    internal sealed partial class LogInfoFunc : OptimizedClosures.FSharpFunc<string, int, string, Microsoft.FSharp.Core.Unit> {
      /// <summary>
      /// Logger adapter that this info-level wrapper writes to. It is supplied at construction.
      /// </summary>
      [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
      public ILoggerAdapterV1 logger;
      [System.Diagnostics.DebuggerNonUserCodeAttribute]
      internal LogInfoFunc(ILoggerAdapterV1 logger) {
        this.logger = logger;
      }
    }
  }
}
