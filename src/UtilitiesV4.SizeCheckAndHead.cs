/*
 * Probes a remote file over HTTP, clears the download's base directory, and checks that a written
 * file has the expected length, building the key/value tag maps these steps pass to their log
 * calls. The FSharpTypeFunc classes hold the resource record and the curried logAndTrack function,
 * and on Specialize they hand both to a generic closure whose error type matches the caller's.
 * Each step reports through logAndTrack and returns Choice1Of2 on success or Choice2Of2 carrying
 * an EarlyFailure. Tag maps are filled by enumerating small state machines that yield one (key,
 * value) pair per step.
 */
using AddOn.Interfaces.V1;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Core.CompilerServices;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;

namespace Addon.Common
{
    public static partial class UtilitiesV4
    {
        #region Client Initialization

        /// <summary>
        /// Function value that wraps a handler in a new HttpClient; it is mapped over an optional
        /// handler, so it runs only when a proxy handler exists.
        /// </summary>
        [Serializable]
        internal sealed class HttpClientCreator : FSharpFunc<HttpClientHandler, HttpClient>
        {
            internal HttpClientCreator()
            {
            }

            public override HttpClient Invoke(HttpClientHandler handler)
            {
                // The client is built on the given handler, so disposing the client also disposes
                // that handler.
                return new HttpClient(handler);
            }
        }

        /// <summary>
        /// Function value that turns a proxy into a handler routing requests through it; it is the
        /// first Map step over the optional proxy.
        /// </summary>
        [Serializable]
        internal sealed class HttpClientHandlerCreator : FSharpFunc<WebProxy, HttpClientHandler>
        {
            internal HttpClientHandlerCreator()
            {
            }

            public override HttpClientHandler Invoke(WebProxy proxy)
            {
                // Apart from the proxy, the handler keeps its defaults.
                var clientHandler = new HttpClientHandler();
                clientHandler.Proxy = proxy;

                return clientHandler;
            }
        }

        #endregion

        #region PublicAssetDownload

        #region ResumeDownloader

        #region Get

        /// <summary>
        /// Type function that keeps the HEAD-probe inputs until a result type is chosen; Specialize
        /// then yields a ProduceHelper for that type.
        /// </summary>
        [Serializable]
        internal sealed class CutProduceHelper : FSharpTypeFunc
        {
            internal IAppStateDataStoreAdapterV1 appstate;
            internal Utilities.ResumeDownloaderResources downloaderResources;
            /// <summary>
            /// Curried logger taking action, optional status, optional tag map and level, in that
            /// order; every call site applies all four at once through InvokeFast.
            /// </summary>
            internal FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;

            internal CutProduceHelper(IAppStateDataStoreAdapterV1 appstate,
                Utilities.ResumeDownloaderResources downloaderResources,
                FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack)
            {
                this.appstate = appstate;
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
            }

            public override object Specialize<a>()
            {
                // Passes its own fields and itself as owner, so each specialization shares the
                // same resources and logger.
                return new ProduceHelper<a>(appstate, downloaderResources, logAndTrack, this);
            }
        }

        [Serializable]
        internal sealed partial class ProduceHelper<a> : FSharpFunc<
            Unit,
            FSharpChoice<Tuple<FSharpOption<string>, FSharpOption<long>>, Utilities.ChoiceOverload<a>>>
        {

            internal IAppStateDataStoreAdapterV1 appstate;
            internal Utilities.ResumeDownloaderResources downloaderResources;
            internal FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
            /// <summary>
            /// The type function that built this closure; it is kept but not read in Invoke.
            /// </summary>
            internal CutProduceHelper owner;

            internal ProduceHelper(IAppStateDataStoreAdapterV1 appstate,
                Utilities.ResumeDownloaderResources downloaderResources,
                FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack,
                CutProduceHelper owner)
            {
                this.appstate = appstate;
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
                this.owner = owner;
            }

            /// <summary>
            /// A HEAD request, through the proxy from app state when one is set, for the server's
            /// current ETag and Content-Length; each is None when the server sends none.
            /// </summary>
            public override FSharpChoice<Tuple<FSharpOption<string>, FSharpOption<long>>, Utilities.ChoiceOverload<a>> Invoke(Unit unitVar)
            {
                // CreateWebProxyV1 yields an optional proxy, which is mapped to a handler and then
                // to a client; when it is None, DefaultValue falls back to the plain HttpClient.
                // Either way the using block disposes the chosen client.
                using (var client = OptionModule.DefaultValue(new HttpClient(), OptionModule.Map(new HttpClientCreator(), OptionModule.Map(new HttpClientHandlerCreator(), UtilitiesV1.CreateWebProxyV1(appstate)))))
                {
                    client.DefaultRequestHeaders.Add("User-Agent", "MelvaTo Addon");
                    // HttpClient.Send is synchronous, so this call blocks until the response
                    // headers arrive. A failed request throws out of Invoke rather than becoming a
                    // Choice2Of2, and the status code is never checked.
                    using (var response = client.Send(new HttpRequestMessage(HttpMethod.Head, downloaderResources.RequestUrl)))
                    {
                        // EntityTagHeaderValue.Tag keeps the quotes around the tag, so the quoted
                        // text is what gets compared elsewhere.
                        var tag = response.Headers.ETag == null ? null : response.Headers.ETag.Tag;
                        // An empty tag is treated the same as a missing header and becomes None.
                        var etag = string.IsNullOrEmpty(tag) ? null : FSharpOption<string>.Some(tag);
                        // Content-Length comes from the content headers as a nullable long;
                        // OfNullable maps an absent header to None, and for example 2048 to Some
                        // 2048.
                        return FSharpChoice<Tuple<FSharpOption<string>, FSharpOption<long>>, Utilities.ChoiceOverload<a>>.NewChoice1Of2(Tuple.Create(etag, OptionModule.OfNullable(response.Content.Headers.ContentLength)));
                    }
                }
            }
        }

        #endregion

        #region DownloadWithResumeHelperV1

        internal sealed partial class GuidHandler<T> : FSharpFunc<Guid, FSharpChoice<Unit, Utilities.ChoiceOverload<T>>>
        {
            #region Overrides of FSharpFunc<Guid,FSharpChoice<Unit,ChoiceOverload<T>>>

            /// <summary>
            /// Deletes the download's base directory, including all its contents, if it exists,
            /// then reports success as Choice1Of2 with a null Unit. Any exception becomes an
            /// EarlyFailure instead of propagating.
            /// </summary>
            public override FSharpChoice<Unit, Utilities.ChoiceOverload<T>> Invoke(Guid requestGuid)
            {
                var tmp = this;
                // Builds a one-entry tag map, request_guid to the GUID in its 36-character
                // hyphenated form, used by both log calls below.
                var enumerable = new FSharpMap<string, string>(new RequestTagSequence(requestGuid, 0, null));
                var requestTag = FSharpOption<FSharpMap<string, string>>.Some(enumerable);
                try
                {
                    // When the directory is absent, nothing is deleted and nothing is logged, but
                    // the result is still success.
                    if (Directory.Exists(tmp.downloaderResources.BaseDirPath))
                    {
                        Directory.Delete(tmp.downloaderResources.BaseDirPath, true);
                        // The success log sits inside the try, so an exception thrown by the
                        // logger after the deletion is handled by the catch block and reported as
                        // a failure.
                        FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Unit>(
                            tmp.logAndTrack,
                            Utilities.AddonActionStrings.FileDelete,
                            FSharpOption<string>.Some("success"),
                            requestTag,
                            Utilities.LogLevel.Info
                        );
                    }
                    return FSharpChoice<Unit, Utilities.ChoiceOverload<T>>.NewChoice1Of2(null);
                }
                catch (Exception _e)
                {
                    // A RuntimeWrappedException is unwrapped so that the thrown object itself is
                    // what gets reported.
                    var e = _e is RuntimeWrappedException ? ((RuntimeWrappedException)_e).WrappedException : _e;
                    var fe = (Exception)e;
                    FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Unit>(
                            tmp.logAndTrack,
                            Utilities.AddonActionStrings.FileDelete,
                            FSharpOption<string>.Some("failure"),
                            requestTag,
                            Utilities.LogLevel.Error);
                    // The exception is paired with the label DownloadWithResumeHelperV1, which
                    // names where the failure arose.
                    return FSharpChoice<Unit, Utilities.ChoiceOverload<T>>.NewChoice2Of2(
                        Utilities.ChoiceOverload<T>.NewEarlyFailure(
                            Utilities.ChoiceMessage.NewExcept(new Tuple<Exception, string>(fe, "DownloadWithResumeHelperV1"))));
                }
            }

            #endregion
        }

        /// <summary>
        /// Lazy sequence holding exactly one pair, request_guid to the GUID text; the map built
        /// from it has that single key.
        /// </summary>
        [Serializable]
        internal sealed class RequestTagSequence : GeneratedSequenceBase<Tuple<string, string>>
        {
            internal Guid requestGuid;
            /// <summary>
            /// Step state: 0 before the pair is produced, 1 after it, and 2 once the sequence has
            /// ended.
            /// </summary>
            internal int pc;
            internal Tuple<string, string> current;

            public RequestTagSequence(Guid requestGuid, int pc, Tuple<string, string> current)
            {
                this.requestGuid = requestGuid;
                this.pc = pc;
                this.current = current;
            }

            /// <summary>
            /// Returns 1 when a pair is ready in current, which is read through LastGenerated, and
            /// 0 when the sequence is finished. The next argument is never assigned.
            /// </summary>
            public override int GenerateNext(ref IEnumerable<Tuple<string, string>> next)
            {
                switch (pc)
                {
                    case 0:
                        pc = 1;
                        current = Tuple.Create("request_guid", requestGuid.ToString(null, CultureInfo.InvariantCulture));
                        return 1;
                    case 1:
                        pc = 2;
                        break;
                }
                // Clearing current after the last step means LastGenerated is null once the
                // sequence has ended.
                current = null;
                return 0;
            }

            /// <summary>
            /// Jumping straight to the end state makes any later GenerateNext call return 0.
            /// </summary>
            public override void Close()
            {
                pc = 2;
            }

            /// <summary>
            /// False because Close has nothing to release.
            /// </summary>
            public override bool CheckClose
            {
                get { return false; }
            }

            public override Tuple<string, string> LastGenerated
            {
                get { return current; }
            }

            /// <summary>
            /// Each enumeration starts from a new instance at step 0, so enumerating the sequence
            /// more than once always yields the pair again.
            /// </summary>
            public override IEnumerator<Tuple<string, string>> GetFreshEnumerator()
            {
                return new RequestTagSequence(requestGuid, 0, null);
            }
        }

        #endregion

        #region DownloadWithResumeHelperV2

        /// <summary>
        /// Type function for the size check; Specialize builds a SizeVerifier for the caller's
        /// result type and passes itself as owner.
        /// </summary>
        [Serializable]
        internal sealed class DownloadWithResumeHelperV2Helper : FSharpTypeFunc
        {
            internal Utilities.ResumeDownloaderResources downloaderResources;
            internal FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;

            internal DownloadWithResumeHelperV2Helper(
                Utilities.ResumeDownloaderResources downloaderResources,
                FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack)
            {
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
            }

            public override object Specialize<a>()
            {
                return new SizeVerifier<a>(downloaderResources, logAndTrack, this);
            }
        }

        /// <summary>
        /// Two-argument closure taking expected length and request GUID; the optimized base lets
        /// both arguments be applied in a single call.
        /// </summary>
        [Serializable]
        internal sealed class SizeVerifier<a> : OptimizedClosures.FSharpFunc<long, Guid, FSharpChoice<Unit, Utilities.ChoiceOverload<a>>>
        {
            internal Utilities.ResumeDownloaderResources downloaderResources;
            internal FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
            internal DownloadWithResumeHelperV2Helper owner;

            internal SizeVerifier(
                Utilities.ResumeDownloaderResources downloaderResources,
                FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack,
                DownloadWithResumeHelperV2Helper owner)
            {
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
                this.owner = owner;
            }
            #region Overrides of FSharpFunc<long,Guid,FSharpChoice<Unit,ChoiceOverload<a>>>

            /// <summary>
            /// Reads the resources and logger from owner, which holds the same values this instance
            /// was built with.
            /// </summary>
            public override FSharpChoice<Unit, Utilities.ChoiceOverload<a>> Invoke(long expectedLength, Guid requestGuid)
            {
                var tmp = owner;
                var enumerable = new FSharpMap<string, string>(new RequestTagSequence(requestGuid, 0, null));
                var requestTag = FSharpOption<FSharpMap<string, string>>.Some(enumerable);
                // FileInfo.Length throws if DestPath does not exist; that call sits outside any
                // try, so the exception reaches the caller.
                var fileSize = new FileInfo(tmp.downloaderResources.DestPath).Length;
                // An exact byte match is the only case counted as success. For example, an
                // expected length of 1048576 with a file of 1048575 bytes takes the failure path.
                if (fileSize == expectedLength)
                {
                    FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Unit>(
                        tmp.logAndTrack,
                        Utilities.AddonActionStrings.FileWrite,
                        FSharpOption<string>.Some("success"),
                        requestTag,
                        Utilities.LogLevel.Info);
                    return FSharpChoice<Unit, Utilities.ChoiceOverload<a>>.NewChoice1Of2(null);
                }
                /* else */
                try
                {
                    // On a size mismatch the whole base directory is removed, so no wrong-sized
                    // file remains under it.
                    Directory.Delete(tmp.downloaderResources.BaseDirPath, true);
                    FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Unit>(
                        tmp.logAndTrack,
                        Utilities.AddonActionStrings.FileDelete,
                        FSharpOption<string>.Some("success"),
                        requestTag,
                        Utilities.LogLevel.Info);
                }
                catch (Exception)
                {
                    // A failed deletion is logged at Error level but does not change the result,
                    // which is the size failure either way.
                    FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Unit>(
                        tmp.logAndTrack,
                        Utilities.AddonActionStrings.FileDelete,
                        FSharpOption<string>.Some("failure"),
                        requestTag,
                        Utilities.LogLevel.Error
                        );
                }
                Utilities.ChoiceMessage actionMessage;
                // The failure carries an action tuple rather than an exception: FileWrite, the
                // status invalid_size, and a tag map of the two sizes and the request GUID.
                var tu = Tuple.Create(
                    Utilities.AddonActionStrings.FileWrite,
                    FSharpOption<string>.Some("invalid_size"),
                    FSharpOption<FSharpMap<string, string>>.Some(
                        new FSharpMap<string, string>(new SizeMismatchTagSequence(expectedLength, requestGuid, fileSize, 0, null)))
                    );

                // For an expected length of 1048576 and a file of 524288 bytes, the map holds
                // actual_size 524288, expected_size 1048576 and request_guid.
                actionMessage = Utilities.ChoiceMessage.NewAction(tu);
                return FSharpChoice<Unit, Utilities.ChoiceOverload<a>>.NewChoice2Of2(
                    Utilities.ChoiceOverload<a>.NewEarlyFailure(actionMessage));
            }

            #endregion
        }

        /// <summary>
        /// Lazy sequence of three pairs in order: expected_size, actual_size, request_guid. All
        /// numbers are formatted with the invariant culture.
        /// </summary>
        [Serializable]
        internal sealed class SizeMismatchTagSequence : GeneratedSequenceBase<Tuple<string, string>>
        {
            internal long expectedLength;
            internal Guid requestGuid;
            internal long fileSize;
            /// <summary>
            /// Step state: 0 to 2 yield the three pairs in turn, 3 ends the sequence, and 4 is the
            /// end state.
            /// </summary>
            internal int pc;
            internal Tuple<string, string> current;

            public SizeMismatchTagSequence(long expectedLength, Guid requestGuid, long fileSize, int pc, Tuple<string, string> current)
            {
                this.expectedLength = expectedLength;
                this.requestGuid = requestGuid;
                this.fileSize = fileSize;
                this.pc = pc;
                this.current = current;
            }

            /// <summary>
            /// Each call moves one step forward and returns 1 while a pair is ready in current;
            /// from step 3 on, it returns 0.
            /// </summary>
            public override int GenerateNext(ref IEnumerable<Tuple<string, string>> next)
            {
                switch (pc)
                {
                    case 0:
                        pc = 1;
                        current = Tuple.Create("expected_size", expectedLength.ToString(null, CultureInfo.InvariantCulture));
                        return 1;
                    case 1:
                        pc = 2;
                        current = Tuple.Create("actual_size", fileSize.ToString(null, CultureInfo.InvariantCulture));
                        return 1;
                    case 2:
                        pc = 3;
                        current = Tuple.Create("request_guid", requestGuid.ToString(null, CultureInfo.InvariantCulture));
                        return 1;
                    case 3:
                        pc = 4;
                        break;
                }
                current = null;
                return 0;
            }

            /// <summary>
            /// Jumping straight to the end state makes any later GenerateNext call return 0.
            /// </summary>
            public override void Close()
            {
                pc = 4;
            }

            public override bool CheckClose
            {
                get { return false; }
            }

            public override Tuple<string, string> LastGenerated
            {
                get { return current; }
            }

            /// <summary>
            /// A new instance at step 0 replays all three pairs with the same captured values.
            /// </summary>
            public override IEnumerator<Tuple<string, string>> GetFreshEnumerator()
            {
                return new SizeMismatchTagSequence(expectedLength, requestGuid, fileSize, 0, null);
            }
        }

        #endregion

        /// <summary>
        /// Lazy sequence holding the single pair request_guid to the GUID text, following the same
        /// step scheme as RequestTagSequence.
        /// </summary>
        [Serializable]
        internal sealed class RequestGuidTagSequence : GeneratedSequenceBase<Tuple<string, string>>
        {
            internal Guid requestGuid;
            internal int pc;
            internal Tuple<string, string> current;

            public RequestGuidTagSequence(Guid requestGuid, int pc, Tuple<string, string> current)
            {
                this.requestGuid = requestGuid;
                this.pc = pc;
                this.current = current;
            }

            /// <summary>
            /// Step 0 yields the pair and returns 1; step 1 moves to state 2 and returns 0, as does
            /// every later call.
            /// </summary>
            public override int GenerateNext(ref IEnumerable<Tuple<string, string>> next)
            {
                switch (pc)
                {
                    case 0:
                        pc = 1;
                        current = Tuple.Create("request_guid", requestGuid.ToString(null, CultureInfo.InvariantCulture));
                        return 1;
                    case 1:
                        pc = 2;
                        break;
                }
                current = null;
                return 0;
            }

            /// <summary>
            /// Setting step 2 ends the sequence for any further GenerateNext calls.
            /// </summary>
            public override void Close()
            {
                pc = 2;
            }

            public override bool CheckClose
            {
                get { return false; }
            }

            public override Tuple<string, string> LastGenerated
            {
                get { return current; }
            }

            /// <summary>
            /// Restarts at step 0 so each enumeration yields the pair again.
            /// </summary>
            public override IEnumerator<Tuple<string, string>> GetFreshEnumerator()
            {
                return new RequestGuidTagSequence(requestGuid, 0, null);
            }
        }

        /// <summary>
        /// Lazy sequence holding the single pair size to fSize, formatted with the invariant
        /// culture; for example, 4096 becomes the text 4096.
        /// </summary>
        [Serializable]
        internal sealed class SizeTagSequence : GeneratedSequenceBase<Tuple<string, string>>
        {
            internal long fSize;
            internal int pc;
            internal Tuple<string, string> current;

            public SizeTagSequence(long fSize, int pc, Tuple<string, string> current)
            {
                this.fSize = fSize;
                this.pc = pc;
                this.current = current;
            }

            /// <summary>
            /// Step 0 yields the size pair and returns 1; after that, current is cleared and 0 is
            /// returned.
            /// </summary>
            public override int GenerateNext(ref IEnumerable<Tuple<string, string>> next)
            {
                switch (pc)
                {
                    case 0:
                        pc = 1;
                        current = Tuple.Create("size", fSize.ToString(null, CultureInfo.InvariantCulture));
                        return 1;
                    case 1:
                        pc = 2;
                        break;
                }
                current = null;
                return 0;
            }

            /// <summary>
            /// Setting step 2 ends the sequence for any further GenerateNext calls.
            /// </summary>
            public override void Close()
            {
                pc = 2;
            }

            public override bool CheckClose
            {
                get { return false; }
            }

            public override Tuple<string, string> LastGenerated
            {
                get { return current; }
            }

            /// <summary>
            /// A new instance at step 0 with the same fSize yields the pair again.
            /// </summary>
            public override IEnumerator<Tuple<string, string>> GetFreshEnumerator()
            {
                return new SizeTagSequence(fSize, 0, null);
            }
        }

        #endregion

        #endregion
    }
}
