/*
 * Builds F# function objects, each a class that subclasses FSharpFunc, for the add-on utilities:
 * an installer download pipeline and several string-formatting helpers. DownloadInstaller is the
 * entry point. When it is invoked, it first reports the start of the download, either as a
 * telemetry action through adapters fetched from ParameterStateV1 or as an info log line. It then
 * chains a delayed StartDownload behind that report. StartDownload fetches the bytes through the
 * host's IDownloaderV1 and writes them to the destination path, and DownloadResultToBool turns the
 * outcome into true only when the write completed. The other head and tail classes curry
 * printf-style formatters one string at a time, and JoinMetaData uses them to flatten a metadata
 * map into one line.
 */
namespace Addon.Common {
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.Diagnostics;
  using System.Linq;
  using System.Net;
  using Microsoft.FSharp.Collections;
  using Microsoft.FSharp.Control;
  using Microsoft.FSharp.Core;
  public static partial class UtilitiesV1 {
    /// <summary>
    /// Wraps Utilities.StringToBool as an F# function value so it can be passed to F# higher-order
    /// functions, and returns its option result unchanged.
    /// </summary>
    [Serializable]
    internal sealed class StringToBoolClosure : FSharpFunc<string, FSharpOption<bool>> {
      [DebuggerNonUserCode]
      internal StringToBoolClosure() {
      }
      public override FSharpOption<bool> Invoke(string s) {
        return Utilities.StringToBool(s);
      }
    }
    
    /// <summary>
    /// A progress handler that does nothing, for callers that must supply a
    /// DownloadProgressChangedEventArgs callback but show no progress.
    /// </summary>
    [Serializable]
    internal sealed class IgnoreDownloadProgress : FSharpFunc<DownloadProgressChangedEventArgs, Unit> {
      [DebuggerNonUserCode]
      internal IgnoreDownloadProgress() {
      }
      public override Unit Invoke(DownloadProgressChangedEventArgs progress) {
        // F# represents the unit value as null, so this is the normal unit return and not a
        // missing result.
        return null;
      }
    }
    
    [Serializable]
    internal sealed class MetaEntryFormatTail : FSharpFunc<string, string> {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, string> format;
      [DebuggerNonUserCode]
      internal MetaEntryFormatTail(FSharpFunc<string, string> format) {
        this.format = format;
      }
      public override string Invoke(string value) {
        return this.format.Invoke(value);
      }
    }
    
    /// <summary>
    /// First stage: applying the key yields the partially applied formatter, which is wrapped in
    /// MetaEntryFormatTail so the value can follow. InvokeFast on this class falls back to one
    /// Invoke per argument, because the class is not an optimized multi-argument closure.
    /// </summary>
    [Serializable]
    internal sealed class MetaEntryFormatHead : FSharpFunc<string, FSharpFunc<string, string>> {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, FSharpFunc<string, string>> format;
      [DebuggerNonUserCode]
      internal MetaEntryFormatHead(FSharpFunc<string, FSharpFunc<string, string>> format) {
        this.format = format;
      }
      public override FSharpFunc<string, string> Invoke(string value) {
        FSharpFunc<string, string> applied = this.format.Invoke(value);
        return new UtilitiesV1.MetaEntryFormatTail(applied);
      }
    }
    
    /// <summary>
    /// Renders one map entry as "key: value"; for example, key "os" and value "win" give "os: win".
    /// </summary>
    [Serializable]
    internal sealed class FormatMetaEntry : FSharpFunc<KeyValuePair<string, string>, string> {
      [DebuggerNonUserCode]
      internal FormatMetaEntry() {
      }
      public override string Invoke(KeyValuePair<string, string> kvp) {
        // The format is rebuilt on every call, and PrintFormatToString returns a curried function
        // that takes the two %s arguments in order.
        FSharpFunc<string, FSharpFunc<string, string>> format = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"));
        return FSharpFunc<string, string>.InvokeFast<string>(new UtilitiesV1.MetaEntryFormatHead(format), kvp.Key, kvp.Value);
      }
    }
    
    /// <summary>
    /// Flattens metadata into a single string of entries separated by ";". An F# Map enumerates in
    /// key order, so {os=win; arch=x64} gives "arch: x64;os: win", and an empty map gives an empty
    /// string.
    /// </summary>
    [Serializable]
    internal sealed class JoinMetaData : FSharpFunc<FSharpMap<string, string>, string> {
      [DebuggerNonUserCode]
      internal JoinMetaData() {
      }
      public override string Invoke(FSharpMap<string, string> meta) {
        return string.Join(";", SeqModule.Map<KeyValuePair<string, string>, string>(new UtilitiesV1.FormatMetaEntry(), (IEnumerable<KeyValuePair<string, string>>) meta));
      }
    }
    
    [Serializable]
    internal sealed class TripleFormatTail : FSharpFunc<string, string> {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, string> format;
      [DebuggerNonUserCode]
      internal TripleFormatTail(FSharpFunc<string, string> format) {
        this.format = format;
      }
      public override string Invoke(string value) {
        return this.format.Invoke(value);
      }
    }
    
    /// <summary>
    /// Middle stage: it applies the second string and wraps what remains in TripleFormatTail so the
    /// third string can follow.
    /// </summary>
    [Serializable]
    internal sealed class TripleFormatMiddle : FSharpFunc<string, FSharpFunc<string, string>> {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, FSharpFunc<string, string>> format;
      [DebuggerNonUserCode]
      internal TripleFormatMiddle(FSharpFunc<string, FSharpFunc<string, string>> format) {
        this.format = format;
      }
      public override FSharpFunc<string, string> Invoke(string value) {
        FSharpFunc<string, string> applied = this.format.Invoke(value);
        return new UtilitiesV1.TripleFormatTail(applied);
      }
    }
    
    [Serializable]
    internal sealed class TripleFormatHead : FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> format;
      [DebuggerNonUserCode]
      internal TripleFormatHead(FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> format) {
        this.format = format;
      }
      public override FSharpFunc<string, FSharpFunc<string, string>> Invoke(string value) {
        FSharpFunc<string, FSharpFunc<string, string>> applied = this.format.Invoke(value);
        return new UtilitiesV1.TripleFormatMiddle(applied);
      }
    }
    
    /// <summary>
    /// Second stage of a curried two-string formatter, with the same shape as MetaEntryFormatTail.
    /// </summary>
    [Serializable]
    internal sealed class PairFormatTail : FSharpFunc<string, string> {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, string> format;
      [DebuggerNonUserCode]
      internal PairFormatTail(FSharpFunc<string, string> format) {
        this.format = format;
      }
      public override string Invoke(string value) {
        return this.format.Invoke(value);
      }
    }
    
    [Serializable]
    internal sealed class PairFormatHead : FSharpFunc<string, FSharpFunc<string, string>> {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, FSharpFunc<string, string>> format;
      [DebuggerNonUserCode]
      internal PairFormatHead(FSharpFunc<string, FSharpFunc<string, string>> format) {
        this.format = format;
      }
      public override FSharpFunc<string, string> Invoke(string value) {
        FSharpFunc<string, string> applied = this.format.Invoke(value);
        return new UtilitiesV1.PairFormatTail(applied);
      }
    }
    
    /// <summary>
    /// A deferred telemetry report for a download start. Its captured values are fixed at
    /// construction, and the (telemetry, logger) pair arrives only when Option.iter finds load
    /// parameters.
    /// </summary>
    [Serializable]
    internal sealed class TrackDownloadStartAction<T> : FSharpFunc<Tuple<AddOn.Interfaces.V1.ITelemetryAdapterV1, AddOn.Interfaces.V1.ILoggerAdapterV1>, Unit> {
      public T addon;
      public string installerUrl;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public Utilities.AddonActionStrings action;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpOption<string> details;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpOption<FSharpMap<string, string>> metaData;
      [DebuggerNonUserCode]
      internal TrackDownloadStartAction(T addon, string installerUrl, Utilities.AddonActionStrings action, FSharpOption<string> details, FSharpOption<FSharpMap<string, string>> metaData) {
        this.addon = addon;
        this.installerUrl = installerUrl;
        this.action = action;
        this.details = details;
        this.metaData = metaData;
      }
      public override Unit Invoke(Tuple<AddOn.Interfaces.V1.ITelemetryAdapterV1, AddOn.Interfaces.V1.ILoggerAdapterV1> tupledArg) {
        // Builds a fresh TrackActionEvent from the captured addon, action, details and metadata,
        // hands it the adapter tuple, and returns its result as is.
        return new TrackActionEvent<T>(addon, action, details, metaData).Invoke(tupledArg);
      }
    }
    
    /// <summary>
    /// Second stage of the formatter for the download log line: it supplies the URL part.
    /// </summary>
    [Serializable]
    internal sealed class DownloadLogFormatTail : FSharpFunc<string, string> {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, string> format;
      [DebuggerNonUserCode]
      internal DownloadLogFormatTail(FSharpFunc<string, string> format) {
        this.format = format;
      }
      public override string Invoke(string value) {
        return this.format.Invoke(value);
      }
    }
    
    [Serializable]
    internal sealed class DownloadLogFormatHead : FSharpFunc<string, FSharpFunc<string, string>> {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, FSharpFunc<string, string>> format;
      [DebuggerNonUserCode]
      internal DownloadLogFormatHead(FSharpFunc<string, FSharpFunc<string, string>> format) {
        this.format = format;
      }
      public override FSharpFunc<string, string> Invoke(string value) {
        FSharpFunc<string, string> applied = this.format.Invoke(value);
        return new UtilitiesV1.DownloadLogFormatTail(applied);
      }
    }
    
    /// <summary>
    /// Writes msg at info level, tagged with the add-on's id and version, once a logger is
    /// available.
    /// </summary>
    [Serializable]
    internal sealed class LogDownloadStart<T> : FSharpFunc<AddOn.Interfaces.V1.ILoggerAdapterV1, Unit> {
      public T addon;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public string msg;
      [DebuggerNonUserCode]
      internal LogDownloadStart(T addon, string msg) {
        this.addon = addon;
        this.msg = msg;
      }
      public override Unit Invoke(AddOn.Interfaces.V1.ILoggerAdapterV1 logger) {
        // Id and Version are read through dynamic binding, so T needs no common interface. If T
        // lacks either member, or Version cannot convert to int, a runtime binder exception is
        // thrown here.
        string id = ((dynamic)addon).Id;
        int version = ((dynamic)addon).Version;
        logger.Info(id, version, msg);
        return null;
      }
    }
    
    /// <summary>
    /// Reduces a download outcome to a completed async bool. Only Some with the flag false and no
    /// exception gives true. None, from a downloader that returned nothing, gives false, and so
    /// does Some((false, exception)).
    /// </summary>
    [Serializable]
    internal sealed class DownloadResultToBool : FSharpFunc<FSharpOption<Tuple<bool, Exception>>, FSharpAsync<bool>> {
      [DebuggerNonUserCode]
      internal DownloadResultToBool() {
      }
      public override FSharpAsync<bool> Invoke(FSharpOption<Tuple<bool, Exception>> result) {
        if ((object) result != null) {
          Tuple<bool, Exception> outcome = result.Value;
          if (!outcome.Item1 && outcome.Item2 == null) {
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Return<bool>(true);
          }
        }
        return ExtraTopLevelOperators.DefaultAsyncBuilder.Return<bool>(false);
      }
    }
    
    /// <summary>
    /// The download step that DownloadInstaller chains after the start report.
    /// </summary>
    [Serializable]
    internal sealed class StartDownload<T> : FSharpFunc<Unit, FSharpAsync<bool>> {
      public T addon;
      public AddOn.Interfaces.V1.IDownloaderV1 downloader;
      public string destFullPath;
      public string installerUrl;
      public FSharpFunc<DownloadProgressChangedEventArgs, Unit> downloadProgressCallback;
      [DebuggerNonUserCode]
      internal StartDownload(T addon, AddOn.Interfaces.V1.IDownloaderV1 downloader, string destFullPath, string installerUrl, FSharpFunc<DownloadProgressChangedEventArgs, Unit> downloadProgressCallback) {
        this.addon = addon;
        this.downloader = downloader;
        this.destFullPath = destFullPath;
        this.installerUrl = installerUrl;
        this.downloadProgressCallback = downloadProgressCallback;
      }
      public override FSharpAsync<bool> Invoke(Unit unitVar) {
        // The host's downloader fetches the installer and the bytes are written to destFullPath. A
        // failed download (None) or a failed write counts as not downloaded.
        FSharpOption<Tuple<bool, Exception>> result = null;
        try {
          // new Uri throws on a null or malformed URL; that exception lands in the catch block and
          // ends as false.
          FSharpOption<byte[]> bytes = downloader.DownloadByteArray(new Uri(installerUrl));
          // When the downloader returns None, result stays null, which is F#'s None, so nothing is
          // written and the final answer is false.
          if ((object) bytes != null) {
            // WriteAllBytes creates or overwrites the file. The success marker is set only after
            // the write returns, so a failed write goes to the catch block instead.
            System.IO.File.WriteAllBytes(destFullPath, bytes.Value);
            result = FSharpOption<Tuple<bool, Exception>>.Some(new Tuple<bool, Exception>(false, null));
          }
        } catch (Exception e) {
          result = FSharpOption<Tuple<bool, Exception>>.Some(new Tuple<bool, Exception>(false, e));
        }
        // All the work above runs synchronously inside Invoke, and the async returned here has
        // already completed.
        return new UtilitiesV1.DownloadResultToBool().Invoke(result);
      }
    }
    
    /// <summary>
    /// The entry closure for an installer download. It reports the start, then hands off to
    /// StartDownload with the same addon, downloader, path, URL and callback.
    /// </summary>
    [Serializable]
    internal sealed class DownloadInstaller<T> : FSharpFunc<Unit, FSharpAsync<bool>> {
      public T addon;
      public AddOn.Interfaces.V1.IDownloaderV1 downloader;
      public string destFullPath;
      public string installerUrl;
      public bool trackAction;
      public FSharpFunc<DownloadProgressChangedEventArgs, Unit> downloadProgressCallback;
      [DebuggerNonUserCode]
      internal DownloadInstaller(T addon, AddOn.Interfaces.V1.IDownloaderV1 downloader, string destFullPath, string installerUrl, bool trackAction, FSharpFunc<DownloadProgressChangedEventArgs, Unit> downloadProgressCallback) {
        this.addon = addon;
        this.downloader = downloader;
        this.destFullPath = destFullPath;
        this.installerUrl = installerUrl;
        this.trackAction = trackAction;
        this.downloadProgressCallback = downloadProgressCallback;
      }
      public override FSharpAsync<bool> Invoke(Unit unitVar) {
        FSharpAsyncBuilder builder = ExtraTopLevelOperators.DefaultAsyncBuilder;
        FSharpAsync<Unit> prelude;
        // With trackAction set, the start goes to telemetry as a DownloadStart action with the URL
        // as details; otherwise the start is only logged.
        if (this.trackAction) {
          Utilities.AddonActionStrings action = Utilities.AddonActionStrings.DownloadStart;
          FSharpOption<string> details = FSharpOption<string>.Some(this.installerUrl);
          FSharpOption<FSharpMap<string, string>> metaData = null;
          // Asks ParameterStateV1 for the current load parameters, and SelectAdapters picks out
          // the telemetry and logger pair. Iterate runs the tracking only on Some, so when no
          // parameters are available the start is skipped without an error. metaData is None here.
          OptionModule.Iterate<Tuple<AddOn.Interfaces.V1.ITelemetryAdapterV1, AddOn.Interfaces.V1.ILoggerAdapterV1>>(new UtilitiesV1.TrackDownloadStartAction<T>(this.addon, this.installerUrl, action, details, metaData), OptionModule.Map<AddOn.Interfaces.V1.LoadParametersV1, Tuple<AddOn.Interfaces.V1.ITelemetryAdapterV1, AddOn.Interfaces.V1.ILoggerAdapterV1>>(new UtilitiesV1.SelectAdapters(), ParameterStateV1.PostAndReply<FSharpOption<AddOn.Interfaces.V1.LoadParametersV1>>(new UtilitiesV1.GetAdaptersRequest(), null)));
          // The tracking above has already run at this point, so the prelude is just an empty
          // async step.
          prelude = ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
        } else {
          FSharpFunc<string, FSharpFunc<string, string>> format = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"));
          // For example, the action text "DownloadStart" and a URL u produce the message
          // "DownloadStart: u".
          string message = FSharpFunc<string, string>.InvokeFast<string>(new UtilitiesV1.DownloadLogFormatHead(format), Utilities.AddonActionStrings.DownloadStart.ToString(), this.installerUrl);
          // Uses the same lookup pattern as the telemetry branch but fetches only the logger, so
          // nothing is logged when no parameters are loaded.
          OptionModule.Iterate<AddOn.Interfaces.V1.ILoggerAdapterV1>(new UtilitiesV1.LogDownloadStart<T>(this.addon, message), OptionModule.Map<AddOn.Interfaces.V1.LoadParametersV1, AddOn.Interfaces.V1.ILoggerAdapterV1>(new UtilitiesV1.SelectLogger(), ParameterStateV1.PostAndReply<FSharpOption<AddOn.Interfaces.V1.LoadParametersV1>>(new UtilitiesV1.GetLoggerRequest(), null)));
          prelude = ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
        }
        // Combine runs the prelude and then the download. Because of Delay, StartDownload.Invoke
        // executes only when the returned async is run, not when this method returns.
        return builder.Combine<bool>(prelude, ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<bool>(new UtilitiesV1.StartDownload<T>(this.addon, this.downloader, this.destFullPath, this.installerUrl, this.downloadProgressCallback)));
      }
    }
    
    [Serializable]
    internal sealed class KeyValueFormatTail : FSharpFunc<string, string> {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, string> format;
      [DebuggerNonUserCode]
      internal KeyValueFormatTail(FSharpFunc<string, string> format) {
        this.format = format;
      }
      public override string Invoke(string value) {
        return this.format.Invoke(value);
      }
    }
    
    /// <summary>
    /// First stage: it applies the key and wraps the remaining function in KeyValueFormatTail.
    /// </summary>
    [Serializable]
    internal sealed class KeyValueFormatHead : FSharpFunc<string, FSharpFunc<string, string>> {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, FSharpFunc<string, string>> format;
      [DebuggerNonUserCode]
      internal KeyValueFormatHead(FSharpFunc<string, FSharpFunc<string, string>> format) {
        this.format = format;
      }
      public override FSharpFunc<string, string> Invoke(string value) {
        FSharpFunc<string, string> applied = this.format.Invoke(value);
        return new UtilitiesV1.KeyValueFormatTail(applied);
      }
    }
    
    /// <summary>
    /// Formats a key-value pair as "key: value" in the same way as FormatMetaEntry; for example,
    /// key "a" and value "1" give "a: 1".
    /// </summary>
    [Serializable]
    internal sealed class FormatKeyValue : FSharpFunc<KeyValuePair<string, string>, string> {
      [DebuggerNonUserCode]
      internal FormatKeyValue() {
      }
      public override string Invoke(KeyValuePair<string, string> kvp) {
        FSharpFunc<string, FSharpFunc<string, string>> format = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"));
        return FSharpFunc<string, string>.InvokeFast<string>(new UtilitiesV1.KeyValueFormatHead(format), kvp.Key, kvp.Value);
      }
    }
  }
}
