/*
 * Chains the steps that finish a download or abandon it. Each step is an F# function object that
 * returns a Choice: the first case lets the chain go on, the second carries a ChoiceOverload
 * failure. DownloadWithCachedLength turns a cached content-length string into a long;
 * WriteDownloadThenVerify then writes the HTTP response, VerifyDownloadThenLog checks the file
 * against that length, and LogDownloadComplete follows. Utilities.either.Bind joins every link, so
 * the first failure skips all later steps. The two reset classes clear the stored ETag and
 * content-length entries and delete the request's base directory before ending in a failure. Data
 * moves between steps only through the constructor fields each step copies into the next one.
 */
using System;
using System.Diagnostics;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using AddOn.Interfaces.V1;
using static FSharpx.Choice;
using System.Net;
using System.Net.Http;

namespace Addon.Common
{
  using static Utilities;

  public static partial class UtilitiesV1
  {
    internal sealed partial class ResetResumeStateThenContinue : FSharpFunc<Unit, FSharpChoice<Unit, ChoiceOverload<Unit>>>
    {
      /// <summary>
      /// Same reset as ResetResumeStateThenFail, but on success it continues with StatusFailure, which
      /// fails with the response status.
      /// </summary>
      public override FSharpChoice<Unit, ChoiceOverload<Unit>> Invoke(Unit unitVar)
      {
        // Both entries are removed before the directory delete is tried, so they are gone even
        // when that delete then fails.
        this.appstate.RemoveEntry(this.downloaderResources.EtagKey);
        this.appstate.RemoveEntry(this.downloaderResources.ContentLengthKey);
        // tryDeleteBaseDir is a generic F# function value: Specialize<Unit> instantiates it and
        // the cast exposes it as Guid -> Choice, so it can be called with the request id.
        Guid arg = this.requestGuid;
        // Bind runs the continuation only when the delete returns Choice1Of2. A failed delete is
        // returned as is, and StatusFailure is skipped.
        return Utilities.@either.Bind<Unit, ChoiceOverload<Unit>, Unit>(((FSharpFunc<Guid, FSharpChoice<Unit, ChoiceOverload<Unit>>>)this.tryDeleteBaseDir.Specialize<Unit>()).Invoke(arg), new StatusFailure(this.defaultMetaData, this._arg6));
      }
    }
    /// <summary>
    /// Continuation that ignores its Unit input and fails early with FailureRetrieveEtag, the
    /// detail "mismatch" and the request's default metadata.
    /// </summary>
    [Serializable]
    internal sealed class FailOnEtagMismatch : FSharpFunc<Unit, FSharpChoice<Unit, ChoiceOverload<Unit>>>
    {
      /// <summary>
      /// Metadata attached to the mismatch failure message.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpOption<FSharpMap<string, string>> defaultMetaData;

      [DebuggerNonUserCode]
      internal FailOnEtagMismatch(FSharpOption<FSharpMap<string, string>> defaultMetaData)
      {
        this.defaultMetaData = defaultMetaData;
      }

      public override FSharpChoice<Unit, ChoiceOverload<Unit>> Invoke(Unit unitVar)
      {
        // ReturnFrom passes the ready-made Choice2Of2 through the either builder, so any Bind that
        // reaches this step stops here.
        return Utilities.@either.ReturnFrom<FSharpChoice<Unit, ChoiceOverload<Unit>>>(FSharpChoice<Unit, ChoiceOverload<Unit>>.NewChoice2Of2(ChoiceOverload<Unit>.NewEarlyFailure(ChoiceMessage.NewAction(new Tuple<AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(AddonActionStrings.FailureRetrieveEtag, FSharpOption<string>.Some("mismatch"), this.defaultMetaData)))));
      }
    }
    /// <summary>
    /// Clears the resume state like ResetResumeStateThenContinue but ends in FailOnEtagMismatch
    /// instead of StatusFailure.
    /// </summary>
    [Serializable]
    internal sealed class ResetResumeStateThenFail : FSharpFunc<Unit, FSharpChoice<Unit, ChoiceOverload<Unit>>>
    {
      /// <summary>
      /// Store whose ETag and content-length entries are removed; the keys come from
      /// downloaderResources.
      /// </summary>
      public IAppStateDataStoreAdapterV1 appstate;

      public ResumeDownloaderResources downloaderResources;

      /// <summary>
      /// Generic function value; Invoke instantiates it at Unit each time before calling it with
      /// requestGuid.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpTypeFunc tryDeleteBaseDir;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public Guid requestGuid;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpOption<FSharpMap<string, string>> defaultMetaData;

      [DebuggerNonUserCode]
      internal ResetResumeStateThenFail(IAppStateDataStoreAdapterV1 appstate, ResumeDownloaderResources downloaderResources, FSharpTypeFunc tryDeleteBaseDir, Guid requestGuid, FSharpOption<FSharpMap<string, string>> defaultMetaData)
      {
        this.appstate = appstate;
        this.downloaderResources = downloaderResources;
        this.tryDeleteBaseDir = tryDeleteBaseDir;
        this.requestGuid = requestGuid;
        this.defaultMetaData = defaultMetaData;
      }

      public override FSharpChoice<Unit, ChoiceOverload<Unit>> Invoke(Unit unitVar)
      {
        this.appstate.RemoveEntry(this.downloaderResources.EtagKey);
        this.appstate.RemoveEntry(this.downloaderResources.ContentLengthKey);
        Guid arg = this.requestGuid;
        // If the delete returns Choice2Of2, the caller gets that failure and never sees the
        // mismatch failure.
        return Utilities.@either.Bind<Unit, ChoiceOverload<Unit>, Unit>(((FSharpFunc<Guid, FSharpChoice<Unit, ChoiceOverload<Unit>>>)this.tryDeleteBaseDir.Specialize<Unit>()).Invoke(arg), new FailOnEtagMismatch(this.defaultMetaData));
      }
    }
    /// <summary>
    /// Runs after the write step: it checks the written file against the expected length and then
    /// hands over to LogDownloadComplete.
    /// </summary>
    [Serializable]
    internal sealed class VerifyDownloadThenLog : FSharpFunc<long, FSharpChoice<Unit, ChoiceOverload<Unit>>>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpTypeFunc verifyFile;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public Guid requestGuid;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpOption<FSharpMap<string, string>> defaultMetaData;

      /// <summary>
      /// Not used by the check itself; it is forwarded to LogDownloadComplete.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public HttpResponseMessage response;

      /// <summary>
      /// Expected length, parsed from the cached string in DownloadWithCachedLength and carried
      /// here through WriteDownloadThenVerify.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public long contentLength;

      [DebuggerNonUserCode]
      internal VerifyDownloadThenLog(
        FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc verifyFile, Guid requestGuid, 
        FSharpOption<FSharpMap<string, string>> defaultMetaData, 
        HttpResponseMessage response, long contentLength)
      {
        this.logAndTrack = logAndTrack;
        this.verifyFile = verifyFile;
        this.requestGuid = requestGuid;
        this.defaultMetaData = defaultMetaData;
        this.response = response;
        this.contentLength = contentLength;
      }

      public override FSharpChoice<Unit, ChoiceOverload<Unit>> Invoke(long writtenBytes)
      {
        // verifyFile gets the expected length captured at construction, together with the request
        // id.
        long expectedLength = this.contentLength;
        Guid guid = this.requestGuid;
        // InvokeFast applies the curried two-argument verifyFile in one call; only a Choice1Of2
        // result reaches LogDownloadComplete.
        return Utilities.@either.Bind<Unit, ChoiceOverload<Unit>, Unit>(FSharpFunc<long, Guid>.InvokeFast<FSharpChoice<Unit, ChoiceOverload<Unit>>>((FSharpFunc<long, FSharpFunc<Guid, FSharpChoice<Unit, ChoiceOverload<Unit>>>>)this.verifyFile.Specialize<Unit>(), expectedLength, guid), new LogDownloadComplete(this.logAndTrack, this.defaultMetaData, this.response));
      }
    }
    /// <summary>
    /// Middle link: it receives the parsed cached length, writes the response through writeHelper,
    /// and then builds the verify step.
    /// </summary>
    [Serializable]
    internal sealed class WriteDownloadThenVerify : FSharpFunc<long, FSharpChoice<Unit, ChoiceOverload<Unit>>>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpTypeFunc writeHelper;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpTypeFunc verifyFile;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public Guid requestGuid;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpOption<FSharpMap<string, string>> defaultMetaData;

      /// <summary>
      /// Message whose content writeHelper writes; it is also forwarded for logging after
      /// verification.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public HttpResponseMessage response;

      [DebuggerNonUserCode]
      internal WriteDownloadThenVerify(FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc verifyFile, Guid requestGuid, 
        FSharpOption<FSharpMap<string, string>> defaultMetaData, 
        HttpResponseMessage response)
      {
        this.logAndTrack = logAndTrack;
        this.writeHelper = writeHelper;
        this.verifyFile = verifyFile;
        this.requestGuid = requestGuid;
        this.defaultMetaData = defaultMetaData;
        this.response = response;
      }

      /// <summary>
      /// Bind feeds the byte count from the write result to VerifyDownloadThenLog.Invoke, while
      /// this contentLength argument is captured in its constructor as the expected size.
      /// </summary>
      public override FSharpChoice<Unit, ChoiceOverload<Unit>> Invoke(long contentLength)
      {
        HttpResponseMessage message = this.response;
        Guid guid = this.requestGuid;
        // Example: cached "1024" gives contentLength 1024; writeHelper(response, guid) returns
        // Choice1Of2 with a byte count, and verifyFile(1024, guid) runs next. A write failure
        // skips verification and logging.
        return Utilities.@either.Bind<long, ChoiceOverload<Unit>, Unit>(FSharpFunc<HttpResponseMessage, Guid>.InvokeFast<FSharpChoice<long, ChoiceOverload<Unit>>>((FSharpFunc<HttpResponseMessage, FSharpFunc<Guid, FSharpChoice<long, ChoiceOverload<Unit>>>>)this.writeHelper.Specialize<Unit>(), message, guid), new VerifyDownloadThenLog(this.logAndTrack, this.verifyFile, this.requestGuid, this.defaultMetaData, this.response, contentLength));
      }
    }

    /// <summary>
    /// Entry of the success chain: it checks that a cached length exists and parses it before any
    /// bytes are written.
    /// </summary>
    [Serializable]
    internal sealed class DownloadWithCachedLength : FSharpFunc<Unit, FSharpChoice<Unit, ChoiceOverload<Unit>>>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpTypeFunc writeHelper;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpTypeFunc verifyFile;

      /// <summary>
      /// Text form of the expected length; None ends the chain with content_length_missing before
      /// the write.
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
      internal DownloadWithCachedLength(
        FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc verifyFile, 
        FSharpOption<string> cachedContentLength, Guid requestGuid, 
        FSharpOption<FSharpMap<string, string>> defaultMetaData, 
        HttpResponseMessage response)
      {
        this.logAndTrack = logAndTrack;
        this.writeHelper = writeHelper;
        this.verifyFile = verifyFile;
        this.cachedContentLength = cachedContentLength;
        this.requestGuid = requestGuid;
        this.defaultMetaData = defaultMetaData;
        this.response = response;
      }

      public override FSharpChoice<Unit, ChoiceOverload<Unit>> Invoke(Unit unitVar)
      {
        // Trace: Some "2048" is mapped by ParseContentLength to Some 2048L, and OptionToChoice
        // makes that Choice1Of2 2048, which goes to WriteDownloadThenVerify.Invoke(2048). With
        // None, OptionToChoice yields the EarlyFailure with FailureAppstate and no metadata, so
        // nothing is written.
        return Utilities.@either.Bind<long, ChoiceOverload<Unit>, Unit>(Utilities.OptionToChoice<ChoiceOverload<Unit>, long>(ChoiceOverload<Unit>.NewEarlyFailure(ChoiceMessage.NewAction(new Tuple<AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(AddonActionStrings.FailureAppstate, FSharpOption<string>.Some("content_length_missing"), null))), OptionModule.Map<string, long>(new ParseContentLength(), this.cachedContentLength)), new WriteDownloadThenVerify(this.logAndTrack, this.writeHelper, this.verifyFile, this.requestGuid, this.defaultMetaData, this.response));
      }
    }
  }
}
