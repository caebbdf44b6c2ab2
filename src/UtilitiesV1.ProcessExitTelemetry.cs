/*
 * Supplies the function values that UtilitiesV1 code hands to F# helpers when it logs or records
 * an add-on action. Request objects wrap a reply channel into a GetAdapters message whose answer
 * is an optional LoadParametersV1. Selectors pull the telemetry and logger adapters out of those
 * parameters. Their output types match the inputs of the LogAndTelemeter and LogMessage actions,
 * which do the logging through those adapters. Curried formatters take string arguments one at a
 * time, and the metadata formatters render a map as "key: value" entries separated by ";". The A
 * and C groups repeat the same shapes, while B pairs a pair formatter with a logger-only path.
 */
namespace Addon.Common
{
  using System;
  using System.Collections.Generic;
  using System.Diagnostics;
  using Microsoft.FSharp.Collections;
  using Microsoft.FSharp.Control;
  using Microsoft.FSharp.Core;
  using AddOn.Interfaces.V1;

  public static partial class UtilitiesV1
  {
    /// <summary>
    /// Turns a reply channel into a GetAdapters message for the parameter agent. The reply type is
    /// an option, so whoever receives the reply must handle the case where no LoadParametersV1 is
    /// present.
    /// </summary>
    [Serializable]
    internal sealed class AdaptersRequestA : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>>, UtilitiesV1.LoadParameterMsgs>
    {
      [DebuggerNonUserCode]
      internal AdaptersRequestA()
      {
      }

      /// <summary>
      /// Stateless, so one instance can be reused; every call builds a fresh message around the
      /// channel it is given.
      /// </summary>
      public override UtilitiesV1.LoadParameterMsgs Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>> rc)
      {
        return UtilitiesV1.LoadParameterMsgs.NewGetAdapters(rc);
      }
    }

    /// <summary>
    /// Final stage of a two-string curried formatter. It holds the function that is left once the
    /// first string (the key) has been applied.
    /// </summary>
    [Serializable]
    internal sealed class EntryFormatA2 : FSharpFunc<string, string>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, string> clo2;

      [DebuggerNonUserCode]
      internal EntryFormatA2(FSharpFunc<string, string> clo2)
      {
        this.clo2 = clo2;
      }

      /// <summary>
      /// Applies the second string (the value) and returns the finished text unchanged from the
      /// wrapped function.
      /// </summary>
      public override string Invoke(string arg20)
      {
        return this.clo2.Invoke(arg20);
      }
    }

    /// <summary>
    /// First stage of the two-string curried formatter. Applying the key yields an EntryFormatA2
    /// that waits for the value.
    /// </summary>
    [Serializable]
    internal sealed class EntryFormatA1 : FSharpFunc<string, FSharpFunc<string, string>>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, FSharpFunc<string, string>> clo1;

      [DebuggerNonUserCode]
      internal EntryFormatA1(FSharpFunc<string, FSharpFunc<string, string>> clo1)
      {
        this.clo1 = clo1;
      }

      public override FSharpFunc<string, string> Invoke(string arg10)
      {
        // Partially applies the format function to the key; the result still expects the value.
        FSharpFunc<string, string> objB = this.clo1.Invoke(arg10);
        return new UtilitiesV1.EntryFormatA2(objB);
      }
    }

    /// <summary>
    /// Formats one metadata entry. For example, Key "os" and Value "win" give "os: win".
    /// </summary>
    [Serializable]
    internal sealed class MetaEntryFormatA : FSharpFunc<KeyValuePair<string, string>, string>
    {
      [DebuggerNonUserCode]
      internal MetaEntryFormatA()
      {
      }

      public override string Invoke(KeyValuePair<string, string> kvp)
      {
        // Builds a curried two-string function from the "%s: %s" format on every call. Key and
        // value are inserted verbatim, so a ';' or ':' inside them is not escaped.
        FSharpFunc<string, FSharpFunc<string, string>> stringFunc = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"));
        // InvokeFast supplies both arguments at once, key first and then value. The order follows
        // the positions of the two %s markers.
        return FSharpFunc<string, string>.InvokeFast<string>(new UtilitiesV1.EntryFormatA1(stringFunc), kvp.Key, kvp.Value);
      }
    }

    /// <summary>
    /// Renders a whole metadata map as one string by formatting each entry with MetaEntryFormatA.
    /// </summary>
    [Serializable]
    internal sealed class MetaDataFormatA : FSharpFunc<FSharpMap<string, string>, string>
    {
      [DebuggerNonUserCode]
      internal MetaDataFormatA()
      {
      }

      public override string Invoke(FSharpMap<string, string> meta)
      {
        // F# maps enumerate in key order. So {b→2, a→1} becomes "a: 1;b: 2", and an empty map
        // yields an empty string, because string.Join of no items returns "".
        return string.Join(";", SeqModule.Map<KeyValuePair<string, string>, string>(new UtilitiesV1.MetaEntryFormatA(), (IEnumerable<KeyValuePair<string, string>>) meta));
      }
    }

    /// <summary>
    /// Last stage of a three-string curried function; it applies the third argument and returns the
    /// result.
    /// </summary>
    [Serializable]
    internal sealed class TripleFormatA3 : FSharpFunc<string, string>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, string> clo3;

      [DebuggerNonUserCode]
      internal TripleFormatA3(FSharpFunc<string, string> clo3)
      {
        this.clo3 = clo3;
      }

      public override string Invoke(string arg30)
      {
        return this.clo3.Invoke(arg30);
      }
    }

    /// <summary>
    /// Middle stage of the three-string chain. Applying the second argument wraps what remains in a
    /// TripleFormatA3.
    /// </summary>
    [Serializable]
    internal sealed class TripleFormatA2 : FSharpFunc<string, FSharpFunc<string, string>>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, FSharpFunc<string, string>> clo2;

      [DebuggerNonUserCode]
      internal TripleFormatA2(FSharpFunc<string, FSharpFunc<string, string>> clo2)
      {
        this.clo2 = clo2;
      }

      public override FSharpFunc<string, string> Invoke(string arg20)
      {
        FSharpFunc<string, string> objB = this.clo2.Invoke(arg20);
        return new UtilitiesV1.TripleFormatA3(objB);
      }
    }

    /// <summary>
    /// Entry point of the three-string chain. Each Invoke consumes one string and returns the next
    /// stage, so all three strings must be supplied before any text is produced.
    /// </summary>
    [Serializable]
    internal sealed class TripleFormatA1 : FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> clo1;

      [DebuggerNonUserCode]
      internal TripleFormatA1(FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> clo1)
      {
        this.clo1 = clo1;
      }

      public override FSharpFunc<string, FSharpFunc<string, string>> Invoke(string arg10)
      {
        FSharpFunc<string, FSharpFunc<string, string>> objB = this.clo1.Invoke(arg10);
        return new UtilitiesV1.TripleFormatA2(objB);
      }
    }

    /// <summary>
    /// Last stage of a two-string curried function; it forwards the second string to the captured
    /// function.
    /// </summary>
    [Serializable]
    internal sealed class PairFormatA2 : FSharpFunc<string, string>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, string> clo2;

      [DebuggerNonUserCode]
      internal PairFormatA2(FSharpFunc<string, string> clo2)
      {
        this.clo2 = clo2;
      }

      public override string Invoke(string arg20)
      {
        return this.clo2.Invoke(arg20);
      }
    }

    /// <summary>
    /// First stage of the two-string chain; applying the first string returns a PairFormatA2
    /// awaiting the second.
    /// </summary>
    [Serializable]
    internal sealed class PairFormatA1 : FSharpFunc<string, FSharpFunc<string, string>>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, FSharpFunc<string, string>> clo1;

      [DebuggerNonUserCode]
      internal PairFormatA1(FSharpFunc<string, FSharpFunc<string, string>> clo1)
      {
        this.clo1 = clo1;
      }

      public override FSharpFunc<string, string> Invoke(string arg10)
      {
        FSharpFunc<string, string> objB = this.clo1.Invoke(arg10);
        return new UtilitiesV1.PairFormatA2(objB);
      }
    }

    /// <summary>
    /// Captures everything needed to report one add-on action, then runs it later once the
    /// telemetry and logger adapters are available.
    /// </summary>
    [Serializable]
    internal sealed class LogAndTelemeterA<T> : FSharpFunc<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>, Unit>
    {
      public T addon;
      public string executablePath;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public Utilities.AddonActionStrings action;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpOption<string> details;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpOption<FSharpMap<string, string>> metaData;

      /// <summary>
      /// Stores the captured values without copying or checking them, so null references surface
      /// only when Invoke runs.
      /// </summary>
      [DebuggerNonUserCode]
      internal LogAndTelemeterA(T addon, string executablePath, Utilities.AddonActionStrings action, FSharpOption<string> details, FSharpOption<FSharpMap<string, string>> metaData)
      {
        this.addon = addon;
        this.executablePath = executablePath;
        this.action = action;
        this.details = details;
        this.metaData = metaData;
      }

      /// <summary>
      /// Builds a new TrackActionEvent from the captured add-on, action, details and metadata on
      /// every call. It then applies that event to the adapter pair, which must be ordered
      /// telemetry first and logger second.
      /// </summary>
      public override Unit Invoke(Tuple<ITelemetryAdapterV1, ILoggerAdapterV1> tupledArg)
      {
        return new TrackActionEvent<T>(addon, action, details, metaData).Invoke(tupledArg);
      }
    }

    /// <summary>
    /// Projects loaded parameters onto the adapter pair that LogAndTelemeterA expects.
    /// </summary>
    [Serializable]
    internal sealed class AdaptersSelectorA : FSharpFunc<LoadParametersV1, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>
    {
      [DebuggerNonUserCode]
      internal AdaptersSelectorA()
      {
      }

      public override Tuple<ITelemetryAdapterV1, ILoggerAdapterV1> Invoke(LoadParametersV1 p)
      {
        // Puts telemetry in Item1 and the logger in Item2; swapping them would not compile against
        // consumers typed on this tuple.
        return new Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>(p.telemetryAdapter, p.loggerAdapter);
      }
    }

    /// <summary>
    /// Same message construction as AdaptersRequestA, kept as a separate function value for the B
    /// path.
    /// </summary>
    [Serializable]
    internal sealed class AdaptersRequestB : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>>, UtilitiesV1.LoadParameterMsgs>
    {
      [DebuggerNonUserCode]
      internal AdaptersRequestB()
      {
      }

      public override UtilitiesV1.LoadParameterMsgs Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>> rc)
      {
        return UtilitiesV1.LoadParameterMsgs.NewGetAdapters(rc);
      }
    }

    /// <summary>
    /// Final stage of the B two-string formatter; it applies the second string to the captured
    /// function.
    /// </summary>
    [Serializable]
    internal sealed class PairFormatB2 : FSharpFunc<string, string>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, string> clo2;

      [DebuggerNonUserCode]
      internal PairFormatB2(FSharpFunc<string, string> clo2)
      {
        this.clo2 = clo2;
      }

      public override string Invoke(string arg20)
      {
        return this.clo2.Invoke(arg20);
      }
    }

    /// <summary>
    /// First stage of the B two-string formatter; it returns a PairFormatB2 holding the partially
    /// applied function.
    /// </summary>
    [Serializable]
    internal sealed class PairFormatB1 : FSharpFunc<string, FSharpFunc<string, string>>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, FSharpFunc<string, string>> clo1;

      [DebuggerNonUserCode]
      internal PairFormatB1(FSharpFunc<string, FSharpFunc<string, string>> clo1)
      {
        this.clo1 = clo1;
      }

      public override FSharpFunc<string, string> Invoke(string arg10)
      {
        FSharpFunc<string, string> objB = this.clo1.Invoke(arg10);
        return new UtilitiesV1.PairFormatB2(objB);
      }
    }

    /// <summary>
    /// Writes one informational log line attributed to the add-on. It needs only the logger
    /// adapter, not telemetry.
    /// </summary>
    [Serializable]
    internal sealed class LogMessageB<T> : FSharpFunc<ILoggerAdapterV1, Unit>
    {
      public T addon;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public string msg;

      [DebuggerNonUserCode]
      internal LogMessageB(T addon, string msg)
      {
        this.addon = addon;
        this.msg = msg;
      }

      public override Unit Invoke(ILoggerAdapterV1 logger)
      {
        // The add-on's Id and Version are read at run time, as the logger's source and id.
        string id = ((dynamic)addon).Id;
        // Both members are bound dynamically. If the add-on's runtime type lacks Id or Version, or
        // Version does not convert to int, the binder throws here and nothing is logged.
        int version = ((dynamic)addon).Version;
        // The argument order is id, version, message, matching the values read above.
        logger.Info(id, version, msg);
        // Null is how F# Unit is represented, so returning it signals completion with no value.
        return null;
      }
    }

    /// <summary>
    /// Picks only the logger from the loaded parameters; the telemetry adapter is ignored on this
    /// path.
    /// </summary>
    [Serializable]
    internal sealed class LoggerSelectorB : FSharpFunc<LoadParametersV1, ILoggerAdapterV1>
    {
      [DebuggerNonUserCode]
      internal LoggerSelectorB()
      {
      }

      public override ILoggerAdapterV1 Invoke(LoadParametersV1 p)
      {
        return p.loggerAdapter;
      }
    }

    /// <summary>
    /// Same GetAdapters message construction as the A and B requests, used by the C path.
    /// </summary>
    [Serializable]
    internal sealed class AdaptersRequestC : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>>, UtilitiesV1.LoadParameterMsgs>
    {
      [DebuggerNonUserCode]
      internal AdaptersRequestC()
      {
      }

      public override UtilitiesV1.LoadParameterMsgs Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>> rc)
      {
        return UtilitiesV1.LoadParameterMsgs.NewGetAdapters(rc);
      }
    }

    /// <summary>
    /// Final stage of the C two-string entry formatter; it applies the value to the function
    /// already holding the key.
    /// </summary>
    [Serializable]
    internal sealed class EntryFormatC2 : FSharpFunc<string, string>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, string> clo2;

      [DebuggerNonUserCode]
      internal EntryFormatC2(FSharpFunc<string, string> clo2)
      {
        this.clo2 = clo2;
      }

      public override string Invoke(string arg20)
      {
        return this.clo2.Invoke(arg20);
      }
    }

    /// <summary>
    /// First stage of the C entry formatter; applying the key returns an EntryFormatC2.
    /// </summary>
    [Serializable]
    internal sealed class EntryFormatC1 : FSharpFunc<string, FSharpFunc<string, string>>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, FSharpFunc<string, string>> clo1;

      [DebuggerNonUserCode]
      internal EntryFormatC1(FSharpFunc<string, FSharpFunc<string, string>> clo1)
      {
        this.clo1 = clo1;
      }

      public override FSharpFunc<string, string> Invoke(string arg10)
      {
        FSharpFunc<string, string> objB = this.clo1.Invoke(arg10);
        return new UtilitiesV1.EntryFormatC2(objB);
      }
    }

    /// <summary>
    /// Formats one metadata pair as "key: value", the same as MetaEntryFormatA.
    /// </summary>
    [Serializable]
    internal sealed class MetaEntryFormatC : FSharpFunc<KeyValuePair<string, string>, string>
    {
      [DebuggerNonUserCode]
      internal MetaEntryFormatC()
      {
      }

      public override string Invoke(KeyValuePair<string, string> kvp)
      {
        // The format function is rebuilt on every call rather than cached, so each entry parses
        // "%s: %s" again.
        FSharpFunc<string, FSharpFunc<string, string>> stringFunc = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"));
        // Applies the key, then the value. For example, Key "id" and Value "7" give "id: 7".
        return FSharpFunc<string, string>.InvokeFast<string>(new UtilitiesV1.EntryFormatC1(stringFunc), kvp.Key, kvp.Value);
      }
    }

    /// <summary>
    /// Joins the formatted metadata entries with ";" in the map's key order, with no trailing
    /// separator.
    /// </summary>
    [Serializable]
    internal sealed class MetaDataFormatC : FSharpFunc<FSharpMap<string, string>, string>
    {
      [DebuggerNonUserCode]
      internal MetaDataFormatC()
      {
      }

      public override string Invoke(FSharpMap<string, string> meta)
      {
        // Seq.Map is lazy, so the entries are formatted only while string.Join enumerates them.
        return string.Join(";", SeqModule.Map<KeyValuePair<string, string>, string>(new UtilitiesV1.MetaEntryFormatC(), (IEnumerable<KeyValuePair<string, string>>) meta));
      }
    }

    /// <summary>
    /// Last stage of the C three-string chain; it returns the fully applied result.
    /// </summary>
    [Serializable]
    internal sealed class TripleFormatC3 : FSharpFunc<string, string>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, string> clo3;

      [DebuggerNonUserCode]
      internal TripleFormatC3(FSharpFunc<string, string> clo3)
      {
        this.clo3 = clo3;
      }

      public override string Invoke(string arg30)
      {
        return this.clo3.Invoke(arg30);
      }
    }

    /// <summary>
    /// Middle stage of the C three-string chain; it wraps the remaining function in a
    /// TripleFormatC3.
    /// </summary>
    [Serializable]
    internal sealed class TripleFormatC2 : FSharpFunc<string, FSharpFunc<string, string>>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, FSharpFunc<string, string>> clo2;

      [DebuggerNonUserCode]
      internal TripleFormatC2(FSharpFunc<string, FSharpFunc<string, string>> clo2)
      {
        this.clo2 = clo2;
      }

      public override FSharpFunc<string, string> Invoke(string arg20)
      {
        FSharpFunc<string, string> objB = this.clo2.Invoke(arg20);
        return new UtilitiesV1.TripleFormatC3(objB);
      }
    }

    /// <summary>
    /// Entry stage of the C three-string chain; the first string is applied immediately and the
    /// rest deferred.
    /// </summary>
    [Serializable]
    internal sealed class TripleFormatC1 : FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> clo1;

      [DebuggerNonUserCode]
      internal TripleFormatC1(FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> clo1)
      {
        this.clo1 = clo1;
      }

      public override FSharpFunc<string, FSharpFunc<string, string>> Invoke(string arg10)
      {
        FSharpFunc<string, FSharpFunc<string, string>> objB = this.clo1.Invoke(arg10);
        return new UtilitiesV1.TripleFormatC2(objB);
      }
    }

    /// <summary>
    /// Final stage of the C two-string chain; it forwards the second argument.
    /// </summary>
    [Serializable]
    internal sealed class PairFormatC2 : FSharpFunc<string, string>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, string> clo2;

      [DebuggerNonUserCode]
      internal PairFormatC2(FSharpFunc<string, string> clo2)
      {
        this.clo2 = clo2;
      }

      public override string Invoke(string arg20)
      {
        return this.clo2.Invoke(arg20);
      }
    }

    /// <summary>
    /// First stage of the C two-string chain; it returns a PairFormatC2 awaiting the second string.
    /// </summary>
    [Serializable]
    internal sealed class PairFormatC1 : FSharpFunc<string, FSharpFunc<string, string>>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, FSharpFunc<string, string>> clo1;

      [DebuggerNonUserCode]
      internal PairFormatC1(FSharpFunc<string, FSharpFunc<string, string>> clo1)
      {
        this.clo1 = clo1;
      }

      public override FSharpFunc<string, string> Invoke(string arg10)
      {
        FSharpFunc<string, string> objB = this.clo1.Invoke(arg10);
        return new UtilitiesV1.PairFormatC2(objB);
      }
    }

    /// <summary>
    /// Captures an add-on action for later reporting through the adapter pair. It stores a plain
    /// details string alongside the optional details where the A variant stores an executable path.
    /// </summary>
    [Serializable]
    internal sealed class LogAndTelemeterC<T> : FSharpFunc<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>, Unit>
    {
      public T addon;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public Utilities.AddonActionStrings action;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public string details_0;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpOption<string> details;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpOption<FSharpMap<string, string>> metaData;

      [DebuggerNonUserCode]
      internal LogAndTelemeterC(T addon, Utilities.AddonActionStrings action, string details_0, FSharpOption<string> details, FSharpOption<FSharpMap<string, string>> metaData)
      {
        this.addon = addon;
        this.action = action;
        this.details_0 = details_0;
        this.details = details;
        this.metaData = metaData;
      }

      /// <summary>
      /// Only the optional details reach TrackActionEvent, together with the add-on, action and
      /// metadata; a new event object is built per call.
      /// </summary>
      public override Unit Invoke(Tuple<ITelemetryAdapterV1, ILoggerAdapterV1> tupledArg)
      {
        return new TrackActionEvent<T>(addon, action, details, metaData).Invoke(tupledArg);
      }
    }

    /// <summary>
    /// Same projection as AdaptersSelectorA: telemetry in Item1, logger in Item2, to match
    /// LogAndTelemeterC's input.
    /// </summary>
    [Serializable]
    internal sealed class AdaptersSelectorC : FSharpFunc<LoadParametersV1, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>
    {
      [DebuggerNonUserCode]
      internal AdaptersSelectorC()
      {
      }

      public override Tuple<ITelemetryAdapterV1, ILoggerAdapterV1> Invoke(LoadParametersV1 p)
      {
        return new Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>(p.telemetryAdapter, p.loggerAdapter);
      }
    }
  }
}
