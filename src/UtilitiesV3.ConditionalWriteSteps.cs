/*
 * Chains the steps that finish a resumable download and builds the small string maps logged along
 * the way. DownloadCompleteBody writes the response to disk, CheckExpectedFileSize turns the
 * optional expected size into a value or a content_length_missing failure, VerifyDownload checks
 * the file against that size, and LogDownloadComplete logs the lowercased status code. Each step
 * is a function object that hands the shared resources, helper, logger, request id, metadata and
 * response to a new instance of the next step through either.Bind, so the first failing step ends
 * the chain. SizeMetaDataBuilder and its sequence produce a size and request_guid map, and the two
 * long converters format sizes with the invariant culture.
 */
using AddOn.Interfaces.V1;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Core.CompilerServices;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Addon.Common
{
    using static Utilities;
    using LoggerFunction = Microsoft.FSharp.Core.FSharpFunc<Utilities.AddonActionStrings, Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpOption<string>, Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpOption<Microsoft.FSharp.Collections.FSharpMap<string, string>>, Microsoft.FSharp.Core.FSharpFunc<Utilities.LogLevel, Microsoft.FSharp.Core.Unit>>>>;

    public static partial class UtilitiesV3
    {
        internal sealed partial class DownloadActivityBody : FSharpFunc<Unit, FSharpChoice<Unit, ChoiceMessage>>
        {
            /// <summary>
            /// Final step of a finished download. It clears the session's state entries, deletes
            /// the download folder, and only then runs ReturnDownloadComplete. The response is kept
            /// here only so it can be passed on to that last step.
            /// </summary>
            [DebuggerNonUserCode]
            internal DownloadActivityBody(IAppStateDataStoreAdapterV1 appstate, ResumeDownloaderResources downloaderResources, UtilitiesV1.IDownloadResumeHelper mDownLoaderHelper, LoggerFunction logAndTrack, Guid requestGuid, FSharpOption<FSharpMap<string, string>> metaData, HttpResponseMessage response)
                : base()
            {
                this.appstate = appstate;
                this.downloaderResources = downloaderResources;
                this.mDownLoaderHelper = mDownLoaderHelper;
                this.logAndTrack = logAndTrack;
                this.requestGuid = requestGuid;
                this.metaData = metaData;
                this.response = response;
            }

            /// <summary>
            /// The Unit side of the returned choice is success and the ChoiceMessage side carries a
            /// failure, matching how either.Return and OptionToChoice are used in the steps below.
            /// </summary>
            public override FSharpChoice<Unit, ChoiceMessage> Invoke(Unit unitVar)
            {
                // Both state entries are removed every time, before the folder deletion is
                // attempted. If TryDeleteDirectory fails, the state is already cleared and
                // ReturnDownloadComplete is skipped.
                this.appstate.RemoveEntry(this.downloaderResources.EtagKey);
                this.appstate.RemoveEntry(this.downloaderResources.ContentLengthKey);
                // Bind calls ReturnDownloadComplete only when TryDeleteDirectory succeeds. A failure
                // is returned as it stands.
                return either.Bind<Unit,ChoiceMessage,Unit>(this.mDownLoaderHelper.TryDeleteDirectory(this.requestGuid, this.downloaderResources.BaseDirPath, this.logAndTrack), new UtilitiesV3.ReturnDownloadComplete(this.metaData, this.response));
            }
        }

        /// <summary>
        /// Last step of the write chain. It logs DownloadComplete with the response status and then
        /// always returns success through either.Return.
        /// </summary>
        [Serializable]
        internal sealed class LogDownloadComplete : FSharpFunc<Unit, FSharpChoice<Unit, ChoiceMessage>>
        {
            /// <summary>
            /// Curried logger that takes the action, an optional detail, optional metadata and the
            /// level, in that order.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public LoggerFunction logAndTrack;

            /// <summary>
            /// Passed unchanged as the logger's metadata argument.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<FSharpMap<string, string>> metaData;

            /// <summary>
            /// Only StatusCode is read from it here.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public HttpResponseMessage response;

            [DebuggerNonUserCode]
            internal LogDownloadComplete(LoggerFunction logAndTrack, FSharpOption<FSharpMap<string, string>> metaData, HttpResponseMessage response)
                : base()
            {
                this.logAndTrack = logAndTrack;
                this.metaData = metaData;
                this.response = response;
            }

            /// <summary>
            /// The unit argument is ignored. The status enum name is lowercased with invariant
            /// rules, so HttpStatusCode.OK logs "ok" and PartialContent logs "partialcontent".
            /// </summary>
            public override FSharpChoice<Unit, ChoiceMessage> Invoke(Unit _arg7)
            {
                LoggerFunction logAndTrack = this.logAndTrack;
                AddonActionStrings actionString = AddonActionStrings.DownloadComplete;
                System.Net.HttpStatusCode statusCode = this.response.StatusCode;
                // InvokeFast applies all four curried arguments in one call instead of building
                // three partial functions, and the log is written at Info level.
                FSharpFunc<AddonActionStrings, FSharpOption<string>>.InvokeFast(logAndTrack, actionString, FSharpOption<string>.Some(statusCode.ToString().ToLowerInvariant()), this.metaData, LogLevel.Info);
                // null is the runtime value of F# unit, so this is a success that carries unit.
                return either.Return<Unit, ChoiceMessage>(null);
            }
        }

        /// <summary>
        /// Receives the expected file size and asks the helper to check the file at DestPath, with
        /// BaseDirPath, against it. LogDownloadComplete runs only when that check succeeds.
        /// </summary>
        [Serializable]
        internal sealed class VerifyDownload : FSharpFunc<long, FSharpChoice<Unit, ChoiceMessage>>
        {
            /// <summary>
            /// Supplies BaseDirPath and DestPath for verification.
            /// </summary>
            public ResumeDownloaderResources downloaderResources;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public UtilitiesV1.IDownloadResumeHelper mDownLoaderHelper;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public LoggerFunction logAndTrack;

            /// <summary>
            /// Identifies the request to VerifyFile.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Guid requestGuid;

            /// <summary>
            /// VerifyFile does not read this field or response; they are carried only so
            /// LogDownloadComplete can be built.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<FSharpMap<string, string>> metaData;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public HttpResponseMessage response;

            [DebuggerNonUserCode]
            internal VerifyDownload(ResumeDownloaderResources downloaderResources, UtilitiesV1.IDownloadResumeHelper mDownLoaderHelper,
            LoggerFunction logAndTrack, Guid requestGuid,
            FSharpOption<FSharpMap<string, string>> metaData,
            HttpResponseMessage response)
                : base()
            {
                this.downloaderResources = downloaderResources;
                this.mDownLoaderHelper = mDownLoaderHelper;
                this.logAndTrack = logAndTrack;
                this.requestGuid = requestGuid;
                this.metaData = metaData;
                this.response = response;
            }
            /// <summary>
            /// _arg6 is the size unwrapped by CheckExpectedFileSize. If expectedFileSize was Some
            /// 2048, then 2048 arrives here and is passed to VerifyFile as its first argument.
            /// </summary>
            public override FSharpChoice<Unit,ChoiceMessage> Invoke(long _arg6)
            { 
                return either.Bind<Unit,ChoiceMessage,Unit>(this.mDownLoaderHelper.VerifyFile(_arg6, this.requestGuid, this.downloaderResources.BaseDirPath, this.downloaderResources.DestPath, this.logAndTrack), new UtilitiesV3.LogDownloadComplete(this.logAndTrack, this.metaData, this.response));
            }
        }

        /// <summary>
        /// Runs after WriteToDisk succeeds and decides whether verification can run at all.
        /// </summary>
        [Serializable]
        internal sealed class CheckExpectedFileSize : FSharpFunc<long, FSharpChoice<Unit, ChoiceMessage>>
        {
            public ResumeDownloaderResources downloaderResources;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public UtilitiesV1.IDownloadResumeHelper mDownLoaderHelper;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public LoggerFunction logAndTrack;

            /// <summary>
            /// None means no expected size is known, and the chain then stops with a
            /// FailureAppstate failure before any verification.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<long> expectedFileSize;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Guid requestGuid;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<FSharpMap<string, string>> metaData;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public HttpResponseMessage response;

            [DebuggerNonUserCode]
            internal CheckExpectedFileSize(ResumeDownloaderResources downloaderResources, UtilitiesV1.IDownloadResumeHelper mDownLoaderHelper,
            LoggerFunction logAndTrack, 
            FSharpOption<long> expectedFileSize,
            Guid requestGuid,
            FSharpOption<FSharpMap<string, string>> metaData,
            HttpResponseMessage response)
                : base()
            {
                this.downloaderResources = downloaderResources;
                this.mDownLoaderHelper = mDownLoaderHelper;
                this.logAndTrack = logAndTrack;
                this.expectedFileSize = expectedFileSize;
                this.requestGuid = requestGuid;
                this.metaData = metaData;
                this.response = response;
            }

            /// <summary>
            /// OptionToChoice maps Some n to success n and None to the supplied message, an Action
            /// tuple of FailureAppstate, detail "content_length_missing" and no metadata (null is
            /// F# None). With None, VerifyFile is never called. With Some 5000, VerifyDownload is
            /// invoked with 5000.
            /// </summary>
            public override FSharpChoice<Unit, ChoiceMessage> Invoke(long _arg5)
            {
                return either.Bind<long,ChoiceMessage,Unit>(Utilities.OptionToChoice<ChoiceMessage, long>(ChoiceMessage.NewAction(new Tuple<AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(AddonActionStrings.FailureAppstate, FSharpOption<string>.Some("content_length_missing"), null)), this.expectedFileSize), new UtilitiesV3.VerifyDownload(this.downloaderResources, this.mDownLoaderHelper, this.logAndTrack, this.requestGuid, this.metaData, this.response));
            }
        }

        /// <summary>
        /// Entry of the write chain. It holds everything the later steps need, because each step
        /// copies its fields into the next step's constructor.
        /// </summary>
        [Serializable]
        internal sealed class DownloadCompleteBody : FSharpFunc<Unit, FSharpChoice<Unit, ChoiceMessage>>
        {
            public ResumeDownloaderResources downloaderResources;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public UtilitiesV1.IDownloadResumeHelper mDownLoaderHelper;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public LoggerFunction logAndTrack;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<long> expectedFileSize;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Guid requestGuid;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<FSharpMap<string, string>> metaData;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public HttpResponseMessage response;

            [DebuggerNonUserCode]
            internal DownloadCompleteBody(ResumeDownloaderResources downloaderResources, UtilitiesV1.IDownloadResumeHelper mDownLoaderHelper,
            LoggerFunction logAndTrack, 
            FSharpOption<long> expectedFileSize,
            Guid requestGuid,
            FSharpOption<FSharpMap<string, string>> metaData,
            HttpResponseMessage response)
                : base()
            {
                this.downloaderResources = downloaderResources;
                this.mDownLoaderHelper = mDownLoaderHelper;
                this.logAndTrack = logAndTrack;
                this.expectedFileSize = expectedFileSize;
                this.requestGuid = requestGuid;
                this.metaData = metaData;
                this.response = response;
            }

            /// <summary>
            /// Steps run in this order: write, expected size present, verify, log. WriteToDisk gets
            /// the response and both paths and yields a long on success. A write failure is
            /// returned as it stands, so neither the size check nor verification runs.
            /// </summary>
            public override FSharpChoice<Unit, ChoiceMessage> Invoke(Unit unitVar) 
            {
                return either.Bind<long,ChoiceMessage,Unit>(this.mDownLoaderHelper.WriteToDisk(this.response, this.downloaderResources.BaseDirPath, this.downloaderResources.DestPath, this.logAndTrack), new UtilitiesV3.CheckExpectedFileSize(this.downloaderResources, this.mDownLoaderHelper, this.logAndTrack, this.expectedFileSize, this.requestGuid, this.metaData, this.response));
            }
        }

        /// <summary>
        /// Lazy sequence of key and value pairs, driven by GeneratedSequenceBase through
        /// GenerateNext. It yields ("size", x) first and then ("request_guid", requestGuid as
        /// text).
        /// </summary>
        [Serializable]
        [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
        [SpecialName]
        [CompilationMapping(SourceConstructFlags.Closure)]
        internal sealed class SizeGuidMetaDataSequence : GeneratedSequenceBase<Tuple<string, string>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Guid requestGuid;

            /// <summary>
            /// Size text used as the value of the size pair, taken as given.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public string x;

            /// <summary>
            /// Position in the sequence: 0 before the start, 1 after the size pair, 2 after the
            /// request_guid pair, 3 finished or closed.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public int pc;

            /// <summary>
            /// The pair most recently produced, exposed through LastGenerated and reset to null
            /// once the sequence ends.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Tuple<string, string> current;

            public SizeGuidMetaDataSequence(Guid requestGuid, string x, int pc, Tuple<string, string> current)
            {
                this.requestGuid = requestGuid;
                this.x = x;
                this.pc = pc;
                this.current = current;
            }

            /// <summary>
            /// Returns 1 when current holds a new pair and 0 when the sequence is done. next is
            /// never assigned, because this sequence never hands over to another one.
            /// </summary>
            public override int GenerateNext(ref IEnumerable<Tuple<string, string>> next)
            {
                switch (this.pc)
                {
                    // Second call: builds the request_guid pair and moves to state 2.
                    case 1:
                        this.pc = 2;
                        UtilitiesV3.SizeGuidMetaDataSequence utilitiesmetadata = this;
                        string text = "request_guid";
                        object objectValue = this.requestGuid;
                        string objectToString;
                        if (objectValue != null)
                        {
                            // Boxing the Guid makes it IFormattable, so this branch is the one
                            // taken for it.
                            IFormattable formattable = objectValue as IFormattable;
                            if (formattable != null)
                            {
                                IFormattable formattableObject = formattable;
                                // With a null format and the invariant culture, a Guid gives its
                                // standard hyphenated 32-digit form.
                                objectToString = formattableObject.ToString(null, CultureInfo.InvariantCulture);
                            }
                            else
                            {
                                object obj = objectValue;
                                objectToString = obj.ToString();
                            }
                        }
                        else
                        {
                            objectToString = "";
                        }
                        utilitiesmetadata.current = new Tuple<string, string>(text, objectToString);
                        return 1;
                    // Third call ends the sequence and moves to the closed state.
                    case 2:
                        this.pc = 3;
                        this.current = null;
                        return 0;
                    // Calls after the end, or after Close, keep returning 0 with no pair.
                    case 3:
                        this.current = null;
                        return 0;
                    // pc 0, and any value outside 1 to 3, yields the size pair first and moves to
                    // state 1.
                    default:
                        this.pc = 1;
                        this.current = new Tuple<string, string>("size", x);
                        return 1;
                }
            }

            /// <summary>
            /// Jumps straight to the finished state, so any later GenerateNext call returns 0.
            /// </summary>
            public override void Close()
            {
                this.pc = 3;
            }

            /// <summary>
            /// false reports to the base class that this sequence holds nothing that needs closing.
            /// </summary>
            public override bool CheckClose
            {
                get
                {
                    return false;
                }
            }

            [DebuggerNonUserCode]
            public override Tuple<string, string> LastGenerated
            {
                get
                {
                    return this.current;
                }
            }

            /// <summary>
            /// Each new enumeration restarts at pc 0 with the same request id and size, so
            /// enumerating twice gives the same two pairs.
            /// </summary>
            [DebuggerNonUserCode]
            public override IEnumerator<Tuple<string, string>> GetFreshEnumerator()
            {
                return new UtilitiesV3.SizeGuidMetaDataSequence(requestGuid, x, 0, null);
            }
        }

        /// <summary>
        /// Turns a size string into the metadata map for this request.
        /// </summary>
        [Serializable]
        internal sealed class SizeMetaDataBuilder : FSharpFunc<string, FSharpMap<string, string>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Guid requestGuid;

            [DebuggerNonUserCode]
            internal SizeMetaDataBuilder(Guid requestGuid)
                : base()
            {
                this.requestGuid = requestGuid;
            }

            /// <summary>
            /// MapModule.OfSeq keys the pairs, so the map has the two entries request_guid and
            /// size. For example, x = "1048576" gives size -&gt; "1048576" together with the
            /// request id text.
            /// </summary>
            public override FSharpMap<string, string> Invoke(string x)
            {
                return MapModule.OfSeq<string, string>(new UtilitiesV3.SizeGuidMetaDataSequence(this.requestGuid, x, 0, null));
            }
        }

        /// <summary>
        /// Formats a long with the invariant culture, so no group separators appear: 1048576
        /// becomes "1048576" and -1 becomes "-1".
        /// </summary>
        [Serializable]
        internal sealed class WrittenSizeToString : FSharpFunc<long, string>
        {
            [DebuggerNonUserCode]
            internal WrittenSizeToString()
                : base()
            {
            }

            public override string Invoke(long value)
            {
                // A boxed long implements IFormattable, so the first inner branch produces the
                // result.
                object objectValue = value;
                string objectToString;
                if (objectValue != null)
                {
                    IFormattable formattable = objectValue as IFormattable;
                    if (formattable != null)
                    {
                        IFormattable formattableObject = formattable;
                        objectToString = formattableObject.ToString(null, CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        object obj = objectValue;
                        objectToString = obj.ToString();
                    }
                }
                else
                {
                    objectToString = "";
                }
                return objectToString;
            }
        }

        /// <summary>
        /// Logs that a size value is being set, then stores that size under
        /// ContentLengthKey. DownloadActivityBody removes the same key once the
        /// download finishes.
        /// </summary>
        [Serializable]
        internal sealed class StoreSizeEntry : FSharpFunc<string, Unit>
        {
            /// <summary>
            /// Store that receives the size entry.
            /// </summary>
            public IAppStateDataStoreAdapterV1 appstate;

            /// <summary>
            /// Supplies ContentLengthKey, the key the size is written under.
            /// </summary>
            public ResumeDownloaderResources downloaderResources;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public LoggerFunction logAndTrack;

            /// <summary>
            /// Logged with the SetAppstateValue action but not stored.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<FSharpMap<string, string>> sizeMetaData;

            [DebuggerNonUserCode]
            internal StoreSizeEntry(IAppStateDataStoreAdapterV1 appstate, ResumeDownloaderResources downloaderResources, LoggerFunction logAndTrack, FSharpOption<FSharpMap<string, string>> sizeMetaData)
                : base()
            {
                this.appstate = appstate;
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
                this.sizeMetaData = sizeMetaData;
            }

            /// <summary>
            /// Logging happens before AddEntry, so the log line is written even if the store call
            /// throws. Returning null yields F# unit.
            /// </summary>
            public override Unit Invoke(string x)
            {
                FSharpFunc<AddonActionStrings, FSharpOption<string>>.InvokeFast(this.logAndTrack, AddonActionStrings.SetAppstateValue, FSharpOption<string>.Some("size"), this.sizeMetaData, LogLevel.Info);
                AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate = this.appstate;
                string downloaderResourcesKey = this.downloaderResources.ContentLengthKey;
                // The string is stored exactly as passed in, with no parsing or formatting here.
                appstate.AddEntry(downloaderResourcesKey, x);
                return null;
            }
        }

        /// <summary>
        /// Performs the same invariant-culture formatting as WrittenSizeToString; for example, 0
        /// gives "0".
        /// </summary>
        [Serializable]
        internal sealed class FileSizeToString : FSharpFunc<long, string>
        {
            [DebuggerNonUserCode]
            internal FileSizeToString()
                : base()
            {
            }

            /// <summary>
            /// A boxed long implements IFormattable, so ToString(null, InvariantCulture) produces
            /// the result.
            /// </summary>
            public override string Invoke(long value)
            {
                object objectValue = value;
                string objectToString;
                if (objectValue != null)
                {
                    IFormattable formattable = objectValue as IFormattable;
                    if (formattable != null)
                    {
                        IFormattable formattableObject = formattable;
                        objectToString = formattableObject.ToString(null, CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        object obj = objectValue;
                        objectToString = obj.ToString();
                    }
                }
                else
                {
                    objectToString = "";
                }
                return objectToString;
            }
        }

        [Serializable]
        [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
        [SpecialName]
        [CompilationMapping(SourceConstructFlags.Closure)]
        internal sealed partial class EtagMetadataSequence : GeneratedSequenceBase<Tuple<string, string>>
        {
            /// <summary>
            /// Same field layout as SizeGuidMetaDataSequence, with s in the place of x, and each
            /// value is set by the constructor.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Guid requestGuid;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public string s;

            /// <summary>
            /// Current position of the sequence, starting at whatever value the constructor
            /// receives.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public int pc;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Tuple<string, string> current;

            /// <summary>
            /// Callers choose the starting pc and current. SizeGuidMetaDataSequence's callers pass
            /// 0 and null to start from the beginning.
            /// </summary>
            public EtagMetadataSequence(Guid requestGuid, string s, int pc, Tuple<string, string> current)
            {
                this.requestGuid = requestGuid;
                this.s = s;
                this.pc = pc;
                this.current = current;
            }
        }
    }
}
