/*
 * Performs one conditional HTTP download as a chain of F# function objects, each returning a
 * Choice and handing on to the next step through Utilities.either.Run or Bind.
 * ConditionalDownloadRequest sends the GET and picks a branch by status code. On a 200,
 * DeleteDirectoryThenWrite clears the request folder and passes control to
 * SaveHeadersAndWriteToDisk. That step records the ETag and Content-Length in app state, writes
 * the body and gives the written byte count to VerifyDownloadedFile. SizeAppstateMetadata supplies
 * the log fields used when the size has to come from that count, and all steps pass the same app
 * state adapter, resources, helper, logging function, request GUID and response along through
 * their constructors.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Globalization;
using AddOn.Interfaces.V1;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Core.CompilerServices;
using Microsoft.FSharp.Collections;

namespace Addon.Common
{
    public static partial class UtilitiesV4
    {
        
        /// <summary>
        /// Lazy F# sequence of two string pairs, built as a state machine on pc. Starting from 0,
        /// it yields ("size", fileSize) first, then ("request_guid", requestGuid), both formatted
        /// with the invariant culture, and then ends. It feeds an FSharpMap that is used as log
        /// metadata.
        /// </summary>
        [Microsoft.FSharp.Core.CompilationMappingAttribute(Microsoft.FSharp.Core.SourceConstructFlags.Closure)]
        [Serializable]
        [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
        internal sealed class SizeAppstateMetadata : GeneratedSequenceBase<Tuple<string, string>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Guid requestGuid;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public long fileSize;
            /// <summary>
            /// State of the sequence: 1 means size was yielded, 2 means the GUID was yielded, and 3
            /// means finished. Any other value, 0 included, is treated as not started and goes to
            /// the default branch.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public int pc;
            /// <summary>
            /// Pair last yielded, exposed through LastGenerated. It is set to null once the
            /// sequence runs out.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Tuple<string, string> current;

            public SizeAppstateMetadata(Guid requestGuid, long fileSize, int pc, Tuple<string, string> current)
            {
                this.requestGuid = requestGuid;
                this.fileSize = fileSize;
                this.pc = pc;
                this.current = current;
            }

            /// <summary>
            /// Returns 1 when current holds a new element and 0 at the end; next is never assigned,
            /// so this sequence never hands off to another. Trace from pc 0: default yields size
            /// and sets 1, case 1 yields request_guid and sets 2, case 2 sets 3 and ends, and any
            /// later call stays at 3 and returns 0.
            /// </summary>
            public override int GenerateNext(ref IEnumerable<Tuple<string, string>> next)
            {
                switch (pc)
                {
                    case 1:
                        pc = 2;
                        current = new Tuple<string, string>("request_guid", requestGuid.ToString(null, CultureInfo.InvariantCulture));
                        return 1;
                    case 2:
                        pc = 3;
                        break;
                    case 3:
                        break;
                    // Reached for pc 0, the start value that every constructor call in this
                    // document and GetFreshEnumerator pass in.
                    default:
                        pc = 1;
                        current = new Tuple<string, string>("size", fileSize.ToString(null, CultureInfo.InvariantCulture));
                        return 1;
                }
                current = null;
                return 0;
            }

            /// <summary>
            /// Jumps straight to the finished state, so later GenerateNext calls return 0 without
            /// yielding anything more.
            /// </summary>
            public override void Close()
            {
                pc = 3;
            }

            /// <summary>
            /// Returns false, since the sequence holds nothing that would need closing when
            /// enumeration stops early.
            /// </summary>
            public override bool CheckClose
            {
                get
                {
                    return false;
                }
            }

            public override Tuple<string, string> LastGenerated
            {
                [DebuggerNonUserCode]
                get
                {
                    return this.current;
                }
            }

            /// <summary>
            /// Each enumeration gets its own instance at pc 0 with the same GUID and size.
            /// Enumerating twice therefore yields both pairs twice, and this instance's state is
            /// never advanced.
            /// </summary>
            [DebuggerNonUserCode]
            public override IEnumerator<Tuple<string, string>> GetFreshEnumerator()
            {
                return new UtilitiesV4.SizeAppstateMetadata(this.requestGuid, this.fileSize, 0, null);
            }
        }
        
        /// <summary>
        /// Continuation run after the body has been written, taking the number of bytes written. It
        /// verifies the file against the Content-Length header when the response had one, and
        /// against the written count otherwise. The VerifyFile result is then handed with
        /// LogDownloadComplete to Utilities.either.Bind.
        /// </summary>
        [Serializable]
        internal sealed class VerifyDownloadedFile : FSharpFunc<long, FSharpChoice<Microsoft.FSharp.Core.Unit, Utilities.ChoiceMessage>>
        {
            
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public UtilitiesV1.IDownloadResumeHelper mDownLoaderHelper;
            
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Microsoft.FSharp.Core.Unit>>>> logAndTrack;

            public IAppStateDataStoreAdapterV1 appstate;

            public Utilities.ResumeDownloaderResources downloaderResources;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Guid requestGuid;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<FSharpMap<string, string>> metaData;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public HttpResponseMessage response;

            /// <summary>
            /// Content-Length read by SaveHeadersAndWriteToDisk. It is null (None) when the header
            /// was absent or reading it threw.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<long> sizeHeader;

            [DebuggerNonUserCode]
            internal VerifyDownloadedFile(IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, UtilitiesV1.IDownloadResumeHelper mDownLoaderHelper, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Microsoft.FSharp.Core.Unit>>>> logAndTrack, Guid requestGuid, FSharpOption<FSharpMap<string, string>> metaData, HttpResponseMessage response, FSharpOption<long> sizeHeader)
            {
                this.appstate = appstate;
                this.downloaderResources = downloaderResources;
                this.mDownLoaderHelper = mDownLoaderHelper;
                this.logAndTrack = logAndTrack;
                this.requestGuid = requestGuid;
                this.metaData = metaData;
                this.response = response;
                this.sizeHeader = sizeHeader;
            }

            /// <summary>
            /// writtenSize is ignored when sizeHeader is set. For example, a header of 1000 with
            /// 900 bytes written is verified against 1000, not 900, and no size is stored here
            /// because SaveHeadersAndWriteToDisk already stored the header value.
            /// </summary>
            public override FSharpChoice<Microsoft.FSharp.Core.Unit, Utilities.ChoiceMessage> Invoke(long writtenSize)
            {
                FSharpChoice<Microsoft.FSharp.Core.Unit, Utilities.ChoiceMessage> verified;
                // A null FSharpOption is F#'s None, so this branch runs only when a Content-Length
                // was actually read.
                if (this.sizeHeader != null)
                {
                    verified = this.mDownLoaderHelper.VerifyFile(this.sizeHeader.Value, this.requestGuid, this.downloaderResources.BaseDirPath, this.downloaderResources.DestPath, this.logAndTrack);
                }
                else
                {
                    // With no Content-Length, the written count becomes the size, and it is logged
                    // and stored just as a header value would be. For example, 52428 bytes written
                    // stores "52428" under the content-length key and verifies against 52428.
                    FSharpMap<string, string> sizeMetadata = new FSharpMap<string, string>(new UtilitiesV4.SizeAppstateMetadata(this.requestGuid, writtenSize, 0, null));
                    FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Microsoft.FSharp.Core.Unit>(this.logAndTrack, Utilities.AddonActionStrings.SetAppstateValue, FSharpOption<string>.Some("size"), FSharpOption<FSharpMap<string, string>>.Some(sizeMetadata), Utilities.LogLevel.Info);
                    this.appstate.AddEntry(this.downloaderResources.ContentLengthKey, writtenSize.ToString(null, CultureInfo.InvariantCulture));
                    verified = this.mDownLoaderHelper.VerifyFile(writtenSize, this.requestGuid, this.downloaderResources.BaseDirPath, this.downloaderResources.DestPath, this.logAndTrack);
                }
                // Both branches end here. LogDownloadComplete receives the request metadata and
                // the response so that the completion log can describe this download.
                return Utilities.either.Bind<Microsoft.FSharp.Core.Unit, Utilities.ChoiceMessage, Microsoft.FSharp.Core.Unit>(verified, new UtilitiesV4.LogDownloadComplete(this.logAndTrack, this.metaData, this.response));
            }
        }

        /// <summary>
        /// Step for a full 200 response, run after the folder has been cleared. It records the
        /// response's ETag and Content-Length in app state with log entries, writes the body
        /// through WriteToDisk, then binds the written count to VerifyDownloadedFile. Header values
        /// are stored before the write starts, so they are in app state even when writing returns a
        /// failure.
        /// </summary>
        [Serializable]
        internal sealed class SaveHeadersAndWriteToDisk : FSharpFunc<Microsoft.FSharp.Core.Unit, FSharpChoice<Microsoft.FSharp.Core.Unit, Utilities.ChoiceMessage>>
        {
            public IAppStateDataStoreAdapterV1 appstate;

            public Utilities.ResumeDownloaderResources downloaderResources;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public UtilitiesV1.IDownloadResumeHelper mDownLoaderHelper;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Microsoft.FSharp.Core.Unit>>>> logAndTrack;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Guid requestGuid;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<FSharpMap<string, string>> metaData;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public HttpResponseMessage response;

            [DebuggerNonUserCode]
            internal SaveHeadersAndWriteToDisk(IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, UtilitiesV1.IDownloadResumeHelper mDownLoaderHelper, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Microsoft.FSharp.Core.Unit>>>> logAndTrack, Guid requestGuid, FSharpOption<FSharpMap<string, string>> metaData, HttpResponseMessage response)
            {
                this.appstate = appstate;
                this.downloaderResources = downloaderResources;
                this.mDownLoaderHelper = mDownLoaderHelper;
                this.logAndTrack = logAndTrack;
                this.requestGuid = requestGuid;
                this.metaData = metaData;
                this.response = response;
            }

            public override FSharpChoice<Microsoft.FSharp.Core.Unit, Utilities.ChoiceMessage> Invoke(Microsoft.FSharp.Core.Unit unitVar)
            {
                FSharpOption<string> etag;
                // Headers.ETag is null when the header is absent, so reading Tag then throws. The
                // catch turns that, and any other failure here, into None.
                try
                {
                    string headerTag = this.response.Headers.ETag.Tag;
                    // An empty tag string is treated the same as a missing header.
                    etag = string.IsNullOrEmpty(headerTag) ? null : FSharpOption<string>.Some(headerTag);
                }
                catch (Exception)
                {
                    etag = null;
                }

                FSharpOption<long> sizeHeader;
                // ContentLength is a nullable long, and OfNullable maps null to None. An exception
                // while reading the header also ends as None.
                try
                {
                    sizeHeader = OptionModule.OfNullable<long>(this.response.Content.Headers.ContentLength);
                }
                catch (Exception)
                {
                    sizeHeader = null;
                }

                // When sizeHeader is None, both maps give None, so no size metadata is built. For
                // a header of 2048, the value 2048 is formatted and passed to BuildSizeMetaData
                // with the request GUID.
                FSharpOption<FSharpMap<string, string>> sizeMetadata = OptionModule.Map<string, FSharpMap<string, string>>(new UtilitiesV4.BuildSizeMetaData(this.requestGuid), OptionModule.Map<long, string>(new UtilitiesV4.FormatFileSize(), sizeHeader));
                // Iterate runs StoreSizeInAppState only when a Content-Length was read, giving it
                // the formatted length and the metadata built above. With no header, nothing is
                // stored and VerifyDownloadedFile stores the written count later.
                OptionModule.Iterate<string>(new UtilitiesV4.StoreSizeInAppState(this.appstate, this.downloaderResources, this.logAndTrack, sizeMetadata), OptionModule.Map<long, string>(new UtilitiesV4.FormatContentLength(), sizeHeader));

                // etag is None both for a missing header and for an empty tag.
                if (etag != null)
                {
                    string tag = etag.Value;
                    // The log entry for the saved tag carries metadata from EtagMetaDataEntries
                    // for this request GUID and tag, and the tag is logged before it is saved
                    // under EtagKey.
                    FSharpMap<string, string> etagMetadata = new FSharpMap<string, string>(UtilitiesV4.EtagMetaDataEntries(this.requestGuid, tag));
                    FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Microsoft.FSharp.Core.Unit>(this.logAndTrack, Utilities.AddonActionStrings.SetAppstateValue, FSharpOption<string>.Some("etag"), FSharpOption<FSharpMap<string, string>>.Some(etagMetadata), Utilities.LogLevel.Info);
                    this.appstate.AddEntry(this.downloaderResources.EtagKey, tag);
                }
                else
                {
                    // A missing ETag is only logged, at Info level, and does not stop the
                    // download. Nothing is written under the etag key in this case.
                    FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Microsoft.FSharp.Core.Unit>(this.logAndTrack, Utilities.AddonActionStrings.FailureRetrieveEtag, FSharpOption<string>.Some("missing"), this.metaData, Utilities.LogLevel.Info);
                }

                // The sizeHeader read above is passed on so that verification can prefer it over
                // the written count. WriteToDisk's long result is what VerifyDownloadedFile
                // receives through Bind.
                return Utilities.either.Bind<long, Utilities.ChoiceMessage, Microsoft.FSharp.Core.Unit>(this.mDownLoaderHelper.WriteToDisk(this.response, this.downloaderResources.BaseDirPath, this.downloaderResources.DestPath, this.logAndTrack), new UtilitiesV4.VerifyDownloadedFile(this.appstate, this.downloaderResources, this.mDownLoaderHelper, this.logAndTrack, this.requestGuid, this.metaData, this.response, sizeHeader));
            }
        }

        /// <summary>
        /// First step of the 200 branch. It calls TryDeleteDirectory for this request GUID under
        /// BaseDirPath and hands that result and SaveHeadersAndWriteToDisk to
        /// Utilities.either.Bind, so headers and body are handled after the delete step.
        /// </summary>
        [Serializable]
        internal sealed class DeleteDirectoryThenWrite : FSharpFunc<Microsoft.FSharp.Core.Unit, FSharpChoice<Microsoft.FSharp.Core.Unit, Utilities.ChoiceMessage>>
        {
            public IAppStateDataStoreAdapterV1 appstate;

            public Utilities.ResumeDownloaderResources downloaderResources;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public UtilitiesV1.IDownloadResumeHelper mDownLoaderHelper;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Microsoft.FSharp.Core.Unit>>>> logAndTrack;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Guid requestGuid;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<FSharpMap<string, string>> metaData;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public HttpResponseMessage response;

            [DebuggerNonUserCode]
            internal DeleteDirectoryThenWrite(IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, UtilitiesV1.IDownloadResumeHelper mDownLoaderHelper, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Microsoft.FSharp.Core.Unit>>>> logAndTrack, Guid requestGuid, FSharpOption<FSharpMap<string, string>> metaData, HttpResponseMessage response)
            {
                this.appstate = appstate;
                this.downloaderResources = downloaderResources;
                this.mDownLoaderHelper = mDownLoaderHelper;
                this.logAndTrack = logAndTrack;
                this.requestGuid = requestGuid;
                this.metaData = metaData;
                this.response = response;
            }

            public override FSharpChoice<Microsoft.FSharp.Core.Unit, Utilities.ChoiceMessage> Invoke(Microsoft.FSharp.Core.Unit unitVar)
            {
                return Utilities.either.Bind<Microsoft.FSharp.Core.Unit, Utilities.ChoiceMessage, Microsoft.FSharp.Core.Unit>(this.mDownLoaderHelper.TryDeleteDirectory(this.requestGuid, this.downloaderResources.BaseDirPath, this.logAndTrack), new UtilitiesV4.SaveHeadersAndWriteToDisk(this.appstate, this.downloaderResources, this.mDownLoaderHelper, this.logAndTrack, this.requestGuid, this.metaData, this.response));
            }
        }

        /// <summary>
        /// Entry step of the chain, run as a unit function with the request type and expected size
        /// fixed at construction. Each Invoke creates its own request GUID and HttpClient, so
        /// nothing carries over between calls on one instance.
        /// </summary>
        [Serializable]
        internal sealed class ConditionalDownloadRequest : FSharpFunc<Microsoft.FSharp.Core.Unit, FSharpChoice<Microsoft.FSharp.Core.Unit, Utilities.ChoiceMessage>>
        {
            public IAppStateDataStoreAdapterV1 appstate;

            public Utilities.ResumeDownloaderResources downloaderResources;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public UtilitiesV1.IDownloadResumeHelper mDownLoaderHelper;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Microsoft.FSharp.Core.Unit>>>> logAndTrack;

            /// <summary>
            /// Expected full size of the file, used only on the 206 branch, where it is passed to
            /// WriteResponseToDisk.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<long> expectedFileSize;

            /// <summary>
            /// A PARTIAL value carries the If-Range value as item1 and the byte offset to resume
            /// from as item2. Any other value asks for the whole file.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public UtilitiesV1.REQUEST_TYPE requestType;

            [DebuggerNonUserCode]
            internal ConditionalDownloadRequest(IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, UtilitiesV1.IDownloadResumeHelper mDownLoaderHelper, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Microsoft.FSharp.Core.Unit>>>> logAndTrack, FSharpOption<long> expectedFileSize, UtilitiesV1.REQUEST_TYPE requestType)
            {
                this.appstate = appstate;
                this.downloaderResources = downloaderResources;
                this.mDownLoaderHelper = mDownLoaderHelper;
                this.logAndTrack = logAndTrack;
                this.expectedFileSize = expectedFileSize;
                this.requestType = requestType;
            }

            /// <summary>
            /// Sends the GET for the chosen request type, through the proxy from app state when one
            /// is set, and dispatches on the status: 200 replaces the folder and writes the whole
            /// body, 206 appends to the part on disk and checks the stored full size, 416 clears the
            /// resume state and fails, and any other status fails with the status name.
            /// </summary>
            public override FSharpChoice<Microsoft.FSharp.Core.Unit, Utilities.ChoiceMessage> Invoke(Microsoft.FSharp.Core.Unit unitVar)
            {
                // A new GUID per call ties together every log entry and app state metadata map of
                // this attempt.
                Guid requestGuid = Guid.NewGuid();
                // Metadata holding just this GUID. It is reused by the full-download log and by
                // every branch below.
                FSharpOption<FSharpMap<string, string>> metaData = FSharpOption<FSharpMap<string, string>>.Some(new FSharpMap<string, string>(new UtilitiesV4.RequestGuidSequence(requestGuid, 0, null)));
                // Both Map steps run only when CreateWebProxyV1 returns Some for the app state.
                // With None, the plain HttpClient given to DefaultValue is used.
                HttpClient client = OptionModule.DefaultValue(new HttpClient(), OptionModule.Map(new UtilitiesV4.CreateHttpClient(), OptionModule.Map(new UtilitiesV4.CreateHttpClientHandler(), UtilitiesV1.CreateWebProxyV1(this.appstate))));
                // The body below runs with the chosen client through Utilities.Using, and its
                // Choice is the result of Invoke.
                return Utilities.Using(Utilities.either, client, FSharpFunc<HttpClient, FSharpChoice<Microsoft.FSharp.Core.Unit, Utilities.ChoiceMessage>>.FromConverter(c =>
                {
                    // Added to the client's default headers, so it goes on the request made below
                    // along with any Range headers.
                    c.DefaultRequestHeaders.Add("User-Agent", "MelvaTo Addon");
                    if (this.requestType is UtilitiesV1.REQUEST_TYPE.PARTIAL partial)
                    {
                        // The part on disk is kept, so only the bytes after it are asked for, if the server
                        // still holds the stored ETag.
                        c.DefaultRequestHeaders.Add("Range", "bytes=" + partial.item2.ToString(CultureInfo.InvariantCulture) + "-");
                        // For an item2 of 52428, the request carries Range: bytes=52428-. Under
                        // HTTP If-Range rules, a server whose current ETag no longer matches item1
                        // sends the whole file with 200, which then follows the full path below
                        // instead of appending.
                        c.DefaultRequestHeaders.Add("If-Range", partial.item1);
                        // The partial start log carries the resume offset as well as the GUID,
                        // unlike the full start log, which carries only the GUID.
                        FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Microsoft.FSharp.Core.Unit>(this.logAndTrack, Utilities.AddonActionStrings.DownloadStart, FSharpOption<string>.Some("get_partial"), FSharpOption<FSharpMap<string, string>>.Some(new FSharpMap<string, string>(new UtilitiesV4.SizeAndRequestGuidSequence(requestGuid, partial.item2, 0, null))), Utilities.LogLevel.Info);
                    }
                    else
                    {
                        FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Microsoft.FSharp.Core.Unit>(this.logAndTrack, Utilities.AddonActionStrings.DownloadStart, FSharpOption<string>.Some("get_full"), metaData, Utilities.LogLevel.Info);
                    }
                    // Sent with the client that holds the headers set above, so the status depends
                    // on whether the range was honoured.
                    HttpResponseMessage response = this.mDownLoaderHelper.MakeConditionalGetRequest(this.downloaderResources.RequestUrl, c);
                    switch (response.StatusCode)
                    {
                        // 200 brings the whole body, so the old folder is removed first and the
                        // ETag and size are stored again.
                        case HttpStatusCode.OK:
                            return Utilities.either.Run(new UtilitiesV4.DeleteDirectoryThenWrite(this.appstate, this.downloaderResources, this.mDownLoaderHelper, this.logAndTrack, requestGuid, metaData, response));
                        // 206 brings only the remainder; the part already on disk is kept, and the
                        // expected full size goes along for the check.
                        case HttpStatusCode.PartialContent:
                            return Utilities.either.Run(new UtilitiesV4.WriteResponseToDisk(this.downloaderResources, this.mDownLoaderHelper, this.logAndTrack, this.expectedFileSize, requestGuid, metaData, response));
                        // 416 means the requested range cannot be served from the server's current
                        // file, so CleanupDownload receives app state to reset the resume data.
                        case HttpStatusCode.RequestedRangeNotSatisfiable:
                            return Utilities.either.Run(new UtilitiesV4.CleanupDownload(this.appstate, this.downloaderResources, this.mDownLoaderHelper, this.logAndTrack, requestGuid, metaData, response));
                        // Every other code, 304 and server errors among them, ends here with the
                        // response.
                        default:
                            return Utilities.either.Run(new UtilitiesV4.ReturnDownloadComplete(metaData, response));
                    }
                }));
            }
        }
    }
}
