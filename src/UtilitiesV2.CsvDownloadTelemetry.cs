/*
 * Provides the function objects behind add-on telemetry and logging, each a subclass of FSharpFunc
 * so F# code can call it as an ordinary curried function. TelemetryFunction and LogFunction both
 * ask the shared UtilitiesV1.ParameterStateV1 holder for its load parameters by posting a
 * GetAdapters message. Only when parameters come back do they pick out the adapters and hand them
 * to a per-call object that does the work. The PairFormat and TripleFormat classes feed a curried
 * string formatter one argument at a time, and DownloadCompleteStep holds the values a byte-array
 * download step is built with.
 */
namespace Addon.Common {
  using AddOn.Interfaces.V1;
  using Microsoft.FSharp.Core;
  using Microsoft.FSharp.Collections;
  using Microsoft.FSharp.Control;
  using System;

  public static partial class UtilitiesV2 {
    internal sealed partial class JoinMetaEntries : FSharpFunc<FSharpMap<string, string>, string> {
      /// <summary>
      /// Joins the formatted entries with semicolons and no trailing separator; an FSharpMap
      /// enumerates its pairs in ascending key order, so a map built as b then a still yields the a
      /// entry first, and an empty map yields an empty string.
      /// </summary>
      public override string Invoke(FSharpMap<string, string> meta) {
        return string.Join(";", SeqModule.Map(new FormatMetaEntry(), meta));
      }
    }
    [Serializable]
    internal sealed class PairFormatSecondA : FSharpFunc<string, string> {
      public FSharpFunc<string, string> inner;
      internal PairFormatSecondA(FSharpFunc<string, string> inner) {
        this.inner = inner;
      }
      /// <summary>
      /// This supplies the final argument, so the result is the finished string.
      /// </summary>
      public override string Invoke(string second) {
        return inner.Invoke(second);
      }
    }
    [Serializable]
    internal sealed class PairFormatFirstA : FSharpFunc<string, FSharpFunc<string, string>> {
      public FSharpFunc<string, FSharpFunc<string, string>> inner;
      internal PairFormatFirstA(FSharpFunc<string, FSharpFunc<string, string>> inner) {
        this.inner = inner;
      }
      /// <summary>
      /// Applies the first string at once and wraps the partially applied formatter, so the second
      /// string goes through PairFormatSecondA.
      /// </summary>
      public override FSharpFunc<string, string> Invoke(string first) {
        FSharpFunc<string, string> rest = inner.Invoke(first);
        return new PairFormatSecondA(rest);
      }
    }
    [Serializable]
    internal sealed class TripleFormatThird : FSharpFunc<string, string> {
      public FSharpFunc<string, string> inner;
      internal TripleFormatThird(FSharpFunc<string, string> inner) {
        this.inner = inner;
      }
      public override string Invoke(string third) {
        return inner.Invoke(third);
      }
    }
    [Serializable]
    internal sealed class TripleFormatSecond : FSharpFunc<string, FSharpFunc<string, string>> {
      public FSharpFunc<string, FSharpFunc<string, string>> inner;
      internal TripleFormatSecond(FSharpFunc<string, FSharpFunc<string, string>> inner) {
        this.inner = inner;
      }
      public override FSharpFunc<string, string> Invoke(string second) {
        FSharpFunc<string, string> rest = inner.Invoke(second);
        return new TripleFormatThird(rest);
      }
    }
    [Serializable]
    internal sealed class TripleFormatFirst : FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> {
      public FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> inner;
      internal TripleFormatFirst(FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> inner) {
        this.inner = inner;
      }
      public override FSharpFunc<string, FSharpFunc<string, string>> Invoke(string first) {
        FSharpFunc<string, FSharpFunc<string, string>> rest = inner.Invoke(first);
        return new TripleFormatSecond(rest);
      }
    }
    /// <summary>
    /// Same forwarding as PairFormatSecondA under a separate type.
    /// </summary>
    [Serializable]
    internal sealed class PairFormatSecondB : FSharpFunc<string, string> {
      public FSharpFunc<string, string> inner;
      internal PairFormatSecondB(FSharpFunc<string, string> inner) {
        this.inner = inner;
      }
      public override string Invoke(string second) {
        return inner.Invoke(second);
      }
    }
    [Serializable]
    internal sealed class PairFormatFirstB : FSharpFunc<string, FSharpFunc<string, string>> {
      public FSharpFunc<string, FSharpFunc<string, string>> inner;
      internal PairFormatFirstB(FSharpFunc<string, FSharpFunc<string, string>> inner) {
        this.inner = inner;
      }
      public override FSharpFunc<string, string> Invoke(string first) {
        FSharpFunc<string, string> rest = inner.Invoke(first);
        return new PairFormatSecondB(rest);
      }
    }
    /// <summary>
    /// Holds the four telemetry arguments until the adapters are known; Invoke receives the
    /// (telemetry, logger) pair and passes it to a new TelemetryAction&lt;T&gt; built from the held
    /// values.
    /// </summary>
    [Serializable]
    internal sealed class TrackActionWithAdapters<T> : FSharpFunc<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>, Unit> {
      public Utilities.AddonActionStrings action;
      /// <summary>
      /// None when the caller has no details or no metadata; both are passed through unchanged.
      /// </summary>
      public FSharpOption<string> details;
      public FSharpOption<FSharpMap<string, string>> metaData;
      public T addon;
      internal TrackActionWithAdapters(Utilities.AddonActionStrings action, FSharpOption<string> details, FSharpOption<FSharpMap<string, string>> metaData, T addon) {
        this.action = action;
        this.details = details;
        this.metaData = metaData;
        this.addon = addon;
      }
      public override Unit Invoke(Tuple<ITelemetryAdapterV1, ILoggerAdapterV1> tupledArg) {
        return new TelemetryAction<T>(action, details, metaData, addon).Invoke(tupledArg);
      }
    }
    [Serializable]
    internal sealed class SelectAdaptersV1 : FSharpFunc<LoadParametersV1, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>> {
      internal SelectAdaptersV1() {
      }
      /// <summary>
      /// Turns the load parameters into the (telemetry adapter, logger adapter) tuple that
      /// TrackActionWithAdapters expects.
      /// </summary>
      public override Tuple<ITelemetryAdapterV1, ILoggerAdapterV1> Invoke(LoadParametersV1 p) {
        return new Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>(p.telemetryAdapter, p.loggerAdapter);
      }
    }
    [Serializable]
    internal sealed class RequestAdaptersForTelemetry : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>>, UtilitiesV1.LoadParameterMsgs> {
      internal RequestAdaptersForTelemetry() {
      }
      /// <summary>
      /// Wraps the reply channel in a GetAdapters message; the state holder answers through it with
      /// an optional LoadParametersV1.
      /// </summary>
      public override UtilitiesV1.LoadParameterMsgs Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>> rc) {
        return UtilitiesV1.LoadParameterMsgs.NewGetAdapters(rc);
      }
    }
    [Serializable]
    internal sealed class TelemetryFunction<T> : OptimizedClosures.FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>, T, Unit> {
      internal TelemetryFunction() {
      }
      public override Unit Invoke(Utilities.AddonActionStrings action, FSharpOption<string> details, FSharpOption<FSharpMap<string, string>> metaData, T addon) {
        // PostAndReply blocks until the state holder replies, and null is F# None, so no timeout
        // is passed. On a None reply, Map and Iterate both skip and the action is dropped with no
        // error; on Some p, SelectAdaptersV1 builds the adapter pair and TrackActionWithAdapters
        // runs.
        OptionModule.Iterate(new TrackActionWithAdapters<T>(action, details, metaData, addon), OptionModule.Map(new SelectAdaptersV1(), UtilitiesV1.ParameterStateV1.PostAndReply(new RequestAdaptersForTelemetry(), null)));
        // Null is how F# unit is represented.
        return null;
      }
    }
    [Serializable]
    internal sealed class SelectLogger : FSharpFunc<LoadParametersV1, ILoggerAdapterV1> {
      internal SelectLogger() {
      }
      /// <summary>
      /// Logging needs only the logger, so the telemetry adapter is dropped.
      /// </summary>
      public override ILoggerAdapterV1 Invoke(LoadParametersV1 p) {
        return p.loggerAdapter;
      }
    }
    [Serializable]
    internal sealed class RequestAdaptersForLog : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>>, UtilitiesV1.LoadParameterMsgs> {
      internal RequestAdaptersForLog() {
      }
      /// <summary>
      /// Builds the same GetAdapters message as RequestAdaptersForTelemetry.
      /// </summary>
      public override UtilitiesV1.LoadParameterMsgs Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>> rc) {
        return UtilitiesV1.LoadParameterMsgs.NewGetAdapters(rc);
      }
    }
    [Serializable]
    internal sealed class LogFunction<T> : OptimizedClosures.FSharpFunc<T, Utilities.LogLevel, string, Unit> {
      internal LogFunction() {
      }
      public override Unit Invoke(T addon, Utilities.LogLevel level, string msg) {
        // Same request-then-skip pattern as TelemetryFunction: with no load parameters held the
        // message is silently dropped; otherwise the logger goes to LogWithAdapter along with the
        // addon, level and text.
        OptionModule.Iterate(new LogWithAdapter<T>(addon, level, msg), OptionModule.Map(new SelectLogger(), UtilitiesV1.ParameterStateV1.PostAndReply(new RequestAdaptersForLog(), null)));
        return null;
      }
    }
    [Serializable]
    internal sealed class PairFormatSecondC : FSharpFunc<string, string> {
      public FSharpFunc<string, string> inner;
      internal PairFormatSecondC(FSharpFunc<string, string> inner) {
        this.inner = inner;
      }
      public override string Invoke(string second) {
        return inner.Invoke(second);
      }
    }
    /// <summary>
    /// Behaves like PairFormatFirstA: the first string is applied immediately and the second is
    /// forwarded through PairFormatSecondC.
    /// </summary>
    [Serializable]
    internal sealed class PairFormatFirstC : FSharpFunc<string, FSharpFunc<string, string>> {
      public FSharpFunc<string, FSharpFunc<string, string>> inner;
      internal PairFormatFirstC(FSharpFunc<string, FSharpFunc<string, string>> inner) {
        this.inner = inner;
      }
      public override FSharpFunc<string, string> Invoke(string first) {
        FSharpFunc<string, string> rest = inner.Invoke(first);
        return new PairFormatSecondC(rest);
      }
    }
    [Serializable]
    internal sealed class PairFormatSecondD : FSharpFunc<string, string> {
      public FSharpFunc<string, string> inner;
      internal PairFormatSecondD(FSharpFunc<string, string> inner) {
        this.inner = inner;
      }
      public override string Invoke(string second) {
        return inner.Invoke(second);
      }
    }
    /// <summary>
    /// Behaves like PairFormatFirstA, forwarding the second string through PairFormatSecondD.
    /// </summary>
    [Serializable]
    internal sealed class PairFormatFirstD : FSharpFunc<string, FSharpFunc<string, string>> {
      public FSharpFunc<string, FSharpFunc<string, string>> inner;
      internal PairFormatFirstD(FSharpFunc<string, FSharpFunc<string, string>> inner) {
        this.inner = inner;
      }
      public override FSharpFunc<string, string> Invoke(string first) {
        FSharpFunc<string, string> rest = inner.Invoke(first);
        return new PairFormatSecondD(rest);
      }
    }
    [Serializable]
    internal sealed partial class DownloadCompleteStep<T> : FSharpFunc<byte[], FSharpChoice<byte[], Utilities.ChoiceMessage>> {
      /// <summary>
      /// Values for a step that maps downloaded bytes to a two-way choice, either a byte array or a
      /// Utilities.ChoiceMessage; every field is set once by the constructor.
      /// </summary>
      public bool trackAction;
      public T addon;
      public string manifestUrl;
      /// <summary>
      /// Curried four-argument telemetry call (action, details, metadata, addon); a
      /// TelemetryFunction&lt;T&gt; fits this type, since an OptimizedClosures.FSharpFunc is also
      /// an FSharpFunc that takes one argument at a time.
      /// </summary>
      public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction;
      /// <summary>
      /// Curried three-argument log call (addon, level, message), the shape of
      /// LogFunction&lt;T&gt;.
      /// </summary>
      public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction;
      internal DownloadCompleteStep(bool trackAction, T addon, string manifestUrl, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction, FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction) {
        this.trackAction = trackAction;
        this.addon = addon;
        this.manifestUrl = manifestUrl;
        this.telemetryFunction = telemetryFunction;
        this.logFunction = logFunction;
      }
    }
  }
}
