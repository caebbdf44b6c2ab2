/*
 * Handles the HTTP response of a resumable download by choosing a path from its status code and
 * chaining closure steps through the FSharpx either (Choice) workflow. In that workflow a step
 * runs only after the previous one returned Choice1Of2, and the first Choice2Of2 becomes the
 * overall result. ResponseStep sends 200 through FreshDownloadStep, then RecordHeadersStep, then
 * VerifySizeStep, and hands 206 and 416 to other handlers; any other status fails early. Each step
 * copies the shared captured values (app state adapter, resource keys, logging function, request
 * GUID, default metadata and the response) into the next step it builds.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using AddOn.Interfaces.V1;
using System.Runtime.CompilerServices;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Quotations;
using FSharpx;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Net;
using System.IO;

namespace Addon.Common
{
  public static partial class UtilitiesV2
  {
    /// <summary>
    /// Last step of the 200 path, bound after the body write; it receives the write result and
    /// decides which length is passed to verifyFile.
    /// </summary>
    [Serializable]
    internal sealed class VerifySizeStep : FSharpFunc<long, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
    {
      public IAppStateDataStoreAdapterV1 appstate;

      public Utilities.ResumeDownloaderResources downloaderResources;

      /// <summary>
      /// Curried logger: action, optional detail string, optional metadata map, level.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;

      /// <summary>
      /// Generic function kept as FSharpTypeFunc; Invoke specializes it at Unit and casts it to a
      /// curried long -&gt; Guid -&gt; Choice function.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpTypeFunc verifyFile;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public Guid requestGuid;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpOption<FSharpMap<string, string>> defaultMetaData;

      /// <summary>
      /// The HTTP response being processed; it is only passed on to LogDownloadComplete.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public HttpResponseMessage _arg6;

      /// <summary>
      /// Content-Length read from the response headers by RecordHeadersStep; None when the server
      /// sent no length.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpOption<long> headerContentLength;

      [DebuggerNonUserCode]
      internal VerifySizeStep(IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc verifyFile, Guid requestGuid, FSharpOption<FSharpMap<string, string>> defaultMetaData, HttpResponseMessage _arg6, FSharpOption<long> headerContentLength)
      {
        this.appstate = appstate;
        this.downloaderResources = downloaderResources;
        this.logAndTrack = logAndTrack;
        this.verifyFile = verifyFile;
        this.requestGuid = requestGuid;
        this.defaultMetaData = defaultMetaData;
        this._arg6 = _arg6;
        this.headerContentLength = headerContentLength;
      }

      /// <summary>
      /// _arg8 is the long produced by writeHelper. A header length, when present, takes priority
      /// over it. Example: header 1048576 and _arg8 5000 gives verifyFile(1048576, requestGuid),
      /// with nothing stored here.
      /// </summary>
      public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(long _arg8)
      {
        FSharpx.Choice.EitherBuilder either = Utilities.either;
        FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> tupledArg;
        // Only the header-less case stores a size here; when a header exists, RecordHeadersStep
        // has already passed it to StoreDownloadSize.
        if (headerContentLength != null)
        {
          tupledArg = FSharpFunc<long, Guid>.InvokeFast<FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>(
            (FSharpFunc<long, FSharpFunc<Guid, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>>)(object)verifyFile.Specialize<Unit>(),
            headerContentLength.Value,
            requestGuid);
        }
        else
        {
          // No header length: the written count becomes the expected size. Example: _arg8 5000
          // stores "5000" under ContentLengthKey and verifies against 5000.
          FSharpOption<FSharpMap<string, string>> metaData = FSharpOption<FSharpMap<string, string>>.Some(new FSharpMap<string, string>(new UtilitiesV2.FileSizeMetaDataSequence(requestGuid, _arg8, 0, null)));
          FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Unit>(logAndTrack, Utilities.AddonActionStrings.SetAppstateValue, FSharpOption<string>.Some("size"), metaData, Utilities.LogLevel.Info);
          // InvariantCulture keeps the stored digits free of culture-specific formatting. The
          // entry is added before verifyFile runs, so it remains even if verification fails.
          appstate.AddEntry(downloaderResources.ContentLengthKey, _arg8.ToString(CultureInfo.InvariantCulture));
          tupledArg = FSharpFunc<long, Guid>.InvokeFast<FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>(
            (FSharpFunc<long, FSharpFunc<Guid, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>>)(object)verifyFile.Specialize<Unit>(),
            _arg8,
            requestGuid);
        }
        // LogDownloadComplete runs only if verifyFile returned Choice1Of2; otherwise its failure
        // is returned unchanged.
        return either.Bind<Unit, Utilities.ChoiceOverload<Unit>, Unit>(tupledArg, new UtilitiesV2.LogDownloadComplete(logAndTrack, defaultMetaData, _arg6));
      }
    }

    /// <summary>
    /// Middle step of the 200 path: records response headers in app state, writes the body and
    /// binds the result to VerifySizeStep.
    /// </summary>
    [Serializable]
    internal sealed class RecordHeadersStep : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
    {
      public IAppStateDataStoreAdapterV1 appstate;

      public Utilities.ResumeDownloaderResources downloaderResources;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpTypeFunc writeHelper;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpTypeFunc verifyFile;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public Guid requestGuid;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpOption<FSharpMap<string, string>> defaultMetaData;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public HttpResponseMessage _arg6;

      [DebuggerNonUserCode]
      internal RecordHeadersStep(
        IAppStateDataStoreAdapterV1 appstate,
        Utilities.ResumeDownloaderResources downloaderResources,
        FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack,
        FSharpTypeFunc writeHelper,
        FSharpTypeFunc verifyFile,
        Guid requestGuid,
        FSharpOption<FSharpMap<string, string>> defaultMetaData,
        HttpResponseMessage _arg6)
      {
        this.appstate = appstate;
        this.downloaderResources = downloaderResources;
        this.logAndTrack = logAndTrack;
        this.writeHelper = writeHelper;
        this.verifyFile = verifyFile;
        this.requestGuid = requestGuid;
        this.defaultMetaData = defaultMetaData;
        this._arg6 = _arg6;
      }

      /// <summary>
      /// Headers are recorded before writeHelper runs, so the ETag and any size entry persist even
      /// when the write later fails.
      /// </summary>
      public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(Unit _arg7)
      {
        // Converts the nullable header into an option; the same option is handed to VerifySizeStep
        // so both steps agree on whether a header length existed.
        FSharpOption<long> contentLength = OptionModule.OfNullable<long>(_arg6.Content.Headers.ContentLength);
        OptionModule.Iterate<long>(new UtilitiesV2.StoreDownloadSize(appstate, downloaderResources, logAndTrack, requestGuid), contentLength);
        // ETag.Tag is stored as returned by the header parser, without removing its quotes.
        string etag = _arg6.Headers.ETag == null ? null : _arg6.Headers.ETag.Tag;
        // A missing or empty ETag is only logged at Info level and does not stop the download.
        if (string.IsNullOrEmpty(etag))
        {
          FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Unit>(logAndTrack, Utilities.AddonActionStrings.FailureRetrieveEtag, FSharpOption<string>.Some("missing"), defaultMetaData, Utilities.LogLevel.Info);
        }
        else
        {
          // The log metadata is built from the request GUID and the tag value.
          FSharpOption<FSharpMap<string, string>> metaData = FSharpOption<FSharpMap<string, string>>.Some(new FSharpMap<string, string>(new UtilitiesV2.EtagMetaDataSequence(requestGuid, etag, 0, null)));
          FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Unit>(logAndTrack, Utilities.AddonActionStrings.SetAppstateValue, FSharpOption<string>.Some("etag"), metaData, Utilities.LogLevel.Info);
          appstate.AddEntry(downloaderResources.EtagKey, etag);
        }
        FSharpx.Choice.EitherBuilder either = Utilities.either;
        // writeHelper is specialized at Unit and called with the response and GUID. Its Choice1Of2
        // long feeds VerifySizeStep, and a Choice2Of2 ends the chain.
        FSharpChoice<long, Utilities.ChoiceOverload<Unit>> written = FSharpFunc<HttpResponseMessage, Guid>.InvokeFast<FSharpChoice<long, Utilities.ChoiceOverload<Unit>>>(
          (FSharpFunc<HttpResponseMessage, FSharpFunc<Guid, FSharpChoice<long, Utilities.ChoiceOverload<Unit>>>>)(object)writeHelper.Specialize<Unit>(),
          _arg6,
          requestGuid);
        VerifySizeStep tupledArg = new VerifySizeStep(appstate, downloaderResources, logAndTrack, verifyFile, requestGuid, defaultMetaData, _arg6, contentLength);
        return either.Bind<long, Utilities.ChoiceOverload<Unit>, Unit>(written, tupledArg);
      }
    }

    /// <summary>
    /// First step of the 200 path; every earlier app state or file result is replaced by a full
    /// download.
    /// </summary>
    [Serializable]
    internal sealed class FreshDownloadStep : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
    {
      public IAppStateDataStoreAdapterV1 appstate;

      public Utilities.ResumeDownloaderResources downloaderResources;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpTypeFunc writeHelper;

      /// <summary>
      /// Called with only the request GUID. Its Choice result gates all later steps of the 200
      /// path.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpTypeFunc tryDeleteBaseDir;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpTypeFunc verifyFile;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public Guid requestGuid;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpOption<FSharpMap<string, string>> defaultMetaData;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public HttpResponseMessage _arg6;

      [DebuggerNonUserCode]
      internal FreshDownloadStep(
        IAppStateDataStoreAdapterV1 appstate,
        Utilities.ResumeDownloaderResources downloaderResources,
        FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack,
        FSharpTypeFunc writeHelper,
        FSharpTypeFunc tryDeleteBaseDir,
        FSharpTypeFunc verifyFile,
        Guid requestGuid,
        FSharpOption<FSharpMap<string, string>> defaultMetaData,
        HttpResponseMessage _arg6)
      {
        this.appstate = appstate;
        this.downloaderResources = downloaderResources;
        this.logAndTrack = logAndTrack;
        this.writeHelper = writeHelper;
        this.tryDeleteBaseDir = tryDeleteBaseDir;
        this.verifyFile = verifyFile;
        this.requestGuid = requestGuid;
        this.defaultMetaData = defaultMetaData;
        this._arg6 = _arg6;
      }

      public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(Unit unitVar)
      {
        Guid requestGuid = this.requestGuid;
        // A failure from tryDeleteBaseDir short-circuits the bind, so neither headers nor body are
        // recorded or written.
        FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> tupledArg = ((FSharpFunc<Guid, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>)(object)tryDeleteBaseDir.Specialize<Unit>()).Invoke(requestGuid);
        return Utilities.either.Bind<Unit, Utilities.ChoiceOverload<Unit>, Unit>(tupledArg, new RecordHeadersStep(appstate, downloaderResources, logAndTrack, writeHelper, verifyFile, requestGuid, defaultMetaData, _arg6));
      }
    }

    /// <summary>
    /// Entry point for a received response; the closure fields hold everything the status-specific
    /// steps need.
    /// </summary>
    [Serializable]
    internal sealed class ResponseStep : FSharpFunc<HttpResponseMessage, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
    {
      public IAppStateDataStoreAdapterV1 appstate;

      public Utilities.ResumeDownloaderResources downloaderResources;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpTypeFunc writeHelper;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpTypeFunc tryDeleteBaseDir;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpTypeFunc verifyFile;

      /// <summary>
      /// Size and ETag values read from app state earlier; only the 206 branch uses them.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpOption<string> cachedContentLength;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpOption<string> cachedEtag;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public Guid requestGuid;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpOption<FSharpMap<string, string>> defaultMetaData;

      [DebuggerNonUserCode]
      internal ResponseStep(
        IAppStateDataStoreAdapterV1 appstate,
        Utilities.ResumeDownloaderResources downloaderResources,
        FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack,
        FSharpTypeFunc writeHelper,
        FSharpTypeFunc tryDeleteBaseDir,
        FSharpTypeFunc verifyFile,
        FSharpOption<string> cachedContentLength,
        FSharpOption<string> cachedEtag,
        Guid requestGuid,
        FSharpOption<FSharpMap<string, string>> defaultMetaData)
      {
        this.appstate = appstate;
        this.downloaderResources = downloaderResources;
        this.logAndTrack = logAndTrack;
        this.writeHelper = writeHelper;
        this.tryDeleteBaseDir = tryDeleteBaseDir;
        this.verifyFile = verifyFile;
        this.cachedContentLength = cachedContentLength;
        this.cachedEtag = cachedEtag;
        this.requestGuid = requestGuid;
        this.defaultMetaData = defaultMetaData;
      }

      /// <summary>
      /// _arg6 is the response; each branch produces a Choice that ReturnFrom hands back unchanged.
      /// </summary>
      public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(HttpResponseMessage _arg6)
      {
        FSharpx.Choice.EitherBuilder either = Utilities.either;
        // The nested switches on statusCode - 200 and statusCode - 206 each test a single value,
        // so together they act as a match on 200, then 206, then 416.
        int statusCode = (int)_arg6.StatusCode;
        FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> tupledArg;
        switch (statusCode - 200)
        {
          case 0:
            // Each branch is run through the builder, so the step executes inside the either
            // workflow and any failure it returns comes back as this method's result.
            tupledArg = either.Run(new FreshDownloadStep(appstate, downloaderResources, logAndTrack, writeHelper, tryDeleteBaseDir, verifyFile, requestGuid, defaultMetaData, _arg6));
            break;
          default:
            switch (statusCode - 206)
            {
              case 0:
                tupledArg = either.Run(new UtilitiesV2.RequireCachedEtag(appstate, downloaderResources, logAndTrack, writeHelper, tryDeleteBaseDir, verifyFile, cachedContentLength, cachedEtag, requestGuid, defaultMetaData, _arg6));
                break;
              default:
                // 416 is answered directly by validateDownload rather than wrapped in a Run step,
                // and it gets no write helper or cached values.
                if (statusCode == 416)
                {
                  tupledArg = validateDownload(appstate, downloaderResources, tryDeleteBaseDir, requestGuid, defaultMetaData, _arg6);
                }
                else
                {
                  // Any other status becomes an EarlyFailure that carries the DownloadComplete
                  // action and the lowercased status name. Example: 304 gives "notmodified", and
                  // an unnamed code such as 299 gives "299".
                  Utilities.AddonActionStrings arg = Utilities.AddonActionStrings.DownloadComplete;
                  HttpStatusCode statusCode2 = _arg6.StatusCode;
                  tupledArg = FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>.NewChoice2Of2(Utilities.ChoiceOverload<Unit>.NewEarlyFailure(Utilities.ChoiceMessage.NewAction(Tuple.Create<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(arg, FSharpOption<string>.Some(statusCode2.ToString().ToLowerInvariant()), defaultMetaData))));
                }
                break;
            }
            break;
        }
        // ReturnFrom passes the chosen Choice through as is, success or failure.
        return either.ReturnFrom<FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>(tupledArg);
      }
    }
  }
}
