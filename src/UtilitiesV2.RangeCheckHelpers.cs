/*
 * Supplies F# function values and helpers for resumable downloads: proxy-to-handler and
 * handler-to-client factories, log metadata pairs, and two steps chained through either.Bind.
 * checkRangeRequestSupported fetches header data and passes it to EvaluateRemoteMetadata.
 * validateDownload checks the response ETag against the request GUID, then clears stored resume
 * keys, deletes the base directory and ends with an EarlyFailure whatever the outcome.
 */
using AddOn.Interfaces.V1;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;

using static Addon.Common.UtilitiesV1;
using static Addon.Common.Utilities;

namespace Addon.Common
{
    public static partial class UtilitiesV2
    {
        /// <summary>
        /// Wrapped as an FSharpFunc so F# code can pass it like a native function.
        /// </summary>
        public static FSharpFunc<string, long> parseInt64 = FuncConvert.FromFunc((string value) => LanguagePrimitives.ParseInt64(value));
        public static FSharpFunc<HttpClientHandler, HttpClient> getHttpClient =
            FuncConvert.FromFunc((HttpClientHandler x) => new HttpClient(x));
        /// <summary>
        /// Each call builds a new handler with only Proxy set.
        /// </summary>
        public static FSharpFunc<System.Net.WebProxy, HttpClientHandler> getHttpClientHandler =
            FuncConvert.FromFunc((System.Net.WebProxy x) =>
            {
                var handler = new HttpClientHandler();
                handler.Proxy = x;
                return handler;
            });

        public static IEnumerable<Tuple<string, string>> GetLogMeta(Guid requestGuid)
        {
            yield return new Tuple<string, string>("request_guid", requestGuid.ToString());
        }

        public static IEnumerable<Tuple<string, string>> GetLogMeta(Guid requestGuid, long fSize)
        {
            // The invariant culture keeps 1048576 as "1048576" with no group separators in any
            // locale.
            yield return new Tuple<string, string>("size", fSize.ToString(CultureInfo.InvariantCulture));
            yield return new Tuple<string, string>("request_guid", requestGuid.ToString());
        }

        public static FSharpChoice<REQUEST_TYPE, ChoiceOverload<Microsoft.FSharp.Core.Unit>>
            checkRangeRequestSupported(IAppStateDataStoreAdapterV1 appstate,
            ResumeDownloaderResources downloaderResources,
            FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>,
                FSharpFunc<LogLevel, Microsoft.FSharp.Core.Unit>>>> logAndTrack,
            FSharpTypeFunc requestHeader, long fSize, string cEtag)
        {
            // Specializing at Unit must yield a Unit-to-choice function, or the cast throws
            // InvalidCastException. F# unit is passed as null.
            var headerRequest = (FSharpFunc<Microsoft.FSharp.Core.Unit, FSharpChoice<Tuple<FSharpOption<string>, FSharpOption<long>>, ChoiceOverload<Microsoft.FSharp.Core.Unit>>>)
                requestHeader.Specialize<Microsoft.FSharp.Core.Unit>();
            // The optional header string and length go to EvaluateRemoteMetadata along with the
            // caller's size and ETag.
            return either.Bind(headerRequest.Invoke(null), new EvaluateRemoteMetadata(appstate, downloaderResources, logAndTrack, fSize, cEtag));
        }

        public static FSharpChoice<Microsoft.FSharp.Core.Unit, ChoiceOverload<Microsoft.FSharp.Core.Unit>>
            validateDownload(IAppStateDataStoreAdapterV1 appstate,
            ResumeDownloaderResources downloaderResources,
            FSharpTypeFunc tryDeleteBaseDir,
            Guid requestGuid, FSharpOption<FSharpMap<string, string>> defaultMetaData, HttpResponseMessage _arg6)
        {
            // The same specialize-and-cast pattern, giving a function from the request GUID to a
            // choice.
            var deleteBaseDir = (FSharpFunc<Guid, FSharpChoice<Microsoft.FSharp.Core.Unit, ChoiceOverload<Microsoft.FSharp.Core.Unit>>>)
                tryDeleteBaseDir.Specialize<Microsoft.FSharp.Core.Unit>();

            //check for etag mismatch
            if (_arg6.Headers.ETag == null || !_arg6.Headers.ETag.Tag.Contains(requestGuid.ToString()))
            {
                // Contains is case-sensitive and finds the GUID in its default hyphenated form
                // anywhere in the tag, so "\"v1-<guid>\"" passes.
                appstate.RemoveEntry(downloaderResources.EtagKey);
                appstate.RemoveEntry(downloaderResources.ContentLengthKey);
                return either.Bind(deleteBaseDir.Invoke(requestGuid), FuncConvert.FromFunc((Microsoft.FSharp.Core.Unit _arg12) =>
                    either.ReturnFrom(
                        FSharpChoice<Microsoft.FSharp.Core.Unit, ChoiceOverload<Microsoft.FSharp.Core.Unit>>.NewChoice2Of2(
                            ChoiceOverload<Microsoft.FSharp.Core.Unit>.NewEarlyFailure(
                                ChoiceMessage.NewAction(Tuple.Create(
                                    AddonActionStrings.FailureRetrieveEtag,
                                    FSharpOption<string>.Some("mismatch"),
                                    defaultMetaData)))))));
            }

            // A matching tag also removes both keys and the directory, so neither branch leaves
            // resume state behind.
            appstate.RemoveEntry(downloaderResources.EtagKey);
            appstate.RemoveEntry(downloaderResources.ContentLengthKey);
            return either.Bind(deleteBaseDir.Invoke(requestGuid), FuncConvert.FromFunc((Microsoft.FSharp.Core.Unit _arg17) =>
            {
                // Completion is also returned as Choice2Of2 EarlyFailure, told apart from a
                // mismatch only by DownloadComplete. The status is lowercased, so PartialContent
                // becomes "partialcontent".
                return either.ReturnFrom(
                    FSharpChoice<Microsoft.FSharp.Core.Unit, ChoiceOverload<Microsoft.FSharp.Core.Unit>>.NewChoice2Of2(
                        ChoiceOverload<Microsoft.FSharp.Core.Unit>.NewEarlyFailure(
                            ChoiceMessage.NewAction(Tuple.Create(
                                AddonActionStrings.DownloadComplete,
                                FSharpOption<string>.Some(_arg6.StatusCode.ToString().ToLowerInvariant()),
                                defaultMetaData)))));
            }));
        }
    }
}
