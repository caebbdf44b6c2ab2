/*
 * Runs the first two stages of a resumable download and provides small formatting and telemetry
 * closures as F# function objects. DownloadWithResumeBody logs the URL and compares a stored
 * content length with the size of the file already at the destination. On a match it records a
 * Verification action and returns an EarlySuccess; otherwise it passes its captured helpers to
 * ResumeDownloadAllowedCheck. That stage checks DownloadAllowedV1 and builds ChooseRequestType.
 * Each stage copies the same resources and helper functions into fields and passes them forward in
 * a fixed argument order, so a new helper must be threaded through every constructor.
 */
namespace Addon.Common
{
    using Addon.Interfaces.V3;
    using AddOn.Interfaces.V1;
    using Microsoft.FSharp.Collections;
    using Microsoft.FSharp.Control;
    using Microsoft.FSharp.Core;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;

    public static partial class UtilitiesV3
    {
        /// <summary>
        /// Second stage of a resumed download. It checks that downloads are allowed, then passes
        /// every captured value on to ChooseRequestType.
        /// </summary>
        [Serializable]
        internal sealed class ResumeDownloadAllowedCheck : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
        {
            /// <summary>
            /// App state store; this stage reads only the download permission check from it, and
            /// the same instance is passed on to ChooseRequestType.
            /// </summary>
            public IAppStateDataStoreAdapterV1 appstate;

            public Utilities.ResumeDownloaderResources downloaderResources;

            /// <summary>
            /// Curried logger taking action, optional details, optional metadata map and level; it
            /// is not called here, only passed on.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;

            /// <summary>
            /// This helper and the three below are generic F# functions kept as FSharpTypeFunc, so
            /// they can be specialised later; they travel unchanged to ChooseRequestType.
            /// </summary>
            [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
            public FSharpTypeFunc writeHelper;

            [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
            public FSharpTypeFunc tryDeleteBaseDir;

            [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
            public FSharpTypeFunc verifyFile;

            [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
            public FSharpTypeFunc requestHeader;

            /// <summary>
            /// Raw content-length string read from app state by DownloadWithResumeBody; None when
            /// no entry exists under ContentLengthKey.
            /// </summary>
            [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
            public FSharpOption<string> cachedContentLength;

            /// <summary>
            /// Size of the file already at DestPath; None both when the file is absent and when it
            /// is empty.
            /// </summary>
            [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
            public FSharpOption<long> fileSizeOption;

            [DebuggerNonUserCode]
            internal ResumeDownloadAllowedCheck(IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, FSharpTypeFunc requestHeader, FSharpOption<string> cachedContentLength, FSharpOption<long> fileSizeOption)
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
            /// The Unit argument is the success value of the previous stage, so it carries no data;
            /// everything needed comes from the fields.
            /// </summary>
            public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(Unit _arg1)
            {
                // A Choice2Of2 result carries the ChoiceMessage that explains why downloading is
                // refused.
                FSharpChoice<Unit, Utilities.ChoiceMessage> allowed = UtilitiesV1.DownloadAllowedV1(appstate);
                FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> some;
                // A refusal is rewrapped as EarlyFailure so it has the same ChoiceOverload shape
                // as the early success from the file-size check.
                if (allowed.IsChoice2Of2)
                {
                    Utilities.ChoiceMessage message = ((FSharpChoice<Unit, Utilities.ChoiceMessage>.Choice2Of2)allowed).Item;
                    some = FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>.NewChoice2Of2(Utilities.ChoiceOverload<Unit>.NewEarlyFailure(message));
                }
                else
                {
                    // Downloads are allowed, so the Unit-valued success hands control to
                    // ChooseRequestType with the same resources and the values found earlier.
                    some = FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>.NewChoice1Of2(null);
                }
                // The nine captured values are passed in the same order ChooseRequestType's
                // constructor declares them; a mismatch of two same-typed FSharpTypeFunc arguments
                // would compile but swap helpers.
                return Utilities.either.Bind<Unit, Utilities.ChoiceOverload<Unit>, Unit>(some, new UtilitiesV3.ChooseRequestType(appstate, downloaderResources, logAndTrack, writeHelper, tryDeleteBaseDir, verifyFile, requestHeader, cachedContentLength, fileSizeOption));
            }
        }

        /// <summary>
        /// Entry stage of a resumed download for an add-on of type T; T is used only to call
        /// logFunction, so any type that function accepts fits.
        /// </summary>
        [Serializable]
        internal sealed class DownloadWithResumeBody<T> : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
        {
            /// <summary>
            /// Add-on instance handed to logFunction as its first argument.
            /// </summary>
            public T addon;

            public IAppStateDataStoreAdapterV1 appstate;

            public Utilities.ResumeDownloaderResources downloaderResources;

            /// <summary>
            /// Curried logger taking the add-on, a level and a message; called once per Invoke to
            /// record the request URL.
            /// </summary>
            [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
            public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction;

            [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;

            [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
            public FSharpTypeFunc writeHelper;

            [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
            public FSharpTypeFunc tryDeleteBaseDir;

            [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
            public FSharpTypeFunc verifyFile;

            [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
            public FSharpTypeFunc requestHeader;

            [DebuggerNonUserCode]
            internal DownloadWithResumeBody(T addon, IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, FSharpTypeFunc requestHeader)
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

            /// <summary>
            /// Decides whether a complete copy already sits on disk before any permission check or
            /// request is made. For example, with a stored length of "1048576" and a 1048576-byte
            /// file the result is EarlySuccess; with a 500-byte file the next stage runs with
            /// fileSizeOption Some 500.
            /// </summary>
            public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(Unit unitVar)
            {
                // The %s format turns the request URL's ToString into "DownloadWithResumed called
                // with url: <url>".
                FSharpFunc<T, Utilities.LogLevel>.InvokeFast<string, Unit>(logFunction, addon, Utilities.LogLevel.Info, ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, string>>(new PrintfFormat<FSharpFunc<string, string>, Unit, string, string, string>("DownloadWithResumed called with url: %s")).Invoke(downloaderResources.RequestUrl.ToString()));
                // Looked up once here and passed on as cachedContentLength, so later stages reuse
                // this value rather than read app state again.
                FSharpOption<string> res = appstate.RequestEntry(downloaderResources.ContentLengthKey);
                FSharpOption<long> fileSizeOption = null;
                // A missing file leaves fileSizeOption as None, which makes the comparison below
                // fail and sends the download on.
                if (File.Exists(downloaderResources.DestPath))
                {
                    long length = new FileInfo(downloaderResources.DestPath).Length;
                    // A zero-length file is treated like a missing one, so a stored length of "0"
                    // can never count as a finished download.
                    if (length != 0L)
                    {
                        fileSizeOption = FSharpOption<long>.Some(length);
                    }
                }
                FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> onDisk;
                // The && chain runs ParseInt64 only when both values are present; a stored string
                // that is not a valid 64-bit integer makes ParseInt64 throw rather than return
                // false.
                if (res != null && fileSizeOption != null && LanguagePrimitives.ParseInt64(res.Value) == fileSizeOption.Value)
                {
                    // Records a Verification action with details "file_on_disk" and no metadata
                    // before ending this attempt.
                    FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Unit>(logAndTrack, Utilities.AddonActionStrings.Verification, FSharpOption<string>.Some("file_on_disk"), null, Utilities.LogLevel.Info);
                    // The success is reported in the Choice2Of2 case, the same case the permission
                    // stage uses for EarlyFailure, marking an early outcome rather than a step to
                    // continue from.
                    onDisk = FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>.NewChoice2Of2(Utilities.ChoiceOverload<Unit>.NewEarlySuccess(null));
                }
                else
                {
                    // Unit success value (null) that carries control on to the permission stage.
                    onDisk = FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>.NewChoice1Of2(null);
                }
                // res and fileSizeOption become cachedContentLength and fileSizeOption in the next
                // stage, so a partial file's size reaches the request logic.
                return Utilities.either.Bind<Unit, Utilities.ChoiceOverload<Unit>, Unit>(onDisk, new UtilitiesV3.ResumeDownloadAllowedCheck(appstate, downloaderResources, logAndTrack, writeHelper, tryDeleteBaseDir, verifyFile, requestHeader, res, fileSizeOption));
            }
        }

        [Serializable]
        internal sealed class KeyValueFormatValue : FSharpFunc<string, string>
        {
            [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> clo2;

            [DebuggerNonUserCode]
            internal KeyValueFormatValue(FSharpFunc<string, string> clo2)
            {
                this.clo2 = clo2;
            }

            public override string Invoke(string arg20)
            {
                return this.clo2.Invoke(arg20);
            }
        }

        [Serializable]
        internal sealed class KeyValueFormatKey : FSharpFunc<string, FSharpFunc<string, string>>
        {
            [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> clo1;

            [DebuggerNonUserCode]
            internal KeyValueFormatKey(FSharpFunc<string, FSharpFunc<string, string>> clo1)
            {
                this.clo1 = clo1;
            }

            public override FSharpFunc<string, string> Invoke(string arg10)
            {
                FSharpFunc<string, string> arg11 = this.clo1.Invoke(arg10);
                return new UtilitiesV3.KeyValueFormatValue(arg11);
            }
        }

        [Serializable]
        internal sealed class FormatKeyValuePair : FSharpFunc<KeyValuePair<string, string>, string>
        {
            [DebuggerNonUserCode]
            internal FormatKeyValuePair()
            {
            }

            /// <summary>
            /// Turns one map entry into text such as "retries: 3" by feeding key and value through
            /// the curried format.
            /// </summary>
            public override string Invoke(KeyValuePair<string, string> kvp)
            {
                FSharpFunc<string, FSharpFunc<string, string>> clo;
                // A fresh format closure is built per call, so no partially applied state is
                // shared between entries.
                clo = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>((PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string>)new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s")); string key = kvp.Key; string value = kvp.Value;
                return FSharpFunc<string, string>.InvokeFast(new UtilitiesV3.KeyValueFormatKey(clo), key, value);
            }
        }

        /// <summary>
        /// Flattens a metadata map into one string for plain-text logs.
        /// </summary>
        [Serializable]
        internal sealed class JoinMetaData : FSharpFunc<FSharpMap<string, string>, string>
        {
            [DebuggerNonUserCode]
            internal JoinMetaData()
            {
            }

            /// <summary>
            /// FSharpMap enumerates in ascending key order, so {"b"-&gt;"2"; "a"-&gt;"1"} gives "a:
            /// 1;b: 2"; an empty map gives an empty string.
            /// </summary>
            public override string Invoke(FSharpMap<string, string> meta)
            {
                IEnumerable<string> arg00 = SeqModule.Map<KeyValuePair<string, string>, string>(new UtilitiesV3.FormatKeyValuePair(), (IEnumerable<KeyValuePair<string, string>>)meta);
                return string.Join(";", arg00);
            }
        }

        /// <summary>
        /// Final step of a two-argument curried format: applies the second string to the closure
        /// holding the first.
        /// </summary>
        [Serializable]
        internal sealed class TwoArgFormatSecond : FSharpFunc<string, string>
        {
            [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> clo2;

            [DebuggerNonUserCode]
            internal TwoArgFormatSecond(FSharpFunc<string, string> clo2)
            {
                this.clo2 = clo2;
            }

            public override string Invoke(string arg20)
            {
                return this.clo2.Invoke(arg20);
            }
        }

        /// <summary>
        /// Applies the first of two string arguments and wraps the rest in TwoArgFormatSecond.
        /// </summary>
        [Serializable]
        internal sealed class TwoArgFormatFirst : FSharpFunc<string, FSharpFunc<string, string>>
        {
            [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> clo1;

            [DebuggerNonUserCode]
            internal TwoArgFormatFirst(FSharpFunc<string, FSharpFunc<string, string>> clo1)
            {
                this.clo1 = clo1;
            }

            public override FSharpFunc<string, string> Invoke(string arg10)
            {
                FSharpFunc<string, string> arg11 = this.clo1.Invoke(arg10);
                return new UtilitiesV3.TwoArgFormatSecond(arg11);
            }
        }

        /// <summary>
        /// Final step of a three-argument curried format: applies the third string and returns the
        /// finished text.
        /// </summary>
        [Serializable]
        internal sealed class ThreeArgFormatThird : FSharpFunc<string, string>
        {
            [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> clo3;

            [DebuggerNonUserCode]
            internal ThreeArgFormatThird(FSharpFunc<string, string> clo3)
            {
                this.clo3 = clo3;
            }

            public override string Invoke(string arg30)
            {
                return this.clo3.Invoke(arg30);
            }
        }

        /// <summary>
        /// Applies the second of three arguments and wraps the last step in ThreeArgFormatThird.
        /// </summary>
        [Serializable]
        internal sealed class ThreeArgFormatSecond : FSharpFunc<string, FSharpFunc<string, string>>
        {
            [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> clo2;

            [DebuggerNonUserCode]
            internal ThreeArgFormatSecond(FSharpFunc<string, FSharpFunc<string, string>> clo2)
            {
                this.clo2 = clo2;
            }

            public override FSharpFunc<string, string> Invoke(string arg20)
            {
                FSharpFunc<string, string> arg21 = this.clo2.Invoke(arg20);
                return new UtilitiesV3.ThreeArgFormatThird(arg21);
            }
        }

        /// <summary>
        /// Applies the first of three string arguments and wraps the rest in ThreeArgFormatSecond,
        /// so the chain fills arguments left to right.
        /// </summary>
        [Serializable]
        internal sealed class ThreeArgFormatFirst : FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>
        {
            [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> clo1;

            [DebuggerNonUserCode]
            internal ThreeArgFormatFirst(FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> clo1)
            {
                this.clo1 = clo1;
            }

            public override FSharpFunc<string, FSharpFunc<string, string>> Invoke(string arg10)
            {
                FSharpFunc<string, FSharpFunc<string, string>> arg11 = this.clo1.Invoke(arg10);
                return new UtilitiesV3.ThreeArgFormatSecond(arg11);
            }
        }

        /// <summary>
        /// Final step of a two-argument curried format, applying the second string to the already
        /// bound first one.
        /// </summary>
        [Serializable]
        internal sealed class PairFormatSecond : FSharpFunc<string, string>
        {
            [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> clo2;

            [DebuggerNonUserCode]
            internal PairFormatSecond(FSharpFunc<string, string> clo2)
            {
                this.clo2 = clo2;
            }

            public override string Invoke(string arg20)
            {
                return this.clo2.Invoke(arg20);
            }
        }

        /// <summary>
        /// Applies the first string and wraps the rest in PairFormatSecond; same shape as
        /// TwoArgFormatFirst.
        /// </summary>
        [Serializable]
        internal sealed class PairFormatFirst : FSharpFunc<string, FSharpFunc<string, string>>
        {
            [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> clo1;

            [DebuggerNonUserCode]
            internal PairFormatFirst(FSharpFunc<string, FSharpFunc<string, string>> clo1)
            {
                this.clo1 = clo1;
            }

            public override FSharpFunc<string, string> Invoke(string arg10)
            {
                FSharpFunc<string, string> arg11 = this.clo1.Invoke(arg10);
                return new UtilitiesV3.PairFormatSecond(arg11);
            }
        }

        /// <summary>
        /// Sends one add-on action to telemetry when invoked with a telemetry and logger adapter
        /// pair; action, details, metadata and add-on are fixed at construction.
        /// </summary>
        [Serializable]
        internal sealed class TrackWithAdapters<T> : FSharpFunc<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>, Unit>
        {
            [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
            public Utilities.AddonActionStrings action;

            [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
            public FSharpOption<string> details;

            [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
            public FSharpOption<FSharpMap<string, string>> metaData;

            [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
            public T addon;
            [DebuggerNonUserCode]
            internal TrackWithAdapters(Utilities.AddonActionStrings action, FSharpOption<string> details, FSharpOption<FSharpMap<string, string>> metaData, T addon)
            {
                this.action = action;
                this.details = details;
                this.metaData = metaData;
                this.addon = addon;
            }

            /// <summary>
            /// The adapters arrive as a single tuple rather than curried arguments, so the caller
            /// must build the pair first.
            /// </summary>
            public override Unit Invoke(Tuple<ITelemetryAdapterV1, ILoggerAdapterV1> tupledArg)
            {
                // Only the telemetry adapter from the pair is read here.
                ITelemetryAdapterV1 item = tupledArg.Item1;
                // Id and Version are read at run time, as T carries them as properties.
                string id = ((dynamic)addon).Id;
                // Dynamic binding means a T without Id or Version, or with a Version not
                // convertible to int, fails only at run time with a binder exception.
                int version = ((dynamic)addon).Version;
                // The action name is sent as its ToString text, and details and metadata pass
                // through as options, so None stays None.
                item.TrackAddonAction(id, version, action.ToString(), details, metaData);
                // null is how Unit is returned to F# callers.
                return null;
            }
        }


    }
}
