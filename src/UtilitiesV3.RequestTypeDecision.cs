/*
 * Decides how a resumable download should proceed by comparing the server's current version tag
 * and size with the values already held for a partial file. ReadCachedEntryClosure sends a HEAD
 * request and yields the tag and content length as options, or an EarlyFailure when the request
 * throws. PrepareCacheRequestClosure specializes its captured type function at Unit, runs that
 * request, and binds the result into CacheMatchClosure, which picks EarlySuccess, PARTIAL or FULL.
 * The either builder carries failures and early successes on the second choice, so a failed
 * request skips the comparison. The sequence classes build the small key/value maps attached to
 * log entries, and the other closures create HTTP clients and turn a response status into a
 * failure.
 */
using FSharpx;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.FSharp;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Core.CompilerServices;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;

using AddOn.Interfaces.V1;
namespace Addon.Common
{
    public static partial class UtilitiesV3
    {
        internal sealed partial class ReadCachedEntryClosure<T> : FSharpFunc<Unit, FSharpChoice<Tuple<FSharpOption<string>, FSharpOption<long>>, Utilities.ChoiceOverload<T>>>
        {
            /// <summary>
            /// Captures the store, resources and logger used when requesting the current tag and
            /// size. typeFunc is kept together with them.
            /// </summary>
            [DebuggerNonUserCode]
            internal ReadCachedEntryClosure(IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, UtilitiesV3.ReadResumeStateTypeFunc typeFunc)
            {
                // Only stores the captured values; nothing is sent until Invoke runs.
                this.appstate = appstate;
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
                this.typeFunc = typeFunc;
            }

            /// <summary>
            /// Asks the server for the current tag and size with a HEAD request (through the
            /// configured proxy, if any). A request that throws is logged and becomes an
            /// EarlyFailure carrying the exception.
            /// </summary>
            public override FSharpChoice<Tuple<FSharpOption<string>, FSharpOption<long>>, Utilities.ChoiceOverload<T>> Invoke(Unit unitVar)
            {
                // A fresh guid per call tags the failure log entry below, so separate attempts
                // carry different metadata.
                Guid requestGuid = Guid.NewGuid();
                // Built before the try so the catch block can attach it; the guid is passed with a
                // starting state of 0 and no current item.
                FSharpOption<FSharpMap<string, string>> metaData = FSharpOption<FSharpMap<string, string>>.Some(new FSharpMap<string, string>(new ResumeRequestGuidTags(requestGuid, 0, null)));
                try
                {
                    // The proxy from the app state, if one is configured, is wrapped into a
                    // handler and then a client through two Option.Map steps; when no proxy is
                    // returned, the whole chain stays None.
                    FSharpOption<HttpClient> proxyClient = OptionModule.Map<HttpClientHandler, HttpClient>(new CreateHttpClient(), OptionModule.Map<System.Net.WebProxy, HttpClientHandler>(new CreateProxyHandler(), UtilitiesV1.CreateWebProxyV1(appstate)));
                    // Falls back to a plain HttpClient when there is no proxy client; the using
                    // block disposes whichever client is chosen once the response has been read.
                    using (HttpClient client = OptionModule.DefaultValue<HttpClient>(new HttpClient(), proxyClient))
                    {
                        client.DefaultRequestHeaders.Add("User-Agent", "MelvaTo Addon");
                        // A HEAD request fetches only headers, so the tag and length can be
                        // compared without downloading the body; Send is synchronous and blocks
                        // until the response arrives.
                        using (HttpResponseMessage response = client.Send(new HttpRequestMessage(HttpMethod.Head, downloaderResources.RequestUrl)))
                        {
                            // A missing ETag header gives null here.
                            string etag = response.Headers.ETag == null ? null : response.Headers.ETag.Tag;
                            // Null and empty tags both become None, so an empty server tag is
                            // treated as absent and leads CacheMatchClosure to FULL.
                            FSharpOption<string> etagOption = string.IsNullOrEmpty(etag) ? null : FSharpOption<string>.Some(etag);
                            // Content-Length is a nullable long; OfNullable turns it into None
                            // when the server omits it. The status code is not inspected here, so
                            // any response that arrives yields Choice1Of2.
                            return FSharpChoice<Tuple<FSharpOption<string>, FSharpOption<long>>, Utilities.ChoiceOverload<T>>.NewChoice1Of2(new Tuple<FSharpOption<string>, FSharpOption<long>>(etagOption, OptionModule.OfNullable<long>(response.Content.Headers.ContentLength)));
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Logs at Error level with the request guid metadata; the exception itself is
                    // not logged here but travels in the returned failure.
                    FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Unit>(logAndTrack, Utilities.AddonActionStrings.FailureRetrieveEtag, FSharpOption<string>.Some("request"), metaData, Utilities.LogLevel.Error);
                    // EarlyFailure sits on the second choice, so a bind over this result passes it
                    // through without running the comparison step.
                    return FSharpChoice<Tuple<FSharpOption<string>, FSharpOption<long>>, Utilities.ChoiceOverload<T>>.NewChoice2Of2(Utilities.ChoiceOverload<T>.NewEarlyFailure(Utilities.ChoiceMessage.NewExcept(new Tuple<Exception, string>(ex, "DownloadWithResumeHelperV1"))));
                }
            }
        }

        /// <summary>
        /// Single-item sequence that yields the pair ("size", fSize as invariant text); for
        /// example, fSize 1048576 gives ("size", "1048576"). CacheMatchClosure turns it into the
        /// metadata map logged with the stored size.
        /// </summary>
        [Serializable]
        [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
        [CompilerGenerated]
        [CompilationMapping(SourceConstructFlags.Closure)]
        internal class SizeMetaDataSequence : GeneratedSequenceBase<Tuple<string, string>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public long fSize;

            /// <summary>
            /// Generator state: 0 before the first item, 1 after it has been yielded, 2 when
            /// finished.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public int pc;

            /// <summary>
            /// Last item produced; reset to null when the sequence ends.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Tuple<string, string> current;

            /// <summary>
            /// pc and current are parameters so GetFreshEnumerator can restart at state 0 with no
            /// current item.
            /// </summary>
            public SizeMetaDataSequence(long fSize, int pc, Tuple<string, string> current)
            {
                this.fSize = fSize;
                this.pc = pc;
                this.current = current;
            }

            /// <summary>
            /// Returns 1 when an item has been placed in current and 0 at the end; next is never
            /// set because this sequence yields no nested sequences.
            /// </summary>
            public override int GenerateNext(ref IEnumerable<Tuple<string, string>> next)
            {
                switch (this.pc)
                {
                    // Second call after the item: move to the finished state and fall through to
                    // the end.
                    case 1:
                        this.pc = 2;
                        break;
                    case 2:
                        break;
                    default:
                        this.pc = 1;
                        string item = "size";
                        // A boxed long is never null and long is IFormattable, so the
                        // invariant-culture branch is the one that runs and the text does not
                        // depend on the current culture.
                        object fSize = this.fSize;
                        string y;
                        if (fSize == null)
                        {
                            y = "";
                        }
                        else
                        {
                            IFormattable formattable = fSize as IFormattable;
                            if (formattable != null)
                            {
                                y = formattable.ToString(null, CultureInfo.InvariantCulture);
                            }
                            else
                            {
                                y = fSize.ToString();
                            }
                        }
                        this.current = new Tuple<string, string>(item, y);
                        return 1;
                }

                this.current = null;
                return 0;
            }

            public override void Close()
            {
                // Closing early jumps straight to the finished state.
                this.pc = 2;
            }

            public override bool CheckClose
            {
                // No resources are held, so disposal needs no Close step.
                get { return false; }
            }

            public override Tuple<string, string> LastGenerated
            {
                [DebuggerNonUserCode]
                get { return this.current; }
            }

            [DebuggerNonUserCode]
            public override IEnumerator<Tuple<string, string>> GetFreshEnumerator()
            {
                // Each enumeration starts from a new instance at state 0, so the sequence can be
                // enumerated more than once with the same result.
                return new UtilitiesV3.SizeMetaDataSequence(this.fSize, 0, null);
            }
        }


        /// <summary>
        /// Second step of the request-type decision: receives the tag and size from the HEAD
        /// request and chooses the next action.
        /// </summary>
        [Serializable]
        internal class CacheMatchClosure : FSharpFunc<Tuple<FSharpOption<string>, FSharpOption<long>>, FSharpChoice<UtilitiesV1.REQUEST_TYPE, Utilities.ChoiceOverload<Unit>>>
        {
            /// <summary>
            /// Store used to record the content length when the file on disk is found complete.
            /// </summary>
            public IAppStateDataStoreAdapterV1 appstate;
            public Utilities.ResumeDownloaderResources downloaderResources;

            /// <summary>
            /// Curried logger taking action, label, optional metadata and level; it is called here
            /// through InvokeFast with all four arguments at once.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;

            /// <summary>
            /// fSize and cEtag are the size on disk and the stored version tag that the server's
            /// pair is compared with.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public long fSize;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public string cEtag;

            [DebuggerNonUserCode]
            internal CacheMatchClosure(IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, long fSize, string cEtag)
            {
                this.appstate = appstate;
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
                this.fSize = fSize;
                this.cEtag = cEtag;
            }

            /// <summary>
            /// Maps the server's (version tag, size) pair to the next step. Both present and equal to
            /// cEtag and fSize gives EarlySuccess, so no request is made. Tag equal to cEtag but
            /// size missing or different gives PARTIAL(cEtag, fSize). A missing tag or a different
            /// tag gives FULL.
            /// </summary>
            public override FSharpChoice<UtilitiesV1.REQUEST_TYPE, Utilities.ChoiceOverload<Unit>> Invoke(Tuple<FSharpOption<string>,FSharpOption<long>> _arg3)
            {
                FSharpOption<string> item = _arg3.Item1;
                FSharpOption<long> item2 = _arg3.Item2;

                // The builder is only used for ReturnFrom at the end, which hands opp back
                // unchanged.
                FSharpx.Choice.EitherBuilder maybe = Utilities.either;
                
                FSharpOption<string> arg;
                FSharpOption<long> arg2;
                FSharpChoice<UtilitiesV1.REQUEST_TYPE, Utilities.ChoiceOverload<Unit>> opp;
                // a becomes true only when both values are present, the tag equals cEtag by
                // ordinal string comparison, and the size equals fSize.
                bool a = false;
                if (item != null && item2 != null)
                {
                    arg = item;
                    arg2 = item2;
                    if (arg.Value == cEtag)
                    {
                        a = arg2.Value == fSize;
                    }
                }

                // For example, with cEtag "v1" and fSize 5000, a server pair of ("v1", 5000) takes
                // this branch; ("v1", 7000) or ("v1", None) gives PARTIAL; ("v2", 5000) or (None,
                // 5000) gives FULL.
                if (a)
                {
                    arg2 = item2;
                    // The size metadata map holds one entry, size, with fSize as invariant text.
                    FSharpMap<string, string> map = new FSharpMap<string, string>(
                        new SizeMetaDataSequence(fSize, 0, null));
                    FSharpOption<FSharpMap<string, string>> someMap = FSharpOption<FSharpMap<string, string>>.Some(map);
                    // Records the server's length under the content-length key; it equals fSize on
                    // this branch and is written in invariant form, so reading it back does not
                    // depend on culture.
                    appstate.AddEntry(this.downloaderResources.ContentLengthKey,
                        arg2.Value.ToString(CultureInfo.InvariantCulture));
                    // Both log calls happen only on this branch and only after the store write.
                    FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Unit>(
                        logAndTrack, Utilities.AddonActionStrings.SetAppstateValue, FSharpOption<string>.Some("size"), someMap, Utilities.LogLevel.Info);
                    FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Unit>(
                        logAndTrack, Utilities.AddonActionStrings.Verification, FSharpOption<string>.Some("file_on_disk"), null, Utilities.LogLevel.Info);
                    // EarlySuccess travels on the second choice, so the caller's either chain
                    // stops here and treats the file as already complete.
                    opp = FSharpChoice<UtilitiesV1.REQUEST_TYPE, Utilities.ChoiceOverload<Unit>>.NewChoice2Of2(Utilities.ChoiceOverload<Unit>.NewEarlySuccess(null));
                }
                else if (item != null && item.Value == cEtag)
                {
                    // Reached when the tag matches but the size differs or is missing; the resume
                    // keeps the stored tag and the local size, not the server's length, as its
                    // starting point.
                    opp = FSharpChoice<UtilitiesV1.REQUEST_TYPE, Utilities.ChoiceOverload<Unit>>.NewChoice1Of2(UtilitiesV1.REQUEST_TYPE.NewPARTIAL(cEtag, fSize));
                }
                else
                {
                    // Every other case, including no tag from the server, restarts the download
                    // from the beginning.
                    opp = FSharpChoice<UtilitiesV1.REQUEST_TYPE, Utilities.ChoiceOverload<Unit>>.NewChoice1Of2(UtilitiesV1.REQUEST_TYPE.FULL);
                }

                return maybe.ReturnFrom<FSharpChoice<UtilitiesV1.REQUEST_TYPE, Utilities.ChoiceOverload<Unit>>>(opp);
            }
        }

        /// <summary>
        /// First step of the decision: runs the header request and, when it succeeds, passes its
        /// pair to a CacheMatchClosure built from the same captured values.
        /// </summary>
        [Serializable]
        internal class PrepareCacheRequestClosure : FSharpFunc<Unit, FSharpChoice<UtilitiesV1.REQUEST_TYPE, Utilities.ChoiceOverload<Unit>>>
        {
            public IAppStateDataStoreAdapterV1 appstate;
            public Utilities.ResumeDownloaderResources downloaderResources;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;

            /// <summary>
            /// Generic function value; it is specialized at Unit when invoked to request the server's
            /// tag and size.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpTypeFunc requestHeader;

            /// <summary>
            /// Passed unchanged, together with cEtag, to CacheMatchClosure on every Invoke.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public long fSize;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public string cEtag;

            [DebuggerNonUserCode]
            internal PrepareCacheRequestClosure(
                IAppStateDataStoreAdapterV1 appstate, 
                Utilities.ResumeDownloaderResources downloaderResources, 
                FSharpFunc<Utilities.AddonActionStrings, 
                    FSharpFunc<FSharpOption<string>, 
                    FSharpFunc<FSharpOption<
                    FSharpMap<string, string>>, 
                    FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, 
                FSharpTypeFunc requestHeader, 
                long fSize, 
                string cEtag)
            {
                this.appstate = appstate;
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
                this.requestHeader = requestHeader;
                this.fSize = fSize;
                this.cEtag = cEtag;
            }

            public override FSharpChoice<UtilitiesV1.REQUEST_TYPE, Utilities.ChoiceOverload<Unit>> Invoke(Unit unitVar)
            {
                // The cast requires the specialized value to be a function from Unit to the
                // tag/size choice; any other type makes it throw InvalidCastException.
                FSharpFunc<Unit, FSharpChoice<Tuple<FSharpOption<string>, FSharpOption<long>>, Utilities.ChoiceOverload<Unit>>> readEntries =
                    (FSharpFunc<Unit, FSharpChoice<Tuple<FSharpOption<string>, FSharpOption<long>>, Utilities.ChoiceOverload<Unit>>>)requestHeader.Specialize<Unit>();
                // Bind runs CacheMatchClosure only on Choice1Of2; a failure from the request is
                // returned unchanged, now typed as the request-type choice.
                return Utilities.either.Bind<Tuple<FSharpOption<string>, FSharpOption<long>>, Utilities.ChoiceOverload<Unit>, UtilitiesV1.REQUEST_TYPE>(
                    readEntries.Invoke(null), 
                    new CacheMatchClosure(this.appstate, this.downloaderResources, this.logAndTrack, this.fSize, this.cEtag));
            }
        }

        /// <summary>
        /// Builds an HttpClient around a given handler, which the client uses as its message
        /// handler.
        /// </summary>
        [Serializable]
        internal class CreateClientClosure : FSharpFunc<HttpClientHandler, HttpClient>
        {
            [DebuggerNonUserCode]
            internal CreateClientClosure()
            {

            }

            public override HttpClient Invoke(HttpClientHandler x)
            {
                return new HttpClient(x);
            }
        }

        /// <summary>
        /// Builds a handler that routes requests through the given proxy; all other handler
        /// settings keep their defaults.
        /// </summary>
        [Serializable]
        internal class CreateHandlerClosure : FSharpFunc<System.Net.WebProxy, HttpClientHandler>
        {
            [DebuggerNonUserCode]
            internal CreateHandlerClosure()
            {

            }

            public override HttpClientHandler Invoke(System.Net.WebProxy x)
            {
                return new HttpClientHandler
                {
                    Proxy = x
                };
            }
        }

        /// <summary>
        /// Single-item sequence yielding ("request_guid", guid text); with a null format and the
        /// invariant culture, the guid is written in the standard hyphenated 36-character form.
        /// </summary>
        [Serializable]
        [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
        [CompilerGenerated]
        [CompilationMapping(SourceConstructFlags.Closure)]
        internal class RequestGuidMetaDataSequence : GeneratedSequenceBase<Tuple<string, string>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Guid requestGuid;

            /// <summary>
            /// Same states as in SizeMetaDataSequence: 0 not started, 1 item yielded, 2 finished.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public int pc;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Tuple<string, string> current;

            public RequestGuidMetaDataSequence(Guid requestGuid, int pc, Tuple<string, string> current)
            {
                this.requestGuid = requestGuid;
                this.pc = pc;
                this.current = current;
            }

            public override int GenerateNext(ref IEnumerable<Tuple<string, string>> next)
            {
                switch (this.pc)
                {
                    case 1:
                        this.pc = 2;
                        break;
                    case 2:
                        break;
                    default:
                        this.pc = 1;
                        string item = "request_guid";
                        // A boxed Guid is never null and Guid is IFormattable, so the invariant
                        // branch produces the text.
                        object requestGuid = this.requestGuid;
                        string y;
                        if (requestGuid == null)
                        {
                            y = "";
                        }
                        else
                        {
                            IFormattable formattable = requestGuid as IFormattable;
                            if (formattable != null)
                            {
                                y = formattable.ToString(null, CultureInfo.InvariantCulture);
                            }
                            else
                            {
                                y = requestGuid.ToString();
                            }
                        }
                        this.current = new Tuple<string, string>(item, y);
                        return 1;
                }

                this.current = null;
                return 0;
            }

            public override void Close()
            {
                // Ends the sequence without yielding anything further.
                this.pc = 2;
            }

            public override bool CheckClose
            {
                get { return false; }
            }

            public override Tuple<string, string> LastGenerated
            {
                [DebuggerNonUserCode]
                get { return this.current; }
            }

            [DebuggerNonUserCode]
            public override IEnumerator<Tuple<string, string>> GetFreshEnumerator()
            {
                // New instance at state 0, so each enumeration yields the pair again.
                return new UtilitiesV3.RequestGuidMetaDataSequence(this.requestGuid, 0, null);
            }
        }



        /// <summary>
        /// Two-item sequence for default metadata: size first, then request_guid, both as invariant
        /// text. A map built from it has exactly the two keys size and request_guid.
        /// </summary>
        [Serializable]
        [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
        [CompilerGenerated]
        [CompilationMapping(SourceConstructFlags.Closure)]
        internal class DefaultMetaDataSequence : GeneratedSequenceBase<Tuple<string, string>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Guid requestGuid;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public long fSize;

            /// <summary>
            /// States: 0 before size, 1 after size, 2 after request_guid, 3 finished.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public int pc;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Tuple<string, string> current;

            public DefaultMetaDataSequence(Guid requestGuid, long fSize, int pc, Tuple<string, string> current)
            {
                this.requestGuid = requestGuid;
                this.fSize = fSize;
                this.pc = pc;
                this.current = current;
            }

            public override int GenerateNext(ref IEnumerable<Tuple<string, string>> next)
            {
                switch (this.pc)
                {
                    // Second call yields the guid pair and moves to state 2.
                    case 1:
                        this.pc = 2;
                        string item1 = "request_guid";
                        object requestGuid = this.requestGuid;
                        string y1;
                        if (requestGuid == null)
                        {
                            y1 = "";
                        }
                        else
                        {
                            IFormattable formattable1 = requestGuid as IFormattable;
                            if (formattable1 != null)
                            {
                                y1 = formattable1.ToString(null, CultureInfo.InvariantCulture);
                            }
                            else
                            {
                                y1 = requestGuid.ToString();
                            }
                        }
                        this.current = new Tuple<string, string>(item1, y1);
                        return 1;
                    // Third call moves to the finished state and ends the sequence.
                    case 2:
                        this.pc = 3;
                        break;
                    case 3:
                        break;
                    default:
                        // First call yields the size pair and moves to state 1.
                        this.pc = 1;
                        string item = "size";
                        object fSize = this.fSize;
                        string y;
                        if (fSize == null)
                        {
                            y = "";
                        }
                        else
                        {
                            IFormattable formattable = fSize as IFormattable;
                            if (formattable != null)
                            {
                                y = formattable.ToString(null, CultureInfo.InvariantCulture);
                            }
                            else
                            {
                                y = fSize.ToString();
                            }
                        }
                        this.current = new Tuple<string, string>(item, y);
                        return 1;
                }

                this.current = null;
                return 0;
            }

            public override void Close()
            {
                // Closing jumps to 3, the finished state, whatever item was last produced.
                this.pc = 3;
            }

            public override bool CheckClose
            {
                get { return false; }
            }

            public override Tuple<string, string> LastGenerated
            {
                [DebuggerNonUserCode]
                get { return this.current; }
            }

            [DebuggerNonUserCode]
            public override IEnumerator<Tuple<string, string>> GetFreshEnumerator()
            {
                return new UtilitiesV3.DefaultMetaDataSequence(this.requestGuid, this.fSize, 0, null);
            }
        }


        /// <summary>
        /// Turns a response's status into an EarlyFailure carrying a DownloadComplete action,
        /// labelled with the status name in lower case plus the default metadata. For example, a
        /// 404 response gives the label "notfound", and a code with no enum name gives its number
        /// as text.
        /// </summary>
        [Serializable]
        internal class StatusCodeFailureClosure : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<FSharpMap<string, string>> defaultMetaData;

            /// <summary>
            /// The response whose status code becomes the label.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public HttpResponseMessage _arg6;

            [DebuggerNonUserCode]
            internal StatusCodeFailureClosure(FSharpOption<FSharpMap<string, string>> defaultMetaData, HttpResponseMessage _arg6)
            {
                this.defaultMetaData = defaultMetaData;
                this._arg6 = _arg6;
            }

            public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(Unit _arg17)
            {
                // The Unit argument is ignored; ReturnFrom passes the built failure through the
                // either builder unchanged.
                return Utilities.either.ReturnFrom<FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>(FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>.NewChoice2Of2(Utilities.ChoiceOverload<Unit>.NewEarlyFailure(
                    Utilities.ChoiceMessage.NewAction(
                        Tuple.Create<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(
                            Utilities.AddonActionStrings.DownloadComplete, FSharpOption<string>.Some(this._arg6.StatusCode.ToString().ToLowerInvariant()), this.defaultMetaData)))));
            }
        }

        [Serializable]
        internal sealed partial class CacheDownloadClosure : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
        {
            /// <summary>
            /// Captures the store, resources, a type function, the request guid, the default
            /// metadata and the response for later use by this closure.
            /// </summary>
            public IAppStateDataStoreAdapterV1 appstate;
            public Utilities.ResumeDownloaderResources downloaderResources;

            /// <summary>
            /// Generic function value kept as FSharpTypeFunc; like requestHeader, it must be
            /// specialized before it can be invoked.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpTypeFunc tryDeleteBaseDir;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Guid requestGuid;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<FSharpMap<string, string>> defaultMetaData;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public HttpResponseMessage _arg6;

            [DebuggerNonUserCode]
            internal CacheDownloadClosure(
                IAppStateDataStoreAdapterV1 appstate, 
                Utilities.ResumeDownloaderResources downloaderResources, 
                FSharpTypeFunc tryDeleteBaseDir, 
                Guid requestGuid, 
                FSharpOption<FSharpMap<string, string>> defaultMetaData, 
                HttpResponseMessage _arg6)
            {
                // Stores each value as given; nothing runs until the closure is invoked.
                this.appstate = appstate;
                this.downloaderResources = downloaderResources;
                this.tryDeleteBaseDir = tryDeleteBaseDir;
                this.requestGuid = requestGuid;
                this.defaultMetaData = defaultMetaData;
                this._arg6 = _arg6;
            }
        }
    }
}
