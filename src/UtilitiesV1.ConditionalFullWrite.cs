/*
 * Closures that replace a download in full, chained through Utilities.either.Bind so that each
 * step runs only when the one before it returns success. DeleteThenWrite calls TryDeleteDirectory
 * for the request. WriteResponseToDisk then records the response's ETag and Content-Length in app
 * state, logging each, and writes the body with WriteToDisk. VerifyWrittenFile checks the written
 * file and passes on to LogDownloadCompleteStep. Every step receives the same helper, app state
 * adapter, downloader resources, logAndTrack function and request Guid, so a new step must carry
 * these fields forward too.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.IO.Compression;
using FSharpx;
using System.Collections;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using Addon.Common;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Core.CompilerServices;
using Microsoft.FSharp.Collections;

namespace Addon.Common
{
  public static partial class UtilitiesV1
  {
    internal sealed partial class StoreSizeEntry : FSharpFunc<string, Unit>
    {
      /// <summary>
      /// Callback for OptionModule.Iterate. It runs only when the response had a Content-Length,
      /// and it receives that size already formatted as a string.
      /// </summary>
      [DebuggerNonUserCode]
      internal StoreSizeEntry(AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, FSharpOption<FSharpMap<string, string>> sizeMetaData)
      {
        this.appstate = appstate;
        this.downloaderResources = downloaderResources;
        this.logAndTrack = logAndTrack;
        this.sizeMetaData = sizeMetaData;
      }

      public override Unit Invoke(string x)
      {
        // The log entry comes before the store. It uses the size metadata built by the caller,
        // which is None if there was no header.
        FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Unit>(logAndTrack, Utilities.AddonActionStrings.SetAppstateValue, FSharpOption<string>.Some("size"), sizeMetaData, Utilities.LogLevel.Info);
        appstate.AddEntry(downloaderResources.ContentLengthKey, x);
        // F# represents Unit as null, so returning null is the normal unit result.
        return null;
      }
    }

    [Serializable]
    internal sealed class FormatSize : FSharpFunc<long, string>
    {
      [DebuggerNonUserCode]
      internal FormatSize()
      {
      }

      /// <summary>
      /// The invariant culture keeps the stored size free of locale-specific formatting, so 1234567
      /// is always written as "1234567".
      /// </summary>
      public override string Invoke(long value)
      {
        return value.ToString(null, CultureInfo.InvariantCulture);
      }
    }

    /// <summary>
    /// Continuation that runs after WriteToDisk succeeds. It receives the number of bytes written
    /// and picks the size to verify against.
    /// </summary>
    [Serializable]
    internal sealed class VerifyWrittenFile : FSharpFunc<long, FSharpChoice<Unit, Utilities.ChoiceMessage>>
    {
      public IDownloadResumeHelper mDownLoaderHelper;
      
      public AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate;
      
      public Utilities.ResumeDownloaderResources downloaderResources;
      
      public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
      
      public Guid requestGuid;
      
      public FSharpOption<FSharpMap<string, string>> metaData;
      
      public HttpResponseMessage response;
      
      /// <summary>
      /// Content-Length read from the response. It is None when the header was absent or reading it
      /// threw.
      /// </summary>
      public FSharpOption<long> sizeHeader;

      [DebuggerNonUserCode]
      internal VerifyWrittenFile(IDownloadResumeHelper mDownLoaderHelper, AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, Guid requestGuid, FSharpOption<FSharpMap<string, string>> metaData, HttpResponseMessage response, FSharpOption<long> sizeHeader)
      {
        this.mDownLoaderHelper = mDownLoaderHelper;
        this.appstate = appstate;
        this.downloaderResources = downloaderResources;
        this.logAndTrack = logAndTrack;
        this.requestGuid = requestGuid;
        this.metaData = metaData;
        this.response = response;
        this.sizeHeader = sizeHeader;
      }

      public override FSharpChoice<Unit, Utilities.ChoiceMessage> Invoke(long writtenSize)
      {
        FSharpx.Choice.EitherBuilder either = Utilities.either;
        FSharpChoice<Unit, Utilities.ChoiceMessage> fSharpChoice;
        // When the header is present, its size was already stored by StoreSizeEntry, so it is only
        // used to verify the file.
        if (this.sizeHeader != null)
        {
          long num = this.sizeHeader.Value;
          fSharpChoice = this.mDownLoaderHelper.VerifyFile(num, this.requestGuid, this.downloaderResources.BaseDirPath, this.downloaderResources.DestPath, this.logAndTrack);
        }
        else
        {
          // With no Content-Length, the written byte count stands in as the content length. For
          // example, 2048 bytes written with no header means "2048" is stored under
          // ContentLengthKey and the file is verified against 2048.
          FSharpMap<string, string> fsharpMap = new FSharpMap<string, string>(new UtilitiesV1.SizeMetaData(this.requestGuid, writtenSize, 0, null));
          FSharpOption<FSharpMap<string, string>> some = FSharpOption<FSharpMap<string, string>>.Some(fsharpMap);
          FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Unit>(this.logAndTrack, Utilities.AddonActionStrings.SetAppstateValue, FSharpOption<string>.Some("size"), some, Utilities.LogLevel.Info);
          this.appstate.AddEntry(this.downloaderResources.ContentLengthKey, writtenSize.ToString(null, CultureInfo.InvariantCulture));
          fSharpChoice = this.mDownLoaderHelper.VerifyFile(writtenSize, this.requestGuid, this.downloaderResources.BaseDirPath, this.downloaderResources.DestPath, this.logAndTrack);
        }
        // LogDownloadCompleteStep runs only if VerifyFile returned success; a failure message from
        // verification is returned unchanged.
        return either.Bind<Unit, Utilities.ChoiceMessage, Unit>(fSharpChoice, new UtilitiesV1.LogDownloadCompleteStep(this.logAndTrack, this.metaData, this.response));
      }
    }

    /// <summary>
    /// Step that saves the response's validators and size to app state before writing the body,
    /// then hands the written size to VerifyWrittenFile.
    /// </summary>
    [Serializable]
    internal sealed class WriteResponseToDisk : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceMessage>>
    {
      public IDownloadResumeHelper mDownLoaderHelper;
      
      public AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate;
      
      public Utilities.ResumeDownloaderResources downloaderResources;
      
      public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
      
      public Guid requestGuid;
      
      public FSharpOption<FSharpMap<string, string>> metaData;
      
      public HttpResponseMessage response;

      [DebuggerNonUserCode]
      internal WriteResponseToDisk(IDownloadResumeHelper mDownLoaderHelper, AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, Guid requestGuid, FSharpOption<FSharpMap<string, string>> metaData, HttpResponseMessage response)
      {
        this.mDownLoaderHelper = mDownLoaderHelper;
        this.appstate = appstate;
        this.downloaderResources = downloaderResources;
        this.logAndTrack = logAndTrack;
        this.requestGuid = requestGuid;
        this.metaData = metaData;
        this.response = response;
      }

      public override FSharpChoice<Unit, Utilities.ChoiceMessage> Invoke(Unit unitVar)
      {
        FSharpOption<string> etag;
        try
        {
          // A response with no ETag header leaves ETag null, so reading Tag throws. The catch
          // turns that into None, and an empty tag is treated as missing as well.
          string tag = this.response.Headers.ETag.Tag;
          etag = string.IsNullOrEmpty(tag) ? null : FSharpOption<string>.Some(tag);
        }
        catch (Exception)
        {
          etag = null;
        }
        FSharpOption<long> sizeHeader;
        try
        {
          // ContentLength is a nullable long, and OfNullable maps null to None. Any exception from
          // reading the headers also gives None.
          sizeHeader = OptionModule.OfNullable<long>(this.response.Content.Headers.ContentLength);
        }
        catch (Exception)
        {
          sizeHeader = null;
        }
        // The metadata is built only when a size header exists. It pairs the request Guid with the
        // size as a string, for use in the log entry.
        FSharpOption<FSharpMap<string, string>> sizeMetaData = OptionModule.Map<string, FSharpMap<string, string>>(new ToSizeMetaDataMap(this.requestGuid), OptionModule.Map<long, string>(new SizeToString(), sizeHeader));
        // Iterate does nothing when sizeHeader is None, so in that case no size is stored here and
        // VerifyWrittenFile stores the written size instead.
        OptionModule.Iterate<string>(new UtilitiesV1.StoreSizeEntry(this.appstate, this.downloaderResources, this.logAndTrack, sizeMetaData), OptionModule.Map<long, string>(new UtilitiesV1.FormatSize(), sizeHeader));
        // A present ETag is logged and saved under EtagKey. A missing one is logged as
        // FailureRetrieveEtag with "missing" and the general metaData, and nothing is stored under
        // EtagKey.
        if (etag != null)
        {
          string s = etag.Value;
          FSharpMap<string, string> m = new FSharpMap<string, string>(new UtilitiesV1.EtagMetaData(this.requestGuid, s, 0, null));
          FSharpOption<FSharpMap<string, string>> some = FSharpOption<FSharpMap<string, string>>.Some(m);
          FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Unit>(this.logAndTrack, Utilities.AddonActionStrings.SetAppstateValue, FSharpOption<string>.Some("etag"), some, Utilities.LogLevel.Info);
          this.appstate.AddEntry(this.downloaderResources.EtagKey, s);
        }
        else
          FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Unit>(this.logAndTrack, Utilities.AddonActionStrings.FailureRetrieveEtag, FSharpOption<string>.Some("missing"), this.metaData, Utilities.LogLevel.Info);
        // The body is written whether or not an ETag was found. The size header is passed on so
        // that verification prefers the server's length over the byte count.
        return Utilities.either.Bind<long, Utilities.ChoiceMessage, Unit>(this.mDownLoaderHelper.WriteToDisk(this.response, this.downloaderResources.BaseDirPath, this.downloaderResources.DestPath, this.logAndTrack), new UtilitiesV1.VerifyWrittenFile(this.mDownLoaderHelper, this.appstate, this.downloaderResources, this.logAndTrack, this.requestGuid, this.metaData, this.response, sizeHeader));
      }
    }

    /// <summary>
    /// First step of the full write. Only when TryDeleteDirectory returns success are the
    /// response's metadata and body written.
    /// </summary>
    [Serializable]
    internal sealed class DeleteThenWrite : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceMessage>>
    {
      public IDownloadResumeHelper mDownLoaderHelper;
      
      public AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate;
      
      public Utilities.ResumeDownloaderResources downloaderResources;
      
      public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
      
      public Guid requestGuid;
      
      public FSharpOption<FSharpMap<string, string>> metaData;
      
      public HttpResponseMessage response;

      [DebuggerNonUserCode]
      internal DeleteThenWrite(IDownloadResumeHelper mDownLoaderHelper, AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, Guid requestGuid, FSharpOption<FSharpMap<string, string>> metaData, HttpResponseMessage response)
      {
        this.mDownLoaderHelper = mDownLoaderHelper;
        this.appstate = appstate;
        this.downloaderResources = downloaderResources;
        this.logAndTrack = logAndTrack;
        this.requestGuid = requestGuid;
        this.metaData = metaData;
        this.response = response;
      }

      public override FSharpChoice<Unit, Utilities.ChoiceMessage> Invoke(Unit unitVar)
      {
        // If deletion fails, Bind returns its failure message and WriteResponseToDisk is never
        // built or run.
        return Utilities.either.Bind<Unit, Utilities.ChoiceMessage, Unit>(this.mDownLoaderHelper.TryDeleteDirectory(this.requestGuid, this.downloaderResources.BaseDirPath, this.logAndTrack), new UtilitiesV1.WriteResponseToDisk(this.mDownLoaderHelper, this.appstate, this.downloaderResources, this.logAndTrack, this.requestGuid, this.metaData, this.response));
      }
    }

    [Serializable]
    internal sealed partial class SendConditionalGetStep : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceMessage>>
    {
      /// <summary>
      /// The helper that performs the disk and verification work, shared in the same way as in the
      /// write steps above.
      /// </summary>
      public IDownloadResumeHelper mDownLoaderHelper;
      
      public AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate;
      
      public Utilities.ResumeDownloaderResources downloaderResources;
      
      public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
      
      /// <summary>
      /// Size the caller expects for the file; None when no size is known.
      /// </summary>
      public FSharpOption<long> expectedFileSize;
      
      /// <summary>
      /// Kind of request this step is sending, taken from UtilitiesV1.REQUEST_TYPE.
      /// </summary>
      public UtilitiesV1.REQUEST_TYPE requestType;
    }
  }
}
