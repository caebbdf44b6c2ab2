/*
 * Runs one step of a resumable HTTP download as a chain of F# function objects, each returning an
 * either-style choice. ChooseRequestType reads the stored entry under EtagKey and the known file
 * size to pick a request type. It then binds that choice into CreateClient, which makes a fresh
 * request Guid and an HttpClient. SendRequest sets the headers, adding a Range header for PARTIAL
 * requests, logs DownloadStart and fetches the response headers synchronously. HandleResponse then
 * routes on the status code. The same captured values (app state, resources, logger, the three
 * type functions and cached values) pass unchanged from step to step. A Choice2Of2 produced early
 * stops the later steps.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using FSharpx;
using static FSharpx.Choice;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Addon.Common;
using static Addon.Common.Utilities;
using AddOn.Interfaces.V1;

namespace Addon.Common
{
    public static partial class UtilitiesV3
    {
        #region #general
        internal sealed partial class ProcessDownloadResponseClosure : FSharpFunc<Unit, FSharpChoice<Unit, ChoiceOverload<Unit>>>
        {
            /// <summary>
            /// Takes no input. Everything it reads was captured when HandleResponse built it for a
            /// 200 response.
            /// </summary>
            public override FSharpChoice<Unit, ChoiceOverload<Unit>> Invoke(Unit unitVar)
            {
                // A 200 carries the whole body, so tryDeleteBaseDir runs for requestGuid before
                // RetrieveProcessFilesClosure. Bind stops on a Choice2Of2, so if the delete fails, it never runs and that
                // failure is returned.
                Guid a = requestGuid;
                return Utilities.either.Bind<Unit, ChoiceOverload<Unit>, Unit>(((FSharpFunc<Guid, FSharpChoice<Unit, ChoiceOverload<Unit>>>)tryDeleteBaseDir.Specialize<Unit>()).Invoke(a), new UtilitiesV3.RetrieveProcessFilesClosure(appstate, downloaderResources, logAndTrack, writeHelper, verifyFile, requestGuid, defaultMetaData, response));
            }
        }

        /// <summary>
        /// Turns an HTTP response into the chain's either result, using the values SendRequest
        /// captured when it built this object.
        /// </summary>
        [Serializable]
        internal sealed class HandleResponse : FSharpFunc<HttpResponseMessage, FSharpChoice<Unit, ChoiceOverload<Unit>>>
        {
            public IAppStateDataStoreAdapterV1 appstate;
            public ResumeDownloaderResources downloaderResources;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpTypeFunc writeHelper;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpTypeFunc tryDeleteBaseDir;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpTypeFunc verifyFile;
            /// <summary>
            /// Used only on a 206, where it goes to CachedEtagCheck.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<string> cachedContentLength;
            /// <summary>
            /// In this chain this holds the entry ChooseRequestType read under EtagKey, passed down
            /// through CreateClient and SendRequest. Like cachedContentLength, it is used only on a
            /// 206.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<string> cachedEtag;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Guid requestGuid;
            /// <summary>
            /// The single-entry map SendRequest built from requestGuid. It is passed to every
            /// branch and attached to the failure for an unexpected status.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<FSharpMap<string, string>> defaultMetaData;

            internal HandleResponse(IAppStateDataStoreAdapterV1 appstate, ResumeDownloaderResources downloaderResources, FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, FSharpOption<string> cachedContentLength, FSharpOption<string> cachedEtag, Guid requestGuid, FSharpOption<FSharpMap<string, string>> defaultMetaData)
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

            public override FSharpChoice<Unit, ChoiceOverload<Unit>> Invoke(HttpResponseMessage _arg6)
            {
                EitherBuilder c = Utilities.either;
                // Only the numeric status decides the branch. Headers and body are left to the
                // chosen closure to read.
                HttpStatusCode a = _arg6.StatusCode;
                FSharpChoice<Unit, ChoiceOverload<Unit>> f;
                // Each nested switch subtracts one status value and takes case 0 only on an exact
                // match. So 200 goes to ProcessDownloadResponseClosure, 206 to UtilitiesV4.CachedEtagCheck, 416 to CacheDownloadClosure, and any other status falls to
                // the innermost default.
                switch ((int)a - (int)HttpStatusCode.OK)
                {
                    default:
                        switch ((int)a - (int)HttpStatusCode.PartialContent)
                        {
                            default:
                                switch ((int)a - (int)HttpStatusCode.RequestedRangeNotSatisfiable)
                                {
                                    default:
                                        // For any status other than 200, 206 or 416, the result is
                                        // an early failure tagged DownloadComplete, carrying the
                                        // lower-cased enum name. For example, 404 gives "notfound"
                                        // and 500 gives "internalservererror". A code with no enum
                                        // name, such as 599, gives its digits, "599".
                                        var e = Utilities.AddonActionStrings.DownloadComplete;
                                        HttpStatusCode b = _arg6.StatusCode;
                                        f = FSharpChoice<Unit, ChoiceOverload<Unit>>.NewChoice2Of2(
                                                ChoiceOverload<Unit>.NewEarlyFailure(
                                                    ChoiceMessage.NewAction(
                                                        new Tuple<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(
                                                                                                                                                                                            e,
                                                                                                                                                                                            FSharpOption<string>.Some(b.ToString().ToLowerInvariant()),
                                                                                                                                                                                            defaultMetaData))));
                                        break;
                                    case 0:
                                        // 416 means the requested range start lies at or beyond
                                        // the end of the server's resource. CacheDownloadClosure is given
                                        // tryDeleteBaseDir but not writeHelper or verifyFile.
                                        f = Utilities.either.Run(new UtilitiesV3.CacheDownloadClosure(appstate, downloaderResources, tryDeleteBaseDir, requestGuid, defaultMetaData, _arg6));
                                        break;
                                }
                            break;
                            case 0:
                                // This is the only branch that receives cachedContentLength and
                                // cachedEtag, and the only one other than the 200 branch that gets
                                // writeHelper and verifyFile as well.
                                f = Utilities.either.Run(new UtilitiesV4.CachedEtagCheck(appstate, downloaderResources, logAndTrack, writeHelper, tryDeleteBaseDir, verifyFile, cachedContentLength, cachedEtag, requestGuid, defaultMetaData, _arg6));
                                break;
                        }
                    break;
                    case 0:
                        f = Utilities.either.Run(new UtilitiesV3.ProcessDownloadResponseClosure(appstate, downloaderResources, logAndTrack, writeHelper, tryDeleteBaseDir, verifyFile, requestGuid, defaultMetaData, _arg6));
                        break;
                }
                // ReturnFrom hands the chosen branch's choice back as this step's result, so
                // success and failure both pass through unchanged.
                return c.ReturnFrom<FSharpChoice<Unit, ChoiceOverload<Unit>>>(f);
            }
        }

        /// <summary>
        /// Configures the HttpClient it is given, sends one GET to downloaderResources.RequestUrl
        /// and hands the response to HandleResponse.
        /// </summary>
        [Serializable]
        internal sealed class SendRequest : FSharpFunc<HttpClient, FSharpChoice<Unit, ChoiceOverload<Unit>>>
        {
            public IAppStateDataStoreAdapterV1 appstate;
            public ResumeDownloaderResources downloaderResources;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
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
            /// The request type chosen by ChooseRequestType, either FULL or PARTIAL. For PARTIAL it
            /// carries the byte offset in item2.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public UtilitiesV1.REQUEST_TYPE _arg4;
            /// <summary>
            /// The Guid CreateClient made for this call. It goes into every metadata map built
            /// here.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Guid requestGuid;

            internal SendRequest(IAppStateDataStoreAdapterV1 appstate, ResumeDownloaderResources downloaderResources, FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, FSharpOption<string> cachedContentLength, FSharpOption<string> cachedEtag, UtilitiesV1.REQUEST_TYPE _arg4, Guid requestGuid)
            {
                this.appstate = appstate;
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
                this.writeHelper = writeHelper;
                this.tryDeleteBaseDir = tryDeleteBaseDir;
                this.verifyFile = verifyFile;
                this.cachedContentLength = cachedContentLength;
                this.cachedEtag = cachedEtag;
                this._arg4 = _arg4;
                this.requestGuid = requestGuid;
            }

            public override FSharpChoice<Unit, ChoiceOverload<Unit>> Invoke(HttpClient _arg5)
            {
                // Setting ConnectionClose asks the server to close the connection after this
                // response. These headers are set on DefaultRequestHeaders, so they apply to every
                // request this client sends.
                _arg5.DefaultRequestHeaders.ConnectionClose = true;
                _arg5.DefaultRequestHeaders.Add("User-Agent", "MelvaTo Addon");
                // b wraps this requestGuid-only map. It is used for the get_full log and is always
                // the defaultMetaData given to HandleResponse, even when the request is partial.
                FSharpMap<string, string> a = new FSharpMap<string, string>((IEnumerable<Tuple<string, string>>)new UtilitiesV3.RequestGuidMetaDataSequence(requestGuid, 0, null));
                FSharpOption<FSharpMap<string, string>> b = FSharpOption<FSharpMap<string, string>>.Some(a);
                UtilitiesV1.REQUEST_TYPE.PARTIAL c;
                long e;
                string f;
                FSharpMap<string, string> m;
                // PARTIAL is a union case subclass of REQUEST_TYPE, so a type test both checks the
                // case and gives access to item2.
                if ((object)_arg4 is UtilitiesV1.REQUEST_TYPE.PARTIAL)
                {
                    c = (UtilitiesV1.REQUEST_TYPE.PARTIAL)(object)_arg4;
                    e = c.item2;
                    // Builds an open-ended range starting at the offset. For example, item2 =
                    // 1048576 gives "bytes=1048576-", which asks for everything from that byte to
                    // the end. A 206 reply then goes to CachedEtagCheck, and a 416 goes to
                    // CacheDownloadClosure.
                    f = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<long, string>>(new PrintfFormat<FSharpFunc<long, string>, Unit, string, string>("bytes=%i-")).Invoke(e);
                    _arg5.DefaultRequestHeaders.Add("Range", f);
                    // The partial log uses DefaultMetaDataSequence with the offset, so only the
                    // DownloadStart log records where the resume began.
                    m = new FSharpMap<string, string>((IEnumerable<Tuple<string, string>>)new UtilitiesV3.DefaultMetaDataSequence(requestGuid, e, 0, null));
                    FSharpFunc<AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Unit>(logAndTrack, Utilities.AddonActionStrings.DownloadStart, FSharpOption<string>.Some("get_partial"), FSharpOption<FSharpMap<string, string>>.Some(m), Utilities.LogLevel.Info);
                }
                else
                {
                    // A FULL request sends no Range header, so the server is expected to answer
                    // 200 with the whole body.
                    FSharpFunc<AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Unit>(logAndTrack, Utilities.AddonActionStrings.DownloadStart, FSharpOption<string>.Some("get_full"), b, Utilities.LogLevel.Info);
                }
                EitherBuilder r = Utilities.either;
                // ResponseHeadersRead lets GetAsync complete once the headers arrive. The body is
                // then read later by whichever closure HandleResponse picks.
                FSharpAsync<HttpResponseMessage> p = FSharpAsync.AwaitTask<HttpResponseMessage>(_arg5.GetAsync(downloaderResources.RequestUrl, HttpCompletionOption.ResponseHeadersRead));
                FSharpFunc<HttpResponseMessage, FSharpChoice<Unit, ChoiceOverload<Unit>>> q = new UtilitiesV3.HandleResponse(appstate, downloaderResources, logAndTrack, writeHelper, tryDeleteBaseDir, verifyFile, cachedContentLength, cachedEtag, requestGuid, b);
                // RunSynchronously blocks the calling thread until the headers arrive. An
                // exception from GetAsync surfaces here rather than as a Choice2Of2.
                return Utilities.Using<HttpResponseMessage, FSharpChoice<Unit, ChoiceOverload<Unit>>>(r, FSharpAsync.RunSynchronously<HttpResponseMessage>(p, null, null), q);
            }
        }

        /// <summary>
        /// Takes the chosen request type, builds an HttpClient for it and runs SendRequest with
        /// that client.
        /// </summary>
        [Serializable]
        internal sealed class CreateClient : FSharpFunc<UtilitiesV1.REQUEST_TYPE, FSharpChoice<Unit, ChoiceOverload<Unit>>>
        {
            public IAppStateDataStoreAdapterV1 appstate;
            public ResumeDownloaderResources downloaderResources;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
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

            internal CreateClient(IAppStateDataStoreAdapterV1 appstate, ResumeDownloaderResources downloaderResources, FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, FSharpOption<string> cachedContentLength, FSharpOption<string> cachedEtag)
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

            public override FSharpChoice<Unit, ChoiceOverload<Unit>> Invoke(UtilitiesV1.REQUEST_TYPE _arg4)
            {
                // A new Guid is made on every call. It goes into the log maps and later to
                // tryDeleteBaseDir through ProcessDownloadResponseClosure.
                Guid a = Guid.NewGuid();
                // The proxy comes from appstate. When it is Some, it is mapped first to a handler
                // and then to a client. When it is None, both maps give None and DefaultValue
                // supplies a plain new HttpClient().
                FSharpOption<WebProxy> b = UtilitiesV1.CreateWebProxyV1(appstate);
                FSharpOption<HttpClientHandler> h = Microsoft.FSharp.Core.OptionModule.Map<WebProxy, HttpClientHandler>(new UtilitiesV3.CreateHandlerClosure(), b);
                FSharpOption<HttpClient> g = Microsoft.FSharp.Core.OptionModule.Map<HttpClientHandler, HttpClient>(new UtilitiesV3.CreateClientClosure(), h);
                // SendRequest receives the request type and the new Guid a. From there the Guid
                // reaches the metadata maps and, on a 200, tryDeleteBaseDir.
                return Utilities.Using<HttpClient, FSharpChoice<Unit, ChoiceOverload<Unit>>>(Utilities.either, Microsoft.FSharp.Core.OptionModule.DefaultValue<HttpClient>(new HttpClient(), g), new UtilitiesV3.SendRequest(appstate, downloaderResources, logAndTrack, writeHelper, tryDeleteBaseDir, verifyFile, cachedContentLength, cachedEtag, _arg4, a));
            }
        }

        /// <summary>
        /// Entry point of this chain. Decides between a full download and a cached or resumed
        /// request, then continues into CreateClient.
        /// </summary>
        [Serializable]
        internal sealed class ChooseRequestType : FSharpFunc<Unit, FSharpChoice<Unit, ChoiceOverload<Unit>>>
        {
            public IAppStateDataStoreAdapterV1 appstate;
            public ResumeDownloaderResources downloaderResources;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpTypeFunc writeHelper;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpTypeFunc tryDeleteBaseDir;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpTypeFunc verifyFile;
            /// <summary>
            /// Used only when building PrepareCacheRequestClosure. It is not passed further down
            /// the chain.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpTypeFunc requestHeader;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<string> cachedContentLength;
            /// <summary>
            /// The known size used for a resume. When it is None, a full request is forced even if
            /// an entry is stored.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<long> fileSizeOption;

            internal ChooseRequestType(IAppStateDataStoreAdapterV1 appstate, ResumeDownloaderResources downloaderResources, FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, FSharpTypeFunc requestHeader, FSharpOption<string> cachedContentLength, FSharpOption<long> fileSizeOption)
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

            public override FSharpChoice<Unit, ChoiceOverload<Unit>> Invoke(Unit _arg2)
            {
                // F# represents None as null, so the null checks below test for Some. The value
                // read here is also what later becomes cachedEtag.
                FSharpOption<string> a = appstate.RequestEntry(downloaderResources.EtagKey);
                EitherBuilder m = Utilities.either;
                FSharpChoice<UtilitiesV1.REQUEST_TYPE, ChoiceOverload<Unit>> f;

                // There are three cases. With no stored entry, the request is FULL. With an entry
                // but no known size, it is also FULL. Only with both does
                // PrepareCacheRequestClosure decide the request type.
                if (a != null)
                {
                    if (fileSizeOption != null)
                    {
                        long e = fileSizeOption.Value;
                        string strUrl = a.Value;
                        // PrepareCacheRequestClosure receives the known size and the stored entry. Its result is bound
                        // into CreateClient the same way FULL is.
                        f = Utilities.either.Run(new UtilitiesV3.PrepareCacheRequestClosure(appstate, downloaderResources, logAndTrack, requestHeader, e, strUrl));
                    }
                    else
                    {
                        // Without a size there is no offset to resume from, so the stored entry
                        // alone does not lead to a partial request.
                        f = FSharpChoice<UtilitiesV1.REQUEST_TYPE, ChoiceOverload<Unit>>.NewChoice1Of2(UtilitiesV1.REQUEST_TYPE.FULL);
                    }
                }
                else
                {
                    f = FSharpChoice<UtilitiesV1.REQUEST_TYPE, ChoiceOverload<Unit>>.NewChoice1Of2(UtilitiesV1.REQUEST_TYPE.FULL);
                }

                // Bind runs CreateClient only when f is Choice1Of2. The stored entry a fills
                // CreateClient's cachedEtag slot, so the value read here is what a 206 later
                // checks against.
                return m.Bind<UtilitiesV1.REQUEST_TYPE, ChoiceOverload<Unit>, Unit>(f, new UtilitiesV3.CreateClient(appstate, downloaderResources, logAndTrack, writeHelper, tryDeleteBaseDir, verifyFile, cachedContentLength, a));
            }
        }
        #endregion
    }
}
