using System;
using System.Globalization;
using System.Net;
using System.Net.Http;
using AddOn.Interfaces.V1;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;

namespace Addon.Common
{
    public static partial class UtilitiesV1
    {

        /// <summary>
        /// The most 302s in a row that Handle302 re-runs a download for.
        /// </summary>
        private const int MaxRedirects = 10;

        /// <summary>
        /// How many 302s in a row the download running in this flow has been re-run for. The count flows into a re-run
        /// that runs on another thread.
        /// </summary>
        private static readonly System.Threading.AsyncLocal<int> redirectsFollowed = new System.Threading.AsyncLocal<int>();

        /// <summary>
        /// Handles a 302 response by re-running the download, at most MaxRedirects times in a row, until its either not an HTTP 302 or
        /// a new download is attempted and a fresh payload is presented
        /// </summary>
        internal static FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Handle302(HttpResponseMessage httpResponseMessage, Guid requestGuid, FSharpOption<FSharpMap<string, string>> defaultMetaData, 
            Utilities.ResumeDownloaderResources downloaderResources, IAppStateDataStoreAdapterV1 appstate,  FSharpOption<string> cachedEtag,
            FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>> download,
            FSharpFunc<Guid, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>> tryDeleteBaseDir)
        {

            switch (httpResponseMessage.StatusCode)
            {
                // A completed 200 or 206 is also reported through the early-exit channel, with an
                // empty detail.
                case HttpStatusCode.OK:
                case HttpStatusCode.PartialContent:
                    return ActionFailure(Utilities.AddonActionStrings.DownloadCompleteNoRedirection, "", defaultMetaData);

                case HttpStatusCode.NotModified:

                    // The tag and size are removed before the directory delete. The next
                    // RequestHeader call then finds no tag and chooses FULL, even if the delete
                    // fails.
                    appstate.RemoveEntry(downloaderResources.EtagKey);
                    appstate.RemoveEntry(downloaderResources.ContentLengthKey);

                    // Bind short-circuits, so a failed directory delete is returned in place of
                    // DownloadComplete.
                    return Utilities.either.Bind(tryDeleteBaseDir.Invoke(requestGuid),
                        FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>.FromConverter(_ =>
                            Utilities.either.ReturnFrom(ActionFailure(Utilities.AddonActionStrings.DownloadComplete,
                                httpResponseMessage.StatusCode.ToString().ToLowerInvariant(), defaultMetaData))));
                case HttpStatusCode.UnsupportedMediaType:
                    return Utilities.either.ReturnFrom(ActionFailure(Utilities.AddonActionStrings.FailureRetrieveEtag, "mismatch", defaultMetaData));
                case HttpStatusCode.Redirect:
                    // Each 302 re-runs the whole download, until some other status is returned or
                    // MaxRedirects re-runs in a row have met a 302; the next one fails as below.
                    if (redirectsFollowed.Value >= MaxRedirects)
                        goto default;
                    redirectsFollowed.Value++;
                    try { return download.Invoke(null); }
                    finally { redirectsFollowed.Value--; }
                default:
                    // The detail is the enum name, such as "NotFound". A code with no enum name
                    // gives its number as a string.
                    return Utilities.either.ReturnFrom(ActionFailure(Utilities.AddonActionStrings.ConnectionError, httpResponseMessage.StatusCode.ToString(), defaultMetaData));
            }
        }

        /// <summary>
        /// Create a superceding HTTP request header that is explicitly built for the HTTP request type that is very 
        /// centrally relevant to determining how a download should continue this handles the cases of "new" downloads that would otherwise
        /// require making a request just to know what to request to downloader code. This method only yield a successful result when an explicit request is available in appstate
        /// otherwise the default case FULL DOWNLOAD ensures that a payload will be resolved to download
        /// this method is maintaining an explicit inversion of control where downloading code no longer needs to decide the request type
        /// it can rely on the header object granted by this method and construct a download request immediatly post request header consumption
        /// </summary>
        internal static FSharpChoice<REQUEST_TYPE, Utilities.ChoiceOverload<Unit>> RequestHeader(
            IAppStateDataStoreAdapterV1 appstate,
            Utilities.ResumeDownloaderResources downloaderResources,
            FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack,
            FSharpTypeFunc requestHeader,
            long fSize,
            string cEtag
          )
        {

            // If the cached-header lookup fails, Bind returns that failure unchanged and the
            // branch logic below never runs.
            var cachedHeader = ((FSharpFunc<Unit, FSharpChoice<Tuple<FSharpOption<string>, FSharpOption<long>>, Utilities.ChoiceOverload<Unit>>>)requestHeader.Specialize<Unit>()).Invoke(null);
            var _then = FSharpFunc<Tuple<FSharpOption<string>, FSharpOption<long>>, FSharpChoice<REQUEST_TYPE, Utilities.ChoiceOverload<Unit>>>.FromConverter(cached =>
            {
                FSharpOption<string> etag = cached.Item1;
                FSharpOption<long> size = cached.Item2;
                FSharpChoice<REQUEST_TYPE, Utilities.ChoiceOverload<Unit>> js;
                // A cached tag and size that both match the server's values mean the file on disk
                // is already complete. No request is made, and the method returns an EarlySuccess.
                // In C# an F# None is null, so these null checks are the None tests. With cached
                // ("abc", 1000), cEtag "abc" and fSize 1000, this branch is taken.
                if (etag != null && size != null && string.Equals(etag.Value, cEtag) && size.Value == fSize)
                {
                    FSharpMap<string, string> payloadAsDefaultMetaData = new FSharpMap<string, string>(new[]
                    {
                        Tuple.Create("size", fSize.ToString(CultureInfo.InvariantCulture))
                    });
                    FSharpOption<FSharpMap<string, string>> cachedSize = FSharpOption<FSharpMap<string, string>>
                        .Some(payloadAsDefaultMetaData);

                    // The size is written back to appstate so that stored state agrees with the
                    // verified file.
                    appstate.AddEntry(downloaderResources.ContentLengthKey, size.Value.ToString(CultureInfo.InvariantCulture));

                    FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast(logAndTrack, Utilities.AddonActionStrings.SetAppstateValue, FSharpOption<string>.Some("size"), cachedSize, Utilities.LogLevel.Info);
                    FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast(logAndTrack, Utilities.AddonActionStrings.Verification, FSharpOption<string>.Some("file_on_disk"), null, Utilities.LogLevel.Info);
                    js = FSharpChoice<REQUEST_TYPE, Utilities.ChoiceOverload<Unit>>
                        .NewChoice2Of2(Utilities.ChoiceOverload<Unit>.NewEarlySuccess(null));
                }
                else if (etag != null && string.Equals(etag.Value, cEtag))
                {
                    // The tag matches but the size differs, so the download resumes. PARTIAL
                    // carries the server's tag and fSize, not the cached size. With cached ("abc",
                    // 400) and fSize 1000, this gives PARTIAL("abc", 1000).
                    js = FSharpChoice<REQUEST_TYPE, Utilities.ChoiceOverload<Unit>>.NewChoice1Of2(REQUEST_TYPE.NewPARTIAL(cEtag, fSize));
                }
                else
                {
                    // A missing cached tag or one that differs from cEtag (ordinal, case-sensitive
                    // comparison) forces a full download.
                    js = FSharpChoice<REQUEST_TYPE, Utilities.ChoiceOverload<Unit>>.NewChoice1Of2(REQUEST_TYPE.FULL);
                }
                return Utilities.either.ReturnFrom(js);
            });
            return Utilities.either.Bind(cachedHeader, _then);
        }

        internal static FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> test_NotModified(
            HttpResponseMessage httpResponseMessage,
            Guid requestGuid,
            FSharpOption<FSharpMap<string, string>> defaultMetaData,
            Utilities.ResumeDownloaderResources downloaderResources,
            IAppStateDataStoreAdapterV1 appstate,
            FSharpFunc<Guid, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>> tryDeleteBaseDir)
        {
            switch (httpResponseMessage.StatusCode)
            {
                case HttpStatusCode.OK:
                case HttpStatusCode.PartialContent:
                    return ActionFailure(Utilities.AddonActionStrings.DownloadCompleteNoRedirection, "", defaultMetaData);
                case HttpStatusCode.NotModified:


                    // clean up on exit
                    appstate.RemoveEntry(downloaderResources.EtagKey);
                    appstate.RemoveEntry(downloaderResources.ContentLengthKey);

                    return Utilities.either.Bind(tryDeleteBaseDir.Invoke(requestGuid),
                        FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>.FromConverter(_ =>
                            Utilities.either.ReturnFrom(ActionFailure(Utilities.AddonActionStrings.DownloadComplete,
                                httpResponseMessage.StatusCode.ToString().ToLowerInvariant(), defaultMetaData))));

                default:
                    return Utilities.either.ReturnFrom(ActionFailure(Utilities.AddonActionStrings.ConnectionError, httpResponseMessage.StatusCode.ToString(), defaultMetaData));
            }

        }

        internal static FSharpOption<HttpClient> FormulateProxyClient(Uri uri, FSharpOption<System.Net.WebProxy> proxy)
        {

            // A None proxy yields None, and no handler or client is built.
            var proxyHTTPClient = OptionModule.Map(FSharpFunc<WebProxy, HttpClientHandler>.FromConverter(x =>
                {
                    return new HttpClientHandler
                    {
                        Proxy = x
                    };

                }), proxy);

            return OptionModule.Map(FSharpFunc<HttpClientHandler, HttpClient>.FromConverter(x =>
            {
                // The client owns the handler, so disposing the returned client also releases it.
                return new HttpClient(x);

            }), proxyHTTPClient);
        }

        /// <summary>
        /// Every outcome built here is Choice2Of2 EarlyFailure, including completions. The detail
        /// is always Some, even when it is empty.
        /// </summary>
        private static FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> ActionFailure(
            Utilities.AddonActionStrings action,
            string detail,
            FSharpOption<FSharpMap<string, string>> metaData)
        {
            return FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>.NewChoice2Of2(
                Utilities.ChoiceOverload<Unit>.NewEarlyFailure(
                    Utilities.ChoiceMessage.NewAction(Tuple.Create(action, FSharpOption<string>.Some(detail), metaData))));
        }
    }

}
