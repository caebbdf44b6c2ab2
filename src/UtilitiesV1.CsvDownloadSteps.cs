/*
 * Builds the curried function objects that download a CSV manifest and report each stage. A start
 * step reports DownloadStart and fetches bytes through the downloader. A missing result becomes a
 * FailureServiceTagCsv failure; on success the bytes go to a completion step that reports
 * DownloadComplete and passes them on unchanged. Each step reports either to a telemetry function
 * or to a log function, chosen by a trackAction flag handed from step to step. The telemetry and
 * log sinks get the current adapters by posting a GetAdapters message to ParameterStateV1 and
 * waiting for the reply, and do nothing when the reply is None.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.CompilerServices;
using AddOn.Interfaces.V1;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Reflection;

namespace Addon.Common
{
  public static partial class UtilitiesV1
  {
    internal sealed partial class SelectTracingLogging : FSharpFunc<LoadParametersV1, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>
    {
      /// <summary>
      /// Splits the loaded parameters into the telemetry and logger pair that the action tracker
      /// needs; other fields are ignored.
      /// </summary>
      public override Tuple<ITelemetryAdapterV1, ILoggerAdapterV1> Invoke(LoadParametersV1 p)
      {
        return new Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>(p.telemetryAdapter, p.loggerAdapter);
      }
    }

    [Serializable]
    internal sealed class GetAdaptersRequest : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>>, UtilitiesV1.LoadParameterMsgs>
    {
      [DebuggerNonUserCode]
      internal GetAdaptersRequest()
      {
      }

      /// <summary>
      /// Wraps the reply channel in a GetAdapters message so the parameter state can answer with
      /// its current parameters, or None.
      /// </summary>
      public override UtilitiesV1.LoadParameterMsgs Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>> rc)
      {
        return UtilitiesV1.LoadParameterMsgs.NewGetAdapters(rc);
      }
    }

    [Serializable]
    internal sealed class TrackActionClosure<T> : OptimizedClosures.FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>, T, Unit>
    {
      [DebuggerNonUserCode]
      internal TrackActionClosure()
      {
      }

      /// <summary>
      /// Asks the parameter state for its parameters and waits for the reply, passing no timeout
      /// (the null option). If parameters are present, their telemetry and logger adapters go to
      /// TrackActionWithAdapters along with this action, details, metadata and addon; otherwise the
      /// call does nothing. Returns null, which is F#'s unit.
      /// </summary>
      public override Unit Invoke(Utilities.AddonActionStrings action, FSharpOption<string> details, FSharpOption<FSharpMap<string, string>> metaData, T addon)
      {
        OptionModule.Iterate<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>((FSharpFunc<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>, Unit>)new UtilitiesV1.TrackActionWithAdapters<T>(action, details, metaData, addon), OptionModule.Map<LoadParametersV1, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>((FSharpFunc<LoadParametersV1, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>)new UtilitiesV1.SelectTracingLogging(), UtilitiesV1.ParameterStateV1.PostAndReply<FSharpOption<LoadParametersV1>>((FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>>, UtilitiesV1.LoadParameterMsgs>)new UtilitiesV1.GetAdaptersRequest(), null)));
        return null;
      }
    }

    [Serializable]
    internal sealed class GetLoggerRequest : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>>, UtilitiesV1.LoadParameterMsgs>
    {
      [DebuggerNonUserCode]
      internal GetLoggerRequest()
      {
      }

      /// <summary>
      /// Sends the same GetAdapters message as GetAdaptersRequest; the logger is picked out of the
      /// reply afterwards by SelectLogger.
      /// </summary>
      public override UtilitiesV1.LoadParameterMsgs Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>> rc)
      {
        return UtilitiesV1.LoadParameterMsgs.NewGetAdapters(rc);
      }
    }

    [Serializable]
    internal sealed class LogMsgSinkClosure<T> : OptimizedClosures.FSharpFunc<T, Utilities.LogLevel, string, Unit>
    {
      [DebuggerNonUserCode]
      internal LogMsgSinkClosure()
      {
      }

      /// <summary>
      /// Uses the same request-then-iterate pattern as TrackActionClosure. A None reply means no
      /// logger, and the message is dropped silently. Otherwise WriteToLogger receives the addon,
      /// level and message.
      /// </summary>
      public override Unit Invoke(T addon, Utilities.LogLevel level, string msg)
      {
        OptionModule.Iterate<ILoggerAdapterV1>((FSharpFunc<ILoggerAdapterV1, Unit>)new UtilitiesV1.WriteToLogger<T>(addon, level, msg), OptionModule.Map<LoadParametersV1, ILoggerAdapterV1>((FSharpFunc<LoadParametersV1, ILoggerAdapterV1>)new UtilitiesV1.SelectLogger(), UtilitiesV1.ParameterStateV1.PostAndReply<FSharpOption<LoadParametersV1>>((FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>>, UtilitiesV1.LoadParameterMsgs>)new UtilitiesV1.GetLoggerRequest(), null)));
        return null;
      }
    }

    [Serializable]
    internal sealed class StartMessageTail : FSharpFunc<string, string>
    {
      /// <summary>
      /// Curried formatter left after the first %s has been filled; only the second string remains.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, string> formatter;

      [DebuggerNonUserCode]
      internal StartMessageTail(FSharpFunc<string, string> formatter)
      {
        this.formatter = formatter;
      }

      /// <summary>
      /// Fills the last argument, yielding the finished text.
      /// </summary>
      public override string Invoke(string value)
      {
        return this.formatter.Invoke(value);
      }
    }

    [Serializable]
    internal sealed class StartMessageFormatter : FSharpFunc<string, FSharpFunc<string, string>>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, FSharpFunc<string, string>> formatter;

      [DebuggerNonUserCode]
      internal StartMessageFormatter(FSharpFunc<string, FSharpFunc<string, string>> formatter)
      {
        this.formatter = formatter;
      }

      /// <summary>
      /// Applies the "%s: %s" formatter to the first string and wraps the partial result. Given the
      /// action's string form and then the manifest URL, it produces "&lt;action&gt;: &lt;url&gt;".
      /// </summary>
      public override FSharpFunc<string, string> Invoke(string value)
      {
        FSharpFunc<string, string> tail = this.formatter.Invoke(value);
        return (FSharpFunc<string, string>) new UtilitiesV1.StartMessageTail(tail);
      }
    }

    [Serializable]
    internal sealed class CompleteMessageTail : FSharpFunc<string, string>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, string> formatter;

      [DebuggerNonUserCode]
      internal CompleteMessageTail(FSharpFunc<string, string> formatter)
      {
        this.formatter = formatter;
      }

      public override string Invoke(string value)
      {
        return this.formatter.Invoke(value);
      }
    }

    [Serializable]
    internal sealed class CompleteMessageFormatter : FSharpFunc<string, FSharpFunc<string, string>>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, FSharpFunc<string, string>> formatter;

      [DebuggerNonUserCode]
      internal CompleteMessageFormatter(FSharpFunc<string, FSharpFunc<string, string>> formatter)
      {
        this.formatter = formatter;
      }

      /// <summary>
      /// Same two-step application as StartMessageFormatter, used for the completion message.
      /// </summary>
      public override FSharpFunc<string, string> Invoke(string value)
      {
        FSharpFunc<string, string> tail = this.formatter.Invoke(value);
        return (FSharpFunc<string, string>) new UtilitiesV1.CompleteMessageTail(tail);
      }
    }

    [Serializable]
    internal sealed class DownloadCompleteStep<T> : FSharpFunc<byte[], FSharpChoice<byte[], Utilities.ChoiceMessage>>
    {
      /// <summary>
      /// True sends DownloadComplete to telemetry; false writes an Info log line instead, so
      /// exactly one of the two happens.
      /// </summary>
      public bool trackAction;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public T addon;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public string manifestUrl;
      /// <summary>
      /// Curried in the order action, details, metadata, addon.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction;

      [DebuggerNonUserCode]
      internal DownloadCompleteStep(bool trackAction, T addon, string manifestUrl, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction, FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction)
      {
        this.trackAction = trackAction;
        this.addon = addon;
        this.manifestUrl = manifestUrl;
        this.telemetryFunction = telemetryFunction;
        this.logFunction = logFunction;
      }

      /// <summary>
      /// Reports completion, then returns the bytes unchanged as the success side of the choice so
      /// that later steps in the either chain receive them.
      /// </summary>
      public override FSharpChoice<byte[], Utilities.ChoiceMessage> Invoke(byte[] data)
      {
        // Telemetry gets the manifest URL as details and no metadata (the null option); the log
        // path writes the same URL after the action's string form.
        if (this.trackAction)
          this.telemetryFunction.Invoke(Utilities.AddonActionStrings.DownloadComplete).Invoke(FSharpOption<string>.Some(this.manifestUrl)).Invoke(null).Invoke(this.addon);
        else
          this.logFunction.Invoke(this.addon).Invoke(Utilities.LogLevel.Info).Invoke(new UtilitiesV1.CompleteMessageFormatter(ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string>("%s: %s"))).Invoke(Utilities.AddonActionStrings.DownloadComplete.ToString()).Invoke(this.manifestUrl));
        return Utilities.either.Return<byte[], Utilities.ChoiceMessage>(data);
      }
    }

    [Serializable]
    internal sealed class DownloadStartStep<T> : FSharpFunc<Uri, FSharpChoice<byte[], Utilities.ChoiceMessage>>
    {
      /// <summary>
      /// Passed on to DownloadCompleteStep so that both stages report through the same sink.
      /// </summary>
      public bool trackAction;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public T addon;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public IDownloaderV1 downloader;
      /// <summary>
      /// Only labels the reported messages; the download itself uses the Uri argument of Invoke.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public string manifestUrl;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction;

      [DebuggerNonUserCode]
      internal DownloadStartStep(bool trackAction, T addon, IDownloaderV1 downloader, string manifestUrl, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction, FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction)
      {
        this.trackAction = trackAction;
        this.addon = addon;
        this.downloader = downloader;
        this.manifestUrl = manifestUrl;
        this.telemetryFunction = telemetryFunction;
        this.logFunction = logFunction;
      }

      public override FSharpChoice<byte[], Utilities.ChoiceMessage> Invoke(Uri uri)
      {
        // The start is reported before the download, so it is recorded even when the download then
        // fails.
        if (this.trackAction)
          this.telemetryFunction.Invoke(Utilities.AddonActionStrings.DownloadStart).Invoke(FSharpOption<string>.Some(this.manifestUrl)).Invoke(null).Invoke(this.addon);
        else
          this.logFunction.Invoke(this.addon).Invoke(Utilities.LogLevel.Info).Invoke(new UtilitiesV1.StartMessageFormatter(ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string>("%s: %s"))).Invoke(Utilities.AddonActionStrings.DownloadStart.ToString()).Invoke(this.manifestUrl));
        // DownloadByteArray's option result is turned into a choice. None becomes an Action
        // failure of FailureServiceTagCsv with details "downloading" and no metadata, and Bind
        // passes that failure through without calling the next step, so DownloadComplete is not
        // reported for a failed download. Some bytes go to a new DownloadCompleteStep built from
        // this step's captured flag, addon, URL and sink functions.
        return Utilities.either.Bind<byte[], Utilities.ChoiceMessage, byte[]>(Utilities.OptionToChoice<Utilities.ChoiceMessage, byte[]>(Utilities.ChoiceMessage.NewAction(new Tuple<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(Utilities.AddonActionStrings.FailureServiceTagCsv, FSharpOption<string>.Some("downloading"), null)), this.downloader.DownloadByteArray(uri)), (FSharpFunc<byte[], FSharpChoice<byte[], Utilities.ChoiceMessage>>) new UtilitiesV1.DownloadCompleteStep<T>(this.trackAction, this.addon, this.manifestUrl, this.telemetryFunction, this.logFunction));
      }
    }

    [Serializable]
    internal sealed partial class DownloadManifestClosure<T> : FSharpFunc<Unit, FSharpChoice<byte[], Utilities.ChoiceMessage>>
    {
      /// <summary>
      /// Captured values for building the download steps; trackAction chooses between telemetry and
      /// logging as it does in those steps.
      /// </summary>
      public bool trackAction;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public T addon;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public IDownloaderV1 downloader;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public string manifestUrl;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction;
    }
  }
}
