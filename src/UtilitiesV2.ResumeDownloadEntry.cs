/*
 * Decides whether a resumable download needs to run, and supplies small curried helpers for
 * formatting, telemetry and logging. ResumeDownloadCheck logs the request URL and compares the
 * size recorded in the app-state store with the size of the destination file. It then either
 * returns an early success or hands both sizes to CheckDownloadAllowed through an either-style
 * Bind. TrackAction asks the ParameterStateV2 agent for the current load parameters, picks the
 * telemetry and logger adapters from them, and sends the action only when parameters exist. The
 * Format classes split a printf formatter into one-argument steps, JoinMetaData uses
 * FormatMetaEntry to render a map, and the log writers and DownloadManifestLogToAdapter route a
 * message to a logger adapter.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

namespace Addon.Common {
public static partial class UtilitiesV2 {
  /// <summary>
  /// Entry step of a resumable download, run by invoking it with unit. Every field is set once in
  /// the constructor and only read by Invoke. writeHelper, tryDeleteBaseDir, verifyFile and
  /// requestHeader are not called here; they are passed unchanged to CheckDownloadAllowed so the
  /// later steps use the same helpers.
  /// </summary>
  [Serializable]
  internal sealed class ResumeDownloadCheck<T> : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>> {
    public T addon;
    public AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate;
    public Utilities.ResumeDownloaderResources downloaderResources;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public FSharpTypeFunc writeHelper;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public FSharpTypeFunc tryDeleteBaseDir;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public FSharpTypeFunc verifyFile;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public FSharpTypeFunc requestHeader;
    [DebuggerNonUserCode()]
    internal ResumeDownloadCheck(T addon, AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, FSharpTypeFunc requestHeader) {
      this.addon = addon;
      this.appstate = appstate;
      this.downloaderResources = downloaderResources;
      this.logFunction = logFunction;
      this.logAndTrack = logAndTrack;
      this.writeHelper = writeHelper;
      this.tryDeleteBaseDir = tryDeleteBaseDir;
      this.verifyFile = verifyFile;
      this.requestHeader = requestHeader;
    }
    /// <summary>
    /// Returns Choice2Of2 EarlySuccess when the destination file already has the recorded size,
    /// otherwise whatever CheckDownloadAllowed produces.
    /// </summary>
    public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(Unit unitVar) {
      // Logged at Info before any check, so every call leaves a URL entry, including calls that
      // end in early success.
      FSharpFunc<T, Utilities.LogLevel>.InvokeFast(logFunction, addon, Utilities.LogLevel.Info, ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<string, string>, Unit, string, string, string>("DownloadWithResumed called with url: %s")).Invoke(downloaderResources.RequestUrl.ToString()));
      // This is None when the store holds no entry under contentLengthKey, and then the download always
      // proceeds.
      FSharpOption<string> storedSize = appstate.RequestEntry(downloaderResources.ContentLengthKey);
      // Stays None when the file is missing or is zero bytes long.
      FSharpOption<long> sizeOnDisk;
      if (System.IO.File.Exists(downloaderResources.DestPath)) {
        long length = new System.IO.FileInfo(downloaderResources.DestPath).Length;
        FSharpOption<long> found;
        // A zero-length file counts as missing. An empty file left by a failed start therefore
        // never matches a stored size of "0" and is never taken as complete.
        if (length == 0L) {
          found = null;
        } else {
          found = FSharpOption<long>.Some(length);
        }
        sizeOnDisk = found;
      } else {
        sizeOnDisk = null;
      }
      FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> check;
      // Example: a stored "1048576" and a 1,048,576-byte file give an early success, while a
      // 524,288-byte file gives Choice1Of2 and the download goes on. ParseInt64 runs only when
      // both options are Some, because && short-circuits. A stored value that is not an integer
      // makes ParseInt64 throw, and nothing here catches it.
      if ((object)storedSize != null && (object)sizeOnDisk != null && LanguagePrimitives.ParseInt64(storedSize.Value) == sizeOnDisk.Value) {
        // Records a Verification action with detail "file_on_disk", no metadata, at Info level.
        FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast(logAndTrack, Utilities.AddonActionStrings.Verification, FSharpOption<string>.Some("file_on_disk"), null, Utilities.LogLevel.Info);
        // EarlySuccess carries unit (null). Choice2Of2 marks the chain as finished with success.
        check = FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>.NewChoice2Of2(Utilities.ChoiceOverload<Unit>.NewEarlySuccess(null));
      } else {
        // Choice1Of2 with unit means "keep going", which lets Bind run the next step.
        check = FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>.NewChoice1Of2(null);
      }
      // Bind runs CheckDownloadAllowed only on Choice1Of2, so the early success above bypasses it.
      // Both sizes read here are handed on, so it works from the same snapshot instead of reading
      // disk and store again.
      return Utilities.either.Bind<Unit, Utilities.ChoiceOverload<Unit>, Unit>(check, new UtilitiesV2.CheckDownloadAllowed(appstate, downloaderResources, logAndTrack, writeHelper, tryDeleteBaseDir, verifyFile, requestHeader, storedSize, sizeOnDisk));
    }
  }
  /// <summary>
  /// Final step of the curried "%s: %s" formatter. It gives the value to a formatter that already
  /// holds the key and returns the finished string.
  /// </summary>
  [Serializable]
  internal sealed class FormatKeyValueTail : FSharpFunc<string, string> {
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public FSharpFunc<string, string> next;
    [DebuggerNonUserCode()]
    internal FormatKeyValueTail(FSharpFunc<string, string> next) {
      this.next = next;
    }
    public override string Invoke(string value) {
      return next.Invoke(value);
    }
  }
  /// <summary>
  /// First step of the "%s: %s" formatter. It applies the key, then wraps the remaining
  /// one-argument function in FormatKeyValueTail so the value can be supplied next.
  /// </summary>
  [Serializable]
  internal sealed class FormatKeyValueHead : FSharpFunc<string, FSharpFunc<string, string>> {
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public FSharpFunc<string, FSharpFunc<string, string>> next;
    [DebuggerNonUserCode()]
    internal FormatKeyValueHead(FSharpFunc<string, FSharpFunc<string, string>> next) {
      this.next = next;
    }
    public override FSharpFunc<string, string> Invoke(string value) {
      FSharpFunc<string, string> rest = next.Invoke(value);
      return new UtilitiesV2.FormatKeyValueTail(rest);
    }
  }
  /// <summary>
  /// Renders one map entry as "key: value". For key "size" and value "10" the result is "size: 10".
  /// </summary>
  [Serializable]
  internal sealed class FormatMetaEntry : FSharpFunc<KeyValuePair<string, string>, string> {
    [DebuggerNonUserCode()]
    internal FormatMetaEntry() {
    }
    public override string Invoke(KeyValuePair<string, string> kvp) {
      // A new formatter is built on every call, so one instance can be shared freely.
      FSharpFunc<string, FSharpFunc<string, string>> format = ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"));
      return FSharpFunc<string, string>.InvokeFast(new UtilitiesV2.FormatKeyValueHead(format), kvp.Key, kvp.Value);
    }
  }
  /// <summary>
  /// Renders a whole metadata map as one string, with each entry formatted by FormatMetaEntry and
  /// the entries separated by ";".
  /// </summary>
  [Serializable]
  internal sealed class JoinMetaData : FSharpFunc<FSharpMap<string, string>, string> {
    [DebuggerNonUserCode()]
    internal JoinMetaData() {
    }
    public override string Invoke(FSharpMap<string, string> meta) {
      // FSharpMap enumerates in key order, so {"b"->"2"; "a"->"1"} gives "a: 1;b: 2". An empty map
      // gives an empty string. Separators inside keys or values are not escaped.
      return string.Join(";", SeqModule.Map<KeyValuePair<string, string>, string>(new UtilitiesV2.FormatMetaEntry() as FSharpFunc<KeyValuePair<string, string>, string>, meta as IEnumerable<KeyValuePair<string, string>>));
    }
  }
  /// <summary>
  /// Second step of a two-argument string formatter. It applies the last argument and returns the
  /// result.
  /// </summary>
  [Serializable]
  internal sealed class FormatTwoArgsTail : FSharpFunc<string, string> {
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public FSharpFunc<string, string> next;
    [DebuggerNonUserCode()]
    internal FormatTwoArgsTail(FSharpFunc<string, string> next) {
      this.next = next;
    }
    public override string Invoke(string value) {
      return next.Invoke(value);
    }
  }
  /// <summary>
  /// First step of a two-argument string formatter. It applies the first argument and hands the
  /// rest to FormatTwoArgsTail.
  /// </summary>
  [Serializable]
  internal sealed class FormatTwoArgsHead : FSharpFunc<string, FSharpFunc<string, string>> {
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public FSharpFunc<string, FSharpFunc<string, string>> next;
    [DebuggerNonUserCode()]
    internal FormatTwoArgsHead(FSharpFunc<string, FSharpFunc<string, string>> next) {
      this.next = next;
    }
    public override FSharpFunc<string, string> Invoke(string value) {
      FSharpFunc<string, string> rest = next.Invoke(value);
      return new UtilitiesV2.FormatTwoArgsTail(rest);
    }
  }
  /// <summary>
  /// Last of three steps. It applies the third string argument and returns the formatted text.
  /// </summary>
  [Serializable]
  internal sealed class FormatThreeArgsTail : FSharpFunc<string, string> {
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public FSharpFunc<string, string> next;
    [DebuggerNonUserCode()]
    internal FormatThreeArgsTail(FSharpFunc<string, string> next) {
      this.next = next;
    }
    public override string Invoke(string value) {
      return next.Invoke(value);
    }
  }
  /// <summary>
  /// Middle of three steps. It applies the second argument and wraps the remainder in
  /// FormatThreeArgsTail.
  /// </summary>
  [Serializable]
  internal sealed class FormatThreeArgsMiddle : FSharpFunc<string, FSharpFunc<string, string>> {
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public FSharpFunc<string, FSharpFunc<string, string>> next;
    [DebuggerNonUserCode()]
    internal FormatThreeArgsMiddle(FSharpFunc<string, FSharpFunc<string, string>> next) {
      this.next = next;
    }
    public override FSharpFunc<string, string> Invoke(string value) {
      FSharpFunc<string, string> rest = next.Invoke(value);
      return new UtilitiesV2.FormatThreeArgsTail(rest);
    }
  }
  /// <summary>
  /// First of three steps. It applies the first argument and wraps the remainder in
  /// FormatThreeArgsMiddle, so the three strings are supplied one call at a time in order.
  /// </summary>
  [Serializable]
  internal sealed class FormatThreeArgsHead : FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> {
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> next;
    [DebuggerNonUserCode()]
    internal FormatThreeArgsHead(FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> next) {
      this.next = next;
    }
    public override FSharpFunc<string, FSharpFunc<string, string>> Invoke(string value) {
      FSharpFunc<string, FSharpFunc<string, string>> rest = next.Invoke(value);
      return new UtilitiesV2.FormatThreeArgsMiddle(rest);
    }
  }
  /// <summary>
  /// Second step of a two-string pair formatter. It applies the second value and returns the text.
  /// </summary>
  [Serializable]
  internal sealed class FormatPairTail : FSharpFunc<string, string> {
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public FSharpFunc<string, string> next;
    [DebuggerNonUserCode()]
    internal FormatPairTail(FSharpFunc<string, string> next) {
      this.next = next;
    }
    public override string Invoke(string value) {
      return next.Invoke(value);
    }
  }
  /// <summary>
  /// First step of a two-string pair formatter. It applies the first value and returns a
  /// FormatPairTail for the second.
  /// </summary>
  [Serializable]
  internal sealed class FormatPairHead : FSharpFunc<string, FSharpFunc<string, string>> {
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public FSharpFunc<string, FSharpFunc<string, string>> next;
    [DebuggerNonUserCode()]
    internal FormatPairHead(FSharpFunc<string, FSharpFunc<string, string>> next) {
      this.next = next;
    }
    public override FSharpFunc<string, string> Invoke(string value) {
      FSharpFunc<string, string> rest = next.Invoke(value);
      return new UtilitiesV2.FormatPairTail(rest);
    }
  }
  [Serializable]
  internal sealed partial class TrackWithAdapters<T> : FSharpFunc<Tuple<AddOn.Interfaces.V1.ITelemetryAdapterV1, AddOn.Interfaces.V1.ILoggerAdapterV1>, Unit> {
    /// <summary>
    /// Holds TrackAction's arguments until the adapters are known, then sends them.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public Utilities.AddonActionStrings action;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public FSharpOption<string> details;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public FSharpOption<FSharpMap<string, string>> metaData;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public T addon;
    [DebuggerNonUserCode()]
    internal TrackWithAdapters(Utilities.AddonActionStrings action, FSharpOption<string> details, FSharpOption<FSharpMap<string, string>> metaData, T addon) {
      this.action = action;
      this.details = details;
      this.metaData = metaData;
      this.addon = addon;
    }
    /// <summary>
    /// Builds a fresh TelemetryAction from the captured values on each call and passes it the
    /// telemetry and logger adapter pair.
    /// </summary>
    public override Unit Invoke(Tuple<AddOn.Interfaces.V1.ITelemetryAdapterV1, AddOn.Interfaces.V1.ILoggerAdapterV1> tupledArg) {
      return new UtilitiesV2.TelemetryAction<T>(action, details, metaData, addon).Invoke(tupledArg);
    }
  }
  /// <summary>
  /// Wraps the reply channel in a GetAdapters message, so the ParameterStateV2 agent can answer
  /// with the current load parameters, or None.
  /// </summary>
  [Serializable]
  internal sealed class RequestAdapters : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<Addon.Interfaces.V2.LoadParametersV2>>, UtilitiesV2.LoadParameterMsgsV2> {
    [DebuggerNonUserCode()]
    internal RequestAdapters() {
    }
    public override UtilitiesV2.LoadParameterMsgsV2 Invoke(FSharpAsyncReplyChannel<FSharpOption<Addon.Interfaces.V2.LoadParametersV2>> rc) {
      return UtilitiesV2.LoadParameterMsgsV2.NewGetAdapters(rc);
    }
  }
  [Serializable]
  internal sealed class TrackAction<T> : OptimizedClosures.FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>, T, Unit> {
    [DebuggerNonUserCode()]
    internal TrackAction() {
    }
    /// <summary>
    /// PostAndReply is given no timeout, so it blocks until the agent replies. When the reply is
    /// None, Option.map and Option.iter do nothing, so nothing is tracked and no error is raised.
    /// When it is Some, SelectAdapters picks the adapter pair and TrackWithAdapters sends the
    /// action.
    /// </summary>
    public override Unit Invoke(Utilities.AddonActionStrings action, FSharpOption<string> details, FSharpOption<FSharpMap<string, string>> metaData, T addon) {
      OptionModule.Iterate<Tuple<AddOn.Interfaces.V1.ITelemetryAdapterV1, AddOn.Interfaces.V1.ILoggerAdapterV1>>(new UtilitiesV2.TrackWithAdapters<T>(action, details, metaData, addon) as FSharpFunc<Tuple<AddOn.Interfaces.V1.ITelemetryAdapterV1, AddOn.Interfaces.V1.ILoggerAdapterV1>, Unit>, OptionModule.Map<Addon.Interfaces.V2.LoadParametersV2, Tuple<AddOn.Interfaces.V1.ITelemetryAdapterV1, AddOn.Interfaces.V1.ILoggerAdapterV1>>(new UtilitiesV2.SelectAdapters() as FSharpFunc<Addon.Interfaces.V2.LoadParametersV2, Tuple<AddOn.Interfaces.V1.ITelemetryAdapterV1, AddOn.Interfaces.V1.ILoggerAdapterV1>>, UtilitiesV2.ParameterStateV2.PostAndReply<FSharpOption<Addon.Interfaces.V2.LoadParametersV2>>(new UtilitiesV2.RequestAdapters() as FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<Addon.Interfaces.V2.LoadParametersV2>>, UtilitiesV2.LoadParameterMsgsV2>, null)));
      return null;
    }
  }
  /// <summary>
  /// Passes its three arguments unchanged, in the same order, to the logger's Error method. The
  /// Warn, Info and Debug writers below follow the same pattern with their own level.
  /// </summary>
  [Serializable]
  internal sealed class ErrorLogWriter : OptimizedClosures.FSharpFunc<string, int, string, Unit> {
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public AddOn.Interfaces.V1.ILoggerAdapterV1 logger;
    [DebuggerNonUserCode()]
    internal ErrorLogWriter(AddOn.Interfaces.V1.ILoggerAdapterV1 logger) {
      this.logger = logger;
    }
    public override Unit Invoke(string first, int second, string third) {
      logger.Error(first, second, third);
      return null;
    }
  }
  /// <summary>
  /// Same forwarding as ErrorLogWriter, but it calls logger.Warn.
  /// </summary>
  [Serializable]
  internal sealed class WarnLogWriter : OptimizedClosures.FSharpFunc<string, int, string, Unit> {
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public AddOn.Interfaces.V1.ILoggerAdapterV1 logger;
    [DebuggerNonUserCode()]
    internal WarnLogWriter(AddOn.Interfaces.V1.ILoggerAdapterV1 logger) {
      this.logger = logger;
    }
    public override Unit Invoke(string first, int second, string third) {
      logger.Warn(first, second, third);
      return null;
    }
  }
  /// <summary>
  /// Same forwarding as ErrorLogWriter, but it calls logger.Info.
  /// </summary>
  [Serializable]
  internal sealed class InfoLogWriter : OptimizedClosures.FSharpFunc<string, int, string, Unit> {
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public AddOn.Interfaces.V1.ILoggerAdapterV1 logger;
    [DebuggerNonUserCode()]
    internal InfoLogWriter(AddOn.Interfaces.V1.ILoggerAdapterV1 logger) {
      this.logger = logger;
    }
    public override Unit Invoke(string first, int second, string third) {
      logger.Info(first, second, third);
      return null;
    }
  }
  /// <summary>
  /// Same forwarding as ErrorLogWriter, but it calls logger.Debug.
  /// </summary>
  [Serializable]
  internal sealed class DebugLogWriter : OptimizedClosures.FSharpFunc<string, int, string, Unit> {
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public AddOn.Interfaces.V1.ILoggerAdapterV1 logger;
    [DebuggerNonUserCode()]
    internal DebugLogWriter(AddOn.Interfaces.V1.ILoggerAdapterV1 logger) {
      this.logger = logger;
    }
    public override Unit Invoke(string first, int second, string third) {
      logger.Debug(first, second, third);
      return null;
    }
  }
  [Serializable]
  internal sealed partial class DownloadManifestLogToAdapter<T> : FSharpFunc<AddOn.Interfaces.V1.ILoggerAdapterV1, Unit> {
    /// <summary>
    /// Captures addon, level and msg for a later call with a logger.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public T addon;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public Utilities.LogLevel level;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public string msg;
    [DebuggerNonUserCode()]
    internal DownloadManifestLogToAdapter(T addon, Utilities.LogLevel level, string msg) {
      this.addon = addon;
      this.level = level;
      this.msg = msg;
    }
    /// <summary>
    /// Creates a new LogMessage from the captured addon, level and message each time a logger is
    /// supplied, so the same instance can be applied to several loggers.
    /// </summary>
    public override Unit Invoke(AddOn.Interfaces.V1.ILoggerAdapterV1 logger) {
      return new UtilitiesV2.LogMessage<T>(addon, level, msg).Invoke(logger);
    }
  }
}
}
