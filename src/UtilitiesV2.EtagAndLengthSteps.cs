/*
 * Builds the early steps of resuming a download, chained with either.Bind. RequireCachedEtag turns
 * a missing stored ETag into an early failure. Otherwise it hands the stored tag to
 * CheckResponseEtag, which reads the server's ETag and passes both tags to
 * TryDeleteDirectoryAndResume. StoreDownloadSize saves a download size to app state and logs it,
 * and LogDownloadComplete logs the response status and returns success. Each step is an FSharpFunc
 * object that holds the values later steps need, so callers can pass it straight to F#
 * combinators.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;

using AddOn.Interfaces.V1;

using static Addon.Common.Utilities;

namespace Addon.Common
{
  using ActionDetails = Tuple<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>;
  using ChoiceMessage = Utilities.ChoiceMessage;
  using LogAndTrackFunc = FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>>;

  public static partial class UtilitiesV2
  {
    #region resumeHelper

    internal sealed partial class CheckResponseEtag : FSharpFunc<string, FSharpChoice<Unit, ChoiceOverload<Unit>>>
    {
      /// <summary>
      /// Takes every value TryDeleteDirectoryAndResume needs except the stored tag, which arrives
      /// as the argument to Invoke.
      /// </summary>
      internal CheckResponseEtag(
        IAppStateDataStoreAdapterV1 appstate
        , ResumeDownloaderResources downloaderResources
        , LogAndTrackFunc logAndTrack
        , FSharpTypeFunc writeHelper
        , FSharpTypeFunc tryDeleteBaseDir
        , FSharpTypeFunc verifyFile
        , FSharpOption<string> cachedContentLength
        , Guid requestGuid
        , FSharpOption<FSharpMap<string, string>> defaultMetaData
        , HttpResponseMessage response)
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
      }

      /// <summary>
      /// Runs after RequireCachedEtag has unwrapped the cached tag; this step reads the server's
      /// tag and passes both to TryDeleteDirectoryAndResume.
      /// </summary>
      public override FSharpChoice<Unit, ChoiceOverload<Unit>> Invoke(string cachedEtag)
      {
        var tags = response.Headers.ETag;
        // A response with no ETag header and one with an empty tag both end in the
        // FailureRetrieveEtag early failure below.
        var etagTag = tags == null ? null : tags.Tag;
        FSharpChoice<string, ChoiceOverload<Unit>> etagChoice;
        if (string.IsNullOrEmpty(etagTag))
        {
          etagChoice = FSharpChoice<string, ChoiceOverload<Unit>>.NewChoice2Of2(ChoiceOverload<Unit>.NewEarlyFailure(ChoiceMessage.NewAction(new ActionDetails(AddonActionStrings.FailureRetrieveEtag, FSharpOption<string>.Some("missing"), defaultMetaData))));
        }
        else
        {
          etagChoice = FSharpChoice<string, ChoiceOverload<Unit>>.NewChoice1Of2(etagTag);
        }
        // Bind only calls TryDeleteDirectoryAndResume on Choice1Of2, so an early failure passes
        // through unchanged and the comparison never runs.
        return either.Bind<string, ChoiceOverload<Unit>, Unit>(etagChoice, FSharpFunc<string, FSharpChoice<Unit, ChoiceOverload<Unit>>>.FromConverter(
          serverEtag => TryDeleteDirectoryAndResume(appstate, downloaderResources, logAndTrack, writeHelper, tryDeleteBaseDir, verifyFile, cachedContentLength, requestGuid, defaultMetaData, response, cachedEtag, serverEtag)));
      }
    }

    /// <summary>
    /// First step of the ETag check, invoked with unit. It needs a stored ETag before the response
    /// is examined at all.
    /// </summary>
    internal sealed class RequireCachedEtag : FSharpFunc<Unit, FSharpChoice<Unit, ChoiceOverload<Unit>>>
    {
      private readonly IAppStateDataStoreAdapterV1 appstate;
      private readonly ResumeDownloaderResources downloaderResources;
      private readonly LogAndTrackFunc logAndTrack;
      private readonly FSharpTypeFunc writeHelper;
      private readonly FSharpTypeFunc tryDeleteBaseDir;
      private readonly FSharpTypeFunc verifyFile;
      private readonly FSharpOption<string> cachedContentLength;
      private readonly FSharpOption<string> cachedEtag;
      private readonly Guid requestGuid;
      private readonly FSharpOption<FSharpMap<string, string>> defaultMetaData;
      private readonly HttpResponseMessage response;

      internal RequireCachedEtag(
        IAppStateDataStoreAdapterV1 appstate
        , ResumeDownloaderResources downloaderResources
        , LogAndTrackFunc logAndTrack
        , FSharpTypeFunc writeHelper
        , FSharpTypeFunc tryDeleteBaseDir
        , FSharpTypeFunc verifyFile
        , FSharpOption<string> cachedContentLength
        , FSharpOption<string> cachedEtag
        , Guid requestGuid
        , FSharpOption<FSharpMap<string, string>> defaultMetaData
        , HttpResponseMessage response)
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
        this.response = response;
      }

      public override FSharpChoice<Unit, ChoiceOverload<Unit>> Invoke(Unit unitVar)
      {
        // The "etag_missing" failure tagged FailureAppstate marks a tag absent from app state,
        // keeping it apart from the FailureRetrieveEtag/"missing" failure raised when the server
        // sends none.
        var etagChoice = OptionToChoice<ChoiceOverload<Unit>, string>(ChoiceOverload<Unit>.NewEarlyFailure(ChoiceMessage.NewAction(new ActionDetails(AddonActionStrings.FailureAppstate, FSharpOption<string>.Some("etag_missing"), defaultMetaData))), cachedEtag);
        // The order is fixed: the stored tag is checked first, and CheckResponseEtag runs only
        // once a stored tag exists.
        return either.Bind<string, ChoiceOverload<Unit>, Unit>(etagChoice, new CheckResponseEtag(appstate, downloaderResources, logAndTrack, writeHelper, tryDeleteBaseDir, verifyFile, cachedContentLength, requestGuid, defaultMetaData, response));
      }
    }

    /// <summary>
    /// Builds the metadata pairs logged with a stored size. Invariant culture keeps the text
    /// independent of the thread culture. The pair order does not matter once the pairs go into an
    /// FSharpMap, which orders by key.
    /// </summary>
    internal static IEnumerable<Tuple<string, string>> sizeMetaData(Guid requestGuid, long size)
    {
      yield return new Tuple<string, string>("size", size.ToString(null, CultureInfo.InvariantCulture));
      yield return new Tuple<string, string>("request_guid", requestGuid.ToString(null, CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Builds the request_guid and etag pairs for ETag log entries. The etag value is passed
    /// through as given, with no formatting.
    /// </summary>
    internal static IEnumerable<Tuple<string, string>> etagMetaData(Guid requestGuid, string etag)
    {
      yield return new Tuple<string, string>("request_guid", requestGuid.ToString(null, CultureInfo.InvariantCulture));
      yield return new Tuple<string, string>("etag", etag);
    }

    /// <summary>
    /// Records the server-reported size under the resource's ContentLengthKey so that a later
    /// attempt can read it back as a cached content length.
    /// </summary>
    internal sealed class StoreDownloadSize : FSharpFunc<long, Unit>
    {
      private readonly IAppStateDataStoreAdapterV1 appstate;
      private readonly ResumeDownloaderResources downloaderResources;
      private readonly LogAndTrackFunc logAndTrack;
      private readonly Guid requestGuid;

      internal StoreDownloadSize(
        IAppStateDataStoreAdapterV1 appstate
        , ResumeDownloaderResources downloaderResources
        , LogAndTrackFunc logAndTrack
        , Guid requestGuid)
      {
        this.appstate = appstate;
        this.downloaderResources = downloaderResources;
        this.logAndTrack = logAndTrack;
        this.requestGuid = requestGuid;
      }

      public override Unit Invoke(long size)
      {
        // The size is stored as invariant text, so a size of 5000 becomes "5000", and any reader
        // has to parse it back from a string. Repeated calls overwrite or add the entry as
        // AddEntry decides.
        appstate.AddEntry(downloaderResources.ContentLengthKey, size.ToString(null, CultureInfo.InvariantCulture));
        var metaData = new FSharpMap<string, string>(sizeMetaData(requestGuid, size));
        // Logging runs only after AddEntry returns, so a throwing store call produces no
        // SetAppstateValue entry. The log result, unit, is returned.
        return FSharpFunc<AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, LogLevel, Unit>(logAndTrack, AddonActionStrings.SetAppstateValue, FSharpOption<string>.Some("size"), FSharpOption<FSharpMap<string, string>>.Some(metaData), LogLevel.Info);
      }
    }

    /// <summary>
    /// Final step of the chain. It only logs and cannot fail.
    /// </summary>
    internal sealed class LogDownloadComplete : FSharpFunc<Unit, FSharpChoice<Unit, ChoiceOverload<Unit>>>
    {
      private readonly LogAndTrackFunc logAndTrack;
      private readonly FSharpOption<FSharpMap<string, string>> defaultMetaData;
      private readonly HttpResponseMessage response;

      internal LogDownloadComplete(
        LogAndTrackFunc logAndTrack
        , FSharpOption<FSharpMap<string, string>> defaultMetaData
        , HttpResponseMessage response)
      {
        this.logAndTrack = logAndTrack;
        this.defaultMetaData = defaultMetaData;
        this.response = response;
      }

      public override FSharpChoice<Unit, ChoiceOverload<Unit>> Invoke(Unit unitVar)
      {
        // The detail is the HttpStatusCode name in lower case, so 200 logs "ok" and 206 logs
        // "partialcontent". A status with no enum name logs its number.
        FSharpFunc<AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, LogLevel, Unit>(logAndTrack, AddonActionStrings.DownloadComplete, FSharpOption<string>.Some(response.StatusCode.ToString().ToLowerInvariant()), defaultMetaData, LogLevel.Info);
        // Null is the F# unit value, so this returns the success case carrying unit.
        return either.Return<Unit, ChoiceOverload<Unit>>(null);
      }
    }
    #endregion
  }
}
