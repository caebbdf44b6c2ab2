/*
 * Runs one resumable HTTP download as a chain of function objects, each returning an F# choice
 * where Choice1Of2 carries Unit on success and Choice2Of2 carries a failure that Bind passes
 * through without running later steps. RequestTypeChooser picks a full or partial request from the
 * stored entity tag and the local file size. ClientCreator then makes an HttpClient, through a
 * proxy if one is configured, and a fresh request guid. RequestSender sets the headers, logs the
 * start and sends a GET. ResponseHandler routes the reply by status code. Each step copies the
 * shared dependencies (app state, resources, logger and helper type functions) into the next
 * step's constructor.
 */
using AddOn.Interfaces.V1;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;

namespace Addon.Common
{
    public static partial class UtilitiesV1
    {
        internal sealed partial class FullDownloadRestarter : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
        {
                /// <summary>
                /// Reached from ResponseHandler on a 200 reply. The result is Choice1Of2 only when
                /// both the directory delete and FullDownloadWriter succeed, because Bind returns
                /// the first failure unchanged.
                /// </summary>
                public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(Unit unitVar)
                {
                    // tryDeleteBaseDir is a generic F# type function, so it is specialized to Unit
                    // before it is invoked. The guid is the one ClientCreator made for this
                    // attempt, which ties the cleared directory to this request.
                    var guid = this.requestGuid;
                    // The base directory for this request is cleared before the body is written.
                    // If the delete returns a failure choice, Bind short-circuits and FullDownloadWriter never
                    // runs, so nothing is written over a directory that could not be cleared.
                    return Utilities.either.Bind<Unit, Utilities.ChoiceOverload<Unit>, Unit>(((FSharpFunc<Guid, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>)this.tryDeleteBaseDir.Specialize<Unit>()).Invoke(guid), new UtilitiesV1.FullDownloadWriter(this.appstate, this.downloaderResources, this.logAndTrack, this.writeHelper, this.verifyFile, this.requestGuid, this.defaultMetaData, this._arg6));
                }
        }

        /// <summary>
        /// ResponseHandler sends the reply to the full-body, partial-body or range-rejected path by
        /// status code. Each path is run by Utilities.either.Run, so a failure anywhere
        /// ends the chain as Choice2Of2.
        /// </summary>
        [Serializable]
        internal sealed class ResponseHandler : FSharpFunc<HttpResponseMessage, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
        {
                /// <summary>
                /// Every field below comes unchanged from RequestSender, which builds one handler
                /// per response and passes it on to the next step.
                /// </summary>
                public IAppStateDataStoreAdapterV1 appstate;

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
                /// The cached length and tag are only used on the 206 path, where they are handed
                /// to VerifyCachedEtag. The 200 and 416 paths ignore them.
                /// </summary>
                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                public FSharpOption<string> cachedContentLength;

                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                public FSharpOption<string> cachedEtag;

                /// <summary>
                /// The same guid appears in the start log's metadata and is used for the base
                /// directory, so all records for one attempt share it.
                /// </summary>
                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                public Guid requestGuid;

                /// <summary>
                /// This is the metadata map built by RequestSender, which holds the request guid.
                /// It is attached to the failure for an unexpected status and passed to every
                /// follow-on step.
                /// </summary>
                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                public FSharpOption<FSharpMap<string, string>> defaultMetaData;

                [DebuggerNonUserCode]
                internal ResponseHandler(IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, FSharpOption<string> cachedContentLength, FSharpOption<string> cachedEtag, Guid requestGuid, FSharpOption<FSharpMap<string, string>> defaultMetaData)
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

                /// <summary>
                /// The response is received and then used to pick the next step. This method does
                /// not read the body; the step it picks does.
                /// </summary>
                public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(HttpResponseMessage response)
                {
                    var builder = Utilities.either;
                    var statusCode = response.StatusCode;
                    FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> result;
                    // The status is offset by 200, so case 0 is 200 OK and case 6 is 206 Partial
                    // Content. Any other code falls to a second switch offset by 416, where 0
                    // means 416 Range Not Satisfiable. For example, 404 gives 204 in the first
                    // switch and -12 in the second, so it reaches the failure branch.
                    switch (unchecked(((int)statusCode) - 200))
                    {
                        case 0:
                            // A 200 means the server sent the whole body, which can happen even
                            // for a range request. The full-download path runs, clearing the
                            // directory and rewriting from the start.
                            result = Utilities.either.Run(new UtilitiesV1.FullDownloadRestarter(this.appstate, this.downloaderResources, this.logAndTrack, this.writeHelper, this.tryDeleteBaseDir, this.verifyFile, this.requestGuid, this.defaultMetaData, response));
                            break;
                        case 206 - 200:
                            // A 206 means the server honored the range. The cached tag and length
                            // go along so that the resumed bytes can be checked against what is
                            // stored.
                            result = Utilities.either.Run(new VerifyCachedEtag(this.appstate, this.downloaderResources, this.logAndTrack, this.writeHelper, this.tryDeleteBaseDir, this.verifyFile, this.cachedContentLength, this.cachedEtag, this.requestGuid, this.defaultMetaData, response));
                            break;
                        default:
                            switch (unchecked(((int)statusCode) - 416))
                            {
                                case 0:
                                    // A 416 means the server rejected the range offset. This path
                                    // gets the delete helper and metadata but not the writer or
                                    // verifier.
                                    result = Utilities.either.Run(new UtilitiesV1.ResetResumeStateThenContinue(this.appstate, this.downloaderResources, this.tryDeleteBaseDir, this.requestGuid, this.defaultMetaData, response));
                                    break;
                                default:
                                    // Any other status becomes an early failure under the
                                    // DownloadComplete action. Its message is the status enum name
                                    // in lower case: HttpStatusCode.NotFound gives "notfound", and
                                    // a code with no enum name such as 499 gives "499".
                                    var action = Utilities.AddonActionStrings.DownloadComplete;
                                    var failedStatus = response.StatusCode;
                                    result = FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>.NewChoice2Of2(Utilities.ChoiceOverload<Unit>.NewEarlyFailure(Utilities.ChoiceMessage.NewAction(new Tuple<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(action, FSharpOption<string>.Some(failedStatus.ToString().ToLowerInvariant()), this.defaultMetaData))));
                                    break;
                            }
                            break;
                    }
                    // Every branch ends in the same ReturnFrom call, so the handler's result is
                    // whatever the chosen path produced.
                    return builder.ReturnFrom<FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>(result);
                }
        }

        /// <summary>
        /// RequestSender prepares one HttpClient for a single GET, logs the start of the download
        /// and hands the response to ResponseHandler.
        /// </summary>
        [Serializable]
        internal sealed class RequestSender : FSharpFunc<HttpClient, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
        {
                public IAppStateDataStoreAdapterV1 appstate;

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
                public FSharpOption<string> cachedContentLength;

                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                public FSharpOption<string> cachedEtag;

                /// <summary>
                /// FULL asks for the whole resource. PARTIAL carries the byte offset to resume from
                /// in item2.
                /// </summary>
                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                public UtilitiesV1.REQUEST_TYPE requestType;

                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                public Guid requestGuid;

                [DebuggerNonUserCode]
                internal RequestSender(IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, FSharpOption<string> cachedContentLength, FSharpOption<string> cachedEtag, UtilitiesV1.REQUEST_TYPE requestType, Guid requestGuid)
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

                public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(HttpClient client)
                {
                    // This sets "Connection: close", so the server is asked not to keep the
                    // connection alive after this one response.
                    client.DefaultRequestHeaders.ConnectionClose = true;
                    // Headers are added to DefaultRequestHeaders. Each ClientCreator call supplies
                    // the client for one request, so these Add calls run once on it.
                    client.DefaultRequestHeaders.Add("User-Agent", "MelvaTo Addon");
                    // The base metadata holds the request guid. It is used in the full-request log
                    // and is always the map passed to ResponseHandler, even for partial requests.
                    var baseMetaData = new FSharpMap<string, string>(new RequestGuidMetaData(this.requestGuid, 0, null));
                    var metaData = FSharpOption<FSharpMap<string, string>>.Some(baseMetaData);
                    FSharpMap<string, string> partialMetaData;
                    // Only a PARTIAL request type adds a Range header. FULL sends a plain GET.
                    if (this.requestType is UtilitiesV1.REQUEST_TYPE.PARTIAL)
                    {
                        var partial = (UtilitiesV1.REQUEST_TYPE.PARTIAL)this.requestType;
                        var offset = partial.item2;
                        // The range is open-ended, "bytes=<offset>-", and asks for everything from
                        // the offset to the end. For example, an offset of 1048576 gives
                        // "bytes=1048576-". The offset comes from the PARTIAL request type built
                        // in DetermineRequestType, which is given the local file size.
                        var range = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<long, string>>(new PrintfFormat<FSharpFunc<long, string>, Unit, string, string, long>("bytes=%i-")).Invoke(offset);
                        client.DefaultRequestHeaders.Add("Range", range);
                        // The partial metadata adds the resume offset beside the guid. It is only
                        // used for the start log below, not passed on.
                        partialMetaData = new FSharpMap<string, string>(new SizeAndRequestGuidMetaData(this.requestGuid, offset, 0, null));
                        // The start is logged at Info as "get_partial", with the offset in its
                        // metadata, before the request is sent.
                        FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Unit>(logAndTrack, Utilities.AddonActionStrings.DownloadStart, FSharpOption<string>.Some("get_partial"), FSharpOption<FSharpMap<string, string>>.Some(partialMetaData), Utilities.LogLevel.Info);
                    }
                    else
                    {
                        // A full request logs "get_full" with only the guid metadata.
                        FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Unit>(logAndTrack, Utilities.AddonActionStrings.DownloadStart, FSharpOption<string>.Some("get_full"), metaData, Utilities.LogLevel.Info);
                    }
                    var builder = Utilities.either;
                    // ResponseHeadersRead lets GetAsync finish once the headers arrive, so the
                    // body is not buffered first. The handlers later read the body from the
                    // response.
                    var responseAsync = FSharpAsync.AwaitTask<HttpResponseMessage>(client.GetAsync(this.downloaderResources.RequestUrl, HttpCompletionOption.ResponseHeadersRead));
                    // RunSynchronously blocks the calling thread until the headers arrive. An
                    // exception from the send is thrown rather than turned into a Choice2Of2.
                    return Utilities.Using(builder, FSharpAsync.RunSynchronously<HttpResponseMessage>(responseAsync, null, null), new UtilitiesV1.ResponseHandler(this.appstate, this.downloaderResources, this.logAndTrack, this.writeHelper, this.tryDeleteBaseDir, this.verifyFile, this.cachedContentLength, this.cachedEtag, this.requestGuid, metaData));
                }
        }

        /// <summary>
        /// ClientCreator turns the chosen request type into a configured HttpClient and a new
        /// request guid, then runs RequestSender.
        /// </summary>
        [Serializable]
        internal sealed class ClientCreator : FSharpFunc<UtilitiesV1.REQUEST_TYPE, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
        {
                public IAppStateDataStoreAdapterV1 appstate;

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
                public FSharpOption<string> cachedContentLength;

                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                public FSharpOption<string> cachedEtag;

                [DebuggerNonUserCode]
                internal ClientCreator(IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, FSharpOption<string> cachedContentLength, FSharpOption<string> cachedEtag)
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

                public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(UtilitiesV1.REQUEST_TYPE requestType)
                {
                    // A new guid is made on each call, so every download attempt gets its own guid
                    // for log metadata and for the base directory.
                    var requestGuid = Guid.NewGuid();
                    var builder = Utilities.either;
                    // CreateWebProxyV1 returns an option. When it is Some, it is mapped to a
                    // handler and then to a client. When it is None, proxyClient stays None.
                    var proxyClient = OptionModule.Map<HttpClientHandler, HttpClient>(new HttpClientFromHandler(), OptionModule.Map<WebProxy, HttpClientHandler>(new HandlerFromProxy(), UtilitiesV1.CreateWebProxyV1(this.appstate)));
                    // DefaultValue picks the proxy client when there is one. Otherwise it uses a
                    // plain HttpClient with default settings.
                    return Utilities.Using(builder, OptionModule.DefaultValue<HttpClient>(new HttpClient(), proxyClient), new UtilitiesV1.RequestSender(this.appstate, this.downloaderResources, this.logAndTrack, this.writeHelper, this.tryDeleteBaseDir, this.verifyFile, this.cachedContentLength, this.cachedEtag, requestType, requestGuid));
                }
        }

        /// <summary>
        /// RequestTypeChooser chooses between a resumed and a full download from the stored entity tag and the
        /// local file size, then starts the request.
        /// </summary>
        [Serializable]
        internal sealed class RequestTypeChooser : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
        {
                public IAppStateDataStoreAdapterV1 appstate;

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
                /// requestHeader is only passed to DetermineRequestType, which uses it when
                /// deciding whether a resume is possible.
                /// </summary>
                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                public FSharpTypeFunc requestHeader;

                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                public FSharpOption<string> cachedContentLength;

                /// <summary>
                /// This is the local file size as an F# option, where None is null. None forces a
                /// full download.
                /// </summary>
                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                public FSharpOption<long> fileSizeOption;

                [DebuggerNonUserCode]
                internal RequestTypeChooser(IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, FSharpTypeFunc requestHeader, FSharpOption<string> cachedContentLength, FSharpOption<long> fileSizeOption)
                    : base()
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

                public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(Unit unitVar)
                {
                    // The entity tag is read from app state under the key in
                    // downloaderResources.EtagKey. A null result is the F# None case, and that means
                    // no tag was stored.
                    var cachedEtag = this.appstate.RequestEntry(this.downloaderResources.EtagKey);
                    var builder = Utilities.either;
                    FSharpChoice<UtilitiesV1.REQUEST_TYPE, Utilities.ChoiceOverload<Unit>> requestType;
                    // A resume is only considered when a tag is stored and the local file size is
                    // known. If either is missing, the download starts over with a full request.
                    if (null != cachedEtag && null != this.fileSizeOption)
                    {
                        var fileSize = this.fileSizeOption.Value;
                        var etag = cachedEtag.Value;
                        // DetermineRequestType decides between a partial and a full request from the file size and
                        // the tag. It can also return a failure, which Bind below passes through
                        // without creating a client.
                        requestType = Utilities.either.Run(new DetermineRequestType(this.appstate, this.downloaderResources, this.logAndTrack, this.requestHeader, fileSize, etag));
                    }
                    else
                    {
                        // A FULL request is wrapped as a success, so Bind below creates the client
                        // the same way as for a computed request type.
                        requestType = FSharpChoice<UtilitiesV1.REQUEST_TYPE, Utilities.ChoiceOverload<Unit>>.NewChoice1Of2(UtilitiesV1.REQUEST_TYPE.FULL);
                    }
                    // ClientCreator only runs if the request type is Choice1Of2. The cached tag
                    // goes along as an option and may be None on the full path.
                    return builder.Bind<UtilitiesV1.REQUEST_TYPE, Utilities.ChoiceOverload<Unit>, Unit>(requestType, new UtilitiesV1.ClientCreator(this.appstate, this.downloaderResources, this.logAndTrack, this.writeHelper, this.tryDeleteBaseDir, this.verifyFile, this.cachedContentLength, cachedEtag));
                }
        }
    }
}
