/*
 * Routes an add-on's log messages and action records. LogToAdapters asks ParameterStateV3 for the
 * current load parameters with a GetAdapters message and takes the logger adapter out of them with
 * SelectLoggerAdapter. Only when an adapter is present does LogWithAdapter read the add-on's Id
 * and Version and pass them to a per-level call object. LogOrTrack sends an action either to
 * telemetry or, formatted as "action: description", to that log path. The sequence classes yield
 * metadata pairs such as request_guid and size, and the small closures build HTTP clients, parse
 * integers and turn a download status into an Action message.
 */
namespace Addon.Common {
  using AddOn.Interfaces.V1;
  using Addon.Interfaces.V3;
  using Microsoft.FSharp.Collections;
  using Microsoft.FSharp.Control;
  using Microsoft.FSharp.Core;
  using Microsoft.FSharp.Core.CompilerServices;
  using System;
  using System.Collections.Generic;
  using System.Diagnostics;
  using System.Globalization;
  using System.Net;
  using System.Net.Http;
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;

  public static partial class UtilitiesV3 {
    internal sealed partial class LogWarnCall : OptimizedClosures.FSharpFunc<string, int, string, Unit> {
      /// <summary>
      /// Captures the adapter that Invoke forwards to.
      /// </summary>
      [DebuggerNonUserCode]
      internal LogWarnCall(ILoggerAdapterV1 logger) {
        this.logger = logger;
      }

      /// <summary>
      /// Forwards to the logger's Warn severity. Its siblings LogInfoCall and LogDebugCall do the same for Info and
      /// Debug, with the same three arguments.
      /// </summary>
      public override Unit Invoke(string arg00, int arg10, string arg20) {
        logger.Warn(arg00, arg10, arg20);
        // F# represents the Unit result as null, so returning null is the normal completion.
        return null;
      }
    }
    /// <summary>
    /// Closure over one adapter that sends (id, version, message) to its Info method; the
    /// OptimizedClosures base lets LogWithAdapter pass all three arguments in one Invoke instead of
    /// applying them one at a time.
    /// </summary>
    [Serializable]
    internal sealed class LogInfoCall : OptimizedClosures.FSharpFunc<string, int, string, Unit> {
      /// <summary>
      /// Set by the constructor and read on every Invoke.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public ILoggerAdapterV1 logger;

      [DebuggerNonUserCode]
      internal LogInfoCall(ILoggerAdapterV1 logger) {
        this.logger = logger;
      }

      public override Unit Invoke(string arg00, int arg10, string arg20) {
        logger.Info(arg00, arg10, arg20);
        return null;
      }
    }
    /// <summary>
    /// Same shape as LogInfoCall, but routed to the adapter's Debug method.
    /// </summary>
    [Serializable]
    internal sealed class LogDebugCall : OptimizedClosures.FSharpFunc<string, int, string, Unit> {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public ILoggerAdapterV1 logger;

      [DebuggerNonUserCode]
      internal LogDebugCall(ILoggerAdapterV1 logger) {
        this.logger = logger;
      }

      public override Unit Invoke(string arg00, int arg10, string arg20) {
        logger.Debug(arg00, arg10, arg20);
        return null;
      }
    }
    /// <summary>
    /// Captures one log request (add-on, level, text) so that it can later be applied to whichever
    /// adapter the option yields; LogToAdapters builds one per message.
    /// </summary>
    [Serializable]
    internal sealed class LogWithAdapter<T> : FSharpFunc<ILoggerAdapterV1, Unit> {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public T addon;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public Utilities.LogLevel level;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public string msg;

      [DebuggerNonUserCode]
      internal LogWithAdapter(T addon, Utilities.LogLevel level, string msg) {
        this.addon = addon;
        this.level = level;
        this.msg = msg;
      }

      /// <summary>
      /// Logs msg at its level through the given adapter, under the add-on's Id and Version.
      /// </summary>
      public override Unit Invoke(ILoggerAdapterV1 logger) {
        // T carries Id and Version as properties the F# code read through a member constraint.
        string id = ((dynamic)addon).Id;
        // Both reads are late-bound, so a T without a readable Id string or a Version convertible
        // to int fails at run time rather than at compile time.
        int version = ((dynamic)addon).Version;
        OptimizedClosures.FSharpFunc<string, int, string, Unit> log;
        // Checked in the order Error, Warn, Info; any other level falls through to Debug. For
        // example, a Warn level builds a LogWarnCall, and the adapter's Warn receives (Id,
        // Version, msg).
        if (level.IsError) {
          log = new LogErrorCall(logger);
        }
        else if (level.IsWarn) {
          log = new LogWarnCall(logger);
        }
        else if (level.IsInfo) {
          log = new LogInfoCall(logger);
        }
        else {
          log = new LogDebugCall(logger);
        }
        // A fresh call object is built for every message, and its Unit result is returned
        // unchanged.
        return log.Invoke(id, version, msg);
      }
    }
    /// <summary>
    /// Projection used with Option.Map, so a None reply stays None and no adapter is touched.
    /// </summary>
    [Serializable]
    internal sealed class SelectLoggerAdapter : FSharpFunc<LoadParametersV3, ILoggerAdapterV1> {
      [DebuggerNonUserCode]
      internal SelectLoggerAdapter() {
      }

      public override ILoggerAdapterV1 Invoke(LoadParametersV3 p) {
        return p.loggerAdapter;
      }
    }
    /// <summary>
    /// Wraps the reply channel supplied by PostAndReply in a GetAdapters message, so the reply
    /// carries an optional LoadParametersV3.
    /// </summary>
    [Serializable]
    internal sealed class GetAdaptersRequest : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV3>>, LoadParameterMsgsV3> {
      [DebuggerNonUserCode]
      internal GetAdaptersRequest() {
      }

      public override LoadParameterMsgsV3 Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV3>> rc) {
        return LoadParameterMsgsV3.NewGetAdapters(rc);
      }
    }
    [Serializable]
    internal sealed class LogToAdapters<T> : OptimizedClosures.FSharpFunc<T, Utilities.LogLevel, string, Unit> {
      [DebuggerNonUserCode]
      internal LogToAdapters() {
      }

      /// <summary>
      /// Read inside out: request the parameters, map them to their adapter, then log through it.
      /// If the reply is None, Map keeps None and Iterate does nothing, so the message is dropped
      /// without error.
      /// </summary>
      public override Unit Invoke(T addon, Utilities.LogLevel level, string msg) {
        // null is passed as the second argument of PostAndReply.
        OptionModule.Iterate<ILoggerAdapterV1>(new LogWithAdapter<T>(addon, level, msg), OptionModule.Map<LoadParametersV3, ILoggerAdapterV1>(new SelectLoggerAdapter(), ParameterStateV3.PostAndReply<FSharpOption<LoadParametersV3>>(new GetAdaptersRequest(), null)));
        return null;
      }
    }
    [Serializable]
    internal sealed class FormatSecondArgument : FSharpFunc<string, string> {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, string> clo2;

      [DebuggerNonUserCode]
      internal FormatSecondArgument(FSharpFunc<string, string> clo2) {
        this.clo2 = clo2;
      }

      public override string Invoke(string arg20) {
        return clo2.Invoke(arg20);
      }
    }
    /// <summary>
    /// Applies the action text to the formatter and wraps the result, so InvokeFast can supply both
    /// strings in one call.
    /// </summary>
    [Serializable]
    internal sealed class FormatFirstArgument : FSharpFunc<string, FSharpFunc<string, string>> {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, FSharpFunc<string, string>> clo1;

      [DebuggerNonUserCode]
      internal FormatFirstArgument(FSharpFunc<string, FSharpFunc<string, string>> clo1) {
        this.clo1 = clo1;
      }

      public override FSharpFunc<string, string> Invoke(string arg10) {
        FSharpFunc<string, string> next = clo1.Invoke(arg10);
        return new FormatSecondArgument(next);
      }
    }
    /// <summary>
    /// Holds the add-on and the two curried sinks; the TrackAction flag on downloaderResources
    /// decides which sink a call uses.
    /// </summary>
    [Serializable]
    internal sealed class LogOrTrack<T> : OptimizedClosures.FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Unit> {
      public T addon;
      public Utilities.ResumeDownloaderResources downloaderResources;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction;

      [DebuggerNonUserCode]
      internal LogOrTrack(T addon, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction, FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction) {
        this.addon = addon;
        this.downloaderResources = downloaderResources;
        this.telemetryFunction = telemetryFunction;
        this.logFunction = logFunction;
      }

      /// <summary>
      /// Sends the action to telemetry when downloaderResources.TrackAction is set; otherwise it is logged
      /// at the given level. Only one of the two happens, never both, so the metadata reaches
      /// telemetry alone and is dropped from the log line.
      /// </summary>
      public override Unit Invoke(Utilities.AddonActionStrings action, FSharpOption<string> description, FSharpOption<FSharpMap<string, string>> metaData, Utilities.LogLevel level) {
        if (downloaderResources.TrackAction) {
          // InvokeFast applies all four curried arguments at once; addon goes last to match
          // telemetryFunction's parameter order.
          return FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast(telemetryFunction, action, description, metaData, addon);
        }

        // Matches F# string conversion: null becomes an empty string, an IFormattable value is
        // rendered with the invariant culture, and anything else uses ToString.
        object boxedAction = action;
        string actionText;
        if (boxedAction == null) {
          actionText = "";
        } else {
          IFormattable formattable = boxedAction as IFormattable;
          actionText = formattable != null
            ? formattable.ToString(null, CultureInfo.InvariantCulture)
            : boxedAction.ToString();
        }

        string message;
        // An F# None option is null at run time, so this null test is the None check. If the
        // action renders as "A" and description is Some "b", the message is "A: b"; with None it
        // is just "A".
        if ((object) description != null) {
          // The format object is parsed again on every call that has a description.
          FSharpFunc<string, FSharpFunc<string, string>> format = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"));
          message = FSharpFunc<string, string>.InvokeFast<string>(new FormatFirstArgument(format), actionText, description.Value);
        } else {
          message = actionText;
        }

        // logFunction is applied to addon and level first, and the resulting function then takes
        // the message.
        return FSharpFunc<T, Utilities.LogLevel>.InvokeFast<FSharpFunc<string, Unit>>(logFunction, addon, level).Invoke(message);
      }
    }
    /// <summary>
    /// Wraps F# Int64 parsing as a function value; text that is not an integer, or is outside the
    /// Int64 range, throws instead of returning a default.
    /// </summary>
    [Serializable]
    internal sealed class ParseInt64Func : FSharpFunc<string, long> {
      [DebuggerNonUserCode]
      internal ParseInt64Func() {
      }

      public override long Invoke(string value) {
        return LanguagePrimitives.ParseInt64(value);
      }
    }
    /// <summary>
    /// Single-pair sequence driven by pc. A GenerateNext with pc 0 yields ("request_guid", guid)
    /// and moves pc to 1. The next call moves pc to 2, clears current and returns 0 to end, and any
    /// later call also returns 0.
    /// </summary>
    [Serializable]
    [CompilationMapping(SourceConstructFlags.Closure)]
    [SpecialName]
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    internal sealed class RequestGuidMetaData : GeneratedSequenceBase<Tuple<string, string>> {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public Guid requestGuid;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public int pc;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public Tuple<string, string> current;

      public RequestGuidMetaData(Guid requestGuid, int pc, Tuple<string, string> current) {
        this.requestGuid = requestGuid;
        this.pc = pc;
        this.current = current;
      }

      public override int GenerateNext(ref IEnumerable<Tuple<string, string>> next) {
        switch (pc) {
          case 1:
            pc = 2;
            break;
          case 2:
            break;
          default:
            pc = 1;
            // A null format gives the Guid's default hyphenated 32-hex-digit form.
            current = new Tuple<string, string>("request_guid", requestGuid.ToString(null, CultureInfo.InvariantCulture));
            return 1;
        }

        current = null;
        return 0;
      }

      /// <summary>
      /// Jumps straight to the finished state, so a GenerateNext after Close returns 0 and yields
      /// nothing more.
      /// </summary>
      public override void Close() {
        pc = 2;
      }

      /// <summary>
      /// false means there is no cleanup to run when enumeration stops early.
      /// </summary>
      public override bool CheckClose {
        get { return false; }
      }

      [DebuggerNonUserCode]
      public override Tuple<string, string> LastGenerated {
        get { return current; }
      }

      [DebuggerNonUserCode]
      public override IEnumerator<Tuple<string, string>> GetFreshEnumerator() {
        return new RequestGuidMetaData(requestGuid, 0, null);
      }
    }
    [Serializable]
    internal sealed class HttpClientFromHandler : FSharpFunc<HttpClientHandler, HttpClient> {
      [DebuggerNonUserCode]
      internal HttpClientFromHandler() {
      }

      /// <summary>
      /// An HttpClient built from a handler this way also disposes that handler when it is itself
      /// disposed.
      /// </summary>
      public override HttpClient Invoke(HttpClientHandler x) {
        return new HttpClient(x);
      }
    }
    [Serializable]
    internal sealed class HandlerFromProxy : FSharpFunc<WebProxy, HttpClientHandler> {
      [DebuggerNonUserCode]
      internal HandlerFromProxy() {
      }

      /// <summary>
      /// Only the proxy is set; every other handler setting keeps its default.
      /// </summary>
      public override HttpClientHandler Invoke(WebProxy x) {
        return new HttpClientHandler {
          Proxy = x
        };
      }
    }
    /// <summary>
    /// Two-pair sequence: the size comes first, then the request GUID.
    /// </summary>
    [Serializable]
    [CompilationMapping(SourceConstructFlags.Closure)]
    [SpecialName]
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    internal sealed class SizeAndRequestGuidSequence : GeneratedSequenceBase<Tuple<string, string>> {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public Guid requestGuid;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public long size;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public int pc;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public Tuple<string, string> current;

      public SizeAndRequestGuidSequence(Guid requestGuid, long size, int pc, Tuple<string, string> current) {
        this.requestGuid = requestGuid;
        this.size = size;
        this.pc = pc;
        this.current = current;
      }

      /// <summary>
      /// Trace: pc 0 yields ("size", "1024") for size 1024 and sets pc to 1. pc 1 yields
      /// ("request_guid", guid) and sets pc to 2. pc 2 moves to 3 and returns 0, and pc 3 keeps
      /// returning 0.
      /// </summary>
      public override int GenerateNext(ref IEnumerable<Tuple<string, string>> next) {
        switch (pc) {
          case 1:
            pc = 2;
            current = new Tuple<string, string>("request_guid", requestGuid.ToString(null, CultureInfo.InvariantCulture));
            return 1;
          case 2:
            pc = 3;
            break;
          case 3:
            break;
          default:
            pc = 1;
            // Invariant formatting gives plain digits with a leading minus for negatives, so a
            // size of -5 becomes "-5".
            current = new Tuple<string, string>("size", size.ToString(null, CultureInfo.InvariantCulture));
            return 1;
        }

        current = null;
        return 0;
      }

      public override void Close() {
        // 3 is the finished state here, unlike the 2 used by the single-pair sequences.
        pc = 3;
      }

      public override bool CheckClose {
        get { return false; }
      }

      [DebuggerNonUserCode]
      public override Tuple<string, string> LastGenerated {
        get { return current; }
      }

      [DebuggerNonUserCode]
      public override IEnumerator<Tuple<string, string>> GetFreshEnumerator() {
        // The size and GUID are copied into a new enumerator starting at pc 0, so re-enumeration
        // repeats both pairs.
        return new SizeAndRequestGuidSequence(requestGuid, size, 0, null);
      }
    }
    [Serializable]
    [CompilationMapping(SourceConstructFlags.Closure)]
    [SpecialName]
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    internal sealed class OtherRequestGuidSequence : GeneratedSequenceBase<Tuple<string, string>> {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public Guid requestGuid;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public int pc;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public Tuple<string, string> current;

      public OtherRequestGuidSequence(Guid requestGuid, int pc, Tuple<string, string> current) {
        this.requestGuid = requestGuid;
        this.pc = pc;
        this.current = current;
      }

      /// <summary>
      /// Same single-pair sequence as RequestGuidMetaData: it yields ("request_guid", guid) once and then ends.
      /// </summary>
      public override int GenerateNext(ref IEnumerable<Tuple<string, string>> next) {
        switch (pc) {
          case 1:
            pc = 2;
            break;
          case 2:
            break;
          default:
            pc = 1;
            current = new Tuple<string, string>("request_guid", requestGuid.ToString(null, CultureInfo.InvariantCulture));
            return 1;
        }

        current = null;
        return 0;
      }

      public override void Close() {
        // Moves to the finished state, so GenerateNext returns 0 from then on.
        pc = 2;
      }

      public override bool CheckClose {
        get { return false; }
      }

      [DebuggerNonUserCode]
      public override Tuple<string, string> LastGenerated {
        get { return current; }
      }

      [DebuggerNonUserCode]
      public override IEnumerator<Tuple<string, string>> GetFreshEnumerator() {
        // A new enumerator starting at pc 0 for each walk, as in RequestGuidMetaData.
        return new OtherRequestGuidSequence(requestGuid, 0, null);
      }
    }
    /// <summary>
    /// Ends an either workflow with a DownloadComplete Action whose description is the response
    /// status text.
    /// </summary>
    [Serializable]
    internal sealed class ReturnDownloadComplete : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceMessage>> {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpOption<FSharpMap<string, string>> metaData;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public HttpResponseMessage response;

      [DebuggerNonUserCode]
      internal ReturnDownloadComplete(FSharpOption<FSharpMap<string, string>> metaData, HttpResponseMessage response) {
        this.metaData = metaData;
        this.response = response;
      }

      /// <summary>
      /// The Unit argument is ignored, and the response is read only when this runs.
      /// </summary>
      public override FSharpChoice<Unit, Utilities.ChoiceMessage> Invoke(Unit _arg8) {
        FSharpx.Choice.EitherBuilder builder = Utilities.either;
        Utilities.AddonActionStrings action = Utilities.AddonActionStrings.DownloadComplete;
        HttpStatusCode status = response.StatusCode;
        // The value is Choice2Of2, the second case, and ReturnFrom returns it as is, so the
        // workflow produces the Action message instead of a Unit result. The status enum name is
        // lower-cased: OK becomes "ok" and NotFound becomes "notfound".
        return builder.ReturnFrom(FSharpChoice<Unit, Utilities.ChoiceMessage>.NewChoice2Of2(Utilities.ChoiceMessage.NewAction(new Tuple<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(action, FSharpOption<string>.Some(status.ToString().ToLowerInvariant()), metaData))));
      }
    }
    [Serializable]
    internal sealed partial class DownloadActivityBody : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceMessage>> {
      public IAppStateDataStoreAdapterV1 appstate;
      public Utilities.ResumeDownloaderResources downloaderResources;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public UtilitiesV1.IDownloadResumeHelper mDownLoaderHelper;

      /// <summary>
      /// Curried as action, description, metadata, level, the same argument order that LogOrTrack's
      /// Invoke takes.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public Guid requestGuid;

      /// <summary>
      /// Same option-of-map type that ReturnDownloadComplete puts into its Action message; None
      /// means no metadata.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpOption<FSharpMap<string, string>> metaData;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public HttpResponseMessage response;
    }
  }
}
