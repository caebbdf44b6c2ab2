/*
 * Starts a resumable download as a chain of F# function objects, each of which stores the values
 * it was built with and constructs the next step when invoked. CheckDownloadAllowed turns the
 * app-state permission check into a DownloadResult and passes it, with ResolveRequestType, to
 * either.Bind. ResolveRequestType reads the cached ETag and picks either FULL or the result of
 * checkRangeRequestSupported. CreateClientForRequest builds an HttpClient, using a proxy handler
 * when one is configured, and a new request Guid. SendRequestWithClient sets headers, logs the
 * start and blocks on the GET before giving the response to ResponseStep. No state is shared
 * beyond the captured values handed on through constructors, and each Invoke fixes which step runs
 * next.
 */
using System;
using System.Net.Http;
using AddOn.Interfaces.V1;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

namespace Addon.Common
{
    using StringMap = Microsoft.FSharp.Collections.FSharpMap<string, string>;
    using DownloadResult = Microsoft.FSharp.Core.FSharpChoice<Microsoft.FSharp.Core.Unit, Utilities.ChoiceOverload<Microsoft.FSharp.Core.Unit>>;
    using LogAndTrack = Microsoft.FSharp.Core.FSharpFunc<Utilities.AddonActionStrings, Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpOption<string>, Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpOption<Microsoft.FSharp.Collections.FSharpMap<string, string>>, Microsoft.FSharp.Core.FSharpFunc<Utilities.LogLevel, Microsoft.FSharp.Core.Unit>>>>;

    public static partial class UtilitiesV2
    {
        /// <summary>
        /// Prepares the http client for a full or partial request, logs the start of the download and sends the request.
        /// </summary>
        [Serializable]
        internal sealed class SendRequestWithClient : FSharpFunc<HttpClient, DownloadResult>
        {
            /// <summary>
            /// Values captured from the caller and stored as given. Invoke passes all of them
            /// except requestType on to ResponseStep.
            /// </summary>
            public IAppStateDataStoreAdapterV1 appstate;
            public Utilities.ResumeDownloaderResources downloaderResources;
            public LogAndTrack logAndTrack;
            public FSharpTypeFunc writeHelper;
            public FSharpTypeFunc tryDeleteBaseDir;
            public FSharpTypeFunc verifyFile;
            /// <summary>
            /// At runtime F# None is null. Both cached values reach ResponseStep unchanged.
            /// </summary>
            public FSharpOption<string> cachedContentLength;
            public FSharpOption<string> cachedEtag;
            /// <summary>
            /// Chosen upstream. Only the PARTIAL case changes the request, by adding a Range
            /// header.
            /// </summary>
            public UtilitiesV1.REQUEST_TYPE requestType;
            /// <summary>
            /// Created by CreateClientForRequest for each invocation, used in the start log maps
            /// here and passed on to ResponseStep.
            /// </summary>
            public Guid requestGuid;

            internal SendRequestWithClient(IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, LogAndTrack logAndTrack,
                FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, FSharpOption<string> cachedContentLength,
                FSharpOption<string> cachedEtag, UtilitiesV1.REQUEST_TYPE requestType, Guid requestGuid)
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

            /// <summary>
            /// The headers are set on DefaultRequestHeaders, so they apply to every request this
            /// client sends. CreateClientForRequest builds the client just before this call.
            /// </summary>
            public override DownloadResult Invoke(HttpClient client)
            {
                // Sends Connection: close, so the connection is not kept for reuse after this
                // response.
                client.DefaultRequestHeaders.ConnectionClose = true;
                client.DefaultRequestHeaders.Add("User-Agent", "MelvaTo Addon");
                // This context is built for both branches because ResponseStep always receives
                // it, even after a partial request logged its own map.
                var startLogMap = new StringMap(new RequestGuidMetadata(requestGuid, 0, null));
                var startLogContext = FSharpOption<StringMap>.Some(startLogMap);

                // PARTIAL carries the resume offset in Item2. Every other case takes the else
                // branch and sends no Range header.
                if (requestType is UtilitiesV1.REQUEST_TYPE.PARTIAL partial)
                {
                    var startByte = partial.Item2;
                    // An open-ended HTTP byte range: for a startByte of 1024 the header is
                    // bytes=1024-, which asks for byte 1024 through the end of the resource.
                    var rangeInBytes = $"bytes={startByte}-";
                    client.DefaultRequestHeaders.Add("Range", rangeInBytes);
                    // Built from startByte as well as requestGuid, unlike the map used for a full
                    // request.
                    var partialLogMap = new StringMap(new FileSizeMetaDataSequence(requestGuid, startByte, 0, null));
                    // InvokeFast applies the curried logAndTrack to its four arguments in one
                    // call: action, request kind, metadata and log level.
                    FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast(logAndTrack, Utilities.AddonActionStrings.DownloadStart,
                        FSharpOption<string>.Some("get_partial"), FSharpOption<StringMap>.Some(partialLogMap), Utilities.LogLevel.Info);
                }
                else
                {
                    // A full request logs the same start context that is later handed to
                    // ResponseStep.
                    FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast(logAndTrack, Utilities.AddonActionStrings.DownloadStart,
                        FSharpOption<string>.Some("get_full"), startLogContext, Utilities.LogLevel.Info);
                }

                var either = Utilities.either;
                // With ResponseHeadersRead, GetAsync completes once the headers arrive. The body
                // is left unbuffered for ResponseStep to read.
                var responseAsync = FSharpAsync.AwaitTask(client.GetAsync(downloaderResources.RequestUrl, HttpCompletionOption.ResponseHeadersRead));
                // RunSynchronously blocks the calling thread until the response headers arrive. If
                // GetAsync fails or is cancelled, this line raises an exception instead of
                // returning a DownloadResult.
                return new ResponseStep(appstate, downloaderResources, logAndTrack, writeHelper, tryDeleteBaseDir, verifyFile, cachedContentLength, cachedEtag,
                        requestGuid, startLogContext).Invoke(FSharpAsync.RunSynchronously(responseAsync, null, null));
            }
        }

        /// <summary>
        /// Creates the http client, using the configured proxy when there is one, for the chosen request type.
        /// </summary>
        [Serializable]
        internal sealed class CreateClientForRequest : FSharpFunc<UtilitiesV1.REQUEST_TYPE, DownloadResult>
        {
            /// <summary>
            /// The same captured values as SendRequestWithClient, minus the request type and Guid,
            /// which Invoke supplies.
            /// </summary>
            public IAppStateDataStoreAdapterV1 appstate;
            public Utilities.ResumeDownloaderResources downloaderResources;
            public LogAndTrack logAndTrack;
            public FSharpTypeFunc writeHelper;
            public FSharpTypeFunc tryDeleteBaseDir;
            public FSharpTypeFunc verifyFile;
            public FSharpOption<string> cachedContentLength;
            public FSharpOption<string> cachedEtag;

            internal CreateClientForRequest(IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, LogAndTrack logAndTrack,
                FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, FSharpOption<string> cachedContentLength,
                FSharpOption<string> cachedEtag)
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
            /// Takes a REQUEST_TYPE. In this chain it receives the one chosen by ResolveRequestType
            /// through either.Bind.
            /// </summary>
            public override DownloadResult Invoke(UtilitiesV1.REQUEST_TYPE requestType)
            {
                // A new Guid on each invocation, so every request attempt gets its own identifier
                // in the logs.
                var requestGuid = Guid.NewGuid();
                var either = Utilities.either;
                // CreateWebProxyV1 yields an optional proxy, which is mapped into a handler and
                // then into a client. When it is None, both maps yield None.
                var proxyClient = OptionModule.Map(new CreateHttpClient(), OptionModule.Map(new CreateHttpClientHandler(), UtilitiesV1.CreateWebProxyV1(appstate)));
                // DefaultValue falls back to a plain HttpClient without a proxy when proxyClient
                // is None.
                return new SendRequestWithClient(appstate, downloaderResources, logAndTrack, writeHelper, tryDeleteBaseDir, verifyFile, cachedContentLength, cachedEtag,
                        requestType, requestGuid).Invoke(OptionModule.DefaultValue(new HttpClient(), proxyClient));
            }
        }

        /// <summary>
        /// Chooses a partial request when a cached entry and a local file exist, otherwise a full request.
        /// </summary>
        [Serializable]
        internal sealed class ResolveRequestType : FSharpFunc<Unit, DownloadResult>
        {
            public IAppStateDataStoreAdapterV1 appstate;
            public Utilities.ResumeDownloaderResources downloaderResources;
            public LogAndTrack logAndTrack;
            public FSharpTypeFunc writeHelper;
            public FSharpTypeFunc tryDeleteBaseDir;
            public FSharpTypeFunc verifyFile;
            /// <summary>
            /// Used here only as an argument to checkRangeRequestSupported and not forwarded to
            /// later steps.
            /// </summary>
            public FSharpTypeFunc requestHeader;
            public FSharpOption<string> cachedContentLength;
            /// <summary>
            /// A Some value here is one of the two conditions for trying a resume.
            /// </summary>
            public FSharpOption<long> fileSizeOption;

            internal ResolveRequestType(IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, LogAndTrack logAndTrack,
                FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, FSharpTypeFunc requestHeader,
                FSharpOption<string> cachedContentLength, FSharpOption<long> fileSizeOption)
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

            public override DownloadResult Invoke(Unit _)
            {
                // Looked up on every Invoke and returned as an option, so this step sees the
                // latest stored ETag.
                var cachedEtag = appstate.RequestEntry(downloaderResources.EtagKey);
                var either = Utilities.either;
                FSharpChoice<UtilitiesV1.REQUEST_TYPE, Utilities.ChoiceOverload<Unit>> requestType;

                // Both options must be Some (non-null at runtime). If either the ETag or the file
                // size is missing, the download is full.
                if (cachedEtag != null && fileSizeOption != null)
                {
                    // checkRangeRequestSupported makes the final choice and can still yield a failure.
                    // That result goes through the same Bind as a plain FULL.
                    requestType = checkRangeRequestSupported(appstate, downloaderResources, logAndTrack, requestHeader, fileSizeOption.Value, cachedEtag.Value);
                }
                else
                {
                    // Example: no cached ETag gives Choice1Of2(FULL), so the client is built for a
                    // full GET with no Range header.
                    requestType = FSharpChoice<UtilitiesV1.REQUEST_TYPE, Utilities.ChoiceOverload<Unit>>.NewChoice1Of2(UtilitiesV1.REQUEST_TYPE.FULL);
                }

                // The option from the cache lookup is passed on unchanged, so ResponseStep sees
                // the same cached value used in this decision.
                return either.Bind(requestType,
                    new CreateClientForRequest(appstate, downloaderResources, logAndTrack, writeHelper, tryDeleteBaseDir, verifyFile, cachedContentLength, cachedEtag));
            }
        }

        /// <summary>
        /// Stops early when remote downloads are disallowed, otherwise continues with the request.
        /// </summary>
        [Serializable]
        internal sealed class CheckDownloadAllowed : FSharpFunc<Unit, DownloadResult>
        {
            /// <summary>
            /// Passed unchanged to ResolveRequestType. This step only adds the permission check in
            /// front of it.
            /// </summary>
            public IAppStateDataStoreAdapterV1 appstate;
            public Utilities.ResumeDownloaderResources downloaderResources;
            public LogAndTrack logAndTrack;
            public FSharpTypeFunc writeHelper;
            public FSharpTypeFunc tryDeleteBaseDir;
            public FSharpTypeFunc verifyFile;
            public FSharpTypeFunc requestHeader;
            public FSharpOption<string> cachedContentLength;
            public FSharpOption<long> fileSizeOption;

            internal CheckDownloadAllowed(IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, LogAndTrack logAndTrack,
                FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, FSharpTypeFunc requestHeader,
                FSharpOption<string> cachedContentLength, FSharpOption<long> fileSizeOption)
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

            public override DownloadResult Invoke(Unit _)
            {
                var either = Utilities.either;
                // Choice1Of2 means the download is allowed. Choice2Of2 carries a ChoiceMessage.
                var downloadAllowed = UtilitiesV1.DownloadAllowedV1(appstate);
                DownloadResult allowed;

                if (downloadAllowed is FSharpChoice<Unit, Utilities.ChoiceMessage>.Choice2Of2 disallowed)
                {
                    // Wraps the message as an EarlyFailure so that it fits the failure case of
                    // DownloadResult.
                    allowed = DownloadResult.NewChoice2Of2(Utilities.ChoiceOverload<Unit>.NewEarlyFailure(disallowed.Item));
                }
                else
                {
                    // null is how F# unit is represented at runtime, so this is a success case
                    // that carries unit.
                    allowed = DownloadResult.NewChoice1Of2(null);
                }

                // The result and the next step are handed to either.Bind. ResolveRequestType takes
                // a Unit, which matches the payload of the success case.
                return either.Bind(allowed,
                    new ResolveRequestType(appstate, downloaderResources, logAndTrack, writeHelper, tryDeleteBaseDir, verifyFile, requestHeader, cachedContentLength,
                        fileSizeOption));
            }
        }
    }
}
