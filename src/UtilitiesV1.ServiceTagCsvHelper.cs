/*
 * Decides whether a service tag appears in a hosted CSV and caches the answer in app state against
 * the CSV's etag. CheckServiceTagInCsvHelperFunc first retrieves the current etag for the URL. It
 * succeeds without downloading when the stored etag matches and a targeted flag is present;
 * otherwise DownloadServiceTagCsvFunc clears the flag, downloads the bytes and passes them through
 * DecompressServiceTagsFunc to CompareServiceTagsFunc. These steps share one
 * IAppStateDataStoreAdapterV1 and the keys etagKey and targetedKey, and failures travel as
 * ChoiceMessage actions through the either builder. The remaining closures build strings from
 * curried printf formats, including a metadata map rendered as semicolon-separated key: value
 * pairs.
 */
namespace Addon.Common
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;


    using Microsoft.FSharp.Core;
    using Microsoft.FSharp.Collections;


    using AddOn.Interfaces.V1;








    using FSharp.Data;

    using System.IO.Compression;
    public static partial class UtilitiesV1
    {
        internal sealed partial class CompareServiceTagsFunc : FSharpFunc<string[], FSharpChoice<Unit, Utilities.ChoiceMessage>>
        {
            /// <summary>
            /// Last step of the chain: the decompressed rows are tested against serviceTag, and the
            /// outcome is written to app state before the result is returned.
            /// </summary>
            public override FSharpChoice<Unit, Utilities.ChoiceMessage> Invoke(string[] _arg2)
            {
                // The builder is held only so the branch result can be passed to ReturnFrom at the
                // end; the branching itself is plain code.
                FSharpx.Choice.EitherBuilder choice = Utilities.either;
                FSharpChoice<Microsoft.FSharp.Core.Unit, Utilities.ChoiceMessage> result;
                // compareParsedCSV is curried, service tag first and rows second, and InvokeFast
                // supplies both at once; true means the tag was found in the rows.
                if (FSharpFunc<string, string[]>.InvokeFast<bool>(this.compareParsedCSV, this.serviceTag, _arg2))
                {
                    // The just-retrieved etag is recorded on both branches, so the stored etag
                    // always reflects the last CSV that was actually compared.
                    this.appstate.AddEntry(this.etagKey, this.hostedEtag);
                    // CheckServiceTagInCsvHelperFunc only tests whether this entry exists, never
                    // what it holds, so the text "true" is a marker rather than a parsed value.
                    this.appstate.AddEntry(this.targetedKey, "true");
                    result = FSharpChoice<Microsoft.FSharp.Core.Unit, Utilities.ChoiceMessage>.NewChoice1Of2(null);
                }
                else
                {
                    // On a miss only the etag is written. The targeted entry stays absent because
                    // the download step removed it, so a later check with the same etag finds no
                    // flag and downloads again rather than reusing the miss.
                    this.appstate.AddEntry(this.etagKey, this.hostedEtag);
                    // Same failure shape as the no-tag, no-flag path in CheckServiceTagInCsvHelperFunc, so callers see one
                    // not_on_csv action whether the miss is fresh or remembered.
                    result = FSharpChoice<Microsoft.FSharp.Core.Unit, Utilities.ChoiceMessage>.NewChoice2Of2(Utilities.ChoiceMessage.NewAction(new Tuple<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(Utilities.AddonActionStrings.FailureServiceTagCsv, FSharpOption<string>.Some("not_on_csv"), null)));
                }
                return choice.ReturnFrom<FSharpChoice<Microsoft.FSharp.Core.Unit, Utilities.ChoiceMessage>>(result);
            }
        }

        /// <summary>
        /// Continuation after a successful download: it decompresses the bytes into rows and hands
        /// them to CompareServiceTagsFunc together with the state keys and the hosted tag.
        /// </summary>
        internal sealed class DecompressServiceTagsFunc : FSharpFunc<byte[], FSharpChoice<Unit, Utilities.ChoiceMessage>>
        {
            /// <summary>
            /// Shared store handed on unchanged to CompareServiceTagsFunc, which is the only step
            /// here that writes etagKey and targetedKey.
            /// </summary>
            public IAppStateDataStoreAdapterV1 appstate;

            /// <summary>
            /// Returns None when the bytes cannot be turned into rows; Invoke maps that None to the
            /// decompressing failure.
            /// </summary>
            public FSharpFunc<byte[], FSharpOption<string[]>> decompressCSV;

            /// <summary>
            /// Curried predicate: applied to serviceTag, then to the rows.
            /// </summary>
            public FSharpFunc<string, FSharpFunc<string[], bool>> compareParsedCSV;

            public string serviceTag;

            public string etagKey;

            public string targetedKey;

            /// <summary>
            /// Etag value that CompareServiceTagsFunc stores under etagKey whether or not the tag
            /// matches.
            /// </summary>
            public string hostedEtag;

            [DebuggerNonUserCode]
            internal DecompressServiceTagsFunc(IAppStateDataStoreAdapterV1 appstate, FSharpFunc<byte[], FSharpOption<string[]>> decompressCSV, FSharpFunc<string, FSharpFunc<string[], bool>> compareParsedCSV, string serviceTag, string etagKey, string targetedKey, string hostedEtag) : base()
            {
                this.appstate = appstate;
                this.decompressCSV = decompressCSV;
                this.compareParsedCSV = compareParsedCSV;
                this.serviceTag = serviceTag;
                this.etagKey = etagKey;
                this.targetedKey = targetedKey;
                this.hostedEtag = hostedEtag;
            }

            /// <summary>
            /// A None from decompressCSV becomes a FailureServiceTagCsv action with detail
            /// "decompressing". In that case CompareServiceTagsFunc never runs and app state is left untouched.
            /// </summary>
            public override FSharpChoice<Unit, Utilities.ChoiceMessage> Invoke(byte[] _arg1)
            {
                // OptionToChoice turns Some rows into success and None into the supplied action,
                // and Bind calls CompareServiceTagsFunc only on success. The failure action is
                // built on every call because it is an argument, even when decompression succeeds.
                return Utilities.either.Bind<string[], Utilities.ChoiceMessage, Unit>(Utilities.OptionToChoice<Utilities.ChoiceMessage, string[]>(Utilities.ChoiceMessage.NewAction(new Tuple<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(Utilities.AddonActionStrings.FailureServiceTagCsv, FSharpOption<string>.Some("decompressing"), null)), this.decompressCSV.Invoke(_arg1)), new UtilitiesV1.CompareServiceTagsFunc(this.appstate, this.compareParsedCSV, this.serviceTag, this.etagKey, this.targetedKey, this.hostedEtag));
            }
        }

        /// <summary>
        /// Deferred download step, run through Utilities.either.Run only when the cached result cannot be
        /// used. hostedEtag here is the tag just retrieved, not the stored one.
        /// </summary>
        internal sealed class DownloadServiceTagCsvFunc<T> : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceMessage>>
        {
            public T addon;

            public IDownloaderV1 downloader;

            public IAppStateDataStoreAdapterV1 appstate;

            /// <summary>
            /// Curried as addon, downloader, appstate, URL; Invoke applies all four at once and
            /// expects raw bytes or a ChoiceMessage.
            /// </summary>
            public FSharpFunc<T, FSharpFunc<IDownloaderV1, FSharpFunc<IAppStateDataStoreAdapterV1, FSharpFunc<string, FSharpChoice<byte[], Utilities.ChoiceMessage>>>>> csvDownloader;

            public FSharpFunc<byte[], FSharpOption<string[]>> decompressCSV;

            public FSharpFunc<string, FSharpFunc<string[], bool>> compareParsedCSV;

            public string csvUrl;

            public string serviceTag;

            public string etagKey;

            public string targetedKey;

            public string hostedEtag;

            [DebuggerNonUserCode]
            internal DownloadServiceTagCsvFunc(T addon, IDownloaderV1 downloader, IAppStateDataStoreAdapterV1 appstate, FSharpFunc<T, FSharpFunc<IDownloaderV1, FSharpFunc<IAppStateDataStoreAdapterV1, FSharpFunc<string, FSharpChoice<byte[], Utilities.ChoiceMessage>>>>> csvDownloader, FSharpFunc<byte[], FSharpOption<string[]>> decompressCSV, FSharpFunc<string, FSharpFunc<string[], bool>> compareParsedCSV, string csvUrl, string serviceTag, string etagKey, string targetedKey, string hostedEtag) : base()
            {
                this.addon = addon;
                this.downloader = downloader;
                this.appstate = appstate;
                this.csvDownloader = csvDownloader;
                this.decompressCSV = decompressCSV;
                this.compareParsedCSV = compareParsedCSV;
                this.csvUrl = csvUrl;
                this.serviceTag = serviceTag;
                this.etagKey = etagKey;
                this.targetedKey = targetedKey;
                this.hostedEtag = hostedEtag;
            }

            public override FSharpChoice<Unit, Utilities.ChoiceMessage> Invoke(Unit unitVar)
            {
                // Clearing the flag before anything else means that a failed download, a failed
                // decompression or a miss leaves no targeted entry. The cache check then cannot
                // succeed on a stale flag, and while the etag lookup fails the result is
                // not_on_csv.
                this.appstate.RemoveEntry(this.targetedKey);
                // A failed download short-circuits the bind: DecompressServiceTagsFunc never runs
                // and etagKey keeps its previous value.
                return Utilities.either.Bind<byte[], Utilities.ChoiceMessage, Unit>(FSharpFunc<T, IDownloaderV1>.InvokeFast<IAppStateDataStoreAdapterV1, string, FSharpChoice<byte[], Utilities.ChoiceMessage>>(this.csvDownloader, this.addon, this.downloader, this.appstate, this.csvUrl), new UtilitiesV1.DecompressServiceTagsFunc(this.appstate, this.decompressCSV, this.compareParsedCSV, this.serviceTag, this.etagKey, this.targetedKey, this.hostedEtag));
            }
        }

        /// <summary>
        /// Entry step of the check, a unit-to-choice function that picks between a fallback on the
        /// stored flag, a cached success and a fresh download.
        /// </summary>
        internal sealed class CheckServiceTagInCsvHelperFunc<T> : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceMessage>>
        {
            public T addon;

            public IDownloaderV1 downloader;

            public IAppStateDataStoreAdapterV1 appstate;

            /// <summary>
            /// Curried as URL then appstate; a failure result means no current etag is known, and
            /// its message is dropped in favour of the stored flag.
            /// </summary>
            public FSharpFunc<string, FSharpFunc<IAppStateDataStoreAdapterV1, FSharpChoice<string, Utilities.ChoiceMessage>>> retrieveEtag;

            public FSharpFunc<T, FSharpFunc<IDownloaderV1, FSharpFunc<IAppStateDataStoreAdapterV1, FSharpFunc<string, FSharpChoice<byte[], Utilities.ChoiceMessage>>>>> csvDownloader;

            public FSharpFunc<byte[], FSharpOption<string[]>> decompressCSV;

            public FSharpFunc<string, FSharpFunc<string[], bool>> compareParsedCSV;

            public string csvUrl;

            public string serviceTag;

            public string etagKey;

            public string targetedKey;

            /// <summary>
            /// Curried as addon, level, message; it is used once, to log the URL at Info level.
            /// </summary>
            public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logger;

            [DebuggerNonUserCode]
            internal CheckServiceTagInCsvHelperFunc(T addon, IDownloaderV1 downloader, IAppStateDataStoreAdapterV1 appstate, FSharpFunc<string, FSharpFunc<IAppStateDataStoreAdapterV1, FSharpChoice<string, Utilities.ChoiceMessage>>> retrieveEtag, FSharpFunc<T, FSharpFunc<IDownloaderV1, FSharpFunc<IAppStateDataStoreAdapterV1, FSharpFunc<string, FSharpChoice<byte[], Utilities.ChoiceMessage>>>>> csvDownloader, FSharpFunc<byte[], FSharpOption<string[]>> decompressCSV, FSharpFunc<string, FSharpFunc<string[], bool>> compareParsedCSV, string csvUrl, string serviceTag, string etagKey, string targetedKey, FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logger) : base()
            {
                this.addon = addon;
                this.downloader = downloader;
                this.appstate = appstate;
                this.retrieveEtag = retrieveEtag;
                this.csvDownloader = csvDownloader;
                this.decompressCSV = decompressCSV;
                this.compareParsedCSV = compareParsedCSV;
                this.csvUrl = csvUrl;
                this.serviceTag = serviceTag;
                this.etagKey = etagKey;
                this.targetedKey = targetedKey;
                this.logger = logger;
            }

            public override FSharpChoice<Unit, Utilities.ChoiceMessage> Invoke(Unit unitVar)
            {
                // Logged before any lookup, so the URL appears even when every later step fails.
                FSharpFunc<T, Utilities.LogLevel>.InvokeFast<string, Unit>(this.logger, this.addon, Utilities.LogLevel.Info, ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, string>>(new PrintfFormat<FSharpFunc<string, string>, Unit, string, string>("CSV URL: %s")).Invoke(this.csvUrl));
                FSharpx.Choice.EitherBuilder choice = Utilities.either;
                FSharpChoice<string, Utilities.ChoiceMessage> choice2 = FSharpFunc<string, IAppStateDataStoreAdapterV1>.InvokeFast<FSharpChoice<string, Utilities.ChoiceMessage>>(this.retrieveEtag, this.csvUrl, this.appstate);
                FSharpChoice<Unit, Utilities.ChoiceMessage> result2;
                // Etag lookup failed, so no download is attempted. Any stored targeted entry
                // counts as success whatever its value, and the stored etag is not consulted.
                if (choice2 is FSharpChoice<string, Utilities.ChoiceMessage>.Choice2Of2)
                {
                    if (this.appstate.RequestEntry(this.targetedKey) == null)
                    {
                        result2 = FSharpChoice<Unit, Utilities.ChoiceMessage>.NewChoice2Of2(Utilities.ChoiceMessage.NewAction(new Tuple<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(Utilities.AddonActionStrings.FailureServiceTagCsv, FSharpOption<string>.Some("not_on_csv"), null)));
                    }
                    else
                    {
                        result2 = FSharpChoice<Unit, Utilities.ChoiceMessage>.NewChoice1Of2(null);
                    }
                }
                else
                {
                    // The choice has only two cases and the failure case was handled above, so
                    // this cast cannot fail.
                    FSharpChoice<string, Utilities.ChoiceMessage>.Choice1Of2 etagChoice = (FSharpChoice<string, Utilities.ChoiceMessage>.Choice1Of2)choice2;
                    string item = etagChoice.Item;
                    FSharpOption<string> storedEtag = this.appstate.RequestEntry(this.etagKey);
                    FSharpOption<string> storedTargeted = this.appstate.RequestEntry(this.targetedKey);
                    // A cache hit needs all three: a stored etag, a stored flag and an ordinal,
                    // case-sensitive match with the current etag. For example, stored "abc" with a
                    // flag and current "abc" succeeds with no network call, while current "abd" or
                    // a missing flag leads to a download.
                    if (storedEtag != null && storedTargeted != null && string.Equals(storedEtag.Value, item))
                    {
                        result2 = FSharpChoice<Unit, Utilities.ChoiceMessage>.NewChoice1Of2(null);
                    }
                    else
                    {
                        // The current etag goes in as hostedEtag, so after a download it is this
                        // value, not the stored one, that ends up under etagKey.
                        result2 = Utilities.either.Run(new UtilitiesV1.DownloadServiceTagCsvFunc<T>(this.addon, this.downloader, this.appstate, this.csvDownloader, this.decompressCSV, this.compareParsedCSV, this.csvUrl, this.serviceTag, this.etagKey, this.targetedKey, item));
                    }
                }
                return choice.ReturnFrom<FSharpChoice<Unit, Utilities.ChoiceMessage>>(result2);
            }
        }

        /// <summary>
        /// Final stage of the two-argument formatter; it forwards the second string to the partly
        /// applied format and returns the finished text.
        /// </summary>
        internal sealed class MetaEntryValueTail : FSharpFunc<string, string>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> clo2;

            [DebuggerNonUserCode]
            internal MetaEntryValueTail(FSharpFunc<string, string> clo2) : base()
            {
                this.clo2 = clo2;
            }

            public override string Invoke(string arg20)
            {
                return this.clo2.Invoke(arg20);
            }
        }

        /// <summary>
        /// First step of the two-argument formatter; it applies the first string and wraps the rest
        /// in MetaEntryValueTail.
        /// </summary>
        internal sealed class MetaEntryKeyFormatter : FSharpFunc<string, FSharpFunc<string, string>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> clo1;

            [DebuggerNonUserCode]
            internal MetaEntryKeyFormatter(FSharpFunc<string, FSharpFunc<string, string>> clo1) : base()
            {
                this.clo1 = clo1;
            }

            public override FSharpFunc<string, string> Invoke(string arg10)
            {
                FSharpFunc<string, string> arg30 = this.clo1.Invoke(arg10);
                return new UtilitiesV1.MetaEntryValueTail(arg30);
            }
        }

        /// <summary>
        /// Renders one map entry as the key, a colon, a space and the value; for example, key "os"
        /// and value "win" give "os: win".
        /// </summary>
        internal sealed class MetaEntryToString : FSharpFunc<KeyValuePair<string, string>, string>
        {
            [DebuggerNonUserCode]
            internal MetaEntryToString() : base()
            {
            }

            public override string Invoke(KeyValuePair<string, string> kvp)
            {
                // The printf format is curried. MetaEntryKeyFormatter and MetaEntryValueTail wrap each partial application, so both
                // arguments are applied before a string comes back.
                FSharpFunc<string, FSharpFunc<string, string>> fSharpFunc = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string>("%s: %s"));
                // InvokeFast supplies key and value in one call, passing through both formatter
                // stages.
                return FSharpFunc<string, string>.InvokeFast<string>(new UtilitiesV1.MetaEntryKeyFormatter(fSharpFunc), kvp.Key, kvp.Value);
            }
        }

        /// <summary>
        /// Joins rendered entries with ";" and no spaces. F# maps enumerate in key order, so
        /// entries b=2 and a=1 give "a: 1;b: 2", and an empty map gives an empty string.
        /// </summary>
        internal sealed class MetaDataToString : FSharpFunc<FSharpMap<string, string>, string>
        {
            [DebuggerNonUserCode]
            internal MetaDataToString() : base()
            {
            }

            public override string Invoke(FSharpMap<string, string> meta)
            {
                return string.Join(";", SeqModule.Map<KeyValuePair<string, string>, string>(new UtilitiesV1.MetaEntryToString(), meta));
            }
        }

        /// <summary>
        /// Forwards the second argument to the closure produced by PairFormatter, completing the
        /// formatted string.
        /// </summary>
        internal sealed class PairTail : FSharpFunc<string, string>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> clo2;

            [DebuggerNonUserCode]
            internal PairTail(FSharpFunc<string, string> clo2) : base()
            {
                this.clo2 = clo2;
            }

            public override string Invoke(string arg20)
            {
                return this.clo2.Invoke(arg20);
            }
        }

        /// <summary>
        /// Same two-stage shape as MetaEntryKeyFormatter: applies the first string to clo1 and
        /// wraps the resulting one-argument function in PairTail.
        /// </summary>
        internal sealed class PairFormatter : FSharpFunc<string, FSharpFunc<string, string>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> clo1;

            [DebuggerNonUserCode]
            internal PairFormatter(FSharpFunc<string, FSharpFunc<string, string>> clo1) : base()
            {
                this.clo1 = clo1;
            }

            public override FSharpFunc<string, string> Invoke(string arg10)
            {
                FSharpFunc<string, string> arg30 = this.clo1.Invoke(arg10);
                return new UtilitiesV1.PairTail(arg30);
            }
        }

        /// <summary>
        /// Third and last stage of TripleFormatter; it forwards the final string to clo3 and
        /// returns the finished text.
        /// </summary>
        internal sealed class TripleTail : FSharpFunc<string, string>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> clo3;

            [DebuggerNonUserCode]
            internal TripleTail(FSharpFunc<string, string> clo3) : base()
            {
                this.clo3 = clo3;
            }

            public override string Invoke(string arg30)
            {
                return this.clo3.Invoke(arg30);
            }
        }

        /// <summary>
        /// Second stage of the three-argument chain: it applies the middle string and wraps what
        /// remains in TripleTail.
        /// </summary>
        internal sealed class TripleMiddleFormatter : FSharpFunc<string, FSharpFunc<string, string>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> clo2;

            [DebuggerNonUserCode]
            internal TripleMiddleFormatter(FSharpFunc<string, FSharpFunc<string, string>> clo2) : base()
            {
                this.clo2 = clo2;
            }

            public override FSharpFunc<string, string> Invoke(string arg20)
            {
                FSharpFunc<string, string> arg30 = this.clo2.Invoke(arg20);
                return new UtilitiesV1.TripleTail(arg30);
            }
        }

        /// <summary>
        /// Three-argument curried formatter. Each stage applies one string and wraps what is left,
        /// going from TripleFormatter through TripleMiddleFormatter to TripleTail, so a string
        /// comes back only after the third argument.
        /// </summary>
        internal sealed class TripleFormatter : FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> clo1;

            [DebuggerNonUserCode]
            internal TripleFormatter(FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> clo1) : base()
            {
                this.clo1 = clo1;
            }

            public override FSharpFunc<string, FSharpFunc<string, string>> Invoke(string arg10)
            {
                FSharpFunc<string, FSharpFunc<string, string>> arg30 = this.clo1.Invoke(arg10);
                return new UtilitiesV1.TripleMiddleFormatter(arg30);
            }
        }

        /// <summary>
        /// Forwards its string to clo2, ending the chain begun by OtherPairFormatter.
        /// </summary>
        internal sealed class OtherPairTail : FSharpFunc<string, string>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> clo2;

            [DebuggerNonUserCode]
            internal OtherPairTail(FSharpFunc<string, string> clo2) : base()
            {
                this.clo2 = clo2;
            }

            public override string Invoke(string arg20)
            {
                return this.clo2.Invoke(arg20);
            }
        }

        /// <summary>
        /// Two-argument curried formatter in the same form as MetaEntryKeyFormatter, finishing in OtherPairTail.
        /// </summary>
        internal sealed class OtherPairFormatter : FSharpFunc<string, FSharpFunc<string, string>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> clo1;

            [DebuggerNonUserCode]
            internal OtherPairFormatter(FSharpFunc<string, FSharpFunc<string, string>> clo1) : base()
            {
                this.clo1 = clo1;
            }

            public override FSharpFunc<string, string> Invoke(string arg10)
            {
                FSharpFunc<string, string> arg30 = this.clo1.Invoke(arg10);
                return new UtilitiesV1.OtherPairTail(arg30);
            }
        }

        internal sealed partial class SelectTracingLogging : FSharpFunc<LoadParametersV1, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>
        {
            /// <summary>
            /// The function object captures no state, so its constructor only calls the FSharpFunc
            /// base.
            /// </summary>
            [DebuggerNonUserCode]
            internal SelectTracingLogging() : base()
            {
            }
        }
    }
}
