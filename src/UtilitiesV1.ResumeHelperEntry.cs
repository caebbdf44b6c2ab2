/*
 * Runs the opening of a resumable download as a chain of F# closure objects linked through
 * Utilities.either. DownloadWithResumeStep<T> logs the URL, reads the stored content length and
 * measures the destination file, then binds into DownloadAllowedStep. DownloadAllowedStep asks
 * DownloadAllowedV1 whether to go on and binds into ResumeTokenStep. ResumeTokenStep either uses
 * REQUEST_TYPE.FULL or lets DetermineRequestType choose, then binds into StartDownloadAttempt.
 * Each step copies the shared appstate, resources, logger and FSharpTypeFunc helpers into the next
 * one, and early outcomes travel as EarlySuccess or EarlyFailure on the Choice2Of2 side. The
 * remaining classes are curried string closures that apply a wrapped function one argument at a
 * time.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;

using AddOn.Interfaces.V1;

using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;

namespace Addon.Common
{
    using static Utilities;

    public static partial class UtilitiesV1
    {
        /// <summary>
        /// Last step built in this chain; it settles the request type and passes everything on to
        /// StartDownloadAttempt.
        /// </summary>
        [Serializable]
        internal sealed class ResumeTokenStep : FSharpFunc<Unit, FSharpChoice<Unit, ChoiceOverload<Unit>>>
        {
            public AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate;

            public ResumeDownloaderResources downloaderResources;

            public FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack;

            /// <summary>
            /// Generic helpers are carried unchanged; writeHelper, tryDeleteBaseDir and verifyFile
            /// are forwarded only to StartDownloadAttempt.
            /// </summary>
            public FSharpTypeFunc writeHelper;

            public FSharpTypeFunc tryDeleteBaseDir;

            public FSharpTypeFunc verifyFile;

            /// <summary>
            /// Used only when DetermineRequestType runs, so the FULL path never touches it.
            /// </summary>
            public FSharpTypeFunc requestHeader;

            /// <summary>
            /// Stored content-length string as read by DownloadWithResumeStep, or None (null) if
            /// nothing was stored.
            /// </summary>
            public FSharpOption<string> cachedContentLength;

            /// <summary>
            /// Length of the file already on disk; None both when the file is missing and when it
            /// has zero bytes.
            /// </summary>
            public FSharpOption<long> fileSizeOption;

            [DebuggerNonUserCode]
            internal ResumeTokenStep(AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate, ResumeDownloaderResources downloaderResources, FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, FSharpTypeFunc requestHeader, FSharpOption<string> cachedContentLength, FSharpOption<long> fileSizeOption)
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
                // The value read under EtagKey decides whether a resume is considered at all; with
                // no stored entry the request is FULL.
                FSharpOption<string> rangeEntry = this.appstate.RequestEntry(this.downloaderResources.EtagKey);
                FSharpChoice<REQUEST_TYPE, ChoiceOverload<Unit>> requestType;

                // Both values must be present: a missing or empty file has nothing to resume, so
                // it takes the FULL branch even when an entry is stored.
                if ((object)rangeEntry != null && (object)this.fileSizeOption != null)
                {
                    // The range step decides the request type from the file size and the stored
                    // range value. It is delayed so it runs only inside the either workflow, and a
                    // failure there short-circuits before StartDownloadAttempt.
                    requestType = Utilities.either.Run(new DetermineRequestType(this.appstate, this.downloaderResources, this.logAndTrack, this.requestHeader, this.fileSizeOption.Value, rangeEntry.Value));
                }
                else requestType = FSharpChoice<REQUEST_TYPE, ChoiceOverload<Unit>>.NewChoice1Of2(REQUEST_TYPE.FULL);

                // rangeEntry goes to StartDownloadAttempt even when the request type is FULL, so that step
                // sees what was stored regardless of which branch was taken.
                return Utilities.either.Bind<REQUEST_TYPE, ChoiceOverload<Unit>, Unit>(requestType, new StartDownloadAttempt(this.appstate, this.downloaderResources, this.logAndTrack, this.writeHelper, this.tryDeleteBaseDir, this.verifyFile, this.cachedContentLength, rangeEntry));
            }
        }
        
        /// <summary>
        /// Middle step, which gates the chain on DownloadAllowedV1 before any request type is
        /// settled.
        /// </summary>
        [Serializable]
        internal sealed class DownloadAllowedStep : FSharpFunc<Unit, FSharpChoice<Unit, ChoiceOverload<Unit>>>
        {
            public AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate;

            public ResumeDownloaderResources downloaderResources;

            public FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack;

            public FSharpTypeFunc writeHelper;

            public FSharpTypeFunc tryDeleteBaseDir;

            public FSharpTypeFunc verifyFile;

            public FSharpTypeFunc requestHeader;

            public FSharpOption<string> cachedContentLength;

            public FSharpOption<long> fileSizeOption;

            [DebuggerNonUserCode]
            internal DownloadAllowedStep(AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate, ResumeDownloaderResources downloaderResources, FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, FSharpTypeFunc requestHeader, FSharpOption<string> cachedContentLength, FSharpOption<long> fileSizeOption)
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

            /// <summary>
            /// Turns the ChoiceMessage result of DownloadAllowedV1 into the ChoiceOverload shape
            /// this chain uses, so it can be bound like the other steps.
            /// </summary>
            public override FSharpChoice<Unit, ChoiceOverload<Unit>> Invoke(Unit _arg1)
            {
                FSharpChoice<Unit, ChoiceMessage> result = UtilitiesV1.DownloadAllowedV1(this.appstate);
                FSharpChoice<Unit, ChoiceOverload<Unit>> prc;

                // A refusal keeps its message and becomes EarlyFailure; a success becomes
                // Choice1Of2 carrying unit, which F# represents as null.
                if (result is FSharpChoice<Unit, ChoiceMessage>.Choice2Of2)
                {
                    FSharpChoice<Unit, ChoiceMessage>.Choice2Of2 failure = (FSharpChoice<Unit, ChoiceMessage>.Choice2Of2)result;

                    ChoiceMessage message = failure.Item;

                    prc = FSharpChoice<Unit, ChoiceOverload<Unit>>.NewChoice2Of2(ChoiceOverload<Unit>.NewEarlyFailure(message));
                }
                else prc = FSharpChoice<Unit, ChoiceOverload<Unit>>.NewChoice1Of2(null);

                // Content length and file size computed by the first step pass through here
                // unchanged to ResumeTokenStep.
                return Utilities.either.Bind<Unit, ChoiceOverload<Unit>, Unit>(prc, new UtilitiesV1.ResumeTokenStep(this.appstate, this.downloaderResources, this.logAndTrack, this.writeHelper, this.tryDeleteBaseDir, this.verifyFile, this.requestHeader, this.cachedContentLength, this.fileSizeOption));
            }
        }

        /// <summary>
        /// Entry point of the chain; T is whatever value logFunction expects as its first argument.
        /// </summary>
        [Serializable]
        internal sealed class DownloadWithResumeStep<T> : FSharpFunc<Unit, FSharpChoice<Unit, ChoiceOverload<Unit>>>
        {
            public T addon;

            public AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate;

            public ResumeDownloaderResources downloaderResources;

            /// <summary>
            /// Curried logger applied to the addon, a level and the final message text.
            /// </summary>
            public FSharpFunc<T, FSharpFunc<LogLevel, FSharpFunc<string, Unit>>> logFunction;

            public FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack;

            public FSharpTypeFunc writeHelper;

            public FSharpTypeFunc tryDeleteBaseDir;

            public FSharpTypeFunc verifyFile;

            public FSharpTypeFunc requestHeader;

            [DebuggerNonUserCode]
            internal DownloadWithResumeStep(T addon, AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate, ResumeDownloaderResources downloaderResources, FSharpFunc<T, FSharpFunc<LogLevel, FSharpFunc<string, Unit>>> logFunction, FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, FSharpTypeFunc requestHeader)
            {
                this.addon = addon;
                this.appstate = appstate;
                this.downloaderResources = downloaderResources;
                this.logFunction = logFunction;
                this.logAndTrack = logAndTrack;
                this.writeHelper = writeHelper;
                this.tryDeleteBaseDir = tryDeleteBaseDir;
                this.verifyFile = verifyFile;
                this.requestHeader = requestHeader;
            }

            public override FSharpChoice<Unit, ChoiceOverload<Unit>> Invoke(Unit unitVar)
            {
                // Formats the request URL into the message with %s and logs it at Info before any
                // state is read.
                FSharpFunc<T, LogLevel>.InvokeFast<string, Unit>(this.logFunction, this.addon, LogLevel.Info, ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, string>>(new PrintfFormat<FSharpFunc<string, string>, Unit, string, string, string>("DownloadWithResumed called with url: %s")).Invoke(((object)this.downloaderResources.RequestUrl).ToString()));
                // The stored content length is read once here and later reused as
                // cachedContentLength, so later steps do not read it again.
                FSharpOption<string> contentLength = this.appstate.RequestEntry(this.downloaderResources.ContentLengthKey);
                FSharpOption<long> fileSizeOption;
                long len;
                {
                    // A missing file and an empty file both end up as None, so later steps treat a
                    // zero-byte file as if no file existed.
                    if (!File.Exists(this.downloaderResources.DestPath))
                    {
                        fileSizeOption = null;
                    }
                    else
                    {
                        len = new System.IO.FileInfo(this.downloaderResources.DestPath).Length;
                        // Example: a 524288-byte file gives Some(524288); a 0-byte file gives
                        // None.
                        fileSizeOption = len == 0L ? null : FSharpOption<long>.Some(len);
                    }
                }

                FSharpChoice<Unit, ChoiceOverload<Unit>> prc;

                // The && order means the stored string is parsed only when both values exist; the
                // stored value must parse as an Int64 for this comparison. Example: stored
                // "1048576" with a 1048576-byte file matches, while a 524288-byte file goes on to
                // DownloadAllowedStep.
                if ((object)contentLength != null && (object)fileSizeOption != null && LanguagePrimitives.ParseInt64(contentLength.Value) == fileSizeOption.Value)
                {
                    // Records a Verification action labelled file_on_disk with no extra
                    // properties, at Info level.
                    FSharpFunc<AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, LogLevel, Unit>(this.logAndTrack, AddonActionStrings.Verification, FSharpOption<string>.Some("file_on_disk"), null, LogLevel.Info);
                    // A complete file is reported as EarlySuccess on the Choice2Of2 side, the same
                    // side DownloadAllowedStep uses for EarlyFailure.
                    prc = FSharpChoice<Unit, ChoiceOverload<Unit>>.NewChoice2Of2(ChoiceOverload<Unit>.NewEarlySuccess(null));
                }
                else prc = FSharpChoice<Unit, ChoiceOverload<Unit>>.NewChoice1Of2(null);

                // The measured content length and file size are handed on here so
                // DownloadAllowedStep and ResumeTokenStep do not measure again.
                return Utilities.either.Bind<Unit, ChoiceOverload<Unit>, Unit>(prc, new UtilitiesV1.DownloadAllowedStep(this.appstate, this.downloaderResources, this.logAndTrack, this.writeHelper, this.tryDeleteBaseDir, this.verifyFile, this.requestHeader, contentLength, fileSizeOption));
            }
        }
        
        /// <summary>
        /// Forwards its single argument to the closure it wraps, returning that closure's result
        /// unchanged.
        /// </summary>
        [Serializable]
        internal sealed class EntryFormatInner : FSharpFunc<string, string>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> clo2;

            [DebuggerNonUserCode]
            internal EntryFormatInner(FSharpFunc<string, string> clo2)
            {
                this.clo2 = clo2;
            }

            public override string Invoke(string arg20)
            {
                return this.clo2.Invoke(arg20);
            }
        }
        
        [Serializable]
        internal sealed class EntryFormatOuter : FSharpFunc<string, FSharpFunc<string, string>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> clo1;

            [DebuggerNonUserCode]
            internal EntryFormatOuter(FSharpFunc<string, FSharpFunc<string, string>> clo1)
            {
                this.clo1 = clo1;
            }

            /// <summary>
            /// Applies the first string to the wrapped curried function and wraps the partial
            /// result, so calling Invoke(a) and then Invoke(b) gives the same string as calling
            /// clo1 with a and then b.
            /// </summary>
            public override FSharpFunc<string, string> Invoke(string arg10)
            {
                FSharpFunc<string, string> arg20_ = this.clo1.Invoke(arg10);
                return new UtilitiesV1.EntryFormatInner(arg20_);
            }
        }

        /// <summary>
        /// Same forwarding shape as EntryFormatInner, used for the second argument of
        /// PairFormatOuter.
        /// </summary>
        [Serializable]
        internal sealed class PairFormatInner : FSharpFunc<string, string>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> clo2;

            [DebuggerNonUserCode]
            internal PairFormatInner(FSharpFunc<string, string> clo2)
            {
                this.clo2 = clo2;
            }

            public override string Invoke(string arg20)
            {
                return this.clo2.Invoke(arg20);
            }
        }

        [Serializable]
        internal sealed class PairFormatOuter : FSharpFunc<string, FSharpFunc<string, string>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> clo1;

            [DebuggerNonUserCode]
            internal PairFormatOuter(FSharpFunc<string, FSharpFunc<string, string>> clo1)
            {
                this.clo1 = clo1;
            }

            /// <summary>
            /// Takes the first of two strings; the second is supplied later through the returned
            /// PairFormatInner.
            /// </summary>
            public override FSharpFunc<string, string> Invoke(string arg10)
            {
                FSharpFunc<string, string> arg20_ = this.clo1.Invoke(arg10);
                return new UtilitiesV1.PairFormatInner(arg20_);
            }
        }

        /// <summary>
        /// Last link of a three-argument chain; passes the third string straight to clo3.
        /// </summary>
        [Serializable]
        internal sealed class TripleFormatInner : FSharpFunc<string, string>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> clo3;

            [DebuggerNonUserCode]
            internal TripleFormatInner(FSharpFunc<string, string> clo3)
            {
                this.clo3 = clo3;
            }

            public override string Invoke(string arg30)
            {
                return this.clo3.Invoke(arg30);
            }
        }

        [Serializable]
        internal sealed class TripleFormatOuter : FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> clo1;

            [DebuggerNonUserCode]
            internal TripleFormatOuter(FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> clo1)
            {
                this.clo1 = clo1;
            }

            /// <summary>
            /// Supplies only the first of three strings; the partially applied result goes to
            /// TripleFormatMiddle, which receives the next argument.
            /// </summary>
            public override FSharpFunc<string, FSharpFunc<string, string>> Invoke(string arg10)
            {
                FSharpFunc<string, FSharpFunc<string, string>> arg20_ = this.clo1.Invoke(arg10);
                return new UtilitiesV1.TripleFormatMiddle(arg20_);
            }
        }
        
        /// <summary>
        /// Forwards the second string of a MessageFormatOuter call to the partially applied
        /// function.
        /// </summary>
        [Serializable]
        internal sealed class MessageFormatInner : FSharpFunc<string, string>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> clo2;

            [DebuggerNonUserCode]
            internal MessageFormatInner(FSharpFunc<string, string> clo2)
            {
                this.clo2 = clo2;
            }

            public override string Invoke(string arg20)
            {
                return this.clo2.Invoke(arg20);
            }
        }

        [Serializable]
        internal sealed class MessageFormatOuter : FSharpFunc<string, FSharpFunc<string, string>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> clo1;

            [DebuggerNonUserCode]
            internal MessageFormatOuter(FSharpFunc<string, FSharpFunc<string, string>> clo1)
            {
                this.clo1 = clo1;
            }

            /// <summary>
            /// Applies the first string and returns a MessageFormatInner, so the full two-argument
            /// call is split across two Invoke calls.
            /// </summary>
            public override FSharpFunc<string, string> Invoke(string arg10)
            {
                FSharpFunc<string, string> arg20_ = this.clo1.Invoke(arg10);
                return new UtilitiesV1.MessageFormatInner(arg20_);
            }
        }
        
    }
}
