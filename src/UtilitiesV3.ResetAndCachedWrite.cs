/*
 * Finishes a resumable download as a chain of F# closures over a Choice result. Choice1Of2 carries
 * success and Choice2Of2 carries a ChoiceOverload failure, and the steps are joined with
 * Utilities.either.Bind, so a failure skips every later step. On the success path,
 * DownloadWithCachedLength parses the content length saved in app state. WriteDownloadThenVerify
 * then writes the HTTP response through writeHelper, VerifyDownloadThenLog checks the file with
 * verifyFile against the saved length, and LogDownloadCompleteStep records DownloadComplete.
 * ResetResumeStateThenFail and CacheDownloadClosure instead remove the saved ETag and length
 * entries and delete the request's base folder before passing control to a failure step. Each step
 * captures the request Guid, metadata and response and passes them into the closure it builds for
 * the next step.
 */
using System;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Collections.Concurrent;
using AddOn.Interfaces.V1;

using Microsoft.FSharp.Core;
using Microsoft.FSharp.Core.CompilerServices;
using Microsoft.FSharp.Collections;
using FSharpx;

namespace Addon.Common
{
    // ReSharper disable UnusedMember.Global
    // ReSharper disable InconsistentNaming
    // ReSharper disable RedundantNameQualifier
    public static partial class UtilitiesV3
    {
        internal sealed partial class CacheDownloadClosure : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
        {
            /// <summary>
            /// Works like ResetResumeStateThenFail: it clears the saved URL and ETag, then deletes the base folder for
            /// this request. After that it continues with StatusCodeFailureClosure instead of FailOnEtagMismatch.
            /// </summary>
            public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(Unit unitVar)
            {
                // These removals are side effects that happen before the delete, so they are not
                // undone when tryDeleteBaseDir then reports a failure.
                appstate.RemoveEntry(downloaderResources.EtagKey);
                appstate.RemoveEntry(downloaderResources.ContentLengthKey);
                // tryDeleteBaseDir is generic, so Specialize<Unit>() picks one instance of it and
                // the cast turns it into a function from the Guid to a Choice; a value of any
                // other shape would throw InvalidCastException at the cast.
                Guid requestGuid = this.requestGuid;
                // StatusCodeFailureClosure runs only after a successful delete, and it is given the response in _arg6.
                return
                    Utilities.either.Bind<Unit, Utilities.ChoiceOverload<Unit>, Unit>(((FSharpFunc<Guid, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
                       )tryDeleteBaseDir.Specialize<Unit>()).Invoke(requestGuid),
                        (FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>)new UtilitiesV3.StatusCodeFailureClosure(defaultMetaData, _arg6));
            }
        }

        /// <summary>
        /// A terminal failure step that ignores its unit argument. It returns Choice2Of2 holding an
        /// EarlyFailure action with FailureRetrieveEtag, the detail "mismatch" and the request's
        /// default metadata, so any Bind that ends here yields that failure.
        /// </summary>
        [global::System.Serializable]
        internal sealed class FailOnEtagMismatch : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
        {
            /// <summary>
            /// Optional string map attached to the failure message; F# None is represented as null
            /// here and is passed through as it is.
            /// </summary>
            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpOption<FSharpMap<string, string>> defaultMetaData;

            [global::System.Diagnostics.DebuggerNonUserCode]
            internal FailOnEtagMismatch(FSharpOption<FSharpMap<string, string>> defaultMetaData)
            {
                this.defaultMetaData = defaultMetaData;
            }

            public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(Unit _arg12)
            {
                // ReturnFrom passes the prepared Choice through rather than wrapping a success
                // with Return, so the result of this step is exactly the Choice2Of2 built below.
                return
                    Utilities.either.ReturnFrom<FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>(
                        FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>.NewChoice2Of2(
                           Utilities.ChoiceOverload<Unit>.NewEarlyFailure(
                              Utilities.ChoiceMessage.NewAction(
                                 new Tuple<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(
                                    Utilities.AddonActionStrings.FailureRetrieveEtag,
                                    FSharpOption<string>.Some("mismatch"),
                                    defaultMetaData)))));
            }
        }

        /// <summary>
        /// Clears resume state for a request and never produces success: the result is either the
        /// delete's own failure or, when the delete works, the mismatch failure from
        /// FailOnEtagMismatch.
        /// </summary>
        [global::System.Serializable]
        internal sealed class ResetResumeStateThenFail : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
        {
            /// <summary>
            /// Store whose entries are removed; the keys to remove come from downloaderResources.
            /// </summary>
            public IAppStateDataStoreAdapterV1 appstate;

            /// <summary>
            /// Supplies EtagKey and ContentLengthKey, the two app-state keys that Invoke removes.
            /// </summary>
            public Utilities.ResumeDownloaderResources downloaderResources;

            /// <summary>
            /// Generic F# function value; after Specialize&lt;Unit&gt;() it takes the request Guid
            /// and returns a Choice with Unit on success.
            /// </summary>
            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpTypeFunc tryDeleteBaseDir;

            /// <summary>
            /// Identifies the request whose base folder is deleted.
            /// </summary>
            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public Guid requestGuid;

            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpOption<FSharpMap<string, string>> defaultMetaData;

            /// <summary>
            /// Stores the arguments as given and checks none of them, so a null appstate or
            /// downloaderResources only surfaces when Invoke runs.
            /// </summary>
            [global::System.Diagnostics.DebuggerNonUserCode]
            internal ResetResumeStateThenFail(IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpTypeFunc tryDeleteBaseDir,
               Guid requestGuid, FSharpOption<FSharpMap<string, string>> defaultMetaData)
            {
                this.appstate = appstate;
                this.downloaderResources = downloaderResources;
                this.tryDeleteBaseDir = tryDeleteBaseDir;
                this.requestGuid = requestGuid;
                this.defaultMetaData = defaultMetaData;
            }

            public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(Unit unitVar)
            {
                // Both keys are removed before the folder delete is tried, so they stay removed
                // whatever the delete returns.
                appstate.RemoveEntry(downloaderResources.EtagKey);
                appstate.RemoveEntry(downloaderResources.ContentLengthKey);
                Guid requestGuid = this.requestGuid;
                // The folder delete runs next. FailOnEtagMismatch runs only if the delete succeeds. If the delete
                // fails, its failure is returned instead of the "mismatch" failure.
                return
                    Utilities.either.Bind<Unit, Utilities.ChoiceOverload<Unit>, Unit>(((FSharpFunc<Guid, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
                       )tryDeleteBaseDir.Specialize<Unit>()).Invoke(requestGuid),
                        (FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>)new UtilitiesV3.FailOnEtagMismatch(defaultMetaData));
            }
        }

        /// <summary>
        /// Converts the saved content-length text into a long; DownloadWithCachedLength applies it
        /// through Option.Map.
        /// </summary>
        [global::System.Serializable]
        internal sealed class ParseContentLength : FSharpFunc<string, long>
        {
            [global::System.Diagnostics.DebuggerNonUserCode]
            internal ParseContentLength()
            {
            }

            public override long Invoke(string value)
            {
                // F# ParseInt64 trims the text and accepts a sign and 0x, 0o or 0b prefixes, so "
                // 1024 " and "0x400" both give 1024. Text that is not a number throws
                // FormatException, and decimal text beyond the Int64 range throws
                // OverflowException.
                return LanguagePrimitives.ParseInt64(value);
            }
        }

        /// <summary>
        /// The last step of the success path: it logs DownloadComplete at Info level with the
        /// response status and then returns success.
        /// </summary>
        [global::System.Serializable]
        internal sealed class LogDownloadCompleteStep : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
        {
            /// <summary>
            /// Curried logger that takes the action, an optional detail, optional metadata and a
            /// level, in that order.
            /// </summary>
            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<
               FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;

            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpOption<FSharpMap<string, string>> defaultMetaData;

            /// <summary>
            /// Response whose status code becomes the logged detail.
            /// </summary>
            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public HttpResponseMessage _arg6;

            [global::System.Diagnostics.DebuggerNonUserCode]
            internal LogDownloadCompleteStep(FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<
               FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack,
            FSharpOption<FSharpMap<string, string>> defaultMetaData, HttpResponseMessage _arg6)
            {
                this.logAndTrack = logAndTrack;
                this.defaultMetaData = defaultMetaData;
                this._arg6 = _arg6;
            }

            public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(Unit _arg16)
            {
                FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<
                   FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack = this.logAndTrack;
                Utilities.AddonActionStrings action = Utilities.AddonActionStrings.DownloadComplete;
                // ToString gives the enum name, so OK is logged as "ok" and PartialContent as
                // "partialcontent" after lowering; a code with no enum name, such as 299, is
                // logged as "299".
                HttpStatusCode statusCode = _arg6.StatusCode;
                // InvokeFast applies all four curried arguments in one call instead of four
                // single-argument invocations.
                FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<
                   FSharpMap<string, string>>, Utilities.LogLevel, Unit>(logAndTrack, action, FSharpOption<string>.Some(statusCode.ToString().ToLowerInvariant()), defaultMetaData, Utilities.LogLevel.Info);
                // null is the runtime value of F# unit, so this returns Choice1Of2 of unit, the
                // success result of the whole chain.
                return Utilities.either.Return<Unit, Utilities.ChoiceOverload<Unit>>(null);
            }
        }

        /// <summary>
        /// Runs only after the write has succeeded; it checks the written file with verifyFile and,
        /// if the check passes, builds LogDownloadCompleteStep.
        /// </summary>
        [global::System.Serializable]
        internal sealed class VerifyDownloadThenLog : FSharpFunc<long, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
        {
            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<
               FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;

            /// <summary>
            /// Generic function that, after Specialize&lt;Unit&gt;(), takes a long and then the
            /// request Guid and returns a Choice with Unit on success.
            /// </summary>
            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpTypeFunc verifyFile;

            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public Guid requestGuid;

            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpOption<FSharpMap<string, string>> defaultMetaData;

            /// <summary>
            /// Response kept only so that it can be handed to LogDownloadCompleteStep.
            /// </summary>
            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public HttpResponseMessage _arg6;

            /// <summary>
            /// Content length parsed from app state by DownloadWithCachedLength and carried
            /// unchanged through WriteDownloadThenVerify.
            /// </summary>
            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public long _arg14;

            [global::System.Diagnostics.DebuggerNonUserCode]
            internal VerifyDownloadThenLog(FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<
               FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc verifyFile,
               Guid requestGuid, FSharpOption<FSharpMap<string, string>> defaultMetaData, HttpResponseMessage _arg6, long _arg14)
            {
                this.logAndTrack = logAndTrack;
                this.verifyFile = verifyFile;
                this.requestGuid = requestGuid;
                this.defaultMetaData = defaultMetaData;
                this._arg6 = _arg6;
                this._arg14 = _arg14;
            }

            public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(long _arg15)
            {
                // verifyFile is given this cached length, so a saved "1048576" means the check is
                // made against 1048576.
                long item = _arg14;
                Guid requestGuid = this.requestGuid;
                // verifyFile is curried as long, then Guid. Bind runs LogDownloadCompleteStep only if verification
                // succeeds, so a failed check never logs DownloadComplete.
                return Utilities.either.Bind<Unit, Utilities.ChoiceOverload<Unit>, Unit>(FSharpFunc<long, Guid>.InvokeFast<FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>((FSharpFunc<long, FSharpFunc<Guid, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>>)verifyFile.Specialize<Unit>(), item, requestGuid), (FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>)new UtilitiesV3.LogDownloadCompleteStep(logAndTrack, defaultMetaData, _arg6));
            }
        }

        /// <summary>
        /// Writes the response through writeHelper and, if the write succeeds, continues into
        /// VerifyDownloadThenLog.
        /// </summary>
        [global::System.Serializable]
        internal sealed class WriteDownloadThenVerify : FSharpFunc<long, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
        {
            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<
               FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;

            /// <summary>
            /// Generic function that, after Specialize&lt;Unit&gt;(), takes the response and then
            /// the request Guid and returns a Choice with a long on success.
            /// </summary>
            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpTypeFunc writeHelper;

            /// <summary>
            /// Not called in this step; it is only handed on to VerifyDownloadThenLog.
            /// </summary>
            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpTypeFunc verifyFile;

            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public Guid requestGuid;

            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpOption<FSharpMap<string, string>> defaultMetaData;

            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public HttpResponseMessage _arg6;

            /// <summary>
            /// Takes everything the later steps need, because those steps are only created inside
            /// Invoke.
            /// </summary>
            [global::System.Diagnostics.DebuggerNonUserCode]
            internal WriteDownloadThenVerify(FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<
               FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper,
               FSharpTypeFunc verifyFile, Guid requestGuid, FSharpOption<FSharpMap<string, string>> defaultMetaData,
               HttpResponseMessage _arg6)
            {
                this.logAndTrack = logAndTrack;
                this.writeHelper = writeHelper;
                this.verifyFile = verifyFile;
                this.requestGuid = requestGuid;
                this.defaultMetaData = defaultMetaData;
                this._arg6 = _arg6;
            }

            /// <summary>
            /// _arg14 is the parsed saved content length from DownloadWithCachedLength. This step writes the response
            /// with writeHelper. Its long result goes to VerifyDownloadThenLog as _arg15, and _arg14 is passed along
            /// unchanged.
            /// </summary>
            public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(long _arg14)
            {
                HttpResponseMessage item = _arg6;
                Guid requestGuid = this.requestGuid;
                // If writeHelper fails, Bind returns its failure and VerifyDownloadThenLog is
                // never built, so nothing is verified or logged as complete.
                return Utilities.either.Bind<long, Utilities.ChoiceOverload<Unit>, Unit>(FSharpFunc<HttpResponseMessage, Guid>.InvokeFast<FSharpChoice<long, Utilities.ChoiceOverload<Unit>>>((FSharpFunc<HttpResponseMessage, FSharpFunc<Guid, FSharpChoice<long, Utilities.ChoiceOverload<Unit>>>>)writeHelper.Specialize<Unit>(), item, requestGuid), (FSharpFunc<long, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>)new UtilitiesV3.VerifyDownloadThenLog(logAndTrack, verifyFile, requestGuid, defaultMetaData, _arg6, _arg14));
            }
        }

        /// <summary>
        /// Entry to the success path. It needs the saved content length before anything is written,
        /// and it fails early if no length was saved.
        /// </summary>
        [global::System.Serializable]
        internal sealed class DownloadWithCachedLength : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
        {
            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<
               FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;

            /// <summary>
            /// Not used here; it is passed to WriteDownloadThenVerify for the write itself.
            /// </summary>
            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpTypeFunc writeHelper;

            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpTypeFunc verifyFile;

            /// <summary>
            /// Content-length text read from app state; None means no length was saved for this
            /// request.
            /// </summary>
            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpOption<string> cachedContentLength;

            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public Guid requestGuid;

            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpOption<FSharpMap<string, string>> defaultMetaData;

            /// <summary>
            /// HTTP response carried unchanged to the write step and then on to the final log
            /// entry.
            /// </summary>
            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public HttpResponseMessage _arg6;

            [global::System.Diagnostics.DebuggerNonUserCode]
            internal DownloadWithCachedLength(FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<
               FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper,
               FSharpTypeFunc verifyFile, FSharpOption<string> cachedContentLength, Guid requestGuid,
               FSharpOption<FSharpMap<string, string>> defaultMetaData, HttpResponseMessage _arg6)
            {
                this.logAndTrack = logAndTrack;
                this.writeHelper = writeHelper;
                this.verifyFile = verifyFile;
                this.cachedContentLength = cachedContentLength;
                this.requestGuid = requestGuid;
                this.defaultMetaData = defaultMetaData;
                this._arg6 = _arg6;
            }

            /// <summary>
            /// OptionToChoice turns Some 1024 into Choice1Of2 1024 and None into the given
            /// EarlyFailure. That failure carries FailureAppstate with null, meaning no metadata,
            /// so defaultMetaData is not attached to it as it is to the mismatch failure. Parsing
            /// happens before writeHelper runs, so a missing or unreadable length leaves the
            /// response unwritten.
            /// </summary>
            public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(Unit _arg13)
            {
                // The Map with ParseContentLength runs only when the option is Some. A Some holding a non-numeric
                // string throws from ParseInt64 instead of giving the content_length_missing
                // failure.
                return Utilities.either.Bind<long, Utilities.ChoiceOverload<Unit>, Unit>(
                    Utilities.OptionToChoice<Utilities.ChoiceOverload<Unit>, long>(
                            Utilities.ChoiceOverload<Unit>.NewEarlyFailure(Utilities.ChoiceMessage.NewAction(
                               new Tuple<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(Utilities.AddonActionStrings.FailureAppstate,
                                  FSharpOption<string>.Some("content_length_missing"), null))), OptionModule.Map<string, long>(new UtilitiesV3.ParseContentLength(), cachedContentLength)),
                    new UtilitiesV3.WriteDownloadThenVerify(logAndTrack, writeHelper, verifyFile, requestGuid, defaultMetaData, _arg6));
            }
        }
    }
}
