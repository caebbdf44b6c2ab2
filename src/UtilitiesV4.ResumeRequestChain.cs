/*
 * Runs one download attempt as a chain of F# function objects, each holding the same captured
 * dependencies and passing them on to the next. ResumeDownloadStep reads the cached ETag and picks
 * a full or partial request type. CreateClientStep builds an HttpClient, through the app's proxy
 * when one is set, and a fresh request Guid. SendRequestStep sets the headers, logs the start and
 * sends a blocking GET. HandleResponseStep routes the response by status code to a further step or
 * to an early failure. Steps are joined through Utilities.either and Utilities.Using, so each
 * result is a two-case choice whose second case carries a failure.
 */
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Http;

using V1 = AddOn.Interfaces.V1;

namespace Addon.Common
{
    public static partial class UtilitiesV4
    {
        internal sealed partial class HandleResponseStep : FSharpFunc<HttpResponseMessage, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
        {
            /// <summary>
            /// Chooses the next step from the response status alone, without reading the body, and
            /// forwards its captured values plus the response so later steps can stream from it.
            /// </summary>
            public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(HttpResponseMessage response)
            {
                HttpStatusCode statusCode = response.StatusCode;
                FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> result;
                switch (statusCode)
                {
                    // A 200 means the server sent the whole resource, even if a Range header was
                    // sent, so the response goes to DeleteBaseDirStep rather than the resume path.
                    case HttpStatusCode.OK:
                        result = Utilities.either.Run(new UtilitiesV4.DeleteBaseDirStep(appstate, downloaderResources, logAndTrack, writeHelper, tryDeleteBaseDir, verifyFile, requestGuid, defaultMetaData, response));
                        break;
                    // A 206 is the only branch that needs the cached content length and ETag, so
                    // both are handed to CachedEtagCheck here and nowhere else in this method.
                    case HttpStatusCode.PartialContent:
                        result = Utilities.either.Run(new UtilitiesV4.CachedEtagCheck(appstate, downloaderResources, logAndTrack, writeHelper, tryDeleteBaseDir, verifyFile, cachedContentLength, cachedEtag, requestGuid, defaultMetaData, response));
                        break;
                    // A 416 means the requested start offset lies outside the resource, for
                    // example an offset equal to the full length when the file is already
                    // complete, and terminateDownload handles that case.
                    case HttpStatusCode.RequestedRangeNotSatisfiable:
                        result = Utilities.either.Run(UtilitiesV4.terminateDownload(defaultMetaData, response, downloaderResources, appstate, tryDeleteBaseDir, requestGuid));
                        break;
                    // Every other status becomes an early failure tagged DownloadComplete. The
                    // status name is lowercased as the message, so HttpStatusCode.NotFound yields
                    // "notfound".
                    default:
                        Utilities.AddonActionStrings action = Utilities.AddonActionStrings.DownloadComplete;
                        HttpStatusCode failedStatus = response.StatusCode;
                        result = FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>.NewChoice2Of2(Utilities.ChoiceOverload<Unit>.NewEarlyFailure(Utilities.ChoiceMessage.NewAction(new Tuple<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(action, FSharpOption<string>.Some(failedStatus.ToString().ToLowerInvariant()), defaultMetaData))));
                        break;
                }
                // All branches have already produced a finished choice, so ReturnFrom only passes
                // it through the either builder.
                return Utilities.either.ReturnFrom(result);
            }
        }
        /// <summary>
        /// Sends the HTTP request for one attempt on a client it is given, with the request type
        /// and request Guid fixed when it is built.
        /// </summary>
        [Serializable]
        internal sealed class SendRequestStep : FSharpFunc<HttpClient, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
        {
            /// <summary>
            /// appstate and downloaderResources pass unchanged down the chain;
            /// downloaderResources.RequestUrl is the address fetched here.
            /// </summary>
            public V1.IAppStateDataStoreAdapterV1 appstate;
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
            /// cachedContentLength and cachedEtag are not read here; they are only forwarded to
            /// HandleResponseStep for the 206 path.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<string> cachedContentLength;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<string> cachedEtag;
            /// <summary>
            /// Decides below whether a Range header is added and which start event is logged.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public UtilitiesV1.REQUEST_TYPE requestType;
            /// <summary>
            /// Feeds getRequestTags and getRequestDict, so every log and metric for this attempt
            /// carries the same id.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Guid requestGuid;
            /// <summary>
            /// Stores its arguments as given, with no checks.
            /// </summary>
            [DebuggerNonUserCode]
            internal SendRequestStep(V1.IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, FSharpOption<string> cachedContentLength, FSharpOption<string> cachedEtag, UtilitiesV1.REQUEST_TYPE requestType, Guid requestGuid)
            {
                this.appstate = appstate;
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
                this.writeHelper = writeHelper;
                this.tryDeleteBaseDir = tryDeleteBaseDir;
                this.verifyFile = verifyFile;
                this.cachedContentLength = cachedContentLength;
                this.cachedEtag = cachedEtag;
                this.requestType = requestType;
                this.requestGuid = requestGuid;
            }
            public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(HttpClient client)
            {
                // Sets Connection: close, so the connection is not kept alive for reuse after this
                // response.
                client.DefaultRequestHeaders.ConnectionClose = true;
                client.DefaultRequestHeaders.Add("User-Agent", "MelvaTo Addon");
                // Built once per attempt and used both for the full-download log and as the
                // metadata for any failure HandleResponseStep reports.
                var defaultMetaData = FSharpOption<FSharpMap<string, string>>.Some(new FSharpMap<string, string>(UtilitiesV4.getRequestTags(requestGuid)));
                // Tag 1 is the PARTIAL case, as the cast shows; every other tag, FULL included,
                // takes the default path with no Range header.
                switch (requestType.Tag)
                {
                    case 1: // PARTIAL
                        UtilitiesV1.REQUEST_TYPE.PARTIAL partial = (UtilitiesV1.REQUEST_TYPE.PARTIAL)requestType;
                        // item2 is the byte offset to resume from, usually the size already on
                        // disk.
                        long offset = partial.item2;
                        // Formats the open-ended range, so an offset of 1024 gives "bytes=1024-",
                        // asking for everything from byte 1024 to the end.
                        string range = ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<long, string>, Unit, string, string, long>("bytes=%i-")).Invoke(offset);
                        // The header goes into DefaultRequestHeaders, so it applies to every
                        // request made by this client. This is only correct because CreateClientStep creates a
                        // client for each attempt.
                        client.DefaultRequestHeaders.Add("Range", range);
                        // The partial start event gets its own metadata that includes the offset,
                        // while defaultMetaData, without it, is still what later steps receive.
                        var metaData = new FSharpMap<string, string>(UtilitiesV4.getRequestDict(requestGuid, offset));
                        FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast(logAndTrack, Utilities.AddonActionStrings.DownloadStart, FSharpOption<string>.Some("get_partial"), FSharpOption<FSharpMap<string, string>>.Some(metaData), Utilities.LogLevel.Info);
                        break;
                    default:
                        FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast(logAndTrack, Utilities.AddonActionStrings.DownloadStart, FSharpOption<string>.Some("get_full"), defaultMetaData, Utilities.LogLevel.Info);
                        break;
                }
                // ResponseHeadersRead makes GetAsync return once headers arrive, leaving the body
                // to be streamed by later steps. RunSynchronously blocks this thread, and the two
                // nulls mean no timeout and no cancellation token. The response is scoped by
                // Utilities.Using around HandleResponseStep.
                return Utilities.Using(Utilities.either, FSharpAsync.RunSynchronously(FSharpAsync.AwaitTask(client.GetAsync(downloaderResources.RequestUrl, HttpCompletionOption.ResponseHeadersRead)), null, null), new UtilitiesV4.HandleResponseStep(appstate, downloaderResources, logAndTrack, writeHelper, tryDeleteBaseDir, verifyFile, cachedContentLength, cachedEtag, requestGuid, defaultMetaData));
            }
        }
        /// <summary>
        /// Builds the HttpClient for one attempt and hands it, scoped by Utilities.Using, to
        /// SendRequestStep together with the chosen request type.
        /// </summary>
        [Serializable]
        internal sealed class CreateClientStep : FSharpFunc<UtilitiesV1.REQUEST_TYPE, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
        {
            public V1.IAppStateDataStoreAdapterV1 appstate;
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
            /// The cached ETag arrives here already read by ResumeDownloadStep, so the store is not
            /// queried again for this attempt.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<string> cachedContentLength;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<string> cachedEtag;
            [DebuggerNonUserCode]
            internal CreateClientStep(V1.IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, FSharpOption<string> cachedContentLength, FSharpOption<string> cachedEtag)
            {
                this.appstate = appstate;
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
                this.writeHelper = writeHelper;
                this.tryDeleteBaseDir = tryDeleteBaseDir;
                this.verifyFile = verifyFile;
                this.cachedContentLength = cachedContentLength;
                this.cachedEtag = cachedEtag;
            }
            /// <summary>
            /// Receives the request type produced by ResumeDownloadStep through either.Bind.
            /// </summary>
            public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(UtilitiesV1.REQUEST_TYPE requestType)
            {
                // A new Guid on each call, so separate attempts are tracked apart in logs and
                // metadata.
                var requestGuid = System.Guid.NewGuid();
                // When CreateWebProxyV1 yields a proxy, it is turned into a handler by getHandler
                // and then into a client by _client. When it yields None, both maps stay None and
                // DefaultValue falls back to a plain HttpClient with no proxy.
                return Utilities.Using(Utilities.either, OptionModule.DefaultValue(new HttpClient(), OptionModule.Map(UtilitiesV4._client, OptionModule.Map(UtilitiesV4.getHandler, UtilitiesV1.CreateWebProxyV1(appstate)))), new UtilitiesV4.SendRequestStep(appstate, downloaderResources, logAndTrack, writeHelper, tryDeleteBaseDir, verifyFile, cachedContentLength, cachedEtag, requestType, requestGuid));
            }
        }
        /// <summary>
        /// Entry of the attempt: decides between a full and a resumed request, then continues into
        /// CreateClientStep.
        /// </summary>
        [Serializable]
        internal sealed class ResumeDownloadStep : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
        {
            public V1.IAppStateDataStoreAdapterV1 appstate;
            public Utilities.ResumeDownloaderResources downloaderResources;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpTypeFunc writeHelper;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpTypeFunc tryDeleteBaseDir;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpTypeFunc verifyFile;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpTypeFunc requestHeader;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<string> cachedContentLength;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<long> fileSizeOption;
            [DebuggerNonUserCode]
            internal ResumeDownloadStep(V1.IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, FSharpTypeFunc requestHeader, FSharpOption<string> cachedContentLength, FSharpOption<long> fileSizeOption)
            {
                this.appstate = appstate;
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
                this.writeHelper = writeHelper;
                this.tryDeleteBaseDir = tryDeleteBaseDir;
                this.verifyFile = verifyFile;
                this.requestHeader = requestHeader;
                this.cachedContentLength = cachedContentLength;
                this.fileSizeOption = fileSizeOption;
            }
            /// <summary>
            /// The Unit argument only triggers the step; all inputs come from the captured fields
            /// and the state store.
            /// </summary>
            public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(Unit unitValue)
            {
                // An F# None is null at runtime, so the null check below means no ETag is stored
                // under EtagKey.
                var cachedEtag = appstate.RequestEntry(downloaderResources.EtagKey);
                // A resume is tried only when both the ETag and the file size are Some, and
                // requestHeaderfunc then returns the request type or a failure. If either is None
                // the type is FULL. The whole cachedEtag option, None included, is passed on for
                // the later 206 check.
                return Utilities.either.Bind(cachedEtag != null ? !(fileSizeOption == null) ? Utilities.either.Run(UtilitiesV4.requestHeaderfunc(logAndTrack, requestHeader, fileSizeOption.Value, cachedEtag.Value, downloaderResources, appstate)) : FSharpChoice<UtilitiesV1.REQUEST_TYPE, Utilities.ChoiceOverload<Unit>>.NewChoice1Of2(UtilitiesV1.REQUEST_TYPE.FULL) : FSharpChoice<UtilitiesV1.REQUEST_TYPE, Utilities.ChoiceOverload<Unit>>.NewChoice1Of2(UtilitiesV1.REQUEST_TYPE.FULL), new UtilitiesV4.CreateClientStep(appstate, downloaderResources, logAndTrack, writeHelper, tryDeleteBaseDir, verifyFile, cachedContentLength, cachedEtag));
            }
        }
        [Serializable]
        internal sealed partial class DownloadAllowedCheck : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
        {
            /// <summary>
            /// Holds the same nine values, in the same constructor order, as ResumeDownloadStep.
            /// </summary>
            public V1.IAppStateDataStoreAdapterV1 appstate;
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
            /// requestHeader and fileSizeOption are the two values this step holds that
            /// CreateClientStep and later steps do not.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpTypeFunc requestHeader;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<string> cachedContentLength;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<long> fileSizeOption;
            /// <summary>
            /// Stores its arguments as given, with no checks.
            /// </summary>
            [DebuggerNonUserCode]
            internal DownloadAllowedCheck(V1.IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, FSharpTypeFunc requestHeader, FSharpOption<string> cachedContentLength, FSharpOption<long> fileSizeOption)
            {
                this.appstate = appstate;
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
                this.writeHelper = writeHelper;
                this.tryDeleteBaseDir = tryDeleteBaseDir;
                this.verifyFile = verifyFile;
                this.requestHeader = requestHeader;
                this.cachedContentLength = cachedContentLength;
                this.fileSizeOption = fileSizeOption;
            }
        }
    }
}
