/*
 * Works out how a resumable download should ask the server for a file, and builds the small
 * key/value metadata sequences and failure values used when reporting that work. StoredHeaderFunc
 * sends a HEAD request, optionally through a proxy taken from app state, and returns the server's
 * ETag and Content-Length as options. DetermineRequestType runs a header-fetching function and,
 * only when that succeeds, hands the pair to RequestTypeFromStoredHeader. That step compares the
 * pair with the known ETag and size and picks one of three outcomes: an early success after
 * recording the length, a PARTIAL request, or a FULL request. The function objects receive app
 * state, download resources and the logging function through their constructors and keep them in
 * fields until they are invoked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http;

using AddOn.Interfaces.V1;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Core.CompilerServices;

namespace Addon.Common
{
    public static partial class UtilitiesV1
    {
        [Serializable]
        internal sealed partial class StoredHeaderFunc<T> : Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.FSharpChoice<Tuple<Microsoft.FSharp.Core.FSharpOption<string>, Microsoft.FSharp.Core.FSharpOption<long>>, Utilities.ChoiceOverload<T>>>
        {
            /// <summary>
            /// Read here only by CreateWebProxyV1, which decides whether the HEAD request goes
            /// through a proxy.
            /// </summary>
            public IAppStateDataStoreAdapterV1 appstate;

            /// <summary>
            /// Supplies the RequestUrl that the HEAD request targets.
            /// </summary>
            public Utilities.ResumeDownloaderResources downloaderResources;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Microsoft.FSharp.Core.Unit>>>> logAndTrack;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public UtilitiesV1.ReadDownloadState biz;

            [DebuggerNonUserCode]
            internal StoredHeaderFunc(IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Microsoft.FSharp.Core.Unit>>>> logAndTrack, UtilitiesV1.ReadDownloadState b)
            {
                this.appstate = appstate;
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
                this.biz = b;
            }

            /// <summary>
            /// A HEAD request for the server's current ETag and Content-Length, either of which may
            /// be missing.
            /// </summary>
            public override FSharpChoice<Tuple<FSharpOption<string>, FSharpOption<long>>, Utilities.ChoiceOverload<T>> Invoke(Microsoft.FSharp.Core.Unit unitVar)
            {
                // Proxy chain: if CreateWebProxyV1 returns Some proxy, it becomes a handler with
                // that proxy and then a client built on that handler. If it returns None, the
                // chain stays None and the next line uses a plain HttpClient instead.
                FSharpOption<HttpClient> proxyClient = OptionModule.Map<HttpClientHandler, HttpClient>(new HttpClientFromHandler(), OptionModule.Map<WebProxy, HttpClientHandler>(new HandlerFromProxy(), UtilitiesV1.CreateWebProxyV1(appstate)));
                // The client and the request are disposed when the using blocks end. A client
                // built from a handler by HttpClientFromHandler also owns that handler.
                using (HttpClient client = OptionModule.DefaultValue<HttpClient>(new HttpClient(), proxyClient))
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Head, downloaderResources.RequestUrl))
                {
                    // Every HEAD request carries a fixed User-Agent value.
                    request.Headers.Add("User-Agent", "MelvaTo Addon");
                    // The request is sent synchronously. A failure to connect surfaces as an
                    // exception, not as a Choice2Of2 value, because nothing in this method catches
                    // it.
                    using (HttpResponseMessage response = client.Send(request))
                    {
                        // A response with no ETag header gives a null tag instead of a
                        // null-reference failure.
                        string tag = response.Headers.ETag == null ? null : response.Headers.ETag.Tag;
                        // An empty tag is treated the same as a missing one, so the comparison
                        // later never sees Some("").
                        FSharpOption<string> etag = string.IsNullOrEmpty(tag) ? null : FSharpOption<string>.Some(tag);
                        // Both parts are optional: with no Content-Length header, OfNullable gives
                        // None. Every path through this method that returns normally produces
                        // Choice1Of2.
                        return FSharpChoice<Tuple<FSharpOption<string>, FSharpOption<long>>, Utilities.ChoiceOverload<T>>.NewChoice1Of2(new Tuple<FSharpOption<string>, FSharpOption<long>>(etag, OptionModule.OfNullable<long>(response.Content.Headers.ContentLength)));
                    }
                }
            }
        }

        /// <summary>
        /// A one-item sequence that yields the pair ("size", fSize). It is used to build the
        /// metadata map attached to the "size" log entry.
        /// </summary>
        [Serializable]
        internal sealed class SizeOnlyMetaData : GeneratedSequenceBase<Tuple<string, string>>
        {
            /// <summary>
            /// The size that is yielded, formatted with the invariant culture. For example, 1048576
            /// becomes "1048576" whatever the thread culture is.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public long fSize;

            /// <summary>
            /// Position in the sequence: 0 means not started, 1 means the pair has been yielded,
            /// and 2 means finished.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public int pc;

            /// <summary>
            /// The pair most recently yielded. It is reset to null once the sequence ends.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Tuple<string, string> current;

            public SizeOnlyMetaData(long fSize, int pc, Tuple<string, string> current)
            {
                this.fSize = fSize;
                this.pc = pc;
                this.current = current;
            }

            /// <summary>
            /// Each call moves the position forward one step. It returns 1 when current holds a new
            /// pair and 0 when the sequence has ended.
            /// </summary>
            public override int GenerateNext(ref IEnumerable<Tuple<string, string>> next)
            {
                // Trace from pc 0: the first call takes the default branch, sets pc to 1 and
                // yields ("size", …). The second call moves pc from 1 to 2 and returns 0. Any
                // later call stays at 2 and keeps returning 0.
                switch (pc)
                {
                    case 1:
                        pc = 2;
                        break;
                    case 2:
                        break;
                    // Position 0, and any unknown value, lands here and produces the only item.
                    default:
                        pc = 1;
                        this.current = new Tuple<string, string>("size", fSize.ToString(null, CultureInfo.InvariantCulture));
                        return 1;
                }
                // Clearing current means LastGenerated does not keep reporting a stale pair after
                // the sequence ends.
                current = null;
                return 0;
            }

            /// <summary>
            /// Closing forces the finished state, so a closed sequence yields nothing more.
            /// </summary>
            public override void Close()
            {
                this.pc = 2;
            }

            /// <summary>
            /// Nothing here holds resources, so there is no cleanup to trigger on close.
            /// </summary>
            public override bool CheckClose
            {
                get { return false; }
            }

            [DebuggerNonUserCode]
            public override Tuple<string, string> LastGenerated
            {
                get { return this.current; }
            }

            /// <summary>
            /// Each new enumeration starts from position 0 in a fresh object, so the FSharpMap
            /// constructor, or any other consumer, can enumerate without disturbing an existing
            /// enumerator.
            /// </summary>
            [DebuggerNonUserCode]
            public override IEnumerator<Tuple<string, string>> GetFreshEnumerator()
            {
                return new SizeOnlyMetaData(fSize, 0, null);
            }
        }

        /// <summary>
        /// Chooses the request type from the server's (ETag, Content-Length) pair. The known ETag
        /// and size it compares against are fixed when the object is constructed.
        /// </summary>
        [Serializable]
        internal sealed class RequestTypeFromStoredHeader : FSharpFunc<Tuple<FSharpOption<string>, FSharpOption<long>>, FSharpChoice<Common.UtilitiesV1.REQUEST_TYPE, Utilities.ChoiceOverload<Microsoft.FSharp.Core.Unit>>>
        {
            public IAppStateDataStoreAdapterV1 appstate;

            public Utilities.ResumeDownloaderResources downloaderResources;

            /// <summary>
            /// A curried logging call that takes an action, an optional label, optional metadata
            /// and a log level. It must be applied all four times before it does anything.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Microsoft.FSharp.Core.Unit>>>> logAndTrack;

            /// <summary>
            /// The size already known for this download. It is matched against the server's length
            /// and reused as the offset-related value in PARTIAL.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public long fSize;

            /// <summary>
            /// The ETag already known for this download. It is compared with string.Equals, which
            /// is ordinal and case-sensitive.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public string cEtag;

            [DebuggerNonUserCode]
            internal RequestTypeFromStoredHeader(IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Microsoft.FSharp.Core.Unit>>>> logAndTrack, long fSize, string cEtag)
            {
                this.appstate = appstate;
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
                this.fSize = fSize;
                this.cEtag = cEtag;
            }

            /// <summary>
            /// Example with cEtag "abc" and fSize 500. A server answer of ("abc", 500) ends early
            /// with success. ("abc", 1000) or ("abc", None) gives PARTIAL("abc", 500). ("xyz", 500)
            /// or (None, 500) gives FULL.
            /// </summary>
            public override FSharpChoice<Common.UtilitiesV1.REQUEST_TYPE, Utilities.ChoiceOverload<Microsoft.FSharp.Core.Unit>> Invoke(Tuple<FSharpOption<string>, FSharpOption<long>> storedHeader)
            {
                FSharpx.Choice.EitherBuilder eitherBuilder = Utilities.either;
                FSharpChoice<Common.UtilitiesV1.REQUEST_TYPE, Utilities.ChoiceOverload<Microsoft.FSharp.Core.Unit>> result;
                Tuple<FSharpOption<string>, FSharpOption<long>> tuple = storedHeader;
                // Both options must be Some before .Value is read. The null checks come first so
                // that a missing header falls through without throwing.
                if (tuple.Item1 != null && tuple.Item2 != null && string.Equals(tuple.Item1.Value, cEtag) && tuple.Item2.Value == fSize)
                {
                    // At this point the value equals fSize, because the condition above required
                    // it.
                    long value = tuple.Item2.Value;
                    // Wrapped in Some below, this map attaches {"size": fSize} to the log entry
                    // that records the stored length.
                    FSharpMap<string, string> defaultMetaData = new FSharpMap<string, string>(new SizeOnlyMetaData(fSize, 0, null));

                    // Records the server's content length in app state under the resource's key,
                    // formatted with the invariant culture. This happens before the early success
                    // is returned, so the entry exists even though no download follows.
                    appstate.AddEntry(downloaderResources.ContentLengthKey, value.ToString(null, CultureInfo.InvariantCulture));
                    // Logs the app-state write as SetAppstateValue with the label "size", the size
                    // metadata, and Info level.
                    logAndTrack.Invoke(Utilities.AddonActionStrings.SetAppstateValue).Invoke(FSharpOption<string>.Some("size")).Invoke(FSharpOption<FSharpMap<string, string>>.Some(defaultMetaData)).Invoke(Utilities.LogLevel.Info);
                    FSharpOption<FSharpMap<string, string>> none = null;
                    // Then logs a Verification action labelled "file_on_disk", with no metadata.
                    logAndTrack.Invoke(Utilities.AddonActionStrings.Verification).Invoke(FSharpOption<string>.Some("file_on_disk")).Invoke(none).Invoke(Utilities.LogLevel.Info);
                    // Choice2Of2 carrying EarlySuccess stops the either chain: callers that bind
                    // on this result skip the download steps and treat it as success.
                    result = FSharpChoice<Common.UtilitiesV1.REQUEST_TYPE, Utilities.ChoiceOverload<Microsoft.FSharp.Core.Unit>>.NewChoice2Of2(Utilities.ChoiceOverload<Microsoft.FSharp.Core.Unit>.NewEarlySuccess(null));
                }
                else if (tuple.Item1 != null && string.Equals(tuple.Item1.Value, cEtag))
                {
                    // The ETag still matches but the length is missing or differs, so the request
                    // continues from the known state using cEtag and fSize.
                    result = FSharpChoice<Common.UtilitiesV1.REQUEST_TYPE, Utilities.ChoiceOverload<Microsoft.FSharp.Core.Unit>>.NewChoice1Of2(UtilitiesV1.REQUEST_TYPE.NewPARTIAL(cEtag, fSize));
                }
                else
                {
                    // Either there is no server ETag or it differs from cEtag, so the known data
                    // cannot be reused and the whole file is requested.
                    result = FSharpChoice<Common.UtilitiesV1.REQUEST_TYPE, Utilities.ChoiceOverload<Microsoft.FSharp.Core.Unit>>.NewChoice1Of2(UtilitiesV1.REQUEST_TYPE.FULL);
                }
                // Hands the chosen Choice back through the either builder.
                return eitherBuilder.ReturnFrom<FSharpChoice<Common.UtilitiesV1.REQUEST_TYPE, Utilities.ChoiceOverload<Microsoft.FSharp.Core.Unit>>>(result);
            }
        }

        /// <summary>
        /// Ties header fetching to the decision step. The header result is fetched when Invoke
        /// runs, not when the object is constructed.
        /// </summary>
        [Serializable]
        internal sealed class DetermineRequestType : FSharpFunc<Microsoft.FSharp.Core.Unit, FSharpChoice<Common.UtilitiesV1.REQUEST_TYPE, Utilities.ChoiceOverload<Microsoft.FSharp.Core.Unit>>>
        {
            public IAppStateDataStoreAdapterV1 appstate;

            public Utilities.ResumeDownloaderResources downloaderResources;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Microsoft.FSharp.Core.Unit>>>> logAndTrack;

            /// <summary>
            /// A generic type function. Invoke specializes it at Unit, so it must yield a function
            /// from Unit to a header Choice, or the cast in Invoke throws.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpTypeFunc requestHeader;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public long fSize;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public string cEtag;

            [DebuggerNonUserCode]
            internal DetermineRequestType(IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Microsoft.FSharp.Core.Unit>>>> logAndTrack, FSharpTypeFunc requestHeader, long fSize, string cEtag)
            {
                this.appstate = appstate;
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
                this.requestHeader = requestHeader;
                this.fSize = fSize;
                this.cEtag = cEtag;
            }

            /// <summary>
            /// Example: if the header function returns Choice2Of2 for a failure, Bind returns that
            /// failure unchanged and RequestTypeFromStoredHeader is never run. So no app-state
            /// write and no logging happen on that path.
            /// </summary>
            public override FSharpChoice<Common.UtilitiesV1.REQUEST_TYPE, Utilities.ChoiceOverload<Microsoft.FSharp.Core.Unit>> Invoke(Microsoft.FSharp.Core.Unit unitVar)
            {
                FSharpx.Choice.EitherBuilder eitherBuilder = Utilities.either;
                // Specialize<Unit> chooses the Unit instance of the generic header function, which
                // is then cast to the concrete function type.
                FSharpFunc<Microsoft.FSharp.Core.Unit, FSharpChoice<Tuple<FSharpOption<string>, FSharpOption<long>>, Utilities.ChoiceOverload<Microsoft.FSharp.Core.Unit>>> header = (FSharpFunc<Microsoft.FSharp.Core.Unit, FSharpChoice<Tuple<FSharpOption<string>, FSharpOption<long>>, Utilities.ChoiceOverload<Microsoft.FSharp.Core.Unit>>>)this.requestHeader.Specialize<Microsoft.FSharp.Core.Unit>();
                // Passing null is how the Unit argument is supplied. Bind feeds a Choice1Of2 pair
                // into the decision object, which is built with this object's captured values.
                return eitherBuilder.Bind<Tuple<FSharpOption<string>, FSharpOption<long>>, Utilities.ChoiceOverload<Microsoft.FSharp.Core.Unit>, Common.UtilitiesV1.REQUEST_TYPE>(header.Invoke(null), new RequestTypeFromStoredHeader(this.appstate, this.downloaderResources, this.logAndTrack, this.fSize, this.cEtag));
            }
        }

        /// <summary>
        /// Turns the proxy-configured handler into a client. Its only use in the code shown is as
        /// the second Option.Map step in StoredHeaderFunc.
        /// </summary>
        [Serializable]
        internal sealed class HttpClientFromHandler : FSharpFunc<HttpClientHandler, HttpClient>
        {
            [DebuggerNonUserCode]
            internal HttpClientFromHandler()
            {
            }

            /// <summary>
            /// The client built here owns the handler, so disposing the client also disposes the
            /// handler.
            /// </summary>
            public override HttpClient Invoke(HttpClientHandler x)
            {
                return new HttpClient(x);
            }
        }

        /// <summary>
        /// First Option.Map step in StoredHeaderFunc: it wraps a proxy in a new handler.
        /// </summary>
        [Serializable]
        internal sealed class HandlerFromProxy : FSharpFunc<WebProxy, HttpClientHandler>
        {
            [DebuggerNonUserCode]
            internal HandlerFromProxy()
            {
            }

            /// <summary>
            /// Only the Proxy property is set. Every other handler setting keeps its default.
            /// </summary>
            public override HttpClientHandler Invoke(WebProxy x)
            {
                HttpClientHandler httpClientHandler = new HttpClientHandler();

                httpClientHandler.Proxy = x;
                return httpClientHandler;
            }
        }

        /// <summary>
        /// A one-item metadata sequence of ("request_guid", guid text). It moves through the same
        /// positions and return values as SizeOnlyMetaData.
        /// </summary>
        [Serializable]
        internal sealed class RequestGuidMetaData : GeneratedSequenceBase<Tuple<string, string>>
        {
            /// <summary>
            /// Formatted with ToString(null, …), which means the default "D" form: 32 hex digits in
            /// hyphen-separated groups.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Guid requestGuid;

            /// <summary>
            /// Position: 0 means not started, 1 means yielded, 2 means finished.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public int pc;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Tuple<string, string> current;

            public RequestGuidMetaData(Guid requestGuid, int pc, Tuple<string, string> current)
            {
                this.requestGuid = requestGuid;
                this.pc = pc;
                this.current = current;
            }

            /// <summary>
            /// This follows the same single-pair pattern as SizeOnlyMetaData, but yields
            /// "request_guid".
            /// </summary>
            public override int GenerateNext(ref IEnumerable<Tuple<string, string>> next)
            {
                switch (pc)
                {
                    case 1:
                        pc = 2;
                        break;
                    case 2:
                        break;
                    default:
                        pc = 1;
                        this.current = new Tuple<string, string>("request_guid", requestGuid.ToString(null, CultureInfo.InvariantCulture));
                        return 1;
                }
                current = null;
                return 0;
            }

            /// <summary>
            /// Forces position 2, so enumeration stops.
            /// </summary>
            public override void Close()
            {
                this.pc = 2;
            }

            public override bool CheckClose
            {
                get { return false; }
            }

            [DebuggerNonUserCode]
            public override Tuple<string, string> LastGenerated
            {
                get { return this.current; }
            }

            /// <summary>
            /// Starts a fresh enumeration at position 0 with the same guid.
            /// </summary>
            [DebuggerNonUserCode]
            public override IEnumerator<Tuple<string, string>> GetFreshEnumerator()
            {
                return new RequestGuidMetaData(requestGuid, 0, null);
            }
        }

        /// <summary>
        /// A two-item metadata sequence that yields "size" first and then "request_guid", in that
        /// order.
        /// </summary>
        [Serializable]
        internal sealed class SizeAndRequestGuidMetaData : GeneratedSequenceBase<Tuple<string, string>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Guid requestGuid;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public long fSize;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public int pc;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Tuple<string, string> current;

            public SizeAndRequestGuidMetaData(Guid requestGuid, long fSize, int pc, Tuple<string, string> current)
            {
                this.requestGuid = requestGuid;
                this.fSize = fSize;
                this.pc = pc;
                this.current = current;
            }

            /// <summary>
            /// The position runs 0, 1, 2, 3. Each call yields one pair and returns 1, until the
            /// call that reaches 3 returns 0.
            /// </summary>
            public override int GenerateNext(ref IEnumerable<Tuple<string, string>> next)
            {
                switch (pc)
                {
                    // Second call: yields the guid pair and moves to 2.
                    case 1:
                        pc = 2;
                        this.current = new Tuple<string, string>("request_guid", requestGuid.ToString(null, CultureInfo.InvariantCulture));
                        return 1;
                    // Third call: moves to the finished state 3 and falls through, returning 0.
                    case 2:
                        pc = 3;
                        break;
                    case 3:
                        break;
                    // First call, from position 0 or any unknown value: yields ("size", fSize) and
                    // moves to 1. For example, fSize 42 gives ("size", "42").
                    default:
                        pc = 1;
                        this.current = new Tuple<string, string>("size", fSize.ToString(null, CultureInfo.InvariantCulture));
                        return 1;
                }
                current = null;
                return 0;
            }

            /// <summary>
            /// Position 3 is the terminal state in this sequence, not 2 as in the one-item
            /// sequences.
            /// </summary>
            public override void Close()
            {
                this.pc = 3;
            }

            public override bool CheckClose
            {
                get { return false; }
            }

            [DebuggerNonUserCode]
            public override Tuple<string, string> LastGenerated
            {
                get { return this.current; }
            }

            /// <summary>
            /// A new enumeration restarts at position 0 with the same guid and size.
            /// </summary>
            [DebuggerNonUserCode]
            public override IEnumerator<Tuple<string, string>> GetFreshEnumerator()
            {
                return new SizeAndRequestGuidMetaData(requestGuid, fSize, 0, null);
            }
        }

        /// <summary>
        /// Turns a response's HTTP status into an EarlyFailure, which stops the either chain and
        /// carries a loggable action.
        /// </summary>
        [Serializable]
        internal sealed class StatusFailure : FSharpFunc<Microsoft.FSharp.Core.Unit, FSharpChoice<Microsoft.FSharp.Core.Unit, Utilities.ChoiceOverload<Microsoft.FSharp.Core.Unit>>>
        {
            /// <summary>
            /// Attached unchanged to the failure action as its metadata.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<FSharpMap<string, string>> defaultMetaData;

            /// <summary>
            /// Only StatusCode is read from the response here. Disposing it is left to whoever owns
            /// it.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public HttpResponseMessage response;

            [DebuggerNonUserCode]
            internal StatusFailure(FSharpOption<FSharpMap<string, string>> defaultMetaData, HttpResponseMessage response)
            {
                this.defaultMetaData = defaultMetaData;
                this.response = response;
            }

            /// <summary>
            /// Takes the Unit argument and ignores it. The failure is built when Invoke runs, from
            /// the status the stored response holds at that moment.
            /// </summary>
            public override FSharpChoice<Microsoft.FSharp.Core.Unit, Utilities.ChoiceOverload<Microsoft.FSharp.Core.Unit>> Invoke(Microsoft.FSharp.Core.Unit unitVar)
            {
                FSharpx.Choice.EitherBuilder eitherBuilder = Utilities.either;
                Utilities.AddonActionStrings action = Utilities.AddonActionStrings.DownloadComplete;
                // The enum name becomes the action label. For example, HttpStatusCode.NotFound
                // gives "notfound". A code with no enum name gives its digits, such as "599".
                HttpStatusCode statusCode = this.response.StatusCode;
                // The failure is an Action message that pairs DownloadComplete with the lowercased
                // status label and the metadata.
                return eitherBuilder.ReturnFrom<FSharpChoice<Microsoft.FSharp.Core.Unit, Utilities.ChoiceOverload<Microsoft.FSharp.Core.Unit>>>(FSharpChoice<Microsoft.FSharp.Core.Unit, Utilities.ChoiceOverload<Microsoft.FSharp.Core.Unit>>.NewChoice2Of2(Utilities.ChoiceOverload<Microsoft.FSharp.Core.Unit>.NewEarlyFailure(Utilities.ChoiceMessage.NewAction(new Tuple<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(action, FSharpOption<string>.Some(statusCode.ToString().ToLowerInvariant()), this.defaultMetaData)))));
            }
        }

        [Serializable]
        internal sealed partial class ResetResumeStateThenContinue : FSharpFunc<Microsoft.FSharp.Core.Unit, FSharpChoice<Microsoft.FSharp.Core.Unit, Utilities.ChoiceOverload<Microsoft.FSharp.Core.Unit>>>
        {
            /// <summary>
            /// App state adapter, stored as given by the constructor.
            /// </summary>
            public IAppStateDataStoreAdapterV1 appstate;

            public Utilities.ResumeDownloaderResources downloaderResources;

            /// <summary>
            /// A generic type function kept as a field. It must be specialized before it can be
            /// called, as requestHeader is in DetermineRequestType.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpTypeFunc tryDeleteBaseDir;

            /// <summary>
            /// The request guid, in the form the RequestGuidMetaData and SizeAndRequestGuidMetaData
            /// sequences report it.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Guid requestGuid;

            /// <summary>
            /// Optional metadata map, stored as given.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<FSharpMap<string, string>> defaultMetaData;

            /// <summary>
            /// An HTTP response held by this object, stored as given.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public HttpResponseMessage _arg6;

            /// <summary>
            /// The constructor copies each argument into the field of the same name and does no
            /// other work.
            /// </summary>
            [DebuggerNonUserCode]
            internal ResetResumeStateThenContinue(IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpTypeFunc tryDeleteBaseDir, Guid requestGuid, FSharpOption<FSharpMap<string, string>> defaultMetaData, HttpResponseMessage _arg6)
            {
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
