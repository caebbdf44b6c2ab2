/*
 * Runs the opening steps of a resumed download as chained F# closures, and adds small curried
 * wrappers for printf-style formatting, metadata strings and load-parameter adapters.
 * ResumableDownload compares the stored content length in app state with the size of the existing
 * destination file and stops with EarlySuccess when they match. Otherwise Bind runs
 * ResumeIfDownloadAllowed, which checks DownloadAllowedV1 and then binds on to RequestTypeChooser.
 * Every step returns Choice1Of2 to continue or Choice2Of2 with an early result. The captured
 * helpers and both size values pass unchanged from one step to the next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using AddOn.Interfaces.V1;

namespace Addon.Common {
  public static partial class UtilitiesV1 {

    /// <summary>
    /// Second step of a resumed download: checks that downloading is allowed, then hands on to
    /// RequestTypeChooser with all captured state.
    /// </summary>
    internal sealed class ResumeIfDownloadAllowed : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>> {
      public IAppStateDataStoreAdapterV1 appstate;
      public Utilities.ResumeDownloaderResources downloaderResources;
      public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
      public FSharpTypeFunc writeHelper;
      public FSharpTypeFunc tryDeleteBaseDir;
      public FSharpTypeFunc verifyFile;
      public FSharpTypeFunc requestHeader;
      /// <summary>
      /// Stored content-length entry read by ResumableDownload under ContentLengthKey; null (None)
      /// when app state held no entry.
      /// </summary>
      public FSharpOption<string> cachedContentLength;
      /// <summary>
      /// Length of the existing destination file; None when the file is missing or has zero length.
      /// </summary>
      public FSharpOption<long> fileSizeOption;

      internal ResumeIfDownloadAllowed(IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, FSharpTypeFunc requestHeader, FSharpOption<string> cachedContentLength, FSharpOption<long> fileSizeOption) {
        this.appstate = appstate;
        this.downloaderResources = downloaderResources;
        this.logAndTrack = logAndTrack;
        this.writeHelper = writeHelper;
        this.tryDeleteBaseDir = tryDeleteBaseDir;
        this.verifyFile = verifyFile;
        this.requestHeader = requestHeader;
        this.cachedContentLength = cachedContentLength;
        this.fileSizeOption = fileSizeOption;
      }

      /// <summary>
      /// The unit argument carries nothing; the step's inputs are all in the captured fields.
      /// </summary>
      public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(Unit _arg1) {
        var allowed = DownloadAllowedV1(appstate);
        // DownloadAllowedV1 answers Choice1Of2 when allowed or Choice2Of2 with a ChoiceMessage
        // when not, so a successful cast means the download was refused.
        var denied = allowed as FSharpChoice<Unit, Utilities.ChoiceMessage>.Choice2Of2;
        FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> allowedResult;
        if (denied != null) {
          // A refusal becomes EarlyFailure carrying the refusal message, and Bind then skips
          // RequestTypeChooser.
          allowedResult = FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>.NewChoice2Of2(Utilities.ChoiceOverload<Unit>.NewEarlyFailure(denied.Item));
        } else {
          // Null is how F# represents the unit value, so this is a plain "continue" with no
          // payload.
          allowedResult = FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>.NewChoice1Of2(null);
        }
        // RequestTypeChooser runs only when the download is allowed; it receives the same
        // helpers and the size values worked out earlier.
        return Utilities.either.Bind<Unit, Utilities.ChoiceOverload<Unit>, Unit>(allowedResult, new RequestTypeChooser(appstate, downloaderResources, logAndTrack, writeHelper, tryDeleteBaseDir, verifyFile, requestHeader, cachedContentLength, fileSizeOption));
      }
    }

    /// <summary>
    /// First step of a resumed download; T is the addon type, used only as the first argument of
    /// logFunction.
    /// </summary>
    internal sealed class ResumableDownload<T> : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>> {
      public T addon;
      public IAppStateDataStoreAdapterV1 appstate;
      public Utilities.ResumeDownloaderResources downloaderResources;
      /// <summary>
      /// Curried logger taking the addon, then a level, then the finished message text.
      /// </summary>
      public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction;
      /// <summary>
      /// Curried tracker taking an action, an optional detail string, an optional property map and
      /// a level.
      /// </summary>
      public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
      public FSharpTypeFunc writeHelper;
      public FSharpTypeFunc tryDeleteBaseDir;
      public FSharpTypeFunc verifyFile;
      public FSharpTypeFunc requestHeader;

      internal ResumableDownload(T addon, IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, FSharpTypeFunc requestHeader) {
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

      public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(Unit unitVar) {
        // The URL is formatted into the message before logging, at Info level.
        FSharpFunc<T, Utilities.LogLevel>.InvokeFast<string, Unit>(logFunction, addon, Utilities.LogLevel.Info, ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, string>>(new PrintfFormat<FSharpFunc<string, string>, Unit, string, string, string>("DownloadWithResumed called with url: %s")).Invoke(downloaderResources.RequestUrl.ToString()));
        // Null here means no content length was stored by an earlier attempt, which rules out the
        // "already on disk" shortcut.
        var info = appstate.RequestEntry(downloaderResources.ContentLengthKey);
        FSharpOption<long> fileSizeOption = null;
        // Only an existing, non-empty file yields a size, so an empty file left by a failed start
        // never counts as complete.
        if (File.Exists(downloaderResources.DestPath)) {
          var fileInfoLength = new FileInfo(downloaderResources.DestPath).Length;
          if (fileInfoLength != 0L) {
            fileSizeOption = FSharpOption<long>.Some(fileInfoLength);
          }
        }

        FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> fileOnDisk;
        // The && order parses the stored text only when both values exist; ParseInt64 throws on
        // non-numeric text. Example: stored "1048576" with a 1048576-byte file ends early, while a
        // 524288-byte file goes on to the permission check.
        if (info != null && fileSizeOption != null && LanguagePrimitives.ParseInt64(info.Value) == fileSizeOption.Value) {
          // Records a Verification event with detail "file_on_disk" and no extra properties before
          // finishing early.
          FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Unit>(logAndTrack, Utilities.AddonActionStrings.Verification, FSharpOption<string>.Some("file_on_disk"), null, Utilities.LogLevel.Info);
          // EarlySuccess is Choice2Of2, so Bind returns it and neither the permission check nor
          // any request runs.
          fileOnDisk = FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>.NewChoice2Of2(Utilities.ChoiceOverload<Unit>.NewEarlySuccess(null));
        } else {
          fileOnDisk = FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>.NewChoice1Of2(null);
        }
        // The stored entry and file size are handed on so later steps reuse them instead of
        // reading app state and the disk again.
        return Utilities.either.Bind<Unit, Utilities.ChoiceOverload<Unit>, Unit>(fileOnDisk, new ResumeIfDownloadAllowed(appstate, downloaderResources, logAndTrack, writeHelper, tryDeleteBaseDir, verifyFile, requestHeader, info, fileSizeOption));
      }
    }

    internal sealed class FormatMetadataValue : FSharpFunc<string, string> {
      public FSharpFunc<string, string> clo2;

      internal FormatMetadataValue(FSharpFunc<string, string> clo2) {
        this.clo2 = clo2;
      }

      public override string Invoke(string value) {
        return clo2.Invoke(value);
      }
    }

    /// <summary>
    /// Applies the key to the printf closure and wraps the remaining one-argument function so the
    /// value can be supplied next.
    /// </summary>
    internal sealed class FormatMetadataKey : FSharpFunc<string, FSharpFunc<string, string>> {
      public FSharpFunc<string, FSharpFunc<string, string>> clo1;

      internal FormatMetadataKey(FSharpFunc<string, FSharpFunc<string, string>> clo1) {
        this.clo1 = clo1;
      }

      public override FSharpFunc<string, string> Invoke(string key) {
        return new FormatMetadataValue(clo1.Invoke(key));
      }
    }

    internal sealed class FormatMetadataEntry : FSharpFunc<KeyValuePair<string, string>, string> {
      internal FormatMetadataEntry() {
      }

      public override string Invoke(KeyValuePair<string, string> kvp) {
        // "%s: %s" is rebuilt for each entry; key "size" with value "10" gives "size: 10".
        var format = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"));
        return FSharpFunc<string, string>.InvokeFast<string>(new FormatMetadataKey(format), kvp.Key, kvp.Value);
      }
    }

    internal sealed class FormatMetadata : FSharpFunc<FSharpMap<string, string>, string> {
      internal FormatMetadata() {
      }

      public override string Invoke(FSharpMap<string, string> meta) {
        // F# maps enumerate in key order, so {"b":"2","a":"1"} gives "a: 1;b: 2"; an empty map
        // gives an empty string.
        return string.Join(";", SeqModule.Map<KeyValuePair<string, string>, string>(new FormatMetadataEntry(), meta));
      }
    }

    /// <summary>
    /// Final stage of a three-argument curried formatter; the closure already holds the first two
    /// arguments.
    /// </summary>
    internal sealed class ThreeArgFormatThird : FSharpFunc<string, string> {
      public FSharpFunc<string, string> clo3;

      internal ThreeArgFormatThird(FSharpFunc<string, string> clo3) {
        this.clo3 = clo3;
      }

      public override string Invoke(string arg30) {
        return clo3.Invoke(arg30);
      }
    }

    /// <summary>
    /// Applies the second argument and wraps what remains so the third can be applied by
    /// ThreeArgFormatThird.
    /// </summary>
    internal sealed class ThreeArgFormatSecond : FSharpFunc<string, FSharpFunc<string, string>> {
      public FSharpFunc<string, FSharpFunc<string, string>> clo2;

      internal ThreeArgFormatSecond(FSharpFunc<string, FSharpFunc<string, string>> clo2) {
        this.clo2 = clo2;
      }

      public override FSharpFunc<string, string> Invoke(string arg20) {
        return new ThreeArgFormatThird(clo2.Invoke(arg20));
      }
    }

    /// <summary>
    /// Entry stage: applies the first argument to a three-argument printf closure and passes the
    /// rest down the chain.
    /// </summary>
    internal sealed class ThreeArgFormatFirst : FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> {
      public FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> clo1;

      internal ThreeArgFormatFirst(FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> clo1) {
        this.clo1 = clo1;
      }

      public override FSharpFunc<string, FSharpFunc<string, string>> Invoke(string arg10) {
        return new ThreeArgFormatSecond(clo1.Invoke(arg10));
      }
    }

    /// <summary>
    /// Final stage of a two-argument curried formatter, applying the second argument to a closure
    /// that holds the first.
    /// </summary>
    internal sealed class TwoArgFormatSecond : FSharpFunc<string, string> {
      public FSharpFunc<string, string> clo2;

      internal TwoArgFormatSecond(FSharpFunc<string, string> clo2) {
        this.clo2 = clo2;
      }

      public override string Invoke(string arg20) {
        return clo2.Invoke(arg20);
      }
    }

    /// <summary>
    /// Applies the first argument and wraps the remaining function in TwoArgFormatSecond.
    /// </summary>
    internal sealed class TwoArgFormatFirst : FSharpFunc<string, FSharpFunc<string, string>> {
      public FSharpFunc<string, FSharpFunc<string, string>> clo1;

      internal TwoArgFormatFirst(FSharpFunc<string, FSharpFunc<string, string>> clo1) {
        this.clo1 = clo1;
      }

      public override FSharpFunc<string, string> Invoke(string arg10) {
        return new TwoArgFormatSecond(clo1.Invoke(arg10));
      }
    }

    /// <summary>
    /// Projects the telemetry and logger adapters out of the load parameters, telemetry first, as
    /// one tuple.
    /// </summary>
    internal sealed class GetAdapters : FSharpFunc<LoadParametersV1, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>> {
      internal GetAdapters() {
      }

      public override Tuple<ITelemetryAdapterV1, ILoggerAdapterV1> Invoke(LoadParametersV1 p) {
        return new Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>(p.telemetryAdapter, p.loggerAdapter);
      }
    }

    /// <summary>
    /// Wraps a reply channel in a GetAdapters message; the reply type is an optional
    /// LoadParametersV1, so the responder may answer None.
    /// </summary>
    internal sealed class GetAdaptersMessage : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>>, LoadParameterMsgs> {
      internal GetAdaptersMessage() {
      }

      public override LoadParameterMsgs Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>> rc) {
        return LoadParameterMsgs.NewGetAdapters(rc);
      }
    }

    /// <summary>
    /// Final stage of another two-argument curried formatter with the same shape as
    /// TwoArgFormatSecond.
    /// </summary>
    internal sealed class OtherTwoArgFormatSecond : FSharpFunc<string, string> {
      public FSharpFunc<string, string> clo2;

      internal OtherTwoArgFormatSecond(FSharpFunc<string, string> clo2) {
        this.clo2 = clo2;
      }

      public override string Invoke(string arg20) {
        return clo2.Invoke(arg20);
      }
    }

    /// <summary>
    /// Applies the first argument and wraps the remaining function in OtherTwoArgFormatSecond.
    /// </summary>
    internal sealed class OtherTwoArgFormatFirst : FSharpFunc<string, FSharpFunc<string, string>> {
      public FSharpFunc<string, FSharpFunc<string, string>> clo1;

      internal OtherTwoArgFormatFirst(FSharpFunc<string, FSharpFunc<string, string>> clo1) {
        this.clo1 = clo1;
      }

      public override FSharpFunc<string, string> Invoke(string arg10) {
        return new OtherTwoArgFormatSecond(clo1.Invoke(arg10));
      }
    }

  }
}
