/*
 * Plans and runs one resumable download over HTTP. ConditionalDownloadMultiPartStep compares the
 * file size on disk with the content length and ETag kept in app state to choose NO_REQUEST,
 * PARTIAL or FULL. For a real request it checks DownloadAllowedV1, then binds to
 * DownloadRequestStep, which either succeeds at once or runs SendConditionalGetStep to send the
 * GET and pass the response to a step chosen by status code. Every step returns an FSharpChoice
 * through the FSharpx either builder: Choice1Of2 continues the chain, and Choice2Of2 carries a
 * ChoiceMessage that stops it. The remaining closures format metadata maps, split string formats
 * into curried stages, and send tracking events once the adapters have been fetched from
 * ParameterStateV1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using AddOn.Interfaces.V1;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using static Microsoft.FSharp.Core.ExtraTopLevelOperators;

namespace Addon.Common
{
    public static partial class UtilitiesV1
    {
        internal sealed partial class SendConditionalGetStep :
            FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceMessage>>
        {
            /// <summary>
            /// Stores the collaborators and the request plan; Invoke only reads these fields and
            /// never changes them.
            /// </summary>
            [DebuggerNonUserCode]
            internal SendConditionalGetStep(IDownloadResumeHelper mDownLoaderHelper,
                IAppStateDataStoreAdapterV1 appstate,
                Utilities.ResumeDownloaderResources downloaderResources,
                FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>,
                        FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>
                    >
                    logAndTrack, FSharpOption<long> expectedFileSize, REQUEST_TYPE requestType)
            {
                this.mDownLoaderHelper = mDownLoaderHelper;
                this.appstate = appstate;
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
                this.expectedFileSize = expectedFileSize;
                this.requestType = requestType;
            }

            /// <summary>
            /// The HTTP request step: a GET (with Range "bytes=N-" and If-Range the stored ETag for a PARTIAL request)
            /// through the helper, then 200 clears the folder and writes the whole body, 206
            /// appends and verifies against the stored size, 416 clears the resume state and
            /// fails, and any other status fails with the status name.
            /// </summary>
            public override FSharpChoice<Unit, Utilities.ChoiceMessage> Invoke(Unit unitVar)
            {
                // One GUID per call tags every log event of this attempt, including those raised
                // by the status-specific steps, so the events of one request can be correlated.
                Guid requestGuid = Guid.NewGuid();
                // Base metadata carrying only the request GUID; the full-download log and all four
                // follow-up steps receive this same map.
                FSharpOption<FSharpMap<string, string>> metaData = FSharpOption<FSharpMap<string, string>>.Some(new FSharpMap<string, string>(new RequestGuidMetaDataSequence(requestGuid, 0, null)));
                // A proxied client is built only when CreateWebProxyV1 yields a proxy: the option
                // is mapped proxy to handler to client and stays None when there is no proxy.
                FSharpOption<System.Net.Http.HttpClient> proxyClient = OptionModule.Map<System.Net.Http.HttpClientHandler, System.Net.Http.HttpClient>(new HttpClientFromHandler(), OptionModule.Map<System.Net.WebProxy, System.Net.Http.HttpClientHandler>(new HandlerFromProxy(), CreateWebProxyV1(appstate)));
                // Without a proxy a plain HttpClient is used; either way the client goes into the
                // outer Using below.
                System.Net.Http.HttpClient client = OptionModule.DefaultValue<System.Net.Http.HttpClient>(new System.Net.Http.HttpClient(), proxyClient);
                // The client serves a single request and is then disposed, so the connection is
                // not kept alive.
                client.DefaultRequestHeaders.ConnectionClose = true;
                client.DefaultRequestHeaders.Add("User-Agent", "MelvaTo Addon");
                // Only a PARTIAL plan adds resume headers; item1 is the stored ETag and item2 the
                // byte count already on disk.
                if (requestType is REQUEST_TYPE.PARTIAL partial)
                {
                    // Open-ended range starting at the first missing byte: with 1048576 bytes on
                    // disk the header is "bytes=1048576-".
                    client.DefaultRequestHeaders.Add("Range", PrintFormatToString<FSharpFunc<long, string>>(new PrintfFormat<FSharpFunc<long, string>, Unit, string, string, long>("bytes=%i-")).Invoke(partial.item2));
                    // Under HTTP rules the server sends the range only while the ETag still
                    // matches; otherwise it answers 200 with the whole body, which the OK branch
                    // handles.
                    client.DefaultRequestHeaders.Add("If-Range", partial.item1);
                    // The partial start is logged with metadata that also carries the resume
                    // offset, so the offset can be traced with the GUID.
                    FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Unit>(logAndTrack, Utilities.AddonActionStrings.DownloadStart, FSharpOption<string>.Some("get_partial"), FSharpOption<FSharpMap<string, string>>.Some(new FSharpMap<string, string>(new SizeMetaDataSequence(requestGuid, partial.item2, 0, null))), Utilities.LogLevel.Info);
                }
                else
                {
                    // Any other plan is logged as a full download; DownloadRequestStep never
                    // builds this step for NO_REQUEST.
                    FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Unit>(logAndTrack, Utilities.AddonActionStrings.DownloadStart, FSharpOption<string>.Some("get_full"), metaData, Utilities.LogLevel.Info);
                }
                // The chosen step runs inside both Using scopes, so it reads the response while
                // the response and the client are still open.
                return Utilities.Using(Utilities.either, client, FSharpFunc<System.Net.Http.HttpClient, FSharpChoice<Unit, Utilities.ChoiceMessage>>.FromConverter(c =>
                    Utilities.Using(Utilities.either, mDownLoaderHelper.MakeConditionalGetRequest(downloaderResources.RequestUrl, c), FSharpFunc<System.Net.Http.HttpResponseMessage, FSharpChoice<Unit, Utilities.ChoiceMessage>>.FromConverter(response =>
                    {
                        FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceMessage>> step;
                        // Only the status code picks the step; each step gets the response itself
                        // to read from.
                        switch (response.StatusCode)
                        {
                            case System.Net.HttpStatusCode.OK:
                                step = new DeleteThenWrite(mDownLoaderHelper, appstate, downloaderResources, logAndTrack, requestGuid, metaData, response);
                                break;
                            case System.Net.HttpStatusCode.PartialContent:
                                // 206 is the resume case; expectedFileSize is the content length
                                // parsed from app state, or None when none was stored.
                                step = new WriteResponseStep(mDownLoaderHelper, downloaderResources, logAndTrack, expectedFileSize, requestGuid, metaData, response);
                                break;
                            // Under HTTP rules 416 means the requested offset lies outside the
                            // resource. This happens, for example, when the bytes on disk already
                            // reach or pass the end of the server copy.
                            case System.Net.HttpStatusCode.RequestedRangeNotSatisfiable:
                                step = new ResetDownloadStep(mDownLoaderHelper, appstate, downloaderResources, logAndTrack, requestGuid, metaData, response);
                                break;
                            default:
                                // Every other status, redirects and server errors included, ends
                                // in a step that needs only the metadata and the response.
                                step = new FailWithStatusStep(metaData, response);
                                break;
                        }
                        // Runs the chosen step through the either builder, so its Choice becomes
                        // the result of this request.
                        return Utilities.either.Run(step);
                    }))));
            }
        }

        /// <summary>
        /// Gate between planning and the network: it skips the request when the plan says nothing
        /// is needed and otherwise starts it.
        /// </summary>
        [Serializable]
        internal sealed class DownloadRequestStep :
            FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceMessage>>
        {
            /// <summary>
            /// These collaborators are only passed on to SendConditionalGetStep; this class does
            /// not call them itself.
            /// </summary>
            public IDownloadResumeHelper mDownLoaderHelper;
            public IAppStateDataStoreAdapterV1 appstate;
            public Utilities.ResumeDownloaderResources downloaderResources;

            public
                FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>,
                    FSharpFunc<FSharpOption<FSharpMap<string, string>>,
                        FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;

            /// <summary>
            /// Content length recorded from an earlier response, later used to check a resumed
            /// download.
            /// </summary>
            public FSharpOption<long> expectedFileSize;
            /// <summary>
            /// Plan chosen by ConditionalDownloadMultiPartStep: NO_REQUEST, PARTIAL or FULL.
            /// </summary>
            public REQUEST_TYPE requestType;
            
            /// <summary>
            /// Stores the plan and collaborators unchanged; nothing is validated here.
            /// </summary>
            [DebuggerNonUserCode]
            internal DownloadRequestStep(IDownloadResumeHelper mDownLoaderHelper,
                IAppStateDataStoreAdapterV1 appstate,
                Utilities.ResumeDownloaderResources downloaderResources,
                FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>,
                        FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>
                    >
                    logAndTrack, FSharpOption<long> expectedFileSize, REQUEST_TYPE requestType)
            {
                this.mDownLoaderHelper = mDownLoaderHelper;
                this.appstate = appstate;
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
                this.expectedFileSize = expectedFileSize;
                this.requestType = requestType;
            }

            public override FSharpChoice<Unit, Utilities.ChoiceMessage> Invoke(Unit unitValue)
            {
                FSharpx.Choice.EitherBuilder builder = Utilities.either;
                FSharpChoice<Unit, Utilities.ChoiceMessage> result;
                // Nothing to fetch: success with the unit value (null in .NET), so the caller's
                // chain continues.
                if (requestType is REQUEST_TYPE._NO_REQUEST)
                {
                    result = FSharpChoice<Unit, Utilities.ChoiceMessage>.NewChoice1Of2(null);
                }
                else
                {
                    // A new SendConditionalGetStep per call gives each attempt its own GUID and
                    // HttpClient.
                    FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceMessage>>
                        download = new SendConditionalGetStep(mDownLoaderHelper, appstate, downloaderResources,
                            logAndTrack, expectedFileSize, requestType);
                    result = download.Invoke(null);
                }

                // ReturnFrom hands the result back unchanged, so a failure from the request
                // propagates as Choice2Of2.
                return builder
                    .ReturnFrom<FSharpChoice<Unit, Utilities.ChoiceMessage>>(result);
            }
        }

        /// <summary>
        /// Entry step of the resume flow; T is the addon type and is only passed through to
        /// logFunction.
        /// </summary>
        [Serializable]
        internal sealed class ConditionalDownloadMultiPartStep<T> :
            FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceMessage>>
        {
            public T addon;
            public IDownloadResumeHelper mDownLoaderHelper;
            public IAppStateDataStoreAdapterV1 appstate;
            public Utilities.ResumeDownloaderResources downloaderResources;

            /// <summary>
            /// Curried logger taking the addon, a level and a message.
            /// </summary>
            public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>>
                logFunction;

            public
                FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>,
                    FSharpFunc<FSharpOption<FSharpMap<string, string>>,
                        FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
            
            [DebuggerNonUserCode]
            internal ConditionalDownloadMultiPartStep(T addon, IDownloadResumeHelper mDownLoaderHelper,
                IAppStateDataStoreAdapterV1 appstate,
                Utilities.ResumeDownloaderResources downloaderResources,
                FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>>
                    logFunction,
                FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>,
                        FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>
                    >
                        logAndTrack)
            {
                this.addon = addon;
                this.mDownLoaderHelper = mDownLoaderHelper;
                this.appstate = appstate;
                this.downloaderResources = downloaderResources;
                this.logFunction = logFunction;
                this.logAndTrack = logAndTrack;
            }

            public override
                FSharpChoice<Unit, Utilities.ChoiceMessage>
                Invoke(Unit unitValue)
            {
                // Records the request URL before any disk or state lookup.
                FSharpFunc<T, Utilities.LogLevel>.InvokeFast<string, Unit>(logFunction, addon, Utilities.LogLevel.Info,
                    PrintFormatToString<FSharpFunc<string, string>>(
                        (
                        PrintfFormat<FSharpFunc<string, string>, Unit, string,
                            string>)new
                        PrintfFormat<FSharpFunc<string, string>, Unit, string,
                            string, string>(
                            "ConditionalDownloadWithResume called with url: %s"))
                        .Invoke(downloaderResources.RequestUrl.ToString()));
                // Length of what is already at DestPath, or None. F# represents None as null,
                // which the checks below test.
                FSharpOption<long>
                    sizeOnDisk = mDownLoaderHelper.GetFileSize(downloaderResources.DestPath);
                // Content length saved by an earlier download, parsed from its stored string; None
                // when app state has no entry.
                FSharpOption<long>
                    storedSize = OptionModule.Map<string, long>(
                        (FSharpFunc<string, long>)(new ParseContentLength()),
                        appstate.RequestEntry(downloaderResources.ContentLengthKey));
                // ETag saved with that content length; a range request can only be made
                // conditional when it is present.
                FSharpOption<string>
                    partialEntry = appstate.RequestEntry(downloaderResources.EtagKey);
                REQUEST_TYPE nextRequest;
                // Complete file: the disk size equals the stored length, e.g. 1000 bytes on disk
                // and 1000 stored, so nothing is downloaded and a verification event is logged.
                if (sizeOnDisk != null && storedSize != null && storedSize.Value == sizeOnDisk.Value)
                {
                    FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>
                        .InvokeFast<FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Unit>(
                            logAndTrack, Utilities.AddonActionStrings.Verification,
                            FSharpOption<string>.Some("file_on_disk"), null,
                            Utilities.LogLevel.Info);
                    nextRequest = REQUEST_TYPE.NO_REQUEST;
                }
                else if (sizeOnDisk != null && partialEntry != null)
                {
                    // Resume: some bytes exist and an ETag is known, e.g. 500 bytes on disk gives
                    // PARTIAL(etag, 500), sent as Range bytes=500-. This branch is also taken when
                    // the disk size differs from the stored length in either direction, or when no
                    // length was stored.
                    nextRequest = REQUEST_TYPE.NewPARTIAL(partialEntry.Value, sizeOnDisk.Value);
                }
                else
                {
                    // No file on disk, or a file with no stored ETag: download from the start.
                    nextRequest = REQUEST_TYPE.FULL;
                }

                FSharpx.Choice.EitherBuilder
                    builder = Utilities.either;
                FSharpChoice<Unit, Utilities.ChoiceMessage> allowed;
                // A complete file needs no permission check; only a real request consults
                // DownloadAllowedV1.
                if (nextRequest is REQUEST_TYPE._NO_REQUEST)
                {
                    allowed = FSharpChoice<Unit, Utilities.ChoiceMessage>.NewChoice1Of2(null);
                }
                else
                {
                    allowed = UtilitiesV1.DownloadAllowedV1(appstate);
                }

                // Bind runs DownloadRequestStep only when allowed is Choice1Of2; a refusal is
                // returned as it is and no request is sent. storedSize becomes expectedFileSize
                // for the 206 check.
                return builder
                    .Bind<Unit, Utilities.ChoiceMessage, Unit>(
                        allowed,
                        (FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceMessage>>)(
                            new DownloadRequestStep(mDownLoaderHelper, appstate,
                                downloaderResources, logAndTrack, storedSize, nextRequest)));
            }
        }

        /// <summary>
        /// Renders one metadata pair as "key: value", e.g. the pair ("guid", "abc") becomes "guid:
        /// abc".
        /// </summary>
        [Serializable]
        internal sealed class FormatMetaDataEntry : FSharpFunc<KeyValuePair<string, string>, string>
        {
            [DebuggerNonUserCode]
            internal FormatMetaDataEntry()
            {
            }

            public override string Invoke(KeyValuePair<string, string> kvp)
            {
                // The format value is built on each call and applied through KeyValueFormatHead to
                // the key and then the value.
                FSharpFunc<string, FSharpFunc<string, string>> format =
                    PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(
                        (PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>
                            , Unit
                            , string
                            , string>)new
                        PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>
                            , Unit
                            , string
                            , string
                            , Tuple<string, string>>("%s: %s"));
                return FSharpFunc<string, string>.InvokeFast<string>(
                    (FSharpFunc<string, FSharpFunc<string, string>>)new KeyValueFormatHead(format),
                    kvp.Key, kvp.Value);
            }
        }

        /// <summary>
        /// Flattens a metadata map into one string for logging.
        /// </summary>
        [Serializable]
        internal sealed class FormatMetaData :
            FSharpFunc<FSharpMap<string, string>, string>
        {
            [DebuggerNonUserCode]
            internal FormatMetaData()
            {
            }

            public override string Invoke(
                FSharpMap<string, string> meta)
            {
                // Entries are joined with ';' and no spaces. F# Map enumerates in key order, so
                // {b:2, a:1} gives "a: 1;b: 2", and an empty map gives an empty string.
                return string.Join(";",
                    SeqModule.Map<KeyValuePair<string, string>, string>(
                        (FSharpFunc<KeyValuePair<string, string>, string>)(new
                            FormatMetaDataEntry()), (IEnumerable<KeyValuePair<string, string>>)meta));
            }
        }

        /// <summary>
        /// Final stage of a two-argument format: applies the partly applied format to the second
        /// string.
        /// </summary>
        [Serializable]
        internal sealed class SecondFormatTail : FSharpFunc<string, string>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> format;

            [DebuggerNonUserCode]
            internal SecondFormatTail(FSharpFunc<string, string> format)
            {
                this.format = format;
            }

            public override string Invoke(string value)
            {
                return format.Invoke(value);
            }
        }

        /// <summary>
        /// Curried adapter for a two-string format: the first argument is applied at once, and the
        /// function that remains is wrapped in SecondFormatTail.
        /// </summary>
        [Serializable]
        internal sealed class SecondFormatHead : FSharpFunc<string, FSharpFunc<string, string>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> format;

            [DebuggerNonUserCode]
            internal SecondFormatHead(FSharpFunc<string, FSharpFunc<string, string>> format)
            {
                this.format = format;
            }

            public override FSharpFunc<string, string> Invoke(string value)
            {
                FSharpFunc<string, string> func = format.Invoke(value);
                return new SecondFormatTail(func);
            }
        }

        /// <summary>
        /// Forwards the last string argument to the format function it holds and returns its result
        /// unchanged.
        /// </summary>
        [Serializable]
        internal sealed class TripleFormatLast : FSharpFunc<string, string>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> format;

            [DebuggerNonUserCode]
            internal TripleFormatLast(FSharpFunc<string, string> format)
            {
                this.format = format;
            }

            public override string Invoke(string value)
            {
                return format.Invoke(value);
            }
        }

        /// <summary>
        /// Forwards the second string to the partly applied format; used as the second stage of
        /// ThirdFormatHead.
        /// </summary>
        [Serializable]
        internal sealed class ThirdFormatTail : FSharpFunc<string, string>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> format;

            [DebuggerNonUserCode]
            internal ThirdFormatTail(FSharpFunc<string, string> format)
            {
                this.format = format;
            }

            public override string Invoke(string value)
            {
                return format.Invoke(value);
            }
        }

        /// <summary>
        /// Applies the first string and wraps the function that remains in ThirdFormatTail.
        /// </summary>
        [Serializable]
        internal sealed class ThirdFormatHead :
            FSharpFunc<string, FSharpFunc<string, string>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> format;

            [DebuggerNonUserCode]
            internal ThirdFormatHead(FSharpFunc<string, FSharpFunc<string, string>> format)
            {
                this.format = format;
            }

            public override FSharpFunc<string, string> Invoke(string value)
            {
                FSharpFunc<string, string> func = format.Invoke(value);
                return new ThirdFormatTail(func);
            }
        }

        /// <summary>
        /// Closure that holds one tracking event's data until the telemetry and logger adapters are
        /// available.
        /// </summary>
        [Serializable]
        internal sealed class TrackActionWithAdapters<T> :
            FSharpFunc<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>, Unit>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Utilities.AddonActionStrings action;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<string> details;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<FSharpMap<string, string>> metaData;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public T addon;

            [DebuggerNonUserCode]
            internal TrackActionWithAdapters(Utilities.AddonActionStrings action, FSharpOption<string> details,
                FSharpOption<FSharpMap<string, string>> metaData, T addon)
            {
                this.action = action;
                this.details = details;
                this.metaData = metaData;
                this.addon = addon;
            }

            public override Unit Invoke(
                Tuple<ITelemetryAdapterV1, ILoggerAdapterV1> adapters)
            {
                // A new TrackActionEvent is built for each call and run with both adapters.
                return new TrackActionEvent<T>(addon, action, details, metaData).Invoke(adapters);
            }
        }

        /// <summary>
        /// Builds the GetAdapters message around the reply channel that PostAndReply supplies.
        /// </summary>
        [Serializable]
        internal sealed class RequestAdaptersMessage :
            FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>>, LoadParameterMsgs>
        {
            [DebuggerNonUserCode]
            internal RequestAdaptersMessage()
            {
            }

            public override LoadParameterMsgs Invoke(
                FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>> rc)
            {
                return LoadParameterMsgs.NewGetAdapters(rc);
            }
        }

        /// <summary>
        /// Four-argument logging closure; it always returns unit, so callers cannot tell whether
        /// the event was tracked.
        /// </summary>
        [Serializable]
        internal sealed class LogAndTrackAction<T>
            : OptimizedClosures.FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>,
                FSharpOption<FSharpMap<string, string>>, T, Unit>
        {
            [DebuggerNonUserCode]
            internal LogAndTrackAction()
            {
            }

            public override Unit Invoke(Utilities.AddonActionStrings action, FSharpOption<string> details,
                FSharpOption<FSharpMap<string, string>> metaData, T addon)
            {
                // Asks ParameterStateV1 for the current load parameters and waits for the reply.
                // If none are loaded the result is None and the event is dropped without notice.
                // Otherwise SelectAdapters picks the telemetry and logger adapters, and
                // TrackActionWithAdapters emits the event.
                OptionModule.Iterate<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>(
                    (FSharpFunc<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>, Unit>)(
                        new TrackActionWithAdapters<T>(action, details, metaData, addon)),
                    OptionModule.Map<LoadParametersV1, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>(
                        (FSharpFunc<LoadParametersV1, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>)(new SelectAdapters()),
                        ParameterStateV1.PostAndReply<FSharpOption<LoadParametersV1>>(
                            (FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>>
                                , LoadParameterMsgs>)(new RequestAdaptersMessage()), null)));
                // null is the F# unit value.
                return null;
            }
        }
    }
}
