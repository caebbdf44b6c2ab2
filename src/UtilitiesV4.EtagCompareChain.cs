/*
 * Resumes a download as a chain of F# closures, each returning an either value in which Choice1Of2
 * means success and ChoiceOverload<Unit> carries a failure. CompareEtag starts the chain: if the
 * cached ETag differs from the current one, it first clears the saved download state. Control then
 * passes through ContinueWithContentLength, WriteResponse, VerifyWrittenFile and
 * LogDownloadCompleteOverload, each created by the step before it. Every step hands its captured
 * fields to the next, and either.Bind stops the chain at the first failure.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using AddOn.Interfaces.V1;
using FSharpx;

using static Addon.Common.Utilities;

namespace Addon.Common
{
  public static partial class UtilitiesV4
  {
    internal sealed partial class ClearDownloadState : FSharpFunc<Unit, FSharpChoice<Unit, ChoiceOverload<Unit>>>
    {
      /// <summary>
      /// App state store that holds the saved ETag and content-length entries under the keys from
      /// downloaderResources.
      /// </summary>
      public IAppStateDataStoreAdapterV1 appstate;
      public ResumeDownloaderResources downloaderResources;
      /// <summary>
      /// Generic F# function; Invoke specialises it to Unit and treats it as Guid -&gt; either
      /// value.
      /// </summary>
      public FSharpTypeFunc tryDeleteBaseDir;
      public Guid requestGuid;
      public FSharpOption<FSharpMap<string, string>> defaultMetaData;

      [DebuggerNonUserCode]
      internal ClearDownloadState(IAppStateDataStoreAdapterV1 appstate, ResumeDownloaderResources downloaderResources, FSharpTypeFunc tryDeleteBaseDir, Guid requestGuid, FSharpOption<FSharpMap<string, string>> defaultMetaData)
      {
        this.appstate = appstate;
        this.downloaderResources = downloaderResources;
        this.tryDeleteBaseDir = tryDeleteBaseDir;
        this.requestGuid = requestGuid;
        this.defaultMetaData = defaultMetaData;
      }

      /// <summary>
      /// Clears the saved ETag and content length, then tries to delete the base directory for this
      /// request.
      /// </summary>
      public override FSharpChoice<Unit, ChoiceOverload<Unit>> Invoke(Unit unitVar)
      {
        // Both entries are removed before the directory delete, and even if that delete later
        // fails.
        appstate.RemoveEntry(downloaderResources.EtagKey);
        appstate.RemoveEntry(downloaderResources.ContentLengthKey);
        Guid guid = requestGuid;

        // The folder delete returns an either value; only on success does the chain continue into
        // reportMetaDataMismatch with the default metadata.
        return either.Bind<Unit, ChoiceOverload<Unit>, Unit>(((FSharpFunc<Guid, FSharpChoice<Unit, ChoiceOverload<Unit>>>) tryDeleteBaseDir.Specialize<Unit>()).Invoke(guid), (FSharpFunc<Unit, FSharpChoice<Unit, ChoiceOverload<Unit>>>) UtilitiesV4.reportMetaDataMismatch(defaultMetaData));
      }
    }

    /// <summary>
    /// Turns the cached content-length text into a long for Option.Map in
    /// ContinueWithContentLength.
    /// </summary>
    [Serializable]
    internal sealed class ParseContentLength : FSharpFunc<string, long>
    {
      [DebuggerNonUserCode]
      internal ParseContentLength()
      {
      }

      /// <summary>
      /// ParseInt64 throws on text that is not a valid integer or that overflows a long. The
      /// exception leaves ContinueWithContentLength.Invoke instead of becoming a Choice failure.
      /// </summary>
      public override long Invoke(string value)
      {
        return LanguagePrimitives.ParseInt64(value);
      }
    }

    /// <summary>
    /// Last link of the chain: records the DownloadComplete action and ends in success.
    /// </summary>
    [Serializable]
    internal sealed class LogDownloadCompleteOverload : FSharpFunc<Unit, FSharpChoice<Unit, ChoiceOverload<Unit>>>
    {
      /// <summary>
      /// Curried logger taking action, optional detail text, optional metadata and level, in that
      /// order.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpOption<FSharpMap<string, string>> defaultMetaData;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public HttpResponseMessage response;

      [DebuggerNonUserCode]
      internal LogDownloadCompleteOverload(FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack, FSharpOption<FSharpMap<string, string>> defaultMetaData, HttpResponseMessage response)
      {
        this.logAndTrack = logAndTrack;
        this.defaultMetaData = defaultMetaData;
        this.response = response;
      }

      /// <summary>
      /// Runs only after verifyFile has succeeded, so a completed download is logged just once per
      /// successful chain.
      /// </summary>
      public override FSharpChoice<Unit, ChoiceOverload<Unit>> Invoke(Unit unitVar)
      {
        FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> track = logAndTrack;

        AddonActionStrings action = AddonActionStrings.DownloadComplete;

        HttpStatusCode statusCode = response.StatusCode;

        // The status enum name is lower-cased, so HttpStatusCode.PartialContent (206) is logged as
        // "partialcontent" and OK (200) as "ok".
        FSharpFunc<AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, LogLevel, Unit>(track, action, FSharpOption<string>.Some(statusCode.ToString().ToLowerInvariant()), defaultMetaData, LogLevel.Info);
        // F# Unit is represented as null, so this is a success carrying unit.
        return either.Return<Unit, ChoiceOverload<Unit>>(null);
      }
    }

    /// <summary>
    /// Checks the file after writeHelper has succeeded, comparing it against the content length
    /// taken from app state.
    /// </summary>
    [Serializable]
    internal sealed class VerifyWrittenFile : FSharpFunc<long, FSharpChoice<Unit, ChoiceOverload<Unit>>>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpTypeFunc verifyFile;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public Guid requestGuid;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpOption<FSharpMap<string, string>> defaultMetaData;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public HttpResponseMessage response;

      /// <summary>
      /// Expected size parsed from the cached content-length entry. It is passed to verifyFile as
      /// the length to check.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public long contentLength;

      [DebuggerNonUserCode]
      internal VerifyWrittenFile(FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc verifyFile, Guid requestGuid, FSharpOption<FSharpMap<string, string>> defaultMetaData, HttpResponseMessage response, long contentLength)
      {
        this.logAndTrack = logAndTrack;
        this.verifyFile = verifyFile;
        this.requestGuid = requestGuid;
        this.defaultMetaData = defaultMetaData;
        this.response = response;
        this.contentLength = contentLength;
      }

      /// <summary>
      /// verifyFile is specialised to Unit and treated as long -&gt; Guid -&gt; either value. It
      /// gets the expected length and the request guid.
      /// </summary>
      public override FSharpChoice<Unit, ChoiceOverload<Unit>> Invoke(long bytesWritten)
      {
        long expectedLength = contentLength;
        Guid guid = requestGuid;

        // The cast into that curried shape must match verifyFile's real signature, or it throws
        // InvalidCastException.
        return either.Bind<Unit, ChoiceOverload<Unit>, Unit>(FSharpFunc<long, Guid>.InvokeFast<FSharpChoice<Unit, ChoiceOverload<Unit>>>((FSharpFunc<long, FSharpFunc<Guid, FSharpChoice<Unit, ChoiceOverload<Unit>>>>) verifyFile.Specialize<Unit>(), expectedLength, guid), (FSharpFunc<Unit, FSharpChoice<Unit, ChoiceOverload<Unit>>>) new UtilitiesV4.LogDownloadCompleteOverload(logAndTrack, defaultMetaData, response));
      }
    }

    /// <summary>
    /// Writes the HTTP response body once the expected content length is known.
    /// </summary>
    [Serializable]
    internal sealed class WriteResponse : FSharpFunc<long, FSharpChoice<Unit, ChoiceOverload<Unit>>>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack;

      /// <summary>
      /// Generic writer that Invoke treats as HttpResponseMessage -&gt; Guid -&gt; either of long,
      /// so a success carries a long count.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpTypeFunc writeHelper;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpTypeFunc verifyFile;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public Guid requestGuid;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpOption<FSharpMap<string, string>> defaultMetaData;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public HttpResponseMessage response;

      [DebuggerNonUserCode]
      internal WriteResponse(FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc verifyFile, Guid requestGuid, FSharpOption<FSharpMap<string, string>> defaultMetaData, HttpResponseMessage response)
      {
        this.logAndTrack = logAndTrack;
        this.writeHelper = writeHelper;
        this.verifyFile = verifyFile;
        this.requestGuid = requestGuid;
        this.defaultMetaData = defaultMetaData;
        this.response = response;
      }

      /// <summary>
      /// The contentLength argument is not used for the write. It is stored in VerifyWrittenFile
      /// for the later check.
      /// </summary>
      public override FSharpChoice<Unit, ChoiceOverload<Unit>> Invoke(long contentLength)
      {
        HttpResponseMessage message = response;
        Guid guid = requestGuid;

        // A failure from writeHelper stops the chain here, so verifyFile and logging never run.
        return either.Bind<long, ChoiceOverload<Unit>, Unit>(FSharpFunc<HttpResponseMessage, Guid>.InvokeFast<FSharpChoice<long, ChoiceOverload<Unit>>>((FSharpFunc<HttpResponseMessage, FSharpFunc<Guid, FSharpChoice<long, ChoiceOverload<Unit>>>>) writeHelper.Specialize<Unit>(), message, guid), (FSharpFunc<long, FSharpChoice<Unit, ChoiceOverload<Unit>>>) new UtilitiesV4.VerifyWrittenFile(logAndTrack, verifyFile, requestGuid, defaultMetaData, response, contentLength));
      }
    }

    /// <summary>
    /// Reads the cached content length and fails early if it is absent.
    /// </summary>
    [Serializable]
    internal sealed class ContinueWithContentLength : FSharpFunc<Unit, FSharpChoice<Unit, ChoiceOverload<Unit>>>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpTypeFunc writeHelper;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpTypeFunc verifyFile;

      /// <summary>
      /// Captured when the closure was built. Removing the ContentLengthKey entry in
      /// ClearDownloadState does not change this value.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpOption<string> cachedContentLength;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public Guid requestGuid;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpOption<FSharpMap<string, string>> defaultMetaData;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public HttpResponseMessage response;

      [DebuggerNonUserCode]
      internal ContinueWithContentLength(FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc verifyFile, FSharpOption<string> cachedContentLength, Guid requestGuid, FSharpOption<FSharpMap<string, string>> defaultMetaData, HttpResponseMessage response)
      {
        this.logAndTrack = logAndTrack;
        this.writeHelper = writeHelper;
        this.verifyFile = verifyFile;
        this.cachedContentLength = cachedContentLength;
        this.requestGuid = requestGuid;
        this.defaultMetaData = defaultMetaData;
        this.response = response;
      }

      /// <summary>
      /// Option.Map parses a present value; OptionToChoice turns None into an EarlyFailure with
      /// action FailureAppstate, detail "content_length_missing" and no metadata. For example, Some
      /// "1048576" becomes success 1048576, which goes into WriteResponse.
      /// </summary>
      public override FSharpChoice<Unit, ChoiceOverload<Unit>> Invoke(Unit unitVar)
      {
        return either.Bind<long, ChoiceOverload<Unit>, Unit>(Utilities.OptionToChoice<ChoiceOverload<Unit>, long>(ChoiceOverload<Unit>.NewEarlyFailure(ChoiceMessage.NewAction(new Tuple<AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(AddonActionStrings.FailureAppstate, FSharpOption<string>.Some("content_length_missing"), null))), OptionModule.Map<string, long>((FSharpFunc<string, long>) new UtilitiesV4.ParseContentLength(), cachedContentLength)), (FSharpFunc<long, FSharpChoice<Unit, ChoiceOverload<Unit>>>) new UtilitiesV4.WriteResponse(logAndTrack, writeHelper, verifyFile, requestGuid, defaultMetaData, response));
      }
    }

    /// <summary>
    /// Entry of the chain: compares the stored ETag with the one now seen and decides whether the
    /// saved state must be cleared before resuming.
    /// </summary>
    [Serializable]
    internal sealed class CompareEtag : FSharpFunc<string, FSharpChoice<Unit, ChoiceOverload<Unit>>>
    {
      public IAppStateDataStoreAdapterV1 appstate;

      public ResumeDownloaderResources downloaderResources;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpTypeFunc writeHelper;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpTypeFunc tryDeleteBaseDir;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpTypeFunc verifyFile;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpOption<string> cachedContentLength;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public Guid requestGuid;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpOption<FSharpMap<string, string>> defaultMetaData;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public HttpResponseMessage response;

      /// <summary>
      /// ETag read from app state before this closure was built; compared in Invoke with the value
      /// passed in.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public string cachedValue;

      [DebuggerNonUserCode]
      internal CompareEtag(IAppStateDataStoreAdapterV1 appstate, ResumeDownloaderResources downloaderResources, FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, FSharpOption<string> cachedContentLength, Guid requestGuid, FSharpOption<FSharpMap<string, string>> defaultMetaData, HttpResponseMessage response, string cachedValue)
      {
        this.appstate = appstate;
        this.downloaderResources = downloaderResources;
        this.logAndTrack = logAndTrack;
        this.writeHelper = writeHelper;
        this.tryDeleteBaseDir = tryDeleteBaseDir;
        this.verifyFile = verifyFile;
        this.cachedContentLength = cachedContentLength;
        this.requestGuid = requestGuid;
        this.defaultMetaData = defaultMetaData;
        this.response = response;
        this.cachedValue = cachedValue;
      }

      /// <summary>
      /// Static string.Equals compares ordinally and treats two nulls as equal, so a missing cached
      /// and missing current ETag count as a match. For example, a cached "v1" and current "v2"
      /// take the clearing branch, while equal strings skip it.
      /// </summary>
      public override FSharpChoice<Unit, ChoiceOverload<Unit>> Invoke(string currentValue)
      {
        FSharpChoice<Unit, ChoiceOverload<Unit>> cleanup;
        if (!string.Equals(cachedValue, currentValue))
          cleanup = Utilities.either.Run((FSharpFunc<Unit, FSharpChoice<Unit, ChoiceOverload<Unit>>>) new UtilitiesV4.ClearDownloadState(appstate, downloaderResources, tryDeleteBaseDir, requestGuid, defaultMetaData));
        else
          cleanup = FSharpChoice<Unit, ChoiceOverload<Unit>>.NewChoice1Of2(null);
        // When the ETags differ, the chain continues only if the clearing step succeeded; a failed
        // directory delete or metadata report stops it before the content length is read.
        return either.Bind<Unit, ChoiceOverload<Unit>, Unit>(cleanup, (FSharpFunc<Unit, FSharpChoice<Unit, ChoiceOverload<Unit>>>) new UtilitiesV4.ContinueWithContentLength(logAndTrack, writeHelper, verifyFile, cachedContentLength, requestGuid, defaultMetaData, response));
      }
    }
  }
}
