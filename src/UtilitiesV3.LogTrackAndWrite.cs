/*
 * Sends add-on log lines and telemetry actions through adapters held by ParameterStateV3, and
 * appends an HTTP response body to a resumable download's file. For logging, LogV3 posts a
 * GetAdapters message, takes the logger adapter from the reply, and LogWithLogger calls the
 * adapter's Error, Warn, Info or Debug method with the add-on's Id, Version and the message.
 * TrackActionV3 follows the same request path to reach the telemetry and logger adapters.
 * LogPostAsResource chooses between a telemetry function and a log function, and for the log it
 * builds "action: description" text. GetResumeOffset is built per value type by
 * GetResumeOffsetTypeFunc. It copies the body onto the end of DestPath, reports a failure under a
 * one-entry request_guid tag map, and returns it as an EarlyFailure.
 */
namespace Addon.Common {
  using AddOn.Interfaces.V1;
  using Addon.Interfaces.V3;
  using Microsoft.FSharp.Collections;
  using Microsoft.FSharp.Control;
  using Microsoft.FSharp.Core;
  using FSCore = Microsoft.FSharp.Core;
  using System;
  using System.Collections.Generic;
  using System.Diagnostics;
  using System.Globalization;
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;
  public static partial class UtilitiesV3 {
    internal sealed partial class RequestAdaptersForTelemetryV3 : FSCore.FSharpFunc<FSharpAsyncReplyChannel<FSCore.FSharpOption<Addon.Interfaces.V3.LoadParametersV3>>, LoadParameterMsgsV3> {
      /// <summary>
      /// Builds the GetAdapters request around the reply channel that PostAndReply supplies, so the
      /// answer comes back as an option of the loaded parameters.
      /// </summary>
      public override LoadParameterMsgsV3 Invoke(FSharpAsyncReplyChannel<FSCore.FSharpOption<Addon.Interfaces.V3.LoadParametersV3>> rc) {
        return LoadParameterMsgsV3.NewGetAdapters(rc);
      }
    }
    /// <summary>
    /// Four-argument closure taking the action, optional details, optional metadata and the add-on,
    /// and returning Unit.
    /// </summary>
    [Serializable]
    internal sealed class TrackActionV3<T> : FSCore.OptimizedClosures.FSharpFunc<Utilities.AddonActionStrings, FSCore.FSharpOption<string>, FSCore.FSharpOption<FSharpMap<string, string>>, T, Unit> {
      [DebuggerNonUserCode]
      internal TrackActionV3() {
      }
      /// <summary>
      /// Asks ParameterStateV3 for the load parameters and waits for the reply. If no parameters
      /// have been loaded, the reply is None and the action is dropped without error. If they have,
      /// SelectAdapters picks out the telemetry and logger adapters, and TrackWithAdapters handles
      /// the action with them.
      /// </summary>
      public override Unit Invoke(Utilities.AddonActionStrings action, FSCore.FSharpOption<string> details, FSCore.FSharpOption<FSharpMap<string, string>> metaData, T addon) {
        // The null last argument passes no timeout to PostAndReply. Option.map runs only when the
        // reply is Some, and Option.iter runs TrackWithAdapters only on that mapped Some.
        FSCore.OptionModule.Iterate<Tuple<AddOn.Interfaces.V1.ITelemetryAdapterV1, AddOn.Interfaces.V1.ILoggerAdapterV1>>(new TrackWithAdapters<T>(action, details, metaData, addon), FSCore.OptionModule.Map<Addon.Interfaces.V3.LoadParametersV3, Tuple<AddOn.Interfaces.V1.ITelemetryAdapterV1, AddOn.Interfaces.V1.ILoggerAdapterV1>>(new SelectAdapters(), ParameterStateV3.PostAndReply<FSCore.FSharpOption<Addon.Interfaces.V3.LoadParametersV3>>(new RequestAdaptersForTelemetryV3(), null)));
        return null;
      }
    }
    /// <summary>
    /// Wraps the adapter's Error method in the shared (id, version, message) function shape, so
    /// LogWithLogger can pick a level once and then make a single call.
    /// </summary>
    [Serializable]
    internal sealed class LoggerErrorCall : FSCore.OptimizedClosures.FSharpFunc<string, int, string, Unit> {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public AddOn.Interfaces.V1.ILoggerAdapterV1 logger;
      [DebuggerNonUserCode]
      internal LoggerErrorCall(AddOn.Interfaces.V1.ILoggerAdapterV1 logger) {
        this.logger = logger;
      }
      public override Unit Invoke(string arg00, int arg10, string arg20) {
        // Forwards the three arguments unchanged in the order id, version, message.
        logger.Error(arg00, arg10, arg20);
        return null;
      }
    }
    /// <summary>
    /// Same shape as LoggerErrorCall, but it forwards to the adapter's Warn method.
    /// </summary>
    [Serializable]
    internal sealed class LoggerWarnCall : FSCore.OptimizedClosures.FSharpFunc<string, int, string, Unit> {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public AddOn.Interfaces.V1.ILoggerAdapterV1 logger;
      [DebuggerNonUserCode]
      internal LoggerWarnCall(AddOn.Interfaces.V1.ILoggerAdapterV1 logger) {
        this.logger = logger;
      }
      public override Unit Invoke(string arg00, int arg10, string arg20) {
        logger.Warn(arg00, arg10, arg20);
        return null;
      }
    }
    /// <summary>
    /// Same shape as LoggerErrorCall, but it forwards to the adapter's Info method.
    /// </summary>
    [Serializable]
    internal sealed class LoggerInfoCall : FSCore.OptimizedClosures.FSharpFunc<string, int, string, Unit> {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public AddOn.Interfaces.V1.ILoggerAdapterV1 logger;
      [DebuggerNonUserCode]
      internal LoggerInfoCall(AddOn.Interfaces.V1.ILoggerAdapterV1 logger) {
        this.logger = logger;
      }
      public override Unit Invoke(string arg00, int arg10, string arg20) {
        logger.Info(arg00, arg10, arg20);
        return null;
      }
    }
    /// <summary>
    /// Same shape as LoggerErrorCall, but it forwards to Debug. LogWithLogger also uses it for any
    /// level that is not Error, Warn or Info.
    /// </summary>
    [Serializable]
    internal sealed class LoggerDebugCall : FSCore.OptimizedClosures.FSharpFunc<string, int, string, Unit> {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public AddOn.Interfaces.V1.ILoggerAdapterV1 logger;
      [DebuggerNonUserCode]
      internal LoggerDebugCall(AddOn.Interfaces.V1.ILoggerAdapterV1 logger) {
        this.logger = logger;
      }
      public override Unit Invoke(string arg00, int arg10, string arg20) {
        logger.Debug(arg00, arg10, arg20);
        return null;
      }
    }
    /// <summary>
    /// Captures the add-on, level and message so that Option.iter in LogV3 can apply them to
    /// whichever logger adapter the parameter state returns.
    /// </summary>
    [Serializable]
    internal sealed class LogWithLogger<T> : FSCore.FSharpFunc<AddOn.Interfaces.V1.ILoggerAdapterV1, Unit> {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public T addon;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public Utilities.LogLevel level;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public string msg;
      [DebuggerNonUserCode]
      internal LogWithLogger(T addon, Utilities.LogLevel level, string msg) {
        this.addon = addon;
        this.level = level;
        this.msg = msg;
      }

      /// <summary>
      /// Logs msg at its level through the given adapter, under the add-on's Id and Version.
      /// </summary>
      public override Unit Invoke(AddOn.Interfaces.V1.ILoggerAdapterV1 logger) {
        // T carries Id and Version as properties the F# code read through a member constraint.
        string id = ((dynamic)addon).Id;
        // These dynamic reads bind at run time. If T has no readable Id and Version, or they
        // cannot convert implicitly to string and int, a RuntimeBinderException is thrown here
        // rather than caught at compile time.
        int version = ((dynamic)addon).Version;
        FSCore.OptimizedClosures.FSharpFunc<string, int, string, Unit> log;
        // The checks run in the order Error, Warn, Info. Any other level falls through to Debug,
        // so a level that is not one of the first three is still logged, at Debug.
        if (level.IsError) {
          log = new LoggerErrorCall(logger);
        }
        else if (level.IsWarn) {
          log = new LoggerWarnCall(logger);
        }
        else if (level.IsInfo) {
          log = new LoggerInfoCall(logger);
        }
        else {
          log = new LoggerDebugCall(logger);
        }
        // Exactly one adapter method runs per call, and the message text is passed on as given.
        return log.Invoke(id, version, msg);
      }
    }
    [Serializable]
    internal sealed class GetLoggerAdapter : FSCore.FSharpFunc<Addon.Interfaces.V3.LoadParametersV3, AddOn.Interfaces.V1.ILoggerAdapterV1> {
      [DebuggerNonUserCode]
      internal GetLoggerAdapter() {
      }
      /// <summary>
      /// Projection used by Option.map in LogV3 to reduce the loaded parameters to their logger
      /// adapter.
      /// </summary>
      public override AddOn.Interfaces.V1.ILoggerAdapterV1 Invoke(Addon.Interfaces.V3.LoadParametersV3 p) {
        return p.loggerAdapter;
      }
    }
    [Serializable]
    internal sealed class GetAdaptersMessage : FSCore.FSharpFunc<FSharpAsyncReplyChannel<FSCore.FSharpOption<Addon.Interfaces.V3.LoadParametersV3>>, LoadParameterMsgsV3> {
      [DebuggerNonUserCode]
      internal GetAdaptersMessage() {
      }
      /// <summary>
      /// Builds the same GetAdapters message as RequestAdaptersForTelemetryV3, here for the logging
      /// path in LogV3.
      /// </summary>
      public override LoadParameterMsgsV3 Invoke(FSharpAsyncReplyChannel<FSCore.FSharpOption<Addon.Interfaces.V3.LoadParametersV3>> rc) {
        return LoadParameterMsgsV3.NewGetAdapters(rc);
      }
    }
    [Serializable]
    internal sealed class LogV3<T> : FSCore.OptimizedClosures.FSharpFunc<T, Utilities.LogLevel, string, Unit> {
      [DebuggerNonUserCode]
      internal LogV3() {
      }
      public override Unit Invoke(T addon, Utilities.LogLevel level, string msg) {
        // When the parameter state replies None, Map and Iterate both skip their functions, so the
        // log call does nothing and raises no error.
        FSCore.OptionModule.Iterate<ILoggerAdapterV1>(new LogWithLogger<T>(addon, level, msg), FSCore.OptionModule.Map<Addon.Interfaces.V3.LoadParametersV3, ILoggerAdapterV1>(new GetLoggerAdapter(), ParameterStateV3.PostAndReply<FSCore.FSharpOption<Addon.Interfaces.V3.LoadParametersV3>>(new GetAdaptersMessage(), null)));
        return null;
      }
    }
    /// <summary>
    /// Takes the second string for a formatter that already holds its first argument, and returns
    /// the finished text.
    /// </summary>
    [Serializable]
    internal sealed class ApplyFormatted : FSCore.FSharpFunc<string, string> {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSCore.FSharpFunc<string, string> clo2;
      [DebuggerNonUserCode]
      internal ApplyFormatted(FSCore.FSharpFunc<string, string> clo2) {
        this.clo2 = clo2;
      }
      /// <summary>
      /// Passes the second argument to the partly applied formatter and returns its string result.
      /// </summary>
      public override string Invoke(string arg20) {
        return clo2.Invoke(arg20);
      }
    }
    [Serializable]
    internal sealed class FormatActionDescription : FSCore.FSharpFunc<string, FSCore.FSharpFunc<string, string>> {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSCore.FSharpFunc<string, FSCore.FSharpFunc<string, string>> clo1;
      [DebuggerNonUserCode]
      internal FormatActionDescription(FSCore.FSharpFunc<string, FSCore.FSharpFunc<string, string>> clo1) {
        this.clo1 = clo1;
      }
      /// <summary>
      /// Applies the first argument, then wraps the remaining one-argument function. Calling this
      /// with (a, b) gives the same text as calling the inner format with a and then b.
      /// </summary>
      public override FSCore.FSharpFunc<string, string> Invoke(string arg10) {
        FSCore.FSharpFunc<string, string> clo2 = clo1.Invoke(arg10);
        return new ApplyFormatted(clo2);
      }
    }
    /// <summary>
    /// Routes one add-on action either to telemetry or to the log at the given level, depending on
    /// downloaderResources.TrackAction.
    /// </summary>
    [Serializable]
    internal sealed class LogPostAsResource<T> : FSCore.OptimizedClosures.FSharpFunc<Utilities.AddonActionStrings, FSCore.FSharpOption<string>, FSCore.FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Unit> {
      /// <summary>
      /// Add-on passed to both telemetryFunction and logFunction.
      /// </summary>
      public T addon;
      /// <summary>
      /// Only its TrackAction flag is read here, to decide whether the call goes to telemetry or to
      /// the log.
      /// </summary>
      public Utilities.ResumeDownloaderResources downloaderResources;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSCore.FSharpFunc<Utilities.AddonActionStrings, FSCore.FSharpFunc<FSCore.FSharpOption<string>, FSCore.FSharpFunc<FSCore.FSharpOption<FSharpMap<string, string>>, FSCore.FSharpFunc<T, Unit>>>> telemetryFunction;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSCore.FSharpFunc<T, FSCore.FSharpFunc<Utilities.LogLevel, FSCore.FSharpFunc<string, Unit>>> logFunction;
      [DebuggerNonUserCode]
      internal LogPostAsResource(T addon, Utilities.ResumeDownloaderResources downloaderResources, FSCore.FSharpFunc<Utilities.AddonActionStrings, FSCore.FSharpFunc<FSCore.FSharpOption<string>, FSCore.FSharpFunc<FSCore.FSharpOption<FSharpMap<string, string>>, FSCore.FSharpFunc<T, Unit>>>> telemetryFunction, FSCore.FSharpFunc<T, FSCore.FSharpFunc<Utilities.LogLevel, FSCore.FSharpFunc<string, Unit>>> logFunction) {
        this.addon = addon;
        this.downloaderResources = downloaderResources;
        this.telemetryFunction = telemetryFunction;
        this.logFunction = logFunction;
      }
      /// <summary>
      /// Turns a value into text without depending on the current culture. Null gives "",
      /// IFormattable values use the invariant culture, and anything else uses plain ToString.
      /// </summary>
      private static string ToInvariantString(object value) {
        if (value == null)
          return "";
        System.IFormattable formattable = value as System.IFormattable;
        if (formattable != null)
          return formattable.ToString(null, CultureInfo.InvariantCulture);
        return value.ToString();
      }
      /// <summary>
      /// Either sends the action to telemetry or logs it, never both: when downloaderResources.TrackAction
      /// is true the telemetry function gets the action, description and metadata, and nothing is
      /// logged at all.
      /// </summary>
      public override Unit Invoke(Utilities.AddonActionStrings action, FSCore.FSharpOption<string> description, FSCore.FSharpOption<FSharpMap<string, string>> metaData, Utilities.LogLevel level) {
        // The metadata reaches telemetry only. On the logging branch below it is ignored, and only
        // the action and description make up the message.
        if (downloaderResources.TrackAction)
          return FSCore.FSharpFunc<Utilities.AddonActionStrings, FSCore.FSharpOption<string>>.InvokeFast<FSCore.FSharpOption<FSharpMap<string, string>>, T, Unit>(telemetryFunction, action, description, metaData, addon);
        string message;
        // An F# None option is represented as null, so this test separates Some description from
        // None.
        if (description != null) {
          string descriptionText = description.Value;
          // The "%s: %s" format yields a curried two-string function. With action text "A" and
          // description "d", the message becomes "A: d".
          FSCore.FSharpFunc<string, FSCore.FSharpFunc<string, string>> format = FSCore.ExtraTopLevelOperators.PrintFormatToString<FSCore.FSharpFunc<string, FSCore.FSharpFunc<string, string>>>(new FSCore.PrintfFormat<FSCore.FSharpFunc<string, FSCore.FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"));
          FormatActionDescription formatter = new FormatActionDescription(format);
          message = FSCore.FSharpFunc<string, string>.InvokeFast<string>(formatter, ToInvariantString(action), descriptionText);
        }
        else {
          // With no description, the message is just the action's text, with no colon or
          // separator.
          message = ToInvariantString(action);
        }
        // Applies logFunction to the add-on and level first, then gives it the built message.
        return FSCore.FSharpFunc<T, Utilities.LogLevel>.InvokeFast<FSCore.FSharpFunc<string, Unit>>(logFunction, addon, level).Invoke(message);
      }
    }
    /// <summary>
    /// Hand-written sequence state machine that yields one pair: ("request_guid", the Guid in
    /// invariant "D" text, 32 hex digits with hyphens).
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    [SpecialName]
    [CompilationMapping(SourceConstructFlags.Closure)]
    internal sealed class RequestGuidSequence : FSCore.CompilerServices.GeneratedSequenceBase<Tuple<string, string>> {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public System.Guid requestGuid;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public int pc;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public Tuple<string, string> current;
      public RequestGuidSequence(System.Guid requestGuid, int pc, Tuple<string, string> current) {
        this.requestGuid = requestGuid;
        this.pc = pc;
        this.current = current;
      }
      /// <summary>
      /// From pc 0 it stores the pair in current and returns 1 to yield it. The next call moves pc
      /// from 1 to 2 and returns 0. Any later call stays at 2 and also returns 0.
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
        // Clearing current once the sequence ends means LastGenerated returns null after the end.
        current = null;
        return 0;
      }
      /// <summary>
      /// Moving straight to state 2 makes any later GenerateNext end the sequence.
      /// </summary>
      public override void Close() {
        pc = 2;
      }
      /// <summary>
      /// Returns false because the sequence holds no resources and has no finally block to run when
      /// closed early.
      /// </summary>
      public override bool CheckClose {
        get {
          return false;
        }
      }
      [DebuggerNonUserCode]
      public override Tuple<string, string> LastGenerated {
        get {
          return current;
        }
      }
      [DebuggerNonUserCode]
      public override IEnumerator<Tuple<string, string>> GetFreshEnumerator() {
        return new RequestGuidSequence(requestGuid, 0, null);
      }
    }
    /// <summary>
    /// Generic-value wrapper. Each Specialize call builds a GetResumeOffset for the requested
    /// TValue, sharing the same captured resources and log function.
    /// </summary>
    [Serializable]
    internal sealed class GetResumeOffsetTypeFunc : FSCore.FSharpTypeFunc {
      public Utilities.ResumeDownloaderResources downloaderResources;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSCore.FSharpFunc<Utilities.AddonActionStrings, FSCore.FSharpFunc<FSCore.FSharpOption<string>, FSCore.FSharpFunc<FSCore.FSharpOption<FSharpMap<string, string>>, FSCore.FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
      [DebuggerNonUserCode]
      internal GetResumeOffsetTypeFunc(Utilities.ResumeDownloaderResources downloaderResources, FSCore.FSharpFunc<Utilities.AddonActionStrings, FSCore.FSharpFunc<FSCore.FSharpOption<string>, FSCore.FSharpFunc<FSCore.FSharpOption<FSharpMap<string, string>>, FSCore.FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack) {
        this.downloaderResources = downloaderResources;
        this.logAndTrack = logAndTrack;
      }
      [DebuggerNonUserCode()]
      public override object Specialize<TValue>() {
        // Passes itself in as typeFunc, so every specialized closure refers back to the type
        // function that created it.
        return (object)new GetResumeOffset<TValue>(downloaderResources, logAndTrack, this);
      }
    }
    /// <summary>
    /// Two-argument closure taking the response and request Guid. Choice1Of2 carries the number of
    /// bytes written, and Choice2Of2 carries a ChoiceOverload failure.
    /// </summary>
    [Serializable]
    internal sealed class GetResumeOffset<TValue> : FSCore.OptimizedClosures.FSharpFunc<System.Net.Http.HttpResponseMessage, System.Guid, FSCore.FSharpChoice<long, Utilities.ChoiceOverload<TValue>>> {
      public Utilities.ResumeDownloaderResources downloaderResources;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSCore.FSharpFunc<Utilities.AddonActionStrings, FSCore.FSharpFunc<FSCore.FSharpOption<string>, FSCore.FSharpFunc<FSCore.FSharpOption<FSharpMap<string, string>>, FSCore.FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public GetResumeOffsetTypeFunc typeFunc;
      [DebuggerNonUserCode]
      internal GetResumeOffset(Utilities.ResumeDownloaderResources downloaderResources, FSCore.FSharpFunc<Utilities.AddonActionStrings, FSCore.FSharpFunc<FSCore.FSharpOption<string>, FSCore.FSharpFunc<FSCore.FSharpOption<FSharpMap<string, string>>, FSCore.FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, GetResumeOffsetTypeFunc typeFunc) {
        this.downloaderResources = downloaderResources;
        this.logAndTrack = logAndTrack;
        this.typeFunc = typeFunc;
      }
      /// <summary>
      /// Appends the response body to the destination file, creating the file and its folder when
      /// missing, and returns the number of bytes written. A failure is logged and becomes an
      /// EarlyFailure carrying the exception.
      /// </summary>
      public override FSCore.FSharpChoice<long, Utilities.ChoiceOverload<TValue>> Invoke(System.Net.Http.HttpResponseMessage response, System.Guid requestGuid) {
        // The tag map is built before the try block so the catch can use it. It holds a single
        // entry keyed "request_guid".
        FSCore.FSharpOption<FSharpMap<string, string>> tags = FSCore.FSharpOption<FSharpMap<string, string>>.Some(new FSharpMap<string, string>(new RequestGuidSequence(requestGuid, 0, null)));
        try {
          // GetFullPath resolves a relative DestPath against the current directory first.
          // CreateDirectory does nothing when the folder already exists. For a root path,
          // GetDirectoryName returns null, the call throws, and that throw ends in the catch
          // below.
          System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(downloaderResources.DestPath)));
          using (System.IO.Stream body = response.Content.ReadAsStream())
          using (System.IO.FileStream file = new System.IO.FileStream(downloaderResources.DestPath, System.IO.FileMode.Append, System.IO.FileAccess.Write)) {
            // Recording the starting position means only the bytes added by this call are counted.
            // For example, a 1000-byte file plus a 500-byte body ends at position 1500, and the
            // method returns 500.
            long start = file.Position;
            body.CopyTo(file);
            // The result is computed inside the using blocks, so both streams are disposed after
            // the length is read. Bytes already copied before a failure stay in the file.
            return FSCore.FSharpChoice<long, Utilities.ChoiceOverload<TValue>>.NewChoice1Of2(file.Position - start);
          }
        }
        catch (Exception ex) {
          // Reports the failure as the FileWrite action with description "failure", the
          // request_guid tags, and Error level. The exception itself is not included in this
          // report.
          logAndTrack.Invoke(Utilities.AddonActionStrings.FileWrite).Invoke(FSCore.FSharpOption<string>.Some("failure")).Invoke(tags).Invoke(Utilities.LogLevel.Error);
          // The exception goes back to the caller inside Except, paired with the fixed label
          // "DownloadWithResumeHelperV1", wrapped in EarlyFailure.
          return FSCore.FSharpChoice<long, Utilities.ChoiceOverload<TValue>>.NewChoice2Of2(Utilities.ChoiceOverload<TValue>.NewEarlyFailure(Utilities.ChoiceMessage.NewExcept(Tuple.Create(ex, "DownloadWithResumeHelperV1"))));
        }
      }
    }
    /// <summary>
    /// Behaves the same as RequestGuidSequence: a single ("request_guid", Guid text) pair, then the
    /// end of the sequence.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    [SpecialName]
    [CompilationMapping(SourceConstructFlags.Closure)]
    internal sealed class RequestGuidSequence2 : FSCore.CompilerServices.GeneratedSequenceBase<Tuple<string, string>> {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public System.Guid requestGuid;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public int pc;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public Tuple<string, string> current;
      public RequestGuidSequence2(System.Guid requestGuid, int pc, Tuple<string, string> current) {
        this.requestGuid = requestGuid;
        this.pc = pc;
        this.current = current;
      }
      /// <summary>
      /// Steps through pc 0 to 1 to 2 in the same way as RequestGuidSequence.GenerateNext, yielding
      /// the pair once.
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
        pc = 2;
      }
      public override bool CheckClose {
        get {
          return false;
        }
      }
      [DebuggerNonUserCode]
      public override Tuple<string, string> LastGenerated {
        get {
          return current;
        }
      }
      [DebuggerNonUserCode]
      public override IEnumerator<Tuple<string, string>> GetFreshEnumerator() {
        // Starts each enumeration afresh at pc 0 with no current value.
        return new RequestGuidSequence2(requestGuid, 0, null);
      }
    }
    [Serializable]
    internal sealed partial class CleanupResumeDirectoryTypeFunc : FSCore.FSharpTypeFunc {
      /// <summary>
      /// Download settings captured for the closures this type function produces, as in
      /// GetResumeOffsetTypeFunc.
      /// </summary>
      public Utilities.ResumeDownloaderResources downloaderResources;
      /// <summary>
      /// Curried report function with the same action, description, metadata and level shape that
      /// GetResumeOffset uses for its failure report.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSCore.FSharpFunc<Utilities.AddonActionStrings, FSCore.FSharpFunc<FSCore.FSharpOption<string>, FSCore.FSharpFunc<FSCore.FSharpOption<FSharpMap<string, string>>, FSCore.FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
    }
  }
}
