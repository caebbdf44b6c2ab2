/*
 * Builds the closures that download an add-on manifest as a chain of either-style steps.
 * DownloadIfAllowedClosure checks the app-state store with DownloadAllowedV1,
 * ParseManifestUrlClosure turns the URL string into an absolute Uri, DownloadManifestClosure
 * reports the start and fetches the bytes through the downloader, and DownloadCompleteClosure
 * reports completion and passes the bytes on. Utilities.either.Bind joins each step to the next,
 * and a failing step yields a ChoiceMessage.Action naming the problem instead of bytes. The chain
 * closures carry the same trackAction flag, add-on, URL, telemetry function and log function
 * forward by copying them into the next closure. LogLevelImplClosure fetches the current logger
 * adapter from ParameterStateV4 and logs through it only when load parameters come back.
 */
using System;
using System.Diagnostics;
using AddOn.Interfaces.V1;
using Addon.Interfaces.V4;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Collections;

namespace Addon.Common
{
  public static partial class UtilitiesV4
  {
    [Serializable]
    internal sealed partial class LogToAdapterClosure<T> : FSharpFunc<AddOn.Interfaces.V1.ILoggerAdapterV1, Unit>
    {
      /// <summary>
      /// Invoke reads Name and Id from this value through dynamic binding, so T needs those members
      /// at run time even though the generic type says nothing about them.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public T addon;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public Utilities.LogLevel level;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public string msg;

      [DebuggerNonUserCode]
      internal LogToAdapterClosure(T addon, Utilities.LogLevel level, string msg)
      {
        this.addon = addon;
        this.level = level;
        this.msg = msg;
      }

      /// <summary>
      /// The level picks the logger method; any level not listed, Error included, is logged as an
      /// error. The add-on's Name and Id go first, as in logMsg.
      /// </summary>
      public override Unit Invoke(AddOn.Interfaces.V1.ILoggerAdapterV1 logger)
      {
        // Holds the chosen three-argument closure so that name, id and message are passed in a
        // single Invoke.
        OptimizedClosures.FSharpFunc<string, int, string, Unit> log;
        switch (this.level.Tag)
        {
          case Utilities.LogLevel.Tags.Warn: log = new LogWarnClosure(logger); break;
          case Utilities.LogLevel.Tags.Info: log = new LogInfoClosure(logger); break;
          case Utilities.LogLevel.Tags.Debug: log = new LogDebugClosure(logger); break;
          default: log = new LogErrorClosure(logger); break;
        }
        // A missing Name or Id, or values that cannot be cast to string and int, throw here, after
        // the level is chosen but before the logger is called.
        return log.Invoke((string)((dynamic)this.addon).Name, (int)((dynamic)this.addon).Id, this.msg);
      }
    }

    /// <summary>
    /// Projection used by OptionModule.Map in LogLevelImplClosure to take the logger adapter out of
    /// the load parameters.
    /// </summary>
    [Serializable]
    internal sealed class GetLoggerAdapterClosure : FSharpFunc<LoadParametersV4, ILoggerAdapterV1>
    {
      [DebuggerNonUserCode]
      internal GetLoggerAdapterClosure()
      {
      }

      public override ILoggerAdapterV1 Invoke(LoadParametersV4 p)
      {
        return p.loggerAdapter;
      }
    }

    /// <summary>
    /// Has the same curried shape as the logFunction fields below, taking add-on, level and
    /// message, and looks the logger up again on every call rather than holding one.
    /// </summary>
    [Serializable]
    internal sealed class LogLevelImplClosure<T> : OptimizedClosures.FSharpFunc<T, Utilities.LogLevel, string, Unit>
    {
      [DebuggerNonUserCode]
      internal LogLevelImplClosure()
      {
      }

      public override Unit Invoke(T addon, Utilities.LogLevel level, string msg)
      {
        // The reply is an option of the load parameters, and the Map and Iterate steps keep it an
        // option, so a None reply means the message is dropped without error.
        var adapters = ParameterStateV4.PostAndReply<FSharpOption<LoadParametersV4>>(new GetAdaptersMessageClosure(), FSharpOption<int>.None);
        var logger = OptionModule.Map<LoadParametersV4, ILoggerAdapterV1>(new GetLoggerAdapterClosure(), adapters);
        OptionModule.Iterate<ILoggerAdapterV1>(new LogToAdapterClosure<T>(addon, level, msg), logger);
        // F# unit has no runtime instance, so null is the unit value returned from C#.
        return null;
      }
    }

    [Serializable]
    internal sealed class DownloadStartMessageApply : FSharpFunc<string, string>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, string> clo2;

      [DebuggerNonUserCode]
      internal DownloadStartMessageApply(FSharpFunc<string, string> clo2)
      {
        this.clo2 = clo2;
      }

      public override string Invoke(string arg20)
      {
        return this.clo2.Invoke(arg20);
      }
    }

    /// <summary>
    /// Given the action name, returns a DownloadStartMessageApply that waits for the URL;
    /// InvokeFast in DownloadManifestClosure feeds both stages, giving the action's ToString text,
    /// a colon and a space, then the URL.
    /// </summary>
    [Serializable]
    internal sealed class DownloadStartMessageFormat : FSharpFunc<string, FSharpFunc<string, string>>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, FSharpFunc<string, string>> clo1;

      [DebuggerNonUserCode]
      internal DownloadStartMessageFormat(FSharpFunc<string, FSharpFunc<string, string>> clo1)
      {
        this.clo1 = clo1;
      }

      public override FSharpFunc<string, string> Invoke(string arg10)
      {
        var clo2 = clo1.Invoke(arg10);
        return new DownloadStartMessageApply(clo2);
      }
    }

    /// <summary>
    /// Second stage for the completion message, shaped like DownloadStartMessageApply.
    /// </summary>
    [Serializable]
    internal sealed class DownloadCompleteMessageApply : FSharpFunc<string, string>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, string> clo2;

      [DebuggerNonUserCode]
      internal DownloadCompleteMessageApply(FSharpFunc<string, string> clo2)
      {
        this.clo2 = clo2;
      }

      public override string Invoke(string arg20)
      {
        return this.clo2.Invoke(arg20);
      }
    }

    /// <summary>
    /// Same two-stage wrapping as DownloadStartMessageFormat, used for the completion message in
    /// DownloadCompleteClosure.
    /// </summary>
    [Serializable]
    internal sealed class DownloadCompleteMessageFormat : FSharpFunc<string, FSharpFunc<string, string>>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, FSharpFunc<string, string>> clo1;

      [DebuggerNonUserCode]
      internal DownloadCompleteMessageFormat(FSharpFunc<string, FSharpFunc<string, string>> clo1)
      {
        this.clo1 = clo1;
      }

      public override FSharpFunc<string, string> Invoke(string arg10)
      {
        var clo2 = clo1.Invoke(arg10);
        return new DownloadCompleteMessageApply(clo2);
      }
    }

    /// <summary>
    /// Last step of the chain, reached with the downloaded bytes. It only reports the event and
    /// does not change the result.
    /// </summary>
    [Serializable]
    internal sealed class DownloadCompleteClosure<T> : FSharpFunc<byte[], FSharpChoice<byte[], Utilities.ChoiceMessage>>
    {
      /// <summary>
      /// True sends the event to telemetry; false writes an Info log line instead. The value is
      /// copied unchanged from closure to closure along the chain.
      /// </summary>
      public bool trackAction;

      public T addon;

      public string manifestUrl;

      /// <summary>
      /// Curried as action, optional detail, optional property map, add-on; the chain calls it with
      /// the URL as detail and no properties.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction;

      /// <summary>
      /// Curried as add-on, level, message.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction;

      [DebuggerNonUserCode]
      internal DownloadCompleteClosure(bool trackAction, T addon, string manifestUrl, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction, FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction)
      {
        this.trackAction = trackAction;
        this.addon = addon;
        this.manifestUrl = manifestUrl;
        this.telemetryFunction = telemetryFunction;
        this.logFunction = logFunction;
      }

      public override FSharpChoice<byte[], Utilities.ChoiceMessage> Invoke(byte[] _arg4)
      {
        if (this.trackAction)
        {
          // InvokeFast applies all four curried arguments in one call.
          FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast(this.telemetryFunction, Utilities.AddonActionStrings.DownloadComplete, FSharpOption<string>.Some(this.manifestUrl), FSharpOption<FSharpMap<string, string>>.None, this.addon);
        }
        else
        {
          var loglevel = Utilities.LogLevel.Info;
          var logFun = this.logFunction;
          var addonFsharpStar = this.addon;
          // PrintFormatToString yields a formatter curried over the two %s values, and
          // DownloadCompleteMessageFormat then takes the action text and the URL in turn.
          var clo2 = Microsoft.FSharp.Core.ExtraTopLevelOperators.PrintFormatToString(new Microsoft.FSharp.Core.PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Microsoft.FSharp.Core.Unit, string, string, System.Tuple<string, string>>("%s: %s"));
          var e = FSharpFunc<string, string>.InvokeFast<string>(new DownloadCompleteMessageFormat(clo2), Utilities.AddonActionStrings.DownloadComplete.ToString(), this.manifestUrl);
          FSharpFunc<T, Utilities.LogLevel>.InvokeFast<string, Unit>(logFun, addonFsharpStar, loglevel, e);
        }
        // The bytes pass through as given with no check on their length, so an empty array goes on
        // like any other.
        return Utilities.either.Return<byte[], Utilities.ChoiceMessage>(_arg4);
      }
    }

    /// <summary>
    /// Third step, reached with the Uri made by ParseManifestUrlClosure: it reports the start,
    /// downloads, and hands the result to DownloadCompleteClosure.
    /// </summary>
    [Serializable]
    internal sealed class DownloadManifestClosure<T> : FSharpFunc<Uri, FSharpChoice<byte[], Utilities.ChoiceMessage>>
    {
      public bool trackAction;

      public T addon;

      public IDownloaderV1 downloader;

      public string manifestUrl;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction;

      [DebuggerNonUserCode]
      internal DownloadManifestClosure(bool trackAction, T addon, IDownloaderV1 downloader, string manifestUrl, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction, FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction)
      {
        this.trackAction = trackAction;
        this.addon = addon;
        this.downloader = downloader;
        this.manifestUrl = manifestUrl;
        this.telemetryFunction = telemetryFunction;
        this.logFunction = logFunction;
      }

      /// <summary>
      /// The download uses the parsed Uri, while the start and completion reports use the
      /// manifestUrl string exactly as it was supplied.
      /// </summary>
      public override FSharpChoice<byte[], Utilities.ChoiceMessage> Invoke(Uri _arg3)
      {
        // The start is reported before the download runs, so a failed download leaves a start
        // event with no completion event after it.
        if (this.trackAction)
        {
          FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast(this.telemetryFunction, Utilities.AddonActionStrings.DownloadStart, FSharpOption<string>.Some(this.manifestUrl), FSharpOption<FSharpMap<string, string>>.None, this.addon);
        }
        else
        {
          var loglevel = Utilities.LogLevel.Info;
          var logFun = this.logFunction;
          var addonFsharpStar = this.addon;
          var clo2 = Microsoft.FSharp.Core.ExtraTopLevelOperators.PrintFormatToString(new Microsoft.FSharp.Core.PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Microsoft.FSharp.Core.Unit, string, string, System.Tuple<string, string>>("%s: %s"));
          var e = FSharpFunc<string, string>.InvokeFast<string>(new DownloadStartMessageFormat(clo2), Utilities.AddonActionStrings.DownloadStart.ToString(), this.manifestUrl);
          FSharpFunc<T, Utilities.LogLevel>.InvokeFast<string, Unit>(logFun, addonFsharpStar, loglevel, e);
        }
        // DownloadByteArray returns an option, and OptionToChoice turns None into a
        // FailureServiceTagCsv action with detail "downloading", which becomes the chain's result
        // in place of bytes.
        var clo3 = Utilities.OptionToChoice<Utilities.ChoiceMessage, byte[]>(Utilities.ChoiceMessage.NewAction(new Tuple<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(Utilities.AddonActionStrings.FailureServiceTagCsv, FSharpOption<string>.Some("downloading"), FSharpOption<FSharpMap<string, string>>.None)), this.downloader.DownloadByteArray(_arg3));
        // The completion step gets the same five captured values, so it reports in the same mode
        // and with the same URL as the start.
        var clo4 = new DownloadCompleteClosure<T>(this.trackAction, this.addon, this.manifestUrl, this.telemetryFunction, this.logFunction);
        return Utilities.either.Bind<byte[], Utilities.ChoiceMessage, byte[]>(clo3, clo4);
      }
    }

    /// <summary>
    /// Second step of the chain, bound after the download-allowed check.
    /// </summary>
    [Serializable]
    internal sealed class ParseManifestUrlClosure<T> : FSharpFunc<Unit, FSharpChoice<byte[], Utilities.ChoiceMessage>>
    {
      public bool trackAction;

      public T addon;

      public IDownloaderV1 downloader;

      public string manifestUrl;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction;

      [DebuggerNonUserCode]
      internal ParseManifestUrlClosure(bool trackAction, T addon, IDownloaderV1 downloader, string manifestUrl, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction, FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction)
      {
        this.trackAction = trackAction;
        this.addon = addon;
        this.downloader = downloader;
        this.manifestUrl = manifestUrl;
        this.telemetryFunction = telemetryFunction;
        this.logFunction = logFunction;
      }

      public override FSharpChoice<byte[], Utilities.ChoiceMessage> Invoke(Microsoft.FSharp.Core.Unit _arg1)
      {
        var b = Utilities.either;
        Uri u;
        // Only absolute URLs pass. A relative value such as manifest.json fails TryCreate and
        // becomes a Parsing action with detail "Failed to parse url", so DownloadManifestClosure
        // is not reached and no start is reported.
        var c = Uri.TryCreate(this.manifestUrl, UriKind.Absolute, out u) ? FSharpChoice<Uri, Utilities.ChoiceMessage>.NewChoice1Of2(u) : FSharpChoice<Uri, Utilities.ChoiceMessage>.NewChoice2Of2(Utilities.ChoiceMessage.NewAction(new Tuple<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(Utilities.AddonActionStrings.Parsing, FSharpOption<string>.Some("Failed to parse url"), FSharpOption<FSharpMap<string, string>>.None)));
        var clo1 = new DownloadManifestClosure<T>(this.trackAction, this.addon, this.downloader, this.manifestUrl, this.telemetryFunction, this.logFunction);
        return b.Bind<Uri, Utilities.ChoiceMessage, byte[]>(c, clo1);
      }
    }

    /// <summary>
    /// Entry point of the chain. It takes unit, so building it does no work; the allowed check,
    /// parsing, download and reports all run when Invoke is called, and appstate is read only here.
    /// </summary>
    [Serializable]
    internal sealed class DownloadIfAllowedClosure<T> : FSharpFunc<Unit, FSharpChoice<byte[], Utilities.ChoiceMessage>>
    {
      public bool trackAction;

      public T addon;

      public IDownloaderV1 downloader;

      public IAppStateDataStoreAdapterV1 appstate;

      public string manifestUrl;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction;

      [DebuggerNonUserCode]
      internal DownloadIfAllowedClosure(bool trackAction, T addon, IDownloaderV1 downloader, IAppStateDataStoreAdapterV1 appstate, string manifestUrl, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction, FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction)
      {
        this.trackAction = trackAction;
        this.addon = addon;
        this.downloader = downloader;
        this.appstate = appstate;
        this.manifestUrl = manifestUrl;
        this.telemetryFunction = telemetryFunction;
        this.logFunction = logFunction;
      }

      public override FSharpChoice<byte[], Utilities.ChoiceMessage> Invoke(Microsoft.FSharp.Core.Unit unitVar)
      {
        // DownloadAllowedV1 runs first. Its success value is unit and carries no data, and URL
        // parsing follows only when that result continues the chain.
        return Utilities.either.Bind<Unit, Utilities.ChoiceMessage, byte[]>(UtilitiesV1.DownloadAllowedV1(this.appstate), new ParseManifestUrlClosure<T>(this.trackAction, this.addon, this.downloader, this.manifestUrl, this.telemetryFunction, this.logFunction));
      }
    }

    /// <summary>
    /// Second stage of a general "%s: %s" style formatter, shaped like the DownloadStart pair but
    /// not tied to one message.
    /// </summary>
    [Serializable]
    internal sealed class MessageApply : FSharpFunc<string, string>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, string> clo2;

      [DebuggerNonUserCode]
      internal MessageApply(FSharpFunc<string, string> clo2)
      {
        this.clo2 = clo2;
      }

      public override string Invoke(string arg20)
      {
        return this.clo2.Invoke(arg20);
      }
    }

    [Serializable]
    internal sealed partial class MessageFormat : FSharpFunc<string, FSharpFunc<string, string>>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, FSharpFunc<string, string>> clo1;

      [DebuggerNonUserCode]
      internal MessageFormat(FSharpFunc<string, FSharpFunc<string, string>> clo1)
      {
        this.clo1 = clo1;
      }

      /// <summary>
      /// Applies the first string and wraps the partly applied formatter in MessageApply, which
      /// takes the second.
      /// </summary>
      public override FSharpFunc<string, string> Invoke(string arg10)
      {
        var clo2 = clo1.Invoke(arg10);
        return new MessageApply(clo2);
      }
    }
  }
}
