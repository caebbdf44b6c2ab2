/*
 * Builds the completion path of a resumable download as chained function objects that pass results
 * through the either builder, plus small sequences that yield metadata pairs. The success path
 * starts in WriteResponseStep, which writes the response to disk. It continues into
 * CheckExpectedSizeStep, which requires a known expected size, then VerifyFileStep, which has the
 * helper check the file, and ends in LogDownloadCompleteStep, which logs the status.
 * ResetDownloadStep clears the stored ETag and content-length entries, asks the helper to delete
 * the download directory and then ends in FailWithStatusStep, which turns the HTTP status into a
 * failure-branch message. Each step passes its captured helper, resources, logger, request id,
 * metadata and response on when it builds the next step.
 */
using AddOn.Interfaces.V1;
using FSharp.Data;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Core.CompilerServices;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using static Addon.Common.Utilities;
namespace Addon.Common
{
    public static partial class UtilitiesV1
    {
        /// <summary>
        /// Lazily yields ("size", size) and then ("request_guid", requestGuid), driven by pc: 0
        /// means not started, 1 means the size pair is out, 2 means the guid pair is out, and 3
        /// means finished.
        /// </summary>
        [Serializable]
        [CompilationMapping(SourceConstructFlags.Closure)]
        internal sealed class SizeMetaDataSequence : GeneratedSequenceBase<Tuple<string, string>>
        {
            /// <summary>
            /// Both captured values are formatted with the invariant culture, so the text does not
            /// vary with the machine's locale.
            /// </summary>
            public Guid requestGuid;
            public long size;

            /// <summary>
            /// Position in the sequence; GetFreshEnumerator restarts it at 0, so each enumeration
            /// yields both pairs again.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public int pc;

            /// <summary>
            /// Pair most recently yielded and exposed through LastGenerated; it is set back to null
            /// once the sequence ends.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Tuple<string, string> current;

            public SizeMetaDataSequence(Guid requestGuid, long size, int pc, Tuple<string, string> current)
            {
                this.requestGuid = requestGuid;
                this.size = size;
                this.pc = pc;
                this.current = current;
            }

            /// <summary>
            /// Returns 1 when a new pair is ready in current and 0 when the sequence is finished;
            /// next is left unchanged because no nested sequence is spliced in.
            /// </summary>
            public override int GenerateNext(ref IEnumerable<Tuple<string, string>> next)
            {
                switch (this.pc)
                {
                    // Second call: the size pair has been yielded, so emit the guid pair and move
                    // to 2.
                    case 1:
                        this.pc = 2;
                        this.current = new Tuple<string, string>("request_guid", this.requestGuid.ToString(null, CultureInfo.InvariantCulture));
                        return 1;

                    // Third call: both pairs are out, so mark the sequence finished (3) and fall
                    // through to the end result.
                    case 2:
                        this.pc = 3;
                        break;

                    // The sequence is already finished, including after Close, so every further
                    // call returns 0.
                    case 3:
                        break;

                    // First call (pc 0, or any value not listed): emit the size pair first. For a
                    // size of 2048 the pair is ("size", "2048").
                    default:
                        this.pc = 1;
                        this.current = new Tuple<string, string>("size", this.size.ToString(CultureInfo.InvariantCulture));
                        return 1;
                }
                // Clearing current keeps LastGenerated from reporting a stale pair after the end.
                this.current = null;
                return 0;
            }

            /// <summary>
            /// Jumps straight to the finished state, so later GenerateNext calls yield nothing.
            /// </summary>
            public override void Close()
            {
                this.pc = 3;
            }

            public override bool CheckClose => false;

            [DebuggerNonUserCode]
            public override Tuple<string, string> LastGenerated => this.current;

            [DebuggerNonUserCode]
            public override IEnumerator<Tuple<string, string>> GetFreshEnumerator()
            {
                // Each enumeration gets its own object at pc 0 with an empty current, so
                // enumerators do not share position with this instance.
                return new UtilitiesV1.SizeMetaDataSequence(this.requestGuid, this.size, 0, null);
            }
        }
        /// <summary>
        /// Same state machine with a single pair: pc 0 yields ("request_guid", guid) and moves to
        /// 1. The next call moves to 2 and ends, and 2 stays finished.
        /// </summary>
        [Serializable]
        [CompilationMapping(SourceConstructFlags.Closure)]
        internal sealed class RequestGuidMetaDataSequence : GeneratedSequenceBase<Tuple<string, string>>
        {
            public Guid requestGuid;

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
                        // A null format string makes Guid use its default hyphenated form.
                        this.current = new Tuple<string, string>("request_guid", this.requestGuid.ToString(null, CultureInfo.InvariantCulture));
                        return 1;
                }
                this.current = null;
                return 0;
            }

            public override void Close()
            {
                // The finished state of this one-item sequence is 2, not 3.
                this.pc = 2;
            }

            public override bool CheckClose => false;

            [DebuggerNonUserCode]
            public override Tuple<string, string> LastGenerated => this.current;

            [DebuggerNonUserCode]
            public override IEnumerator<Tuple<string, string>> GetFreshEnumerator()
            {
                return new UtilitiesV1.RequestGuidMetaDataSequence(this.requestGuid, 0, null);
            }
        }
        /// <summary>
        /// End of the reset path: ignores its unit input and returns the failure branch, so the
        /// chain finishes with an action message instead of a success value.
        /// </summary>
        [Serializable]
        internal sealed class FailWithStatusStep : FSharpFunc<Microsoft.FSharp.Core.Unit, FSharpChoice<Microsoft.FSharp.Core.Unit, ChoiceMessage>>
        {
            public FSharpOption<FSharpMap<string, string>> metaData;
            public HttpResponseMessage response;

            [DebuggerNonUserCode]
            internal FailWithStatusStep(FSharpOption<FSharpMap<string, string>> metaData, HttpResponseMessage response)
            {
                this.metaData = metaData;
                this.response = response;
            }

            public override FSharpChoice<Microsoft.FSharp.Core.Unit, ChoiceMessage> Invoke(Microsoft.FSharp.Core.Unit _arg8)
            {
                // The status is the lower-cased enum name; for example, HttpStatusCode.NotFound
                // gives "notfound". The action is DownloadComplete with the captured metadata,
                // even though it travels as the failure branch.
                return Utilities.either.ReturnFrom(FSharpChoice<Microsoft.FSharp.Core.Unit, ChoiceMessage>
                    .NewChoice2Of2(
                    ChoiceMessage
                        .NewAction(Tuple.Create(AddonActionStrings.DownloadComplete, (FSharpOption<string>)FSharpOption<string>.Some((this.response).StatusCode.ToString().ToLowerInvariant()), (FSharpOption<FSharpMap<string, string>>)metaData))
                        ));
            }
        }
        /// <summary>
        /// Reset path: discards the saved resume state for this download before reporting the
        /// response status.
        /// </summary>
        [Serializable]
        internal sealed class ResetDownloadStep : FSharpFunc<Microsoft.FSharp.Core.Unit, FSharpChoice<Microsoft.FSharp.Core.Unit, ChoiceMessage>>
        {
            public UtilitiesV1.IDownloadResumeHelper mDownLoaderHelper;

            public IAppStateDataStoreAdapterV1 appstate;

            public ResumeDownloaderResources downloaderResources;

            public FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Microsoft.FSharp.Core.Unit>>>> logAndTrack;

            public Guid requestGuid;

            public FSharpOption<FSharpMap<string, string>> metaData;

            public HttpResponseMessage response;

            [DebuggerNonUserCode]
            internal ResetDownloadStep(UtilitiesV1.IDownloadResumeHelper mDownLoaderHelper, IAppStateDataStoreAdapterV1 appstate, ResumeDownloaderResources downloaderResources, FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Microsoft.FSharp.Core.Unit>>>> logAndTrack, Guid requestGuid, FSharpOption<FSharpMap<string, string>> metaData, HttpResponseMessage response)
            {
                this.mDownLoaderHelper = mDownLoaderHelper;
                this.appstate = appstate;
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
                this.requestGuid = requestGuid;
                this.metaData = metaData;
                this.response = response;
            }

            public override FSharpChoice<Microsoft.FSharp.Core.Unit, ChoiceMessage> Invoke(Microsoft.FSharp.Core.Unit unitVar)
            {
                // Both stored resume entries are removed before the directory deletion is tried,
                // so they are gone even if that deletion fails and its error is returned.
                this.appstate.RemoveEntry(this.downloaderResources.EtagKey);
                this.appstate.RemoveEntry(this.downloaderResources.ContentLengthKey);
                // FailWithStatusStep runs only when TryDeleteDirectory succeeds; a failure from
                // the delete is returned in place of the status message.
                return Utilities.either.Bind<Microsoft.FSharp.Core.Unit, ChoiceMessage, Microsoft.FSharp.Core.Unit>(this.mDownLoaderHelper.TryDeleteDirectory(this.requestGuid, this.downloaderResources.BaseDirPath, this.logAndTrack), new UtilitiesV1.FailWithStatusStep(this.metaData, this.response));
            }
        }
        /// <summary>
        /// Last step of the success path: logs completion and produces a plain success.
        /// </summary>
        [Serializable]
        internal sealed class LogDownloadCompleteStep : FSharpFunc<Microsoft.FSharp.Core.Unit, FSharpChoice<Microsoft.FSharp.Core.Unit, ChoiceMessage>>
        {
            public FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Microsoft.FSharp.Core.Unit>>>> logAndTrack;

            public FSharpOption<FSharpMap<string, string>> metaData;

            public HttpResponseMessage response;

            [DebuggerNonUserCode]
            internal LogDownloadCompleteStep(FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Microsoft.FSharp.Core.Unit>>>> logAndTrack, FSharpOption<FSharpMap<string, string>> metaData, HttpResponseMessage response)
            {
                this.logAndTrack = logAndTrack;
                this.metaData = metaData;
                this.response = response;
            }

            public override FSharpChoice<Microsoft.FSharp.Core.Unit, ChoiceMessage> Invoke(Microsoft.FSharp.Core.Unit _arg7)
            {
                // For a 206 response the status text is "partialcontent".
                string status = this.response.StatusCode.ToString().ToLowerInvariant();
                // The curried logger takes the action, the optional status text, the optional
                // metadata and then the level, applied in that order.
                this.logAndTrack.Invoke(AddonActionStrings.DownloadComplete).Invoke(FSharpOption<string>.Some(status)).Invoke(this.metaData).Invoke(LogLevel.Info);
                // F# represents unit as null, so this is a success that carries no value.
                return Utilities.either.Return<Microsoft.FSharp.Core.Unit, ChoiceMessage>(null);
            }
        }
        /// <summary>
        /// Receives a size and asks the helper to verify the file under BaseDirPath and DestPath
        /// against it.
        /// </summary>
        [Serializable]
        internal sealed class VerifyFileStep : FSharpFunc<long, FSharpChoice<Microsoft.FSharp.Core.Unit, ChoiceMessage>>
        {
            public UtilitiesV1.IDownloadResumeHelper mDownLoaderHelper;
            public ResumeDownloaderResources downloaderResources;
            public FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Microsoft.FSharp.Core.Unit>>>> logAndTrack;
            public Guid requestGuid;
            public FSharpOption<FSharpMap<string, string>> metaData;
            public HttpResponseMessage response;

            [DebuggerNonUserCode]
            internal VerifyFileStep(UtilitiesV1.IDownloadResumeHelper mDownLoaderHelper, ResumeDownloaderResources downloaderResources, FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Microsoft.FSharp.Core.Unit>>>> logAndTrack, Guid requestGuid, FSharpOption<FSharpMap<string, string>> metaData, HttpResponseMessage response)
            {
                this.mDownLoaderHelper = mDownLoaderHelper;
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
                this.requestGuid = requestGuid;
                this.metaData = metaData;
                this.response = response;
            }

            public override FSharpChoice<Microsoft.FSharp.Core.Unit, ChoiceMessage> Invoke(long _arg6)
            {
                // LogDownloadCompleteStep runs only after VerifyFile succeeds; a verification
                // failure ends the chain without the completion log.
                return Utilities.either.Bind<Microsoft.FSharp.Core.Unit, ChoiceMessage, Microsoft.FSharp.Core.Unit>((this.mDownLoaderHelper).VerifyFile(_arg6, this.requestGuid, (this.downloaderResources).BaseDirPath, (this.downloaderResources).DestPath, this.logAndTrack), new UtilitiesV1.LogDownloadCompleteStep(this.logAndTrack, this.metaData, this.response));
            }
        }
        /// <summary>
        /// Gate between writing and verifying: the chain continues only when an expected file size
        /// is known.
        /// </summary>
        [Serializable]
        internal sealed class CheckExpectedSizeStep : FSharpFunc<long, FSharpChoice<Microsoft.FSharp.Core.Unit, ChoiceMessage>>
        {
            public UtilitiesV1.IDownloadResumeHelper mDownLoaderHelper;

            public ResumeDownloaderResources downloaderResources;

            public FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Microsoft.FSharp.Core.Unit>>>> logAndTrack;

            /// <summary>
            /// None means the expected length is unknown, and that ends the chain with
            /// content_length_missing.
            /// </summary>
            public FSharpOption<long> expectedFileSize;

            public Guid requestGuid;

            public FSharpOption<FSharpMap<string, string>> metaData;

            public HttpResponseMessage response;

            [DebuggerNonUserCode]
            internal CheckExpectedSizeStep(UtilitiesV1.IDownloadResumeHelper mDownLoaderHelper, ResumeDownloaderResources downloaderResources, FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Microsoft.FSharp.Core.Unit>>>> logAndTrack, FSharpOption<long> expectedFileSize, Guid requestGuid, FSharpOption<FSharpMap<string, string>> metaData, HttpResponseMessage response)
            {
                this.mDownLoaderHelper = mDownLoaderHelper;
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
                this.expectedFileSize = expectedFileSize;
                this.requestGuid = requestGuid;
                this.metaData = metaData;
                this.response = response;
            }

            public override FSharpChoice<Microsoft.FSharp.Core.Unit, ChoiceMessage> Invoke(long _arg5)
            {
                // The failure message is built up front. Its metadata is null, which is how F#
                // represents None.
                ChoiceMessage message =
                    ChoiceMessage.NewAction(Tuple.Create(AddonActionStrings.FailureAppstate,
                        FSharpOption<string>.Some("content_length_missing"), (FSharpOption<FSharpMap<string, string>>)null));
                // OptionToChoice pairs the expected size with the failure message above, and Bind
                // hands the resulting long to VerifyFileStep as the size to check.
                return Utilities.either.Bind<long, ChoiceMessage, Microsoft.FSharp.Core.Unit>
                    (Utilities.OptionToChoice<ChoiceMessage, long>(message, this.expectedFileSize),
                    new UtilitiesV1.VerifyFileStep(this.mDownLoaderHelper, this.downloaderResources, this.logAndTrack, this.requestGuid, this.metaData, this.response)
                    );
            }
        }
        /// <summary>
        /// Start of the success path: writes the response through the helper, then chains the size
        /// check, the verification and the completion log.
        /// </summary>
        [Serializable]
        internal sealed class WriteResponseStep : FSharpFunc<Microsoft.FSharp.Core.Unit, FSharpChoice<Microsoft.FSharp.Core.Unit, ChoiceMessage>>
        {
            public UtilitiesV1.IDownloadResumeHelper mDownLoaderHelper;

            public ResumeDownloaderResources downloaderResources;

            public FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Microsoft.FSharp.Core.Unit>>>> logAndTrack;

            public FSharpOption<long> expectedFileSize;

            public Guid requestGuid;

            public FSharpOption<FSharpMap<string, string>> metaData;

            public HttpResponseMessage response;

            [DebuggerNonUserCode]
            internal WriteResponseStep(UtilitiesV1.IDownloadResumeHelper mDownLoaderHelper, ResumeDownloaderResources downloaderResources, FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Microsoft.FSharp.Core.Unit>>>> logAndTrack, FSharpOption<long> expectedFileSize, Guid requestGuid, FSharpOption<FSharpMap<string, string>> metaData, HttpResponseMessage response)
            {
                this.mDownLoaderHelper = mDownLoaderHelper;
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
                this.expectedFileSize = expectedFileSize;
                this.requestGuid = requestGuid;
                this.metaData = metaData;
                this.response = response;
            }

            public override FSharpChoice<Microsoft.FSharp.Core.Unit, ChoiceMessage> Invoke(Microsoft.FSharp.Core.Unit unitVar)
            {
                // WriteToDisk yields a long on success, and Bind passes it to
                // CheckExpectedSizeStep. A write failure skips all later steps.
                return Utilities.either.Bind<long, ChoiceMessage, Microsoft.FSharp.Core.Unit>
                    (mDownLoaderHelper.WriteToDisk(this.response, (this.downloaderResources).BaseDirPath, (this.downloaderResources).DestPath, this.logAndTrack), 
                    new UtilitiesV1.CheckExpectedSizeStep(mDownLoaderHelper, this.downloaderResources, this.logAndTrack, this.expectedFileSize, this.requestGuid, this.metaData, this.response));
            }
        }
        /// <summary>
        /// Same two-pair sequence as SizeMetaDataSequence, except that the size arrives as text and
        /// is stored unchanged.
        /// </summary>
        [Serializable]
        [CompilationMapping(SourceConstructFlags.Closure)]
        internal sealed class SizeTextMetaDataSequence : GeneratedSequenceBase<Tuple<string, string>>
        {
            public Guid requestGuid;

            public string x;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public int pc;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Tuple<string, string> current;

            public SizeTextMetaDataSequence(Guid requestGuid, string x, int pc, Tuple<string, string> current)
            {
                this.requestGuid = requestGuid;
                this.x = x;
                this.pc = pc;
                this.current = current;
            }

            public override int GenerateNext(ref IEnumerable<Tuple<string, string>> next)
            {
                switch (this.pc)
                {
                    case 1:
                        this.pc = 2;
                        this.current = new Tuple<string, string>("request_guid", this.requestGuid.ToString(null, CultureInfo.InvariantCulture));
                        return 1;

                    case 2:
                        this.pc = 3;
                        break;

                    case 3:
                        break;

                    default:
                        this.pc = 1;
                        // x is used exactly as given, so its formatting is decided by the caller.
                        this.current = new Tuple<string, string>("size", this.x);
                        return 1;
                }
                this.current = null;
                return 0;
            }

            public override void Close()
            {
                this.pc = 3;
            }

            public override bool CheckClose => false;

            [DebuggerNonUserCode]
            public override Tuple<string, string> LastGenerated => this.current;

            [DebuggerNonUserCode]
            public override IEnumerator<Tuple<string, string>> GetFreshEnumerator()
            {
                return new UtilitiesV1.SizeTextMetaDataSequence(this.requestGuid, this.x, 0, null);
            }
        }
        /// <summary>
        /// Turns size text into a map with two entries; for x = "512" the map holds size -&gt;
        /// "512" and request_guid -&gt; the guid text.
        /// </summary>
        [Serializable]
        internal sealed class ToSizeMetaDataMap : FSharpFunc<string, FSharpMap<string, string>>
        {
            public Guid requestGuid;

            [DebuggerNonUserCode]
            internal ToSizeMetaDataMap(Guid requestGuid)
            {
                this.requestGuid = requestGuid;
            }

            public override FSharpMap<string, string> Invoke(string x)
            {
                // A new sequence starting at pc 0 is built on each call, so every map gets both
                // entries.
                return new FSharpMap<string, string>(new UtilitiesV1.SizeTextMetaDataSequence(this.requestGuid, x, 0, null));
            }
        }
        [Serializable]
        internal sealed class SizeToString : FSharpFunc<long, string>
        {
            [DebuggerNonUserCode]
            internal SizeToString()
            {
            }

            public override string Invoke(long value)
            {
                // A null format gives the general numeric form, so 1048576 becomes "1048576", with
                // no group separators under the invariant culture.
                return value.ToString(null, CultureInfo.InvariantCulture);
            }
        }
        [Serializable]
        internal sealed partial class StoreSizeEntry : FSharpFunc<string, Microsoft.FSharp.Core.Unit>
        {
            /// <summary>
            /// Store, resources, logger and optional size metadata captured by this function
            /// object, which takes size text and returns unit.
            /// </summary>
            public IAppStateDataStoreAdapterV1 appstate;

            public ResumeDownloaderResources downloaderResources;

            public FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Microsoft.FSharp.Core.Unit>>>> logAndTrack;

            /// <summary>
            /// A null value here means F# None, that is, no size metadata.
            /// </summary>
            public FSharpOption<FSharpMap<string, string>> sizeMetaData;
        }
    }
}
