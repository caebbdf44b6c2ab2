/*
 * Checks a downloaded file against its expected length, and uses a header request's tag and length
 * to decide whether a download is already complete, can be resumed, or must start over.
 * VerifyLocalFileLength compares the size of the file at DestPath with an expected length. On a
 * match it logs a successful write. Otherwise it deletes the whole base directory, logs how the
 * delete went, and returns an early failure that carries both sizes and the request guid.
 * GetLengthAndETag fetches the server's tag and length through UtilitiesV1.StoredHeaderFunc, and
 * EvaluateRemoteMetadata turns them into an early success, a partial request or a full request.
 * The small sequence classes yield the key/value pairs that fill the metadata maps handed to
 * logAndTrack.
 */
namespace Addon.Common
{
    using Microsoft.FSharp.Core;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Net;
    using System.Net.Http;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using Microsoft.FSharp.Collections;
    using Microsoft.FSharp.Control;
    using Microsoft.FSharp.Core.CompilerServices;

    /// <summary>Provides common operations required by producer and consumer addons about file management V2.</summary>
    public static partial class UtilitiesV2
    {
        /// <summary>
        /// Yields a single ("request_guid", guid) pair and then ends; VerifyLocalFileLength turns
        /// it into the metadata map attached to its log calls.
        /// </summary>
        [Serializable]
        [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
        [SpecialName]
        [CompilationMapping(SourceConstructFlags.Closure)]
        internal sealed class VerifyLengthRequestMetadata : GeneratedSequenceBase<Tuple<string, string>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Guid requestGuid;

            /// <summary>
            /// Enumeration position: 0 before the first step, 1 after the pair is yielded, 2 once
            /// finished.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public int pc;

            /// <summary>
            /// The pair produced by the most recent successful step, read back through
            /// LastGenerated; null before the first step and after the end.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Tuple<string, string> current;

            public VerifyLengthRequestMetadata(Guid requestGuid, int pc, Tuple<string, string> current)
            {
                this.requestGuid = requestGuid;
                this.pc = pc;
                this.current = current;
            }

            /// <summary>
            /// Returns 1 when a new pair is waiting in current and 0 when the sequence is
            /// exhausted; next is never assigned, so no nested sequence is ever handed back.
            /// </summary>
            public override int GenerateNext(ref IEnumerable<Tuple<string, string>> next)
            {
                switch (pc)
                {
                    // Second step after the pair was yielded: mark finished and fall through to
                    // the end-of-sequence path.
                    case 1:
                        pc = 2;
                        break;
                    case 2:
                        break;
                    // Reached from pc 0, the value every fresh enumerator starts with. A null
                    // format on Guid.ToString gives the standard hyphenated form, so the text does
                    // not depend on culture.
                    default:
                        pc = 1;
                        current = new Tuple<string, string>("request_guid", requestGuid.ToString(null, CultureInfo.InvariantCulture));
                        return 1;
                }
                // Clearing current keeps LastGenerated from returning a stale pair after the end.
                current = null;
                return 0;
            }

            /// <summary>
            /// Jumps straight to the finished state, so any later GenerateNext call returns 0
            /// without yielding.
            /// </summary>
            public override void Close()
            {
                pc = 2;
            }

            /// <summary>
            /// False tells the sequence base that this enumerator holds nothing that needs Close to
            /// run on disposal.
            /// </summary>
            public override bool CheckClose
            {
                get { return false; }
            }

            [DebuggerNonUserCode]
            public override Tuple<string, string> LastGenerated
            {
                get { return current; }
            }

            /// <summary>
            /// Every enumeration starts again from pc 0 with the same guid, so the map constructor
            /// can enumerate a copy without disturbing this instance.
            /// </summary>
            [DebuggerNonUserCode]
            public override IEnumerator<Tuple<string, string>> GetFreshEnumerator()
            {
                return new VerifyLengthRequestMetadata(requestGuid, 0, null);
            }
        }

        /// <summary>
        /// Yields three pairs, in order expected_size, actual_size and request_guid. Example:
        /// expected 1000 and file 800 give ("expected_size","1000"), ("actual_size","800"), then
        /// the guid pair.
        /// </summary>
        [Serializable]
        [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
        [SpecialName]
        [CompilationMapping(SourceConstructFlags.Closure)]
        internal sealed class SizeMismatchMetadata : GeneratedSequenceBase<Tuple<string, string>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public long expectedLength;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Guid requestGuid;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public long fileSize;

            /// <summary>
            /// Position: 0 fresh, 1 to 3 after the first to third pair, 4 finished.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public int pc;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Tuple<string, string> current;

            public SizeMismatchMetadata(long expectedLength, Guid requestGuid, long fileSize, int pc, Tuple<string, string> current)
            {
                this.expectedLength = expectedLength;
                this.requestGuid = requestGuid;
                this.fileSize = fileSize;
                this.pc = pc;
                this.current = current;
            }

            /// <summary>
            /// Each call advances pc by one step, placing the next pair in current and returning 1,
            /// until the three pairs are used up.
            /// </summary>
            public override int GenerateNext(ref IEnumerable<Tuple<string, string>> next)
            {
                switch (pc)
                {
                    case 1:
                        pc = 2;
                        current = new Tuple<string, string>("actual_size", fileSize.ToString(null, CultureInfo.InvariantCulture));
                        return 1;
                    case 2:
                        pc = 3;
                        current = new Tuple<string, string>("request_guid", requestGuid.ToString(null, CultureInfo.InvariantCulture));
                        return 1;
                    // All three pairs have been produced; mark finished and fall through to the
                    // end path.
                    case 3:
                        pc = 4;
                        break;
                    case 4:
                        break;
                    // pc 0 starts the sequence with the expected length, formatted with the
                    // invariant culture so digits are never culture-specific.
                    default:
                        pc = 1;
                        current = new Tuple<string, string>("expected_size", expectedLength.ToString(null, CultureInfo.InvariantCulture));
                        return 1;
                }
                current = null;
                return 0;
            }

            public override void Close()
            {
                // Forces the finished state so enumeration stops, whatever step it was on.
                pc = 4;
            }

            public override bool CheckClose
            {
                get { return false; }
            }

            [DebuggerNonUserCode]
            public override Tuple<string, string> LastGenerated
            {
                get { return current; }
            }

            [DebuggerNonUserCode]
            public override IEnumerator<Tuple<string, string>> GetFreshEnumerator()
            {
                // A fresh enumerator restarts at pc 0 and carries the same three values.
                return new SizeMismatchMetadata(expectedLength, requestGuid, fileSize, 0, null);
            }
        }

        /// <summary>
        /// Holds the shared download resources and logger, and creates a VerifyLocalFileLength for
        /// each result type a on request, passing itself along as the owner.
        /// </summary>
        [Serializable]
        internal sealed class VerifyLocalFileLengthTypeFunc : FSharpTypeFunc
        {
            public Utilities.ResumeDownloaderResources downloaderResources;

            /// <summary>
            /// Curried logger taking an action, an optional status string, an optional metadata map
            /// and a log level, in that order.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;

            [DebuggerNonUserCode]
            internal VerifyLocalFileLengthTypeFunc(Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack)
            {
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
            }

            [DebuggerNonUserCode]
            public override object Specialize<a>()
            {
                // Each call creates a new function object; it receives the same resources and
                // logger that this object holds.
                return new VerifyLocalFileLength<a>(downloaderResources, logAndTrack, this);
            }
        }

        /// <summary>
        /// Two-argument function from (expected length, request guid) to either unit, meaning the
        /// size matches, or an early failure.
        /// </summary>
        [Serializable]
        internal sealed class VerifyLocalFileLength<a> : OptimizedClosures.FSharpFunc<long, Guid, FSharpChoice<Unit, Utilities.ChoiceOverload<a>>>
        {
            public Utilities.ResumeDownloaderResources downloaderResources;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;

            /// <summary>
            /// Invoke reads the resources and logger through this owner rather than through its own
            /// copies; Specialize gives both the same values.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public UtilitiesV2.VerifyLocalFileLengthTypeFunc owner;

            [DebuggerNonUserCode]
            internal VerifyLocalFileLength(Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, UtilitiesV2.VerifyLocalFileLengthTypeFunc b)
            {
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
                this.owner = b;
            }

            public override FSharpChoice<Unit, Utilities.ChoiceOverload<a>> Invoke(long expectedLength, Guid requestGuid)
            {
                UtilitiesV2.VerifyLocalFileLengthTypeFunc r = this.owner;
                // Built once and reused by every log call below, on both the success and the
                // mismatch paths.
                FSharpMap<string, string> c = new FSharpMap<string, string>(new VerifyLengthRequestMetadata(requestGuid, 0, null));
                FSharpOption<FSharpMap<string, string>> b = FSharpOption<FSharpMap<string, string>>.Some(c);
                // FileInfo.Length throws when the file does not exist; nothing here catches that,
                // so the exception reaches the caller. This size is read before any deletion and
                // later reported as actual_size.
                long e = new FileInfo(r.downloaderResources.DestPath).Length;
                // Exact equality only. Expected 1000 with 1000 on disk succeeds; 999 or 1001 both
                // go to the mismatch path.
                if (e == expectedLength)
                {
                    FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Unit>(r.logAndTrack, Utilities.AddonActionStrings.FileWrite, FSharpOption<string>.Some("success"), b, Utilities.LogLevel.Info);
                    // First choice with null, which is the unit value, meaning the length is
                    // correct.
                    return FSharpChoice<Unit, Utilities.ChoiceOverload<a>>.NewChoice1Of2(null);
                }
                try
                {
                    // Removes BaseDirPath recursively, with everything under it, not just the
                    // single file at DestPath.
                    Directory.Delete(r.downloaderResources.BaseDirPath, true);
                    FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Unit>(r.logAndTrack, Utilities.AddonActionStrings.FileDelete, FSharpOption<string>.Some("success"), b, Utilities.LogLevel.Info);
                }
                catch (Exception)
                {
                    // A failed delete is only logged at Error level. Execution continues and the
                    // size-mismatch failure below is still returned.
                    FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Unit>(r.logAndTrack, Utilities.AddonActionStrings.FileDelete, FSharpOption<string>.Some("failure"), b, Utilities.LogLevel.Error);
                }
                // Records expected and actual sizes for the failure. Example: expected 1000, found
                // 800 on disk.
                FSharpMap<string, string> i = new FSharpMap<string, string>(new SizeMismatchMetadata(expectedLength, requestGuid, e, 0, null));
                // Packs the mismatch as an early failure holding a FileWrite action with status
                // "invalid_size" and the size metadata; this method does not log it itself.
                Utilities.ChoiceOverload<a> choiceOverload = Utilities.ChoiceOverload<a>.NewEarlyFailure(Utilities.ChoiceMessage.NewAction(new Tuple<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(Utilities.AddonActionStrings.FileWrite, FSharpOption<string>.Some("invalid_size"), FSharpOption<FSharpMap<string, string>>.Some(i))));
                return FSharpChoice<Unit, Utilities.ChoiceOverload<a>>.NewChoice2Of2(choiceOverload);
            }
        }

        /// <summary>
        /// Yields a single ("request_guid", guid) pair, with the same step states as
        /// VerifyLengthRequestMetadata: 0 fresh, 1 yielded, 2 finished.
        /// </summary>
        [Serializable]
        [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
        [SpecialName]
        [CompilationMapping(SourceConstructFlags.Closure)]
        internal sealed class RequestGuidMetadata : GeneratedSequenceBase<Tuple<string, string>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Guid requestGuid;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public int pc;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Tuple<string, string> current;

            public RequestGuidMetadata(Guid requestGuid, int pc, Tuple<string, string> current)
            {
                this.requestGuid = requestGuid;
                this.pc = pc;
                this.current = current;
            }

            /// <summary>
            /// Returns 1 with the pair in current on the first call, then 0 on every later call.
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
                        // Formats the guid with a null format and the invariant culture, which
                        // gives the standard hyphenated text.
                        current = new Tuple<string, string>("request_guid", requestGuid.ToString(null, CultureInfo.InvariantCulture));
                        return 1;
                }
                current = null;
                return 0;
            }

            public override void Close()
            {
                // Closing moves straight to the finished state.
                pc = 2;
            }

            public override bool CheckClose
            {
                get { return false; }
            }

            [DebuggerNonUserCode]
            public override Tuple<string, string> LastGenerated
            {
                get { return current; }
            }

            [DebuggerNonUserCode]
            public override IEnumerator<Tuple<string, string>> GetFreshEnumerator()
            {
                // A fresh enumerator restarts at pc 0 with the same guid.
                return new RequestGuidMetadata(requestGuid, 0, null);
            }
        }

        /// <summary>
        /// Function value that wraps a given handler in a new HttpClient.
        /// </summary>
        [Serializable]
        internal sealed class CreateHttpClient : FSharpFunc<HttpClientHandler, HttpClient>
        {
            [DebuggerNonUserCode]
            internal CreateHttpClient()
            {
            }

            public override HttpClient Invoke(HttpClientHandler x)
            {
                // With this constructor the client takes ownership of the handler and disposes it
                // when the client itself is disposed.
                return new HttpClient(x);
            }
        }

        /// <summary>
        /// Function value that builds an HttpClientHandler routed through the given proxy.
        /// </summary>
        [Serializable]
        internal sealed class CreateHttpClientHandler : FSharpFunc<WebProxy, HttpClientHandler>
        {
            [DebuggerNonUserCode]
            internal CreateHttpClientHandler()
            {
            }

            public override HttpClientHandler Invoke(WebProxy x)
            {
                HttpClientHandler a = new HttpClientHandler();
                // Only Proxy is set; every other handler setting keeps its default value.
                a.Proxy = x;
                return a;
            }
        }

        /// <summary>
        /// Holds the app-state store, download resources and logger, and creates a GetLengthAndETag
        /// for each result type a on request.
        /// </summary>
        [Serializable]
        internal sealed class GetLengthAndETagTypeFunc : FSharpTypeFunc
        {
            public AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate;

            public Utilities.ResumeDownloaderResources downloaderResources;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;

            [DebuggerNonUserCode]
            internal GetLengthAndETagTypeFunc(AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack)
            {
                this.appstate = appstate;
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
            }

            [DebuggerNonUserCode]
            public override object Specialize<a>()
            {
                // Each specialization receives the same captured values and this object as its
                // owner.
                return new GetLengthAndETag<a>(appstate, downloaderResources, logAndTrack, this);
            }
        }

        [Serializable]
        internal sealed partial class GetLengthAndETag<a> : FSharpFunc<Unit, FSharpChoice<Tuple<FSharpOption<string>, FSharpOption<long>>, Utilities.ChoiceOverload<a>>>
        {
            public AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate;

            public Utilities.ResumeDownloaderResources downloaderResources;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public UtilitiesV2.GetLengthAndETagTypeFunc owner;

            [DebuggerNonUserCode]
            internal GetLengthAndETag(AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, UtilitiesV2.GetLengthAndETagTypeFunc b)
            {
                this.appstate = appstate;
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
                this.owner = b;
            }

            /// <summary>
            /// Asks the server for the file's tag and length with UtilitiesV1.StoredHeaderFunc's HEAD
            /// request, through the configured proxy when there is one. A missing or empty tag and a
            /// missing length are None.
            /// </summary>
            public override FSharpChoice<Tuple<FSharpOption<string>, FSharpOption<long>>, Utilities.ChoiceOverload<a>> Invoke(Unit unitVar)
            {
                // Builds a new StoredHeaderFunc from the same captured values on every call and
                // returns its result unchanged, so the header request runs again each time Invoke
                // is called.
                return new UtilitiesV1.StoredHeaderFunc<a>(appstate, downloaderResources, logAndTrack, null).Invoke(unitVar);
            }
        }

        /// <summary>
        /// Yields a single ("size", fSize) pair in invariant-culture digits, used as metadata when
        /// the stored size is logged.
        /// </summary>
        [Serializable]
        [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
        [SpecialName]
        [CompilationMapping(SourceConstructFlags.Closure)]
        internal sealed class FileSizeMetadata : GeneratedSequenceBase<Tuple<string, string>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public long fSize;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public int pc;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Tuple<string, string> current;

            public FileSizeMetadata(long fSize, int pc, Tuple<string, string> current)
            {
                this.fSize = fSize;
                this.pc = pc;
                this.current = current;
            }

            /// <summary>
            /// First call yields the size pair and sets pc to 1, the second sets pc to 2 and
            /// returns 0, and later calls keep returning 0.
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
                        current = new Tuple<string, string>("size", fSize.ToString(null, CultureInfo.InvariantCulture));
                        return 1;
                }
                current = null;
                return 0;
            }

            public override void Close()
            {
                // Closing moves straight to the finished state.
                pc = 2;
            }

            public override bool CheckClose
            {
                get { return false; }
            }

            [DebuggerNonUserCode]
            public override Tuple<string, string> LastGenerated
            {
                get { return current; }
            }

            [DebuggerNonUserCode]
            public override IEnumerator<Tuple<string, string>> GetFreshEnumerator()
            {
                // A fresh enumerator restarts at pc 0 with the same size.
                return new FileSizeMetadata(fSize, 0, null);
            }
        }

        [Serializable]
        internal sealed partial class EvaluateRemoteMetadata : FSharpFunc<Tuple<FSharpOption<string>, FSharpOption<long>>, FSharpChoice<UtilitiesV1.REQUEST_TYPE, Utilities.ChoiceOverload<Unit>>>
        {
            public AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate;

            public Utilities.ResumeDownloaderResources downloaderResources;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;

            /// <summary>
            /// Size of the local file, compared with the server length and passed on in a partial
            /// request.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public long fSize;

            /// <summary>
            /// Cached tag; it must match the server tag for either the early-success or the partial
            /// outcome.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public string cEtag;

            [DebuggerNonUserCode]
            internal EvaluateRemoteMetadata(AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, long fSize, string cEtag)
            {
                this.appstate = appstate;
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
                this.fSize = fSize;
                this.cEtag = cEtag;
            }

            /// <summary>
            /// Compares the server's tag and length from the header request with the cached tag and
            /// the size on disk, and picks the request to make.
            /// </summary>
            public override FSharpChoice<UtilitiesV1.REQUEST_TYPE, Utilities.ChoiceOverload<Unit>> Invoke(Tuple<FSharpOption<string>, FSharpOption<long>> tupledArg)
            {
                // A null option stands for None, meaning the server sent no usable tag or length.
                var etag = tupledArg.Item1;
                var size = tupledArg.Item2;
                FSharpChoice<UtilitiesV1.REQUEST_TYPE, Utilities.ChoiceOverload<Unit>> result;
                // All four conditions must hold. Example: server ("abc", 500), cached "abc", file
                // size 500 means the file on disk is already complete.
                if (etag != null && size != null && string.Equals(etag.Value, cEtag) && size.Value == fSize)
                {
                    var requestMetaData = FSharpOption<FSharpMap<string, string>>.Some(new FSharpMap<string, string>(new FileSizeMetadata(fSize, 0, null)));
                    // Stores the server length under ContentLengthKey as invariant text, and does
                    // so before the two log calls.
                    appstate.AddEntry(downloaderResources.ContentLengthKey, size.Value.ToString(CultureInfo.InvariantCulture));
                    FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast(logAndTrack, Utilities.AddonActionStrings.SetAppstateValue,
                        FSharpOption<string>.Some("size"), requestMetaData, Utilities.LogLevel.Info);
                    // No metadata map goes with this log entry.
                    FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast(logAndTrack, Utilities.AddonActionStrings.Verification,
                        FSharpOption<string>.Some("file_on_disk"), null, Utilities.LogLevel.Info);
                    // Second choice carrying an early success with the unit value, so no download
                    // request is chosen.
                    result = FSharpChoice<UtilitiesV1.REQUEST_TYPE, Utilities.ChoiceOverload<Unit>>.NewChoice2Of2(
                        Utilities.ChoiceOverload<Unit>.NewEarlySuccess(null));
                }
                else if (etag != null && string.Equals(etag.Value, cEtag))
                {
                    // Tag matches but the length differs or is missing. Example: server ("abc",
                    // 1000), cached "abc", file size 400 gives PARTIAL("abc", 400).
                    result = FSharpChoice<UtilitiesV1.REQUEST_TYPE, Utilities.ChoiceOverload<Unit>>.NewChoice1Of2(
                        UtilitiesV1.REQUEST_TYPE.NewPARTIAL(cEtag, fSize));
                }
                else
                {
                    // Reached when the server tag is missing or differs from the cached tag, even
                    // if the sizes agree. Example: server ("xyz", 500) against cached "abc" gives
                    // FULL.
                    result = FSharpChoice<UtilitiesV1.REQUEST_TYPE, Utilities.ChoiceOverload<Unit>>.NewChoice1Of2(UtilitiesV1.REQUEST_TYPE.FULL);
                }
                return Utilities.either.ReturnFrom(result);
            }
        }
    }
}
