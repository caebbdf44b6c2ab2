/*
 * Runs one resumable HTTP download attempt as a chain of F# function objects joined by an either
 * (Choice) builder, where a Choice2Of2 value stops the rest of the chain. StartDownloadAttempt
 * makes a request id and an HttpClient, and SendDownloadRequest sets the headers, including a
 * Range header for a partial request, issues the GET and hands the response to
 * HandleDownloadResponse, which branches on the status code. A 200 response goes to
 * RestartFullDownload, which deletes the base directory before WriteFullDownload records the
 * content length and ETag in the app state and writes the body. The app state, resources and
 * logging function are copied forward into each step's fields.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using AddOn.Interfaces.V1;
using FSharp.Data;
using FSharpx;

using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using static Addon.Common.Utilities;
using static FSharpx.Choice;

namespace Addon.Common
{
    public static partial class UtilitiesV1
    {
        /// <summary>
        /// Final step of a full (200) download, run only after the base directory was deleted; it
        /// stores the response metadata in the app state and then writes and verifies the body.
        /// </summary>
        [Serializable]
        internal sealed class WriteFullDownload : FSharpFunc<Unit, FSharpChoice<Unit, ChoiceOverload<Unit>>>
        {
            public IAppStateDataStoreAdapterV1 appstate;

            public ResumeDownloaderResources downloaderResources;

            /// <summary>
            /// Curried logger taking an action, an optional detail string, optional metadata and a
            /// level; callers use InvokeFast to apply all four arguments in one call.
            /// </summary>
            public FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack;

            /// <summary>
            /// Generic F# function value that is specialized at Unit before use; applied to the
            /// response and request id, it yields the written length as a long on success.
            /// </summary>
            public FSharpTypeFunc writeHelper;

            public FSharpTypeFunc verifyFile;

            public Guid requestGuid;

            public FSharpOption<FSharpMap<string, string>> defaultMetaData;

            /// <summary>
            /// Response whose headers and body are read here; the attribute only hides this field
            /// from debugger variable views.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public HttpResponseMessage response;

            internal WriteFullDownload(IAppStateDataStoreAdapterV1 appstate, ResumeDownloaderResources downloaderResources, FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc verifyFile, Guid requestGuid, FSharpOption<FSharpMap<string, string>> defaultMetaData, HttpResponseMessage response)
                : base()
            {
                this.appstate = appstate;
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
                this.writeHelper = writeHelper;
                this.verifyFile = verifyFile;
                this.requestGuid = requestGuid;
                this.defaultMetaData = defaultMetaData;
                this.response = response;
            }

            public override FSharpChoice<Unit, ChoiceOverload<Unit>> Invoke(Unit unitVar)
            {
                // ContentLength is null when the server sends no Content-Length header, so this
                // becomes None and the Iterate below does nothing.
                FSharpOption<long> contentLength = OptionModule.OfNullable<long>(response.Content.Headers.ContentLength);
                OptionModule.Iterate<long>(new SetContentLengthState(appstate, downloaderResources, logAndTrack, requestGuid), contentLength);
                // ETag is null when the header is absent, and the null check avoids dereferencing
                // it; an empty tag is treated like a missing one below.
                string tag = response.Headers.ETag == null ? null : response.Headers.ETag.Tag;
                if (string.IsNullOrEmpty(tag))
                {
                    // A missing ETag is logged at Info level and the download still goes on, but
                    // nothing is stored under EtagKey for this response.
                    FSharpFunc<AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, LogLevel, Unit>(logAndTrack, AddonActionStrings.FailureRetrieveEtag, FSharpOption<string>.Some("missing"), defaultMetaData, LogLevel.Info);
                }
                else
                {
                    // Metadata for the log entry pairs the request id with the tag value being
                    // saved.
                    FSharpMap<string, string> value = new FSharpMap<string, string>(new EtagMetaData(requestGuid, tag, 0, null));
                    FSharpOption<FSharpMap<string, string>> etagMetaData = FSharpOption<FSharpMap<string, string>>.Some(value);
                    FSharpFunc<AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, LogLevel, Unit>(logAndTrack, AddonActionStrings.SetAppstateValue, FSharpOption<string>.Some("etag"), etagMetaData, LogLevel.Info);
                    // The ETag is stored before the body is written, so it stays in the app state
                    // even if the write below fails.
                    appstate.AddEntry(downloaderResources.EtagKey, tag);
                }
                EitherBuilder eitherBuilder = Utilities.either;
                // writeHelper is applied first to the response and then to the request id; its
                // Choice1Of2 carries the written length as a long.
                FSharpChoice<long, ChoiceOverload<Unit>> written = ((FSharpFunc<HttpResponseMessage, FSharpFunc<Guid, FSharpChoice<long, ChoiceOverload<Unit>>>>)writeHelper.Specialize<Unit>()).Invoke(response).Invoke(requestGuid);
                // On a successful write Bind passes the length to VerifyContentLength together
                // with the header content length; on Choice2Of2 the failure is returned unchanged
                // and no verification runs.
                return eitherBuilder.Bind<long, ChoiceOverload<Unit>, Unit>(written, new VerifyContentLength(appstate, downloaderResources, logAndTrack, verifyFile, requestGuid, defaultMetaData, response, contentLength));
            }
        }

        /// <summary>
        /// Handles a 200 response, where the server sends the whole body, so earlier partial data
        /// in the base directory is removed before the full write starts.
        /// </summary>
        [Serializable]
        internal sealed class RestartFullDownload : FSharpFunc<Unit, FSharpChoice<Unit, ChoiceOverload<Unit>>>
        {
            public IAppStateDataStoreAdapterV1 appstate;

            public ResumeDownloaderResources downloaderResources;

            public FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack;

            public FSharpTypeFunc writeHelper;

            /// <summary>
            /// Generic F# function value that is specialized at Unit and applied to the request id
            /// to delete the base directory.
            /// </summary>
            public FSharpTypeFunc tryDeleteBaseDir;

            public FSharpTypeFunc verifyFile;

            public Guid requestGuid;

            public FSharpOption<FSharpMap<string, string>> defaultMetaData;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public HttpResponseMessage response;

            internal RestartFullDownload(IAppStateDataStoreAdapterV1 appstate, ResumeDownloaderResources downloaderResources, FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, Guid requestGuid, FSharpOption<FSharpMap<string, string>> defaultMetaData, HttpResponseMessage response)
                : base()
            {
                this.appstate = appstate;
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
                this.writeHelper = writeHelper;
                this.tryDeleteBaseDir = tryDeleteBaseDir;
                this.verifyFile = verifyFile;
                this.requestGuid = requestGuid;
                this.defaultMetaData = defaultMetaData;
                this.response = response;
            }

            public override FSharpChoice<Unit, ChoiceOverload<Unit>> Invoke(Unit unitVar)
            {
                EitherBuilder eitherBuilder = Utilities.either;
                // Deleting first ensures the full body is not combined with bytes left from an
                // earlier attempt.
                FSharpChoice<Unit, ChoiceOverload<Unit>> deleted = ((FSharpFunc<Guid, FSharpChoice<Unit, ChoiceOverload<Unit>>>)tryDeleteBaseDir.Specialize<Unit>()).Invoke(requestGuid);
                // WriteFullDownload only runs when the delete returned Choice1Of2; a failed delete
                // is passed through and nothing is written.
                return eitherBuilder.Bind<Unit, ChoiceOverload<Unit>, Unit>(deleted, new UtilitiesV1.WriteFullDownload(appstate, downloaderResources, logAndTrack, writeHelper, verifyFile, requestGuid, defaultMetaData, response));
            }
        }

        /// <summary>
        /// Chooses the next step from the HTTP status of the download response; only 200, 206 and
        /// 416 lead to further work.
        /// </summary>
        [Serializable]
        internal sealed class HandleDownloadResponse : FSharpFunc<HttpResponseMessage, FSharpChoice<Unit, ChoiceOverload<Unit>>>
        {
            public IAppStateDataStoreAdapterV1 appstate;

            public ResumeDownloaderResources downloaderResources;

            public FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack;

            public FSharpTypeFunc writeHelper;

            public FSharpTypeFunc tryDeleteBaseDir;

            public FSharpTypeFunc verifyFile;

            /// <summary>
            /// Content length and ETag cached from an earlier attempt, kept as strings; here they
            /// are only forwarded to the 206 branch.
            /// </summary>
            public FSharpOption<string> cachedContentLength;

            public FSharpOption<string> cachedEtag;

            public Guid requestGuid;

            public FSharpOption<FSharpMap<string, string>> defaultMetaData;

            internal HandleDownloadResponse(IAppStateDataStoreAdapterV1 appstate, ResumeDownloaderResources downloaderResources, FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, FSharpOption<string> cachedContentLength, FSharpOption<string> cachedEtag, Guid requestGuid, FSharpOption<FSharpMap<string, string>> defaultMetaData)
                : base()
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
            }

            public override FSharpChoice<Unit, ChoiceOverload<Unit>> Invoke(HttpResponseMessage response)
            {
                EitherBuilder eitherBuilder = Utilities.either;
                HttpStatusCode statusCode = response.StatusCode;
                FSharpChoice<Unit, ChoiceOverload<Unit>> result;
                // Each handled status runs its step object through Utilities.either.Run, so that
                // step's Choice result becomes this method's result.
                switch (statusCode)
                {
                    case HttpStatusCode.OK:
                        {
                            // A 200 means the full body was sent, for example when the server
                            // ignored a Range header, so the download restarts from scratch.
                            result = Utilities.either.Run(new UtilitiesV1.RestartFullDownload(appstate, downloaderResources, logAndTrack, writeHelper, tryDeleteBaseDir, verifyFile, requestGuid, defaultMetaData, response));
                            break;
                        }
                    case HttpStatusCode.PartialContent:
                        {
                            // A 206 answers a Range request, and the cached content length and
                            // ETag are passed on so the partial response can be checked against
                            // them.
                            result = Utilities.either.Run(new VerifyCachedEtag(appstate, downloaderResources, logAndTrack, writeHelper, tryDeleteBaseDir, verifyFile, cachedContentLength, cachedEtag, requestGuid, defaultMetaData, response));
                            break;
                        }
                    case HttpStatusCode.RequestedRangeNotSatisfiable:
                        {
                            // A 416 means the requested start offset is outside the resource, so
                            // the resume state is reset and the base directory handled by the step
                            // built here.
                            result = Utilities.either.Run(new UtilitiesV1.ResetResumeStateThenContinue(appstate, downloaderResources, tryDeleteBaseDir, requestGuid, defaultMetaData, response));
                            break;
                        }
                    default:
                        {
                            // Any other status, such as 404, ends the chain as an early failure
                            // tagged with the DownloadComplete action.
                            AddonActionStrings item = AddonActionStrings.DownloadComplete;
                            HttpStatusCode statusCode2 = response.StatusCode;
                            // The detail string is the lower-cased status name, for example
                            // NotFound gives "notfound"; an unnamed code prints as its number.
                            result = FSharpChoice<Unit, ChoiceOverload<Unit>>.NewChoice2Of2(ChoiceOverload<Unit>.NewEarlyFailure(ChoiceMessage.NewAction(new Tuple<AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(item, FSharpOption<string>.Some(statusCode2.ToString().ToLowerInvariant()), defaultMetaData))));
                            break;
                        }
                }
                // ReturnFrom hands the chosen Choice back unchanged, keeping a failure as
                // Choice2Of2.
                return eitherBuilder.ReturnFrom<FSharpChoice<Unit, ChoiceOverload<Unit>>>(result);
            }
        }

        /// <summary>
        /// Sends the GET request for one attempt, configuring headers on the given client according
        /// to whether the attempt is full or partial.
        /// </summary>
        [Serializable]
        internal sealed class SendDownloadRequest : FSharpFunc<HttpClient, FSharpChoice<Unit, ChoiceOverload<Unit>>>
        {
            public IAppStateDataStoreAdapterV1 appstate;

            public ResumeDownloaderResources downloaderResources;

            public FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack;

            public FSharpTypeFunc writeHelper;

            public FSharpTypeFunc tryDeleteBaseDir;

            public FSharpTypeFunc verifyFile;

            public FSharpOption<string> cachedContentLength;

            public FSharpOption<string> cachedEtag;

            public Guid requestGuid;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public UtilitiesV1.REQUEST_TYPE requestType;

            internal SendDownloadRequest(IAppStateDataStoreAdapterV1 appstate, ResumeDownloaderResources downloaderResources, FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, FSharpOption<string> cachedContentLength, FSharpOption<string> cachedEtag, UtilitiesV1.REQUEST_TYPE requestType, Guid requestGuid)
                : base()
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

            public override FSharpChoice<Unit, ChoiceOverload<Unit>> Invoke(HttpClient client)
            {
                // Sets Connection: close, so the connection is not kept alive once this response
                // is done.
                client.DefaultRequestHeaders.ConnectionClose = new bool?(true);
                // Default headers are added to the client itself, which StartDownloadAttempt
                // creates fresh for each attempt, so they do not pile up across attempts.
                client.DefaultRequestHeaders.Add("User-Agent", "MelvaTo Addon");
                // Base metadata holding only the request id; it is logged for full requests and
                // passed on to every later step.
                FSharpMap<string, string> value = new FSharpMap<string, string>(new RequestGuidMetaData(requestGuid, 0, null));
                FSharpOption<FSharpMap<string, string>> defaultMetaData = FSharpOption<FSharpMap<string, string>>.Some(value);
                // A PARTIAL request carries a start offset in item2; every other request type is
                // sent without a Range header and downloads the whole resource.
                if (requestType is UtilitiesV1.REQUEST_TYPE.PARTIAL)
                {
                    UtilitiesV1.REQUEST_TYPE.PARTIAL partial = (UtilitiesV1.REQUEST_TYPE.PARTIAL)requestType;
                    long bytes = partial.item2;
                    // Builds an open-ended HTTP range, for example an offset of 1024 gives
                    // "bytes=1024-", asking for byte 1024 through the end.
                    string range = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<long, string>>(new PrintfFormat<FSharpFunc<long, string>, Unit, string, string, long>("bytes=%i-")).Invoke(bytes);
                    client.DefaultRequestHeaders.Add("Range", range);
                    // For partial requests the start log also records the byte offset alongside
                    // the request id.
                    FSharpMap<string, string> partialValue = new FSharpMap<string, string>(new SizeAndRequestGuidMetaData(requestGuid, bytes, 0, null));
                    FSharpOption<FSharpMap<string, string>> partialMetaData = FSharpOption<FSharpMap<string, string>>.Some(partialValue);
                    FSharpFunc<AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, LogLevel, Unit>(logAndTrack, AddonActionStrings.DownloadStart, FSharpOption<string>.Some("get_partial"), partialMetaData, LogLevel.Info);
                }
                else
                {
                    // A full request logs get_full with the base metadata and sends no Range
                    // header.
                    FSharpFunc<AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, LogLevel, Unit>(logAndTrack, AddonActionStrings.DownloadStart, FSharpOption<string>.Some("get_full"), defaultMetaData, LogLevel.Info);
                }
                EitherBuilder eitherBuilder = Utilities.either;
                // ResponseHeadersRead lets GetAsync complete once the headers arrive, so the body
                // is still unread when writeHelper streams it later.
                FSharpAsync<HttpResponseMessage> request = FSharpAsync.AwaitTask<HttpResponseMessage>(client.GetAsync(downloaderResources.RequestUrl, HttpCompletionOption.ResponseHeadersRead));
                // RunSynchronously blocks the calling thread until the response headers have
                // arrived.
                HttpResponseMessage response = FSharpAsync.RunSynchronously<HttpResponseMessage>(request, null, null);
                // The response is passed through Utilities.Using with the either builder, so
                // HandleDownloadResponse runs within that using scope while the body is still
                // available.
                return Utilities.Using(eitherBuilder, response, new UtilitiesV1.HandleDownloadResponse(appstate, downloaderResources, logAndTrack, writeHelper, tryDeleteBaseDir, verifyFile, cachedContentLength, cachedEtag, requestGuid, defaultMetaData));
            }
        }

        /// <summary>
        /// Entry point for one attempt: given a full or partial request type, it builds the
        /// HttpClient and runs the request chain with it.
        /// </summary>
        [Serializable]
        internal sealed class StartDownloadAttempt : FSharpFunc<UtilitiesV1.REQUEST_TYPE, FSharpChoice<Unit, ChoiceOverload<Unit>>>
        {
            public IAppStateDataStoreAdapterV1 appstate;

            public ResumeDownloaderResources downloaderResources;

            public FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack;

            public FSharpTypeFunc writeHelper;

            public FSharpTypeFunc tryDeleteBaseDir;

            public FSharpTypeFunc verifyFile;

            public FSharpOption<string> cachedContentLength;

            public FSharpOption<string> cachedEtag;

            internal StartDownloadAttempt(IAppStateDataStoreAdapterV1 appstate, ResumeDownloaderResources downloaderResources, FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, FSharpOption<string> cachedContentLength, FSharpOption<string> cachedEtag)
                : base()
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

            public override FSharpChoice<Unit, ChoiceOverload<Unit>> Invoke(UtilitiesV1.REQUEST_TYPE requestType)
            {
                // A new id per attempt lets log entries and metadata from one attempt be told
                // apart from retries.
                Guid requestGuid = Guid.NewGuid();
                EitherBuilder eitherBuilder = Utilities.either;
                // When CreateWebProxyV1 returns a proxy it is wrapped in a handler and then a
                // client; when it returns None the mapped option is None too.
                FSharpOption<HttpClient> httpClient = OptionModule.Map<HttpClientHandler, HttpClient>(new HttpClientFromHandler(), OptionModule.Map<WebProxy, HttpClientHandler>(new HandlerFromProxy(), UtilitiesV1.CreateWebProxyV1(appstate)));
                // A plain HttpClient is used when no proxy client exists, and the chosen client
                // goes through Utilities.Using so the whole request chain runs within its scope.
                return Utilities.Using(eitherBuilder, OptionModule.DefaultValue<HttpClient>(new HttpClient(), httpClient), new UtilitiesV1.SendDownloadRequest(appstate, downloaderResources, logAndTrack, writeHelper, tryDeleteBaseDir, verifyFile, cachedContentLength, cachedEtag, requestType, requestGuid));
            }
        }
    }
}
