/*
 * Decides whether a resumable download can be skipped, resumed or must restart, and provides
 * helpers that end a download or report a metadata mismatch. requestHeader compares a stored etag
 * and size pair against the current etag cEtag and size fSize. When both match, it records the
 * size in app state and returns an early success. When only the etag matches, it returns PARTIAL;
 * otherwise it returns FULL. requestHeaderfunc gets the stored pair from the requestHeader type
 * function specialized for Unit and passes it to that decision through either.Bind.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using AddOn.Interfaces.V1;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Reflection;
using static Addon.Common.Utilities;

namespace Addon.Common {
  public static partial class UtilitiesV4 {
    internal static FSharpFunc<Tuple<FSharpOption<string>, FSharpOption<long>>, FSharpChoice<UtilitiesV1.REQUEST_TYPE, ChoiceOverload<Unit>>> requestHeader(
      FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack,
      long fSize,
      string cEtag,
      ResumeDownloaderResources downloaderResources,
      IAppStateDataStoreAdapterV1 appstate) => 
      FSharpFunc<Tuple<FSharpOption<string>, FSharpOption<long>>, FSharpChoice<UtilitiesV1.REQUEST_TYPE, ChoiceOverload<Unit>>>.FromConverter(tupledArg => {
      // A full match needs both options present and equal. The etag comparison is ordinal and
      // case-sensitive. For example, a stored pair ("abc", 500) with cEtag "abc" and fSize 500
      // takes this branch.
      if (tupledArg.Item1 != null
          && string.Equals(tupledArg.Item1.Value, cEtag)
          && tupledArg.Item2 != null
          && tupledArg.Item2.Value == fSize) {
        // Invariant culture keeps the logged size free of culture-specific digit grouping.
        var metadata = FSharpOption<FSharpMap<string, string>>.Some(new FSharpMap<string, string>(new[] { new Tuple<string, string>("size", fSize.ToString(CultureInfo.InvariantCulture)) }));
        // Store the size under the content-length key. It equals fSize because of the check above.
        appstate.AddEntry(downloaderResources.ContentLengthKey, tupledArg.Item2.Value.ToString(CultureInfo.InvariantCulture));

        logAndTrack.Invoke(AddonActionStrings.SetAppstateValue).Invoke(FSharpOption<string>.Some("size")).Invoke(metadata).Invoke(LogLevel.Info);
        logAndTrack.Invoke(AddonActionStrings.Verification).Invoke(FSharpOption<string>.Some("file_on_disk")).Invoke(null).Invoke(LogLevel.Info);

        // The early success is returned on the second choice, so the caller receives no request
        // type when the file on disk is already complete.
        return FSharpChoice<UtilitiesV1.REQUEST_TYPE, ChoiceOverload<Unit>>.NewChoice2Of2(ChoiceOverload<Unit>.NewEarlySuccess(null));
      }
      // The etag matches but the size is missing or differs. For example, a stored pair ("abc",
      // 200) with fSize 500 yields PARTIAL("abc", 500), carrying the current values rather than
      // the stored size.
      if (tupledArg.Item1 != null && string.Equals(tupledArg.Item1.Value, cEtag)) {
        return FSharpChoice<UtilitiesV1.REQUEST_TYPE, ChoiceOverload<Unit>>.NewChoice1Of2(UtilitiesV1.REQUEST_TYPE.NewPARTIAL(cEtag, fSize));
      }
      // Reached when the stored etag is missing or differs, so nothing stored is reused.
      return FSharpChoice<UtilitiesV1.REQUEST_TYPE, ChoiceOverload<Unit>>.NewChoice1Of2(UtilitiesV1.REQUEST_TYPE.FULL);
    });

    internal static FSharpFunc<Unit, FSharpChoice<UtilitiesV1.REQUEST_TYPE, ChoiceOverload<Unit>>> requestHeaderfunc(
      FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack,
      FSharpTypeFunc requestHeader,
      long fSize,
      string cEtag,
      ResumeDownloaderResources downloaderResources,
      IAppStateDataStoreAdapterV1 appstate) {
      // The Unit specialization is cast to a function returning a choice of the stored etag and
      // size pair. It is invoked with null, the Unit value, and its result is bound into the
      // decision function built from the same arguments.
      return FSharpFunc<Unit, FSharpChoice<UtilitiesV1.REQUEST_TYPE, ChoiceOverload<Unit>>>.FromConverter(unitVar => either.Bind(((FSharpFunc<Unit, FSharpChoice<Tuple<FSharpOption<string>, FSharpOption<long>>, ChoiceOverload<Unit>>>)requestHeader.Specialize<Unit>()).Invoke(null), UtilitiesV4.requestHeader(
                   logAndTrack,
                   fSize,
                   cEtag,
                   downloaderResources,
                   appstate)));
    }

    /// <summary>
    /// Factory functions: _client wraps the given handler in a new HttpClient, and getHandler
    /// builds a handler that uses the given proxy.
    /// </summary>
    public static FSharpFunc<HttpClientHandler, HttpClient> _client = FSharpFunc<HttpClientHandler, HttpClient>.FromConverter(x => new HttpClient(x));
    public static FSharpFunc<WebProxy, HttpClientHandler> getHandler = FSharpFunc<WebProxy, HttpClientHandler>.FromConverter(x => new HttpClientHandler { Proxy = x });

    /// <summary>
    /// Interpolation formats the guid with its default hyphenated form.
    /// </summary>
    internal static IEnumerable<Tuple<string, string>> getRequestTags(Guid requestGuid) {
      yield return new Tuple<string, string>("request_guid", $"{requestGuid}");
    }

    /// <summary>
    /// Yields the size first, then the request guid, both as strings.
    /// </summary>
    internal static IEnumerable<Tuple<string, string>> getRequestDict(Guid requestGuid, long fSize) {
      yield return new Tuple<string, string>("size", fSize.ToString(CultureInfo.InvariantCulture));
      yield return new Tuple<string, string>("request_guid", $"{requestGuid}");
    }

    internal static FSharpFunc<Unit, FSharpChoice<Unit, ChoiceOverload<Unit>>> terminateDownload(
      FSharpOption<FSharpMap<string, string>> defaultMetaData,
      HttpResponseMessage response,
      ResumeDownloaderResources downloaderResources,
      IAppStateDataStoreAdapterV1 appstate,
      FSharpTypeFunc tryDeleteBaseDir,
      Guid requestGuid) {
      return FSharpFunc<Unit, FSharpChoice<Unit, ChoiceOverload<Unit>>>.FromConverter(unitVar => {
        // Both keys are removed before the base directory delete is attempted, so they are gone
        // even when that delete yields a failure.
        appstate.RemoveEntry(downloaderResources.EtagKey);
        appstate.RemoveEntry(downloaderResources.ContentLengthKey);
        // Only after the delete succeeds does the continuation produce an early failure tagged
        // DownloadComplete with the lower-cased status name. For example, HttpStatusCode.OK gives
        // "ok".
        return either.Bind(
          ((FSharpFunc<Guid, FSharpChoice<Unit, ChoiceOverload<Unit>>>)tryDeleteBaseDir.Specialize<Unit>()).Invoke(
            requestGuid),
          FSharpFunc<Unit, FSharpChoice<Unit, ChoiceOverload<Unit>>>.FromConverter(u =>
            either.ReturnFrom(FSharpChoice<Unit, ChoiceOverload<Unit>>.NewChoice2Of2(ChoiceOverload<Unit>.NewEarlyFailure(
              ChoiceMessage.NewAction(new Tuple<AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(
                AddonActionStrings.DownloadComplete, FSharpOption<string>.Some(
                  response.StatusCode.ToString().ToLowerInvariant()),
                defaultMetaData
              )))))));
      });
    }

    /// <summary>
    /// Ignores its Unit input and produces the same early failure every time, tagged
    /// FailureRetrieveEtag with "mismatch".
    /// </summary>
    internal static FSharpFunc<Unit, FSharpChoice<Unit, ChoiceOverload<Unit>>> reportMetaDataMismatch(
      FSharpOption<FSharpMap<string, string>> defaultMetaData) {
      return FSharpFunc<Unit, FSharpChoice<Unit, ChoiceOverload<Unit>>>.FromConverter(unitVar =>
                  either.ReturnFrom(FSharpChoice<Unit, ChoiceOverload<Unit>>.NewChoice2Of2(ChoiceOverload<Unit>.NewEarlyFailure(
                    ChoiceMessage.NewAction(new Tuple<AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(
                      AddonActionStrings.FailureRetrieveEtag, FSharpOption<string>.Some("mismatch"),
                      defaultMetaData
                    ))))));
    }
  }
}
