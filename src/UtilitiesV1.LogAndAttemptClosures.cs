/*
 * Provides the F# function objects behind a logging and attempt-counting layer. Wrapper closures
 * feed curried string arguments into F# printf-style formatters one step at a time. Request
 * objects and selectors build an adapter request and pick the telemetry and logger adapters out of
 * load parameters, and per-level closures forward messages to an ILoggerAdapterV1.
 * CountAttemptClosure advances a counter kept in an app-state store and hands the result through
 * the `either` builder's Bind to TrackAttemptClosure, which can record the attempt through a
 * telemetry function. MetaDataFormatter turns a string map into one line of text.
 */
using AddOn.Interfaces.V1;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using System;
using System.Collections.Generic;

namespace Addon.Common {
  public static partial class UtilitiesV1 {
    internal sealed partial class PrefixArg1Closure : FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> {
      /// <summary>
      /// Three-argument curried string function being wrapped. Invoke applies only the first
      /// argument and wraps what is left in PrefixArg2Closure, which wraps the last step in
      /// PrefixArg3Closure, so a full call passes through three wrapper layers.
      /// </summary>
      public FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> clo1;
      internal PrefixArg1Closure(FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> clo1) {
        this.clo1 = clo1;
      }
      public override FSharpFunc<string, FSharpFunc<string, string>> Invoke(string arg10) {
        FSharpFunc<string, FSharpFunc<string, string>> next = clo1.Invoke(arg10);
        return new PrefixArg2Closure(next);
      }
    }

    /// <summary>
    /// Last layer of the prefix chain: passes the final string straight to the captured function
    /// and returns its result unchanged.
    /// </summary>
    [Serializable]
    internal sealed class PrefixArg3Closure : FSharpFunc<string, string> {
      public FSharpFunc<string, string> clo2;
      internal PrefixArg3Closure(FSharpFunc<string, string> clo2) {
        this.clo2 = clo2;
      }
      public override string Invoke(string arg20) {
        return clo2.Invoke(arg20);
      }
    }

    /// <summary>
    /// Middle layer of the prefix chain: applies the second argument and wraps the remaining
    /// one-argument function so the third call still goes through a wrapper.
    /// </summary>
    [Serializable]
    internal sealed class PrefixArg2Closure : FSharpFunc<string, FSharpFunc<string, string>> {
      public FSharpFunc<string, FSharpFunc<string, string>> clo1;
      internal PrefixArg2Closure(FSharpFunc<string, FSharpFunc<string, string>> clo1) {
        this.clo1 = clo1;
      }
      public override FSharpFunc<string, string> Invoke(string arg10) {
        FSharpFunc<string, string> next = clo1.Invoke(arg10);
        return new PrefixArg3Closure(next);
      }
    }

    /// <summary>
    /// Projection applied to a LoadParametersV1 value; it pairs the telemetry adapter and logger
    /// adapter in that order without checking either for null.
    /// </summary>
    [Serializable]
    internal sealed class TelemetryAndLoggerSelector : FSharpFunc<LoadParametersV1, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>> {
      internal TelemetryAndLoggerSelector() {
      }
      public override Tuple<ITelemetryAdapterV1, ILoggerAdapterV1> Invoke(LoadParametersV1 p) {
        return new Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>(p.telemetryAdapter, p.loggerAdapter);
      }
    }

    /// <summary>
    /// Builds the GetAdapters message around a reply channel whose answer is an optional
    /// LoadParametersV1, so the receiver can reply None when no parameters are loaded.
    /// </summary>
    [Serializable]
    internal sealed class TelemetryAndLoggerRequest : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>>, LoadParameterMsgs> {
      internal TelemetryAndLoggerRequest() {
      }
      public override LoadParameterMsgs Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>> rc) {
        return LoadParameterMsgs.NewGetAdapters(rc);
      }
    }

    /// <summary>
    /// Three-argument closure that sends message, numeric id and context to the captured logger's
    /// Error method. Returning null is how F# unit is represented at runtime, so callers get unit
    /// back.
    /// </summary>
    [Serializable]
    internal sealed class LogErrorClosure : OptimizedClosures.FSharpFunc<string, int, string, Unit> {
      public ILoggerAdapterV1 logger;
      internal LogErrorClosure(ILoggerAdapterV1 logger) {
        this.logger = logger;
      }
      public override Unit Invoke(string message, int id, string context) {
        logger.Error(message, id, context);
        return null;
      }
    }

    /// <summary>
    /// Same shape as LogErrorClosure, but it writes at Warn level.
    /// </summary>
    [Serializable]
    internal sealed class LogWarnClosure : OptimizedClosures.FSharpFunc<string, int, string, Unit> {
      public ILoggerAdapterV1 logger;
      internal LogWarnClosure(ILoggerAdapterV1 logger) {
        this.logger = logger;
      }
      public override Unit Invoke(string message, int id, string context) {
        logger.Warn(message, id, context);
        return null;
      }
    }

    /// <summary>
    /// Same shape as LogErrorClosure, but it writes at Info level.
    /// </summary>
    [Serializable]
    internal sealed class LogInfoClosure : OptimizedClosures.FSharpFunc<string, int, string, Unit> {
      public ILoggerAdapterV1 logger;
      internal LogInfoClosure(ILoggerAdapterV1 logger) {
        this.logger = logger;
      }
      public override Unit Invoke(string message, int id, string context) {
        logger.Info(message, id, context);
        return null;
      }
    }

    /// <summary>
    /// Same shape as LogErrorClosure, but it writes at Debug level.
    /// </summary>
    [Serializable]
    internal sealed class LogDebugClosure : OptimizedClosures.FSharpFunc<string, int, string, Unit> {
      public ILoggerAdapterV1 logger;
      internal LogDebugClosure(ILoggerAdapterV1 logger) {
        this.logger = logger;
      }
      public override Unit Invoke(string message, int id, string context) {
        logger.Debug(message, id, context);
        return null;
      }
    }

    /// <summary>
    /// Forwards message, id and context to Error on the captured logger in the same way as
    /// LogErrorClosure.
    /// </summary>
    [Serializable]
    internal sealed class LoggerErrorClosure : OptimizedClosures.FSharpFunc<string, int, string, Unit> {
      public ILoggerAdapterV1 logger;
      internal LoggerErrorClosure(ILoggerAdapterV1 logger) {
        this.logger = logger;
      }
      public override Unit Invoke(string message, int id, string context) {
        logger.Error(message, id, context);
        return null;
      }
    }

    /// <summary>
    /// Forwards message, id and context to Warn on the captured logger.
    /// </summary>
    [Serializable]
    internal sealed class LoggerWarnClosure : OptimizedClosures.FSharpFunc<string, int, string, Unit> {
      public ILoggerAdapterV1 logger;
      internal LoggerWarnClosure(ILoggerAdapterV1 logger) {
        this.logger = logger;
      }
      public override Unit Invoke(string message, int id, string context) {
        logger.Warn(message, id, context);
        return null;
      }
    }

    /// <summary>
    /// Forwards message, id and context to Info on the captured logger.
    /// </summary>
    [Serializable]
    internal sealed class LoggerInfoClosure : OptimizedClosures.FSharpFunc<string, int, string, Unit> {
      public ILoggerAdapterV1 logger;
      internal LoggerInfoClosure(ILoggerAdapterV1 logger) {
        this.logger = logger;
      }
      public override Unit Invoke(string message, int id, string context) {
        logger.Info(message, id, context);
        return null;
      }
    }

    /// <summary>
    /// Forwards message, id and context to Debug on the captured logger.
    /// </summary>
    [Serializable]
    internal sealed class LoggerDebugClosure : OptimizedClosures.FSharpFunc<string, int, string, Unit> {
      public ILoggerAdapterV1 logger;
      internal LoggerDebugClosure(ILoggerAdapterV1 logger) {
        this.logger = logger;
      }
      public override Unit Invoke(string message, int id, string context) {
        logger.Debug(message, id, context);
        return null;
      }
    }

    /// <summary>
    /// Projection that keeps only the logger adapter from the load parameters. The telemetry
    /// adapter is dropped.
    /// </summary>
    [Serializable]
    internal sealed class LoggerSelector : FSharpFunc<LoadParametersV1, ILoggerAdapterV1> {
      internal LoggerSelector() {
      }
      public override ILoggerAdapterV1 Invoke(LoadParametersV1 p) {
        return p.loggerAdapter;
      }
    }

    /// <summary>
    /// Produces the same GetAdapters request as TelemetryAndLoggerRequest, for the path that only
    /// needs the logger.
    /// </summary>
    [Serializable]
    internal sealed class LoggerRequest : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>>, LoadParameterMsgs> {
      internal LoggerRequest() {
      }
      public override LoadParameterMsgs Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>> rc) {
        return LoadParameterMsgs.NewGetAdapters(rc);
      }
    }

    /// <summary>
    /// Second step of the attempt-format chain: passes the attempt string to the formatter's final
    /// stage.
    /// </summary>
    [Serializable]
    internal sealed class AttemptFormatArg2Closure : FSharpFunc<string, string> {
      public FSharpFunc<string, string> clo2;
      internal AttemptFormatArg2Closure(FSharpFunc<string, string> clo2) {
        this.clo2 = clo2;
      }
      public override string Invoke(string arg20) {
        return clo2.Invoke(arg20);
      }
    }

    /// <summary>
    /// First step of the attempt-format chain: applies the key to the curried "%s_%s" formatter and
    /// wraps the resulting one-argument function.
    /// </summary>
    [Serializable]
    internal sealed class AttemptFormatArg1Closure : FSharpFunc<string, FSharpFunc<string, string>> {
      public FSharpFunc<string, FSharpFunc<string, string>> clo1;
      internal AttemptFormatArg1Closure(FSharpFunc<string, FSharpFunc<string, string>> clo1) {
        this.clo1 = clo1;
      }
      public override FSharpFunc<string, string> Invoke(string arg10) {
        FSharpFunc<string, string> next = clo1.Invoke(arg10);
        return new AttemptFormatArg2Closure(next);
      }
    }

    /// <summary>
    /// Continuation run by CountAttemptClosure's Bind with the new attempt number as a string. When
    /// tracking is off it does nothing else, and both branches end in the builder's Return of unit.
    /// </summary>
    [Serializable]
    internal sealed class TrackAttemptClosure<T> : FSharpFunc<string, FSharpChoice<Unit, Utilities.ChoiceMessage>> {
      public T addon;
      public bool trackAction;
      public string maxAttemptKey;
      public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction;
      internal TrackAttemptClosure(T addon, bool trackAction, string maxAttemptKey, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction) {
        this.addon = addon;
        this.trackAction = trackAction;
        this.maxAttemptKey = maxAttemptKey;
        this.telemetryFunction = telemetryFunction;
      }
      public override FSharpChoice<Unit, Utilities.ChoiceMessage> Invoke(string attempt) {
        var builder = Utilities.either;
        Unit result;
        // Only here is telemetry sent. With maxAttemptKey "retry" and attempt "2", the formatted
        // details become "retry_2".
        if (trackAction) {
          FSharpFunc<string, FSharpFunc<string, string>> format = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s_%s"));
          string details = FSharpFunc<string, string>.InvokeFast<string>(new AttemptFormatArg1Closure(format), maxAttemptKey, attempt);
          // Sends a SetAppstateValue action with Some(details) and no metadata map (null is F#
          // None), then the addon value last, through the four-argument curried telemetry
          // function.
          result = FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, T, Unit>(telemetryFunction, Utilities.AddonActionStrings.SetAppstateValue, FSharpOption<string>.Some(details), null, addon);
        } else {
          // Without tracking, unit (null) is returned as the success value, so the count still
          // advances but nothing is reported.
          result = null;
        }
        return builder.Return<Unit, Utilities.ChoiceMessage>(result);
      }
    }

    /// <summary>
    /// Reads the stored attempt count for maxAttemptKey, writes the next value back and binds the
    /// outcome into TrackAttemptClosure. The stored value runs "1", "2", "3"; three calls from an
    /// empty store yield "1", "2", "3", and a fourth call sees "3" and reports MaxAttemptsReached.
    /// </summary>
    [Serializable]
    internal sealed class CountAttemptClosure<T> : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceMessage>> {
      public T addon;
      public bool trackAction;
      public IAppStateDataStoreAdapterV1 appstate;
      public string maxAttemptKey;
      public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction;
      internal CountAttemptClosure(T addon, bool trackAction, IAppStateDataStoreAdapterV1 appstate, string maxAttemptKey, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction) {
        this.addon = addon;
        this.trackAction = trackAction;
        this.appstate = appstate;
        this.maxAttemptKey = maxAttemptKey;
        this.telemetryFunction = telemetryFunction;
      }
      public override FSharpChoice<Unit, Utilities.ChoiceMessage> Invoke(Unit unitVar) {
        var builder = Utilities.either;
        // An absent entry comes back as F# None, which is null, so the null test below tells a
        // first attempt apart from a later one.
        FSharpOption<string> current = appstate.RequestEntry(maxAttemptKey);
        FSharpChoice<string, Utilities.ChoiceMessage> attempt;
        if (current != null) {
          // The comparisons are exact, ordinal string matches. Any stored value other than "1" or
          // "2", including "3" or text that is not a number, falls to the max-reached branch.
          if (string.Equals(current.Value, "1")) {
            appstate.AddEntry(maxAttemptKey, "2");
            attempt = FSharpChoice<string, Utilities.ChoiceMessage>.NewChoice1Of2("2");
          } else if (string.Equals(current.Value, "2")) {
            appstate.AddEntry(maxAttemptKey, "3");
            attempt = FSharpChoice<string, Utilities.ChoiceMessage>.NewChoice1Of2("3");
          } else {
            // At the limit nothing is written to the store, so the key keeps its last value and
            // every later call also lands here.
            Tuple<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>> maxReached = new Tuple<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(Utilities.AddonActionStrings.MaxAttemptsReached, null, null);
            // The failure side carries an Action message with MaxAttemptsReached and no details or
            // metadata, instead of an attempt string.
            attempt = FSharpChoice<string, Utilities.ChoiceMessage>.NewChoice2Of2(Utilities.ChoiceMessage.NewAction(maxReached));
          }
        } else {
          // First attempt: the key is created with "1" before the value is handed on.
          appstate.AddEntry(maxAttemptKey, "1");
          attempt = FSharpChoice<string, Utilities.ChoiceMessage>.NewChoice1Of2("1");
        }
        // The attempt choice and the tracking continuation go to the builder's Bind. Any failure
        // case must therefore be handled by that builder.
        return builder.Bind<string, Utilities.ChoiceMessage, Unit>(attempt, new TrackAttemptClosure<T>(addon, trackAction, maxAttemptKey, telemetryFunction));
      }
    }

    /// <summary>
    /// Final stage of the "key: value" formatting chain: passes the value to the formatter.
    /// </summary>
    [Serializable]
    internal sealed class MetaEntryArg2Closure : FSharpFunc<string, string> {
      public FSharpFunc<string, string> clo2;
      internal MetaEntryArg2Closure(FSharpFunc<string, string> clo2) {
        this.clo2 = clo2;
      }
      public override string Invoke(string arg20) {
        return clo2.Invoke(arg20);
      }
    }

    /// <summary>
    /// Applies the entry key to the "%s: %s" formatter and wraps the function that still waits for
    /// the value.
    /// </summary>
    [Serializable]
    internal sealed class MetaEntryArg1Closure : FSharpFunc<string, FSharpFunc<string, string>> {
      public FSharpFunc<string, FSharpFunc<string, string>> clo1;
      internal MetaEntryArg1Closure(FSharpFunc<string, FSharpFunc<string, string>> clo1) {
        this.clo1 = clo1;
      }
      public override FSharpFunc<string, string> Invoke(string arg10) {
        FSharpFunc<string, string> next = clo1.Invoke(arg10);
        return new MetaEntryArg2Closure(next);
      }
    }

    /// <summary>
    /// Formats one map entry. For key "env" and value "prod" the result is "env: prod".
    /// </summary>
    [Serializable]
    internal sealed class MetaEntryFormatter : FSharpFunc<KeyValuePair<string, string>, string> {
      internal MetaEntryFormatter() {
      }
      public override string Invoke(KeyValuePair<string, string> kvp) {
        // The format object is rebuilt on every Invoke, so each entry gets a fresh curried
        // formatter.
        FSharpFunc<string, FSharpFunc<string, string>> format = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"));
        return FSharpFunc<string, string>.InvokeFast<string>(new MetaEntryArg1Closure(format), kvp.Key, kvp.Value);
      }
    }

    /// <summary>
    /// Joins every formatted entry with ";" and no added spaces. An F# map enumerates in key order,
    /// so {b→2, a→1} gives "a: 1;b: 2". An empty map gives an empty string.
    /// </summary>
    [Serializable]
    internal sealed class MetaDataFormatter : FSharpFunc<FSharpMap<string, string>, string> {
      internal MetaDataFormatter() {
      }
      public override string Invoke(FSharpMap<string, string> meta) {
        return string.Join(";", SeqModule.Map<KeyValuePair<string, string>, string>(new MetaEntryFormatter(), meta));
      }
    }

    /// <summary>
    /// Final stage of the pair-format chain: applies the second string and returns the formatted
    /// text.
    /// </summary>
    [Serializable]
    internal sealed class PairFormatArg2Closure : FSharpFunc<string, string> {
      public FSharpFunc<string, string> clo2;
      internal PairFormatArg2Closure(FSharpFunc<string, string> clo2) {
        this.clo2 = clo2;
      }
      public override string Invoke(string arg20) {
        return clo2.Invoke(arg20);
      }
    }

    /// <summary>
    /// Applies the first string to a two-argument curried formatter and wraps the rest in
    /// PairFormatArg2Closure, the same pattern as the attempt and meta-entry chains.
    /// </summary>
    [Serializable]
    internal sealed class PairFormatArg1Closure : FSharpFunc<string, FSharpFunc<string, string>> {
      public FSharpFunc<string, FSharpFunc<string, string>> clo1;
      internal PairFormatArg1Closure(FSharpFunc<string, FSharpFunc<string, string>> clo1) {
        this.clo1 = clo1;
      }
      public override FSharpFunc<string, string> Invoke(string arg10) {
        FSharpFunc<string, string> next = clo1.Invoke(arg10);
        return new PairFormatArg2Closure(next);
      }
    }
  }
}
