/*
 * Decides how a download to DestPath should proceed and runs it as a chain of F# function objects
 * that return Choice1Of2 on success or Choice2Of2 with a ChoiceMessage.
 * ConditionalDownloadWithResumeBody compares the file size on disk with the content length and
 * ETag stored in app state and picks FULL, PARTIAL or NO_REQUEST. It then binds the
 * download-allowed check to DownloadIfRequested, which calls SendConditionalGetStep only when a
 * request is due. LogAndTrack sends actions to telemetry or to a log line. ResponseHandler writes
 * a response to disk, and RequestGuidHeaders yields one request_guid pair.
 */
using AddOn.Interfaces.V1;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Core.CompilerServices;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;

namespace Addon.Common
  {
  using static Utilities;

  public static partial class UtilitiesV1
    {
    [Serializable]
    internal sealed partial class ResumeDownloadStep : FSharpFunc<Unit, FSharpChoice<Unit, ChoiceMessage>>
      {
      /// <summary>
      /// App state handed on unchanged to SendConditionalGetStep, along with the other fields
      /// below.
      /// </summary>
      public IAppStateDataStoreAdapterV1 appstate;

      public ResumeDownloaderResources downloaderResources;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public IDownloadResumeHelper mDownLoaderHelper;

      /// <summary>
      /// Curried sink taking an action, an optional description, optional metadata and a log level.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack;

      /// <summary>
      /// As supplied by ConditionalDownloadWithResumeBody, this is the content length stored in app
      /// state, not the size of the file on disk; it is None when no length is stored.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpOption<long> expectedFileSize;

      /// <summary>
      /// FULL, PARTIAL(etag, offset) or NO_REQUEST, as chosen by ConditionalDownloadWithResumeBody.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public REQUEST_TYPE requestType;

      [DebuggerNonUserCode]
      internal ResumeDownloadStep(IAppStateDataStoreAdapterV1 appstate, ResumeDownloaderResources downloaderResources, IDownloadResumeHelper mDownLoaderHelper, FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack, FSharpOption<long> expectedFileSize, REQUEST_TYPE requestType)
        {
        this.appstate = appstate;
        this.downloaderResources = downloaderResources;
        this.mDownLoaderHelper = mDownLoaderHelper;
        this.logAndTrack = logAndTrack;
        this.expectedFileSize = expectedFileSize;
        this.requestType = requestType;
        }

      // The same HTTP request step as the helper pipeline's.
      public override FSharpChoice<Unit, ChoiceMessage> Invoke(Unit unitVar)
        {
        // F# represents unit as null at runtime, so null is the unit argument here; the request
        // step's Choice is returned as is.
        return new SendConditionalGetStep(mDownLoaderHelper, appstate, downloaderResources, logAndTrack, expectedFileSize, requestType).Invoke(null);
        }
      }

    /// <summary>
    /// Continuation run after the download-allowed check: for NO_REQUEST it succeeds without any
    /// request, and for other request types it runs ResumeDownloadStep.
    /// </summary>
    [Serializable]
    internal sealed class DownloadIfRequested : FSharpFunc<Unit, FSharpChoice<Unit, ChoiceMessage>>
      {
      public IAppStateDataStoreAdapterV1 appstate;

      public ResumeDownloaderResources downloaderResources;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public IDownloadResumeHelper mDownLoaderHelper;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpOption<long> expectedFileSize;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public REQUEST_TYPE requestType;

      [DebuggerNonUserCode]
      internal DownloadIfRequested(IAppStateDataStoreAdapterV1 appstate, ResumeDownloaderResources downloaderResources, IDownloadResumeHelper mDownLoaderHelper, FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack, FSharpOption<long> expectedFileSize, REQUEST_TYPE requestType)
        {
        this.appstate = appstate;
        this.downloaderResources = downloaderResources;
        this.mDownLoaderHelper = mDownLoaderHelper;
        this.logAndTrack = logAndTrack;
        this.expectedFileSize = expectedFileSize;
        this.requestType = requestType;
        }

      public override FSharpChoice<Unit, ChoiceMessage> Invoke(Unit _arg1)
        {
        FSharpChoice<Unit, ChoiceMessage> c;

        // NO_REQUEST means the file on disk already has the stored length, so success is returned
        // without touching the network.
        if (requestType.IsNO_REQUEST)
          {
          c = FSharpChoice<Unit, ChoiceMessage>.NewChoice1Of2(null);
          }
        else
          {
          FSharpFunc<Unit, FSharpChoice<Unit, ChoiceMessage>> a = new ResumeDownloadStep(appstate, downloaderResources, mDownLoaderHelper, logAndTrack, expectedFileSize, requestType);
          c = a.Invoke(null);
          }
        return either.ReturnFrom(c);
        }
      }

    [Serializable]
    internal sealed class ConditionalDownloadWithResumeBody<T> : FSharpFunc<Unit, FSharpChoice<Unit, ChoiceMessage>>
      {
      public T addon;

      public IAppStateDataStoreAdapterV1 appstate;

      public ResumeDownloaderResources downloaderResources;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public IDownloadResumeHelper mDownLoaderHelper;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<T, FSharpFunc<LogLevel, FSharpFunc<string, Unit>>> logFunction;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack;

      [DebuggerNonUserCode]
      internal ConditionalDownloadWithResumeBody(T addon, IAppStateDataStoreAdapterV1 appstate, ResumeDownloaderResources downloaderResources, IDownloadResumeHelper mDownLoaderHelper, FSharpFunc<T, FSharpFunc<LogLevel, FSharpFunc<string, Unit>>> logFunction, FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack)
        {
        this.addon = addon;
        this.appstate = appstate;
        this.downloaderResources = downloaderResources;
        this.mDownLoaderHelper = mDownLoaderHelper;
        this.logFunction = logFunction;
        this.logAndTrack = logAndTrack;
        }

      /// <summary>
      /// Picks the request type and chains it with the permission check; F# None is null at
      /// runtime, so the null tests below test for None.
      /// </summary>
      public override FSharpChoice<Unit, ChoiceMessage> Invoke(Unit unitVar)
        {
        FSharpFunc<T, LogLevel>.InvokeFast<string, Unit>(logFunction, addon, LogLevel.Info, ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, string>>(new PrintfFormat<FSharpFunc<string, string>, Unit, string, string, string>("ConditionalDownloadWithResume called with url: %s")).Invoke(downloaderResources.RequestUrl.ToString()));
        // None, meaning no file is found at DestPath, forces a FULL download below.
        FSharpOption<long> fileSize = mDownLoaderHelper.GetFileSize(downloaderResources.DestPath);
        // Mapping over the option leaves b as None when app state has no entry under
        // ContentLengthKey; otherwise the text is parsed by ParseContentLength.
        FSharpOption<long> b = OptionModule.Map<string, long>(new ParseContentLength(), appstate.RequestEntry(downloaderResources.ContentLengthKey));
        // The stored ETag; without it a partial request is never chosen.
        FSharpOption<string> rid = appstate.RequestEntry(downloaderResources.EtagKey);
        REQUEST_TYPE d;

        // Worked cases: with 500 bytes on disk and a stored length of 500, the result is
        // NO_REQUEST plus a file_on_disk verification event. With a stored length of 1000 and ETag
        // "x", the result is PARTIAL("x", 500). Without an ETag it is FULL. A missing stored
        // length with an ETag present still gives PARTIAL.
        if (null == fileSize)
          {
          d = REQUEST_TYPE.FULL;
          }
        else if (null != b && b.Value == fileSize.Value)
          {
          FSharpFunc<AddonActionStrings, FSharpOption<string>>.InvokeFast(logAndTrack, AddonActionStrings.Verification, FSharpOption<string>.Some("file_on_disk"), null, LogLevel.Info);
          d = REQUEST_TYPE.NO_REQUEST;
          }
        else if (null != rid)
          {
          d = REQUEST_TYPE.NewPARTIAL(rid.Value, fileSize.Value);
          }
        else
          {
          d = REQUEST_TYPE.FULL;
          }

        FSharpChoice<Unit, ChoiceMessage> einput;
        // The DownloadAllowedV1 check is skipped when no request is needed, so a complete file
        // reports success even when downloads are not allowed.
        if (d.IsNO_REQUEST)
          {
          einput = FSharpChoice<Unit, ChoiceMessage>.NewChoice1Of2(null);
          }
        else
          {
          einput = DownloadAllowedV1(appstate);
          }
        // b, the stored length rather than the on-disk size, becomes expectedFileSize for the
        // request step.
        FSharpFunc<Unit, FSharpChoice<Unit, ChoiceMessage>> rest = new DownloadIfRequested(appstate, downloaderResources, mDownLoaderHelper, logAndTrack, b, d);
        // The permission result is bound to DownloadIfRequested, which acts as its continuation.
        return either.Bind(einput, rest);
        }
      }

    /// <summary>
    /// Holds the function left after the first format argument and applies the second one to
    /// produce the final string.
    /// </summary>
    [Serializable]
    internal sealed class FormatSecondArgument : FSharpFunc<string, string>
      {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, string> clo2;

      [DebuggerNonUserCode]
      internal FormatSecondArgument(FSharpFunc<string, string> clo2)
        {
        this.clo2 = clo2;
        }

      public override string Invoke(string arg20)
        {
        return clo2.Invoke(arg20);
        }
      }

    /// <summary>
    /// Applies the first argument to a two-argument format function and wraps the remainder in
    /// FormatSecondArgument. Together the two classes give the curried "%s: %s" formatter the shape
    /// that InvokeFast expects.
    /// </summary>
    [Serializable]
    internal sealed class FormatFirstArgument : FSharpFunc<string, FSharpFunc<string, string>>
      {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, FSharpFunc<string, string>> clo1;

      [DebuggerNonUserCode]
      internal FormatFirstArgument(FSharpFunc<string, FSharpFunc<string, string>> clo1)
        {
        this.clo1 = clo1;
        }

      public override FSharpFunc<string, string> Invoke(string arg10)
        {
        FSharpFunc<string, string> f10 = clo1.Invoke(arg10);
        return new FormatSecondArgument(f10);
        }
      }

    /// <summary>
    /// Four-argument closure over the add-on, the resources and both sinks; it matches the curried
    /// logAndTrack signature the download steps take.
    /// </summary>
    [Serializable]
    internal sealed class LogAndTrack<T> : OptimizedClosures.FSharpFunc<AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>, LogLevel, Unit>
      {
      public T addon;

      public ResumeDownloaderResources downloaderResources;

      public FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction;

      public FSharpFunc<T, FSharpFunc<LogLevel, FSharpFunc<string, Unit>>> logFunction;

      [DebuggerNonUserCode]
      internal LogAndTrack(T addon, ResumeDownloaderResources downloaderResources, FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction, FSharpFunc<T, FSharpFunc<LogLevel, FSharpFunc<string, Unit>>> logFunction)
        {
        this.addon = addon;
        this.downloaderResources = downloaderResources;
        this.telemetryFunction = telemetryFunction;
        this.logFunction = logFunction;
        }

      /// <summary>
      /// Sends an add-on action either to telemetry or to the log, depending on
      /// downloaderResources.TrackAction.
      /// </summary>
      public override Unit Invoke(AddonActionStrings action, FSharpOption<string> description, FSharpOption<FSharpMap<string, string>> metaData, LogLevel level)
        {
        // When tracking is on, telemetry receives the action, description, metadata and add-on;
        // nothing is logged and level is ignored.
        if (downloaderResources.TrackAction)
          {
          return FSharpFunc<AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, T, Unit>(telemetryFunction, action, description, metaData, addon);
          }
        string v;

        // With a description, the line is the action text, a colon and the description; for
        // example, Verification with Some "file_on_disk" gives the action's text followed by ":
        // file_on_disk". metaData is not used on the logging path.
        if (null != description)
          {
          string addondiscription = description.Value;
          FSharpFunc<string, FSharpFunc<string, string>> c = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"));
          FormatFirstArgument f2 = new FormatFirstArgument(c);
          string actionText;
          object o;
          // The action is rendered with the invariant culture when it is IFormattable and with
          // ToString otherwise; a null action gives an empty string.
          if (null != (o = action))
            {
            if (o is IFormattable)
              {
              actionText = ((IFormattable)o).ToString(null, CultureInfo.InvariantCulture);
              }
            else
              {
              actionText = o.ToString();
              }
            }
          else
            {
            actionText = "";
            }
          v = FSharpFunc<string, string>.InvokeFast<string>(f2, actionText, addondiscription);
          }
        else
          {
          // Without a description, the log line is only the action text.
          object o;
          if (null != (o = action))
            {
            if (o is IFormattable)
              {
              v = ((IFormattable)o).ToString(null, CultureInfo.InvariantCulture);
              }
            else
              {
              v = o.ToString();
              }
            }
          else
            {
            v = "";
            }
          }

        // logFunction is applied to the add-on and level first, and the returned function then
        // takes the message.
        return FSharpFunc<T, LogLevel>.InvokeFast<FSharpFunc<string, Unit>>(logFunction, addon, level).Invoke(v);
        }
      }

    /// <summary>
    /// Single-item sequence with pc as its state: 0 produces the pair, 1 means the item has been
    /// given out, and 2 means finished or closed.
    /// </summary>
    [Serializable]
    [CompilationMapping(SourceConstructFlags.Closure)]
    internal sealed class RequestGuidHeaders : GeneratedSequenceBase<Tuple<string, string>>
      {
      public Guid requestGuid;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public int pc;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public Tuple<string, string> current;

      public RequestGuidHeaders(Guid requestGuid, int pc, Tuple<string, string> current)
        {
        this.requestGuid = requestGuid;
        this.pc = pc;
        this.current = current;
        }

      public override int GenerateNext(ref IEnumerable<Tuple<string, string>> next)
        {
        // Trace: the first call with pc 0 stores the pair, sets pc to 1 and returns 1 (item
        // ready). The next call moves to 2 and returns 0 (done), and later calls keep returning 0.
        switch (pc)
          {
          case 1:
            pc = 2;
            current = null;
            return 0;
          case 2:
            current = null;
            return 0;
          default:
            pc = 1;
            string item = "request_guid";
            // A boxed Guid is never null and Guid is IFormattable, so the text comes from
            // ToString(null, InvariantCulture), the hyphenated 36-character "D" form.
            object o = requestGuid;
            string guidText;
            if (null != o)
              {
              if (o is IFormattable)
                {
                guidText = ((IFormattable)o).ToString(null, CultureInfo.InvariantCulture);
                }
              else
                {
                guidText = o.ToString();
                }
              }
            else
              {
              guidText = "";
              }
            current = new Tuple<string, string>(item, guidText);
            return 1;
          }
        }

      public override void Close()
        {
        // Jumps straight to the finished state, so no further item is produced.
        pc = 2;
        }

      public override bool CheckClose
        {
        get
          {
          // False tells the sequence machinery that no cleanup call is needed when enumeration
          // stops.
          return false;
          }
        }

      public override Tuple<string, string> LastGenerated
        {
        [DebuggerNonUserCode]
        get
          {
          return current;
          }
        }

      [DebuggerNonUserCode]
      public override IEnumerator<Tuple<string, string>> GetFreshEnumerator()
        {
        // Each enumeration gets a new instance starting at pc 0, so the pair is yielded again
        // every time.
        return new RequestGuidHeaders(requestGuid, 0, null);
        }
      }

    /// <summary>
    /// Generic function value; Specialize builds a ResponseHandler for the requested TValue that
    /// shares this instance's resources and logAndTrack.
    /// </summary>
    [Serializable]
    internal sealed class ResponseHandlerFactory : FSharpTypeFunc
      {
      public ResumeDownloaderResources downloaderResources;

      public FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack;

      [DebuggerNonUserCode]
      internal ResponseHandlerFactory(ResumeDownloaderResources downloaderResources, FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack)
        {
        this.downloaderResources = downloaderResources;
        this.logAndTrack = logAndTrack;
        }

      [DebuggerNonUserCode]
      public override object Specialize<TValue>()
        {
        return new ResponseHandler<TValue>(downloaderResources, logAndTrack, this);
        }
      }

    [Serializable]
    internal sealed partial class ResponseHandler<TValue> : OptimizedClosures.FSharpFunc<HttpResponseMessage, Guid, FSharpChoice<long, ChoiceOverload<TValue>>>
      {
      public ResumeDownloaderResources downloaderResources;

      public FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack;

      /// <summary>
      /// Back-reference to the factory that built this handler; Invoke does not read it.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public ResponseHandlerFactory factory;

      [DebuggerNonUserCode]
      internal ResponseHandler(ResumeDownloaderResources downloaderResources, FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack, ResponseHandlerFactory factory)
        {
        this.downloaderResources = downloaderResources;
        this.logAndTrack = logAndTrack;
        this.factory = factory;
        }

      // Writes the response to DestPath as the default helper does; a failure ends the download
      // as an EarlyFailure.
      public override FSharpChoice<long, ChoiceOverload<TValue>> Invoke(HttpResponseMessage response, Guid requestGuid)
        {
        // A new DefaultDownloadResumeHelper is created on each call, so the write never goes
        // through an IDownloadResumeHelper supplied elsewhere, such as mDownLoaderHelper in the
        // steps above.
        FSharpChoice<long, ChoiceMessage> written = ((IDownloadResumeHelper)new DefaultDownloadResumeHelper()).WriteToDisk(response, downloaderResources.BaseDirPath, downloaderResources.DestPath, logAndTrack);
        // A write failure keeps its ChoiceMessage but is wrapped as EarlyFailure so the caller
        // ends the download.
        if (written is FSharpChoice<long, ChoiceMessage>.Choice2Of2 failure)
          {
          return FSharpChoice<long, ChoiceOverload<TValue>>.NewChoice2Of2(ChoiceOverload<TValue>.NewEarlyFailure(failure.Item));
          }
        // On success, the long value from WriteToDisk is passed through unchanged.
        return FSharpChoice<long, ChoiceOverload<TValue>>.NewChoice1Of2(((FSharpChoice<long, ChoiceMessage>.Choice1Of2)written).Item);
        }
      }

    [Serializable]
    [CompilationMapping(SourceConstructFlags.Closure)]
    internal sealed partial class ClearResourcesLogParams : GeneratedSequenceBase<Tuple<string, string>>
      {
      /// <summary>
      /// Holds the same state as RequestGuidHeaders: the request Guid, the pc position counter and
      /// the last generated pair.
      /// </summary>
      public Guid requestGuid;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public int pc;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public Tuple<string, string> current;
      }
    }
  }
