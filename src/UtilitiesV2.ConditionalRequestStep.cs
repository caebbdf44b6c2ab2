/*
 * Downloads a file over HTTP, with optional resume, as a chain of F# function objects in which
 * each step does one job and passes control to the next through the either monad's Bind, so a
 * Choice2Of2 ChoiceMessage from any step ends the chain and is returned unchanged.
 * ConditionalDownloadWithResume2.Invoke sends the GET and branches on the status code. On 200 the
 * chain is DeleteDirectoryStep, then RecordHeadersAndWriteStep (stores the ETag, passes
 * Content-Length on and writes the body), then VerifyWrittenFileStep, then
 * LogDownloadCompleteStep. Each step receives the app state adapter, resources, helper, logging
 * function, per-request Guid, metadata and response through its constructor and copies them on to
 * the next step.
 */
namespace Addon.Common
{
  using AddOn.Interfaces.V1;
  using FSharpx;
  using FSharpx.Control;
  using Microsoft.FSharp.Core;
  using Microsoft.FSharp.Core.CompilerServices;
  using Microsoft.FSharp.Collections;
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.Diagnostics;
  using System.Globalization;
  using System.Net;
  using System.Net.Http;
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;
  using static Utilities;

  public static partial class UtilitiesV2
  {
    internal sealed partial class FileSizeMetaDataSequence : GeneratedSequenceBase<Tuple<string, string>>
    {
      /// <summary>
      /// The pair most recently yielded by the sequence; the enumeration logic in
      /// GeneratedSequenceBase reads it after each successful move.
      /// </summary>
      public override Tuple<string, string> LastGenerated
      {
        [DebuggerNonUserCode]
        get
        {
          return current;
        }
      }

      /// <summary>
      /// Builds a new instance from the captured requestGuid and fileSize, with state 0 and no
      /// current item, so each enumeration starts from the first pair instead of resuming a
      /// finished one; FSharpMap's constructor enumerates it once.
      /// </summary>
      [DebuggerNonUserCode]
      public override IEnumerator<Tuple<string, string>> GetFreshEnumerator()
      {
        return new UtilitiesV2.FileSizeMetaDataSequence(requestGuid, fileSize, 0, null);
      }
    }

    /// <summary>
    /// Last step of the 200 chain: it runs only after VerifyFile succeeded, logs DownloadComplete
    /// and ends the chain with success.
    /// </summary>
    [Serializable]
    internal sealed class LogDownloadCompleteStep : FSharpFunc<Unit, FSharpChoice<Unit, ChoiceMessage>>
    {
      /// <summary>
      /// Curried logger taking an action, an optional detail string, an optional metadata map and a
      /// log level; the InvokeFast call sites in this code pass all four arguments in one call.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpOption<FSharpMap<string, string>> metaData;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public HttpResponseMessage response;

      [DebuggerNonUserCode]
      internal LogDownloadCompleteStep(FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack, FSharpOption<FSharpMap<string, string>> metaData, HttpResponseMessage response)
      {
        this.logAndTrack = logAndTrack;
        this.metaData = metaData;
        this.response = response;
      }

      public override FSharpChoice<Unit, ChoiceMessage> Invoke(Unit unitVar)
      {
        HttpStatusCode statusCode = response.StatusCode;
        // The detail is the lowercased enum name of the status, so HttpStatusCode.OK gives "ok"
        // and HttpStatusCode.PartialContent gives "partialcontent".
        FSharpFunc<AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, LogLevel, Unit>(logAndTrack, AddonActionStrings.DownloadComplete, FSharpOption<string>.Some(statusCode.ToString().ToLowerInvariant()), metaData, LogLevel.Info);
        // Unit is represented by null from C#; either.Return wraps it as the success case, so the
        // whole chain reports success.
        return Utilities.either.Return<Unit, ChoiceMessage>(null);
      }
    }

    /// <summary>
    /// Bound after WriteToDisk and receives the number of bytes it wrote; it checks the file on
    /// disk and, on success, hands over to LogDownloadCompleteStep.
    /// </summary>
    [Serializable]
    internal sealed class VerifyWrittenFileStep : FSharpFunc<long, FSharpChoice<Unit, ChoiceMessage>>
    {
      public IAppStateDataStoreAdapterV1 appstate;

      public ResumeDownloaderResources downloaderResources;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public UtilitiesV1.IDownloadResumeHelper mDownLoaderHelper;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public Guid requestGuid;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpOption<FSharpMap<string, string>> metaData;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public HttpResponseMessage response;

      /// <summary>
      /// The response's Content-Length as read by RecordHeadersAndWriteStep; None when the header
      /// was absent or reading it threw.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpOption<long> sizeHeader;

      [DebuggerNonUserCode]
      internal VerifyWrittenFileStep(IAppStateDataStoreAdapterV1 appstate, ResumeDownloaderResources downloaderResources, UtilitiesV1.IDownloadResumeHelper mDownLoaderHelper, FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack, Guid requestGuid, FSharpOption<FSharpMap<string, string>> metaData, HttpResponseMessage response, FSharpOption<long> sizeHeader)
      {
        this.appstate = appstate;
        this.downloaderResources = downloaderResources;
        this.mDownLoaderHelper = mDownLoaderHelper;
        this.logAndTrack = logAndTrack;
        this.requestGuid = requestGuid;
        this.metaData = metaData;
        this.response = response;
        this.sizeHeader = sizeHeader;
      }

      public override FSharpChoice<Unit, ChoiceMessage> Invoke(long writtenSize)
      {
        FSharpChoice<Unit, ChoiceMessage> x;
        // When the server declared a length, the file is checked against that value, and the
        // written size is neither logged nor stored.
        if (sizeHeader != null)
        {
          x = mDownLoaderHelper.VerifyFile(sizeHeader.Value, requestGuid, downloaderResources.BaseDirPath, downloaderResources.DestPath, logAndTrack);
        }
        else
        {
          // Without a declared length, the byte count just written becomes the reference: it is
          // logged as the "size" value, saved under ContentLengthKey and used for verification.
          FSharpMap<string, string> map = new FSharpMap<string, string>(new UtilitiesV2.FileSizeMetaDataSequence(requestGuid, writtenSize, 0, null));
          FSharpOption<FSharpMap<string, string>> some1 = FSharpOption<FSharpMap<string, string>>.Some(map);
          FSharpFunc<AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, LogLevel, Unit>(logAndTrack, AddonActionStrings.SetAppstateValue, FSharpOption<string>.Some("size"), some1, LogLevel.Info);
          string bjs = downloaderResources.ContentLengthKey;
          object obj = (object) writtenSize;
          string entryValue;
          if (obj != null)
          {
            // A boxed long is IFormattable, so it is formatted with the invariant culture and the
            // stored text doesn't depend on the machine's culture; for example 1048576 is stored
            // as "1048576".
            if (obj is IFormattable formattable)
            {
              entryValue = formattable.ToString(null, (IFormatProvider) CultureInfo.InvariantCulture);
            }
            else
            {
              entryValue = obj.ToString();
            }
          }
          else
            entryValue = "";
          appstate.AddEntry(bjs, entryValue);
          // Verifies the file against the size that WriteToDisk itself reported.
          x = mDownLoaderHelper.VerifyFile(writtenSize, requestGuid, downloaderResources.BaseDirPath, downloaderResources.DestPath, logAndTrack);
        }
        // Bind calls LogDownloadCompleteStep only when VerifyFile returned success; a failure
        // message from VerifyFile is returned as is and DownloadComplete is not logged here.
        return Utilities.either.Bind<Unit, ChoiceMessage, Unit>(x, new UtilitiesV2.LogDownloadCompleteStep(logAndTrack, metaData, response));
      }
    }

    /// <summary>
    /// Second step of the 200 chain: reads ETag and Content-Length from the response, records them,
    /// writes the body to disk and binds the result to VerifyWrittenFileStep.
    /// </summary>
    [Serializable]
    internal sealed class RecordHeadersAndWriteStep : FSharpFunc<Unit, FSharpChoice<Unit, ChoiceMessage>>
    {
      public IAppStateDataStoreAdapterV1 appstate;

      public ResumeDownloaderResources downloaderResources;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public UtilitiesV1.IDownloadResumeHelper mDownLoaderHelper;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public Guid requestGuid;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpOption<FSharpMap<string, string>> metaData;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public HttpResponseMessage response;

      [DebuggerNonUserCode]
      internal RecordHeadersAndWriteStep(IAppStateDataStoreAdapterV1 appstate, ResumeDownloaderResources downloaderResources, UtilitiesV1.IDownloadResumeHelper mDownLoaderHelper, FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack, Guid requestGuid, FSharpOption<FSharpMap<string, string>> metaData, HttpResponseMessage response)
      {
        this.appstate = appstate;
        this.downloaderResources = downloaderResources;
        this.mDownLoaderHelper = mDownLoaderHelper;
        this.logAndTrack = logAndTrack;
        this.requestGuid = requestGuid;
        this.metaData = metaData;
        this.response = response;
      }

      public override FSharpChoice<Unit, ChoiceMessage> Invoke(Unit unitVar)
      {
        FSharpOption<string> etagHeader;
        try
        {
          // Headers.ETag is null when the response has no ETag header, so reading Tag throws; the
          // catch below turns that into None, and an empty tag also becomes None.
          string tag = response.Headers.ETag.Tag;
          etagHeader = string.IsNullOrEmpty(tag) ? null : FSharpOption<string>.Some(tag);
        }
        catch (Exception)
        {
          etagHeader = null;
        }
        FSharpOption<long> contentLengthHeader;
        try
        {
          // OfNullable maps a missing Content-Length (a null long?) to None; the catch covers any
          // exception raised while reading the content headers.
          contentLengthHeader = OptionModule.OfNullable<long>(response.Content.Headers.ContentLength);
        }
        catch (Exception)
        {
          contentLengthHeader = null;
        }
        // sizeMetaData is Some only when Content-Length is present: the length goes through
        // FormatSizeInvariant and then BuildSizeMetaData with this request's Guid.
        FSharpOption<FSharpMap<string, string>> sizeMetaData = OptionModule.Map<string, FSharpMap<string, string>>((FSharpFunc<string, FSharpMap<string, string>>) new UtilitiesV2.BuildSizeMetaData(requestGuid), OptionModule.Map<long, string>((FSharpFunc<long, string>) new UtilitiesV2.FormatSizeInvariant(), contentLengthHeader));
        // Iterate calls StoreSizeEntry only when Content-Length is present; when it is absent
        // nothing runs here, and VerifyWrittenFileStep stores the written size later.
        OptionModule.Iterate<string>((FSharpFunc<string, Unit>) new UtilitiesV2.StoreSizeEntry(appstate, downloaderResources, logAndTrack, sizeMetaData), OptionModule.Map<long, string>((FSharpFunc<long, string>) new UtilitiesV2.FormatLengthInvariant(), contentLengthHeader));
        // All app state writes in this method happen before WriteToDisk starts.
        if (etagHeader != null)
        {
          string etag = etagHeader.Value;
          // Metadata for the log entry is built from the request Guid and the ETag value.
          FSharpMap<string, string> map = new FSharpMap<string, string>((IEnumerable<Tuple<string, string>>) new UtilitiesV2.EtagMetaDataSequence(requestGuid, etag, 0, null));
          FSharpOption<FSharpMap<string, string>> o1 = FSharpOption<FSharpMap<string, string>>.Some(map);
          FSharpFunc<AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, LogLevel, Unit>(logAndTrack, AddonActionStrings.SetAppstateValue, FSharpOption<string>.Some("etag"), o1, LogLevel.Info);
          appstate.AddEntry(downloaderResources.EtagKey, etag);
        }
        else
        {
          // A missing ETag is only logged; the download still goes on to be written and verified,
          // and no ETag entry is added.
          FSharpFunc<AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, LogLevel, Unit>(logAndTrack, AddonActionStrings.FailureRetrieveEtag, FSharpOption<string>.Some("missing"), metaData, LogLevel.Info);
        }
        // contentLengthHeader is passed on as sizeHeader, which decides whether verification uses
        // the declared length or the written byte count; a failure from WriteToDisk skips
        // verification.
        return Utilities.either.Bind<long, ChoiceMessage, Unit>(mDownLoaderHelper.WriteToDisk(response, downloaderResources.BaseDirPath, downloaderResources.DestPath, logAndTrack), new UtilitiesV2.VerifyWrittenFileStep(appstate, downloaderResources, mDownLoaderHelper, logAndTrack, requestGuid, metaData, response, contentLengthHeader));
      }
    }

    /// <summary>
    /// First step of the 200 chain: removes the request's directory under BaseDirPath before
    /// anything new is written.
    /// </summary>
    [Serializable]
    internal sealed class DeleteDirectoryStep : FSharpFunc<Unit, FSharpChoice<Unit, ChoiceMessage>>
    {
      public IAppStateDataStoreAdapterV1 appstate;

      public ResumeDownloaderResources downloaderResources;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public UtilitiesV1.IDownloadResumeHelper mDownLoaderHelper;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public Guid requestGuid;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpOption<FSharpMap<string, string>> metaData;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public HttpResponseMessage response;

      [DebuggerNonUserCode]
      internal DeleteDirectoryStep(IAppStateDataStoreAdapterV1 appstate, ResumeDownloaderResources downloaderResources, UtilitiesV1.IDownloadResumeHelper mDownLoaderHelper, FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack, Guid requestGuid, FSharpOption<FSharpMap<string, string>> metaData, HttpResponseMessage response)
      {
        this.appstate = appstate;
        this.downloaderResources = downloaderResources;
        this.mDownLoaderHelper = mDownLoaderHelper;
        this.logAndTrack = logAndTrack;
        this.requestGuid = requestGuid;
        this.metaData = metaData;
        this.response = response;
      }

      public override FSharpChoice<Unit, ChoiceMessage> Invoke(Unit unitVar)
      {
        // Headers are recorded and the body written only when TryDeleteDirectory succeeds;
        // otherwise its failure message ends the chain.
        return Utilities.either.Bind<Unit, ChoiceMessage, Unit>(mDownLoaderHelper.TryDeleteDirectory(requestGuid, downloaderResources.BaseDirPath, logAndTrack), new UtilitiesV2.RecordHeadersAndWriteStep(appstate, downloaderResources, mDownLoaderHelper, logAndTrack, requestGuid, metaData, response));
      }
    }

    [Serializable]
    internal sealed partial class ConditionalDownloadWithResume2 : FSharpFunc<Unit, FSharpChoice<Unit, ChoiceMessage>>
    {
      public IAppStateDataStoreAdapterV1 appstate;

      public ResumeDownloaderResources downloaderResources;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public UtilitiesV1.IDownloadResumeHelper mDownLoaderHelper;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack;

      /// <summary>
      /// Used only on the 206 path, where it is handed to WriteResponseToDisk.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpOption<long> expectedFileSize;

      /// <summary>
      /// The PARTIAL case carries Item1, sent as the If-Range value, and Item2, the byte offset
      /// where the requested range starts; any other case sends a plain GET.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public UtilitiesV1.REQUEST_TYPE requestType;

      [DebuggerNonUserCode]
      internal ConditionalDownloadWithResume2(IAppStateDataStoreAdapterV1 appstate, ResumeDownloaderResources downloaderResources, UtilitiesV1.IDownloadResumeHelper mDownLoaderHelper, FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack, FSharpOption<long> expectedFileSize, UtilitiesV1.REQUEST_TYPE requestType)
      {
        this.appstate = appstate;
        this.downloaderResources = downloaderResources;
        this.mDownLoaderHelper = mDownLoaderHelper;
        this.logAndTrack = logAndTrack;
        this.expectedFileSize = expectedFileSize;
        this.requestType = requestType;
      }

      /// <summary>
      /// The request step: a PARTIAL request asks for the rest of the file from the size on disk
      /// if the server still holds the stored ETag (If-Range).
      /// 200 starts over, 206 continues the file, 416 clears the saved state and the folder;
      /// every answer other than 200 and 206 ends the chain with DownloadComplete and the status.
      /// </summary>
      public override FSharpChoice<Unit, ChoiceMessage> Invoke(Unit unitVar)
      {
        // A new Guid for each call tags every log entry and metadata map of this one request.
        Guid requestGuid = Guid.NewGuid();
        FSharpOption<FSharpMap<string, string>> metaData = FSharpOption<FSharpMap<string, string>>.Some(new FSharpMap<string, string>(new UtilitiesV2.RequestGuidMetadata(requestGuid, 0, null)));
        // The proxy from CreateWebProxyV1 is turned into a handler and then a client; when there
        // is no proxy, a plain HttpClient is used.
        HttpClient client = OptionModule.DefaultValue(new HttpClient(), OptionModule.Map(new UtilitiesV2.CreateHttpClient(), OptionModule.Map(new UtilitiesV2.CreateHttpClientHandler(), UtilitiesV1.CreateWebProxyV1(appstate))));
        // Sends "Connection: close", so the connection is not kept open after this response.
        client.DefaultRequestHeaders.ConnectionClose = true;
        client.DefaultRequestHeaders.Add("User-Agent", "MelvaTo Addon");
        if (requestType is UtilitiesV1.REQUEST_TYPE.PARTIAL partial)
        {
          // Asks for the file from the offset to the end; for example Item2 = 5000 gives
          // "bytes=5000-". If the If-Range value no longer matches, the server sends the whole
          // body with 200, which takes the full-download path below.
          client.DefaultRequestHeaders.Add("Range", $"bytes={partial.Item2}-");
          client.DefaultRequestHeaders.Add("If-Range", partial.Item1);
          // The partial start is logged with the resume offset as its size metadata instead of the
          // plain request metadata.
          FSharpOption<FSharpMap<string, string>> partialMetaData = FSharpOption<FSharpMap<string, string>>.Some(new FSharpMap<string, string>(new UtilitiesV2.FileSizeMetaDataSequence(requestGuid, partial.Item2, 0, null)));
          FSharpFunc<AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, LogLevel, Unit>(logAndTrack, AddonActionStrings.DownloadStart, FSharpOption<string>.Some("get_partial"), partialMetaData, LogLevel.Info);
        }
        else
        {
          FSharpFunc<AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, LogLevel, Unit>(logAndTrack, AddonActionStrings.DownloadStart, FSharpOption<string>.Some("get_full"), metaData, LogLevel.Info);
        }
        // Every branch below reads this response's status code.
        HttpResponseMessage response = mDownLoaderHelper.MakeConditionalGetRequest(downloaderResources.RequestUrl, client);
        // Built before the switch so the 416 and default branches share it; it is a Choice2Of2
        // carrying DownloadComplete and the lowercased status, so returning it ends the chain on
        // the message side.
        FSharpChoice<Unit, ChoiceMessage> completed = FSharpChoice<Unit, ChoiceMessage>.NewChoice2Of2(ChoiceMessage.NewAction(new Tuple<AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(AddonActionStrings.DownloadComplete, FSharpOption<string>.Some(response.StatusCode.ToString().ToLowerInvariant()), metaData)));
        switch ((int)response.StatusCode)
        {
          case 200:
            // Full body: the old directory is cleared and the whole file written again.
            return new UtilitiesV2.DeleteDirectoryStep(appstate, downloaderResources, mDownLoaderHelper, logAndTrack, requestGuid, metaData, response).Invoke(null);
          case 206:
            // Partial body: the received range goes to WriteResponseToDisk together with
            // expectedFileSize.
            return new UtilitiesV2.WriteResponseToDisk(downloaderResources, mDownLoaderHelper, logAndTrack, expectedFileSize, requestGuid, metaData, response).Invoke(null);
          case 416:
            // Both stored keys are cleared so no ETag or length from the unsatisfiable range
            // remains in app state.
            appstate.RemoveEntry(downloaderResources.EtagKey);
            appstate.RemoveEntry(downloaderResources.ContentLengthKey);
            // The lambda ignores its unit argument and yields completed only after
            // TryDeleteDirectory succeeds; if deletion fails, its own failure message is returned
            // instead.
            return Utilities.either.Bind<Unit, ChoiceMessage, Unit>(mDownLoaderHelper.TryDeleteDirectory(requestGuid, downloaderResources.BaseDirPath, logAndTrack), FSharpFunc<Unit, FSharpChoice<Unit, ChoiceMessage>>.FromConverter(deleted => completed));
          default:
            // Any other status ends the chain at once; for example 304 NotModified gives the
            // detail "notmodified".
            return completed;
        }
      }
    }

    [Serializable]
    internal sealed partial class ConditionalDownloadWithResume : FSharpFunc<Unit, FSharpChoice<Unit, ChoiceMessage>>
    {
      public IAppStateDataStoreAdapterV1 appstate;

      public ResumeDownloaderResources downloaderResources;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public UtilitiesV1.IDownloadResumeHelper mDownLoaderHelper;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpOption<long> expectedFileSize;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public UtilitiesV1.REQUEST_TYPE requestType;

      /// <summary>
      /// Takes the same six values as ConditionalDownloadWithResume2, in the same order and with
      /// the same types, and only stores them in its fields.
      /// </summary>
      [DebuggerNonUserCode]
      internal ConditionalDownloadWithResume(IAppStateDataStoreAdapterV1 appstate, ResumeDownloaderResources downloaderResources, UtilitiesV1.IDownloadResumeHelper mDownLoaderHelper, FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack, FSharpOption<long> expectedFileSize, UtilitiesV1.REQUEST_TYPE requestType)
      {
        this.appstate = appstate;
        this.downloaderResources = downloaderResources;
        this.mDownLoaderHelper = mDownLoaderHelper;
        this.logAndTrack = logAndTrack;
        this.expectedFileSize = expectedFileSize;
        this.requestType = requestType;
      }
    }
  }
}
