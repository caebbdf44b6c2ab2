using System;
using System.Reflection;
using AddOn.Interfaces.V1;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using static Addon.Common.Utilities;

namespace Addon.Common
{
    public static partial class UtilitiesV4
    {
        /// <summary>
        /// Is the service tag on the hosted CSV list? The hosted ETag decides whether the list is
        /// fetched again: an unchanged ETag with a stored match answers from app state. A fetched
        /// list stores its ETag, and the match flag (targetedKey = "true") only when the tag is on it.
        /// </summary>
        [Serializable]
        internal sealed class ServiceTagInCSVBody<T> : FSharpFunc<Unit, FSharpChoice<Unit, ChoiceMessage>>
        {
            public T addon;
            public IDownloaderV1 downloader;
            public IAppStateDataStoreAdapterV1 appstate;
            public string csvUrl;
            public string serviceTag;
            public string etagKey;
            public string targetedKey;
            public FSharpFunc<T, FSharpFunc<IDownloaderV1, FSharpFunc<IAppStateDataStoreAdapterV1, FSharpFunc<string, FSharpChoice<byte[], ChoiceMessage>>>>> csvDownloader;
            public FSharpFunc<T, FSharpFunc<LogLevel, FSharpFunc<string, Unit>>> logger;

            internal ServiceTagInCSVBody(T addon, IDownloaderV1 downloader, IAppStateDataStoreAdapterV1 appstate, string csvUrl, string serviceTag, string etagKey, string targetedKey, FSharpFunc<T, FSharpFunc<IDownloaderV1, FSharpFunc<IAppStateDataStoreAdapterV1, FSharpFunc<string, FSharpChoice<byte[], ChoiceMessage>>>>> csvDownloader, FSharpFunc<T, FSharpFunc<LogLevel, FSharpFunc<string, Unit>>> logger)
            {
                this.addon = addon;
                this.downloader = downloader;
                this.appstate = appstate;
                this.csvUrl = csvUrl;
                this.serviceTag = serviceTag;
                this.etagKey = etagKey;
                this.targetedKey = targetedKey;
                this.csvDownloader = csvDownloader;
                this.logger = logger;
            }

            public override FSharpChoice<Unit, ChoiceMessage> Invoke(Unit unitVar)
            {
                FSharpFunc<T, LogLevel>.InvokeFast(logger, addon, LogLevel.Info, "CSV URL: " + csvUrl);
                var notOnCsv = FSharpChoice<Unit, ChoiceMessage>.NewChoice2Of2(ChoiceMessage.NewAction(new Tuple<AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(AddonActionStrings.FailureServiceTagCsv, FSharpOption<string>.Some("not_on_csv"), null)));
                var etagResult = FSharpFunc<string, IAppStateDataStoreAdapterV1>.InvokeFast(ETagRequestV4, csvUrl, appstate);
                // Without the hosted ETag the list can't be checked: the stored match flag answers.
                if (etagResult is FSharpChoice<string, ChoiceMessage>.Choice2Of2)
                    return appstate.RequestEntry(targetedKey) == null ? notOnCsv : FSharpChoice<Unit, ChoiceMessage>.NewChoice1Of2(null);
                string hostedEtag = ((FSharpChoice<string, ChoiceMessage>.Choice1Of2)etagResult).Item;
                FSharpOption<string> storedEtag = appstate.RequestEntry(etagKey);
                if (storedEtag != null && appstate.RequestEntry(targetedKey) != null && string.Equals(storedEtag.Value, hostedEtag))
                    return FSharpChoice<Unit, ChoiceMessage>.NewChoice1Of2(null);
                // The old flag goes first, so a failed download or decompression leaves no stale match.
                appstate.RemoveEntry(targetedKey);
                return either.Bind(FSharpFunc<T, IDownloaderV1>.InvokeFast(csvDownloader, addon, downloader, appstate, csvUrl), FSharpFunc<byte[], FSharpChoice<Unit, ChoiceMessage>>.FromConverter(compressed =>
                    either.Bind(OptionToChoice(ChoiceMessage.NewAction(new Tuple<AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(AddonActionStrings.FailureServiceTagCsv, FSharpOption<string>.Some("decompressing"), null)), UncompressServiceTags(compressed)), FSharpFunc<string[], FSharpChoice<Unit, ChoiceMessage>>.FromConverter(tags =>
                    {
                        appstate.AddEntry(etagKey, hostedEtag);
                        if (!CompareParsedCSV(serviceTag, tags))
                            return notOnCsv;
                        appstate.AddEntry(targetedKey, "true");
                        return FSharpChoice<Unit, ChoiceMessage>.NewChoice1Of2(null);
                    }))));
            }
        }

        /// <summary>
        /// The translation from the assembly's Translation.json; a missing one (DoNotTrigger) is
        /// logged and looked up once more in the default language, as getTranslationFromJson does.
        /// </summary>
        [Serializable]
        internal sealed class DefaultTranslationBody<T> : FSharpFunc<Unit, FSharpChoice<string, ChoiceMessage>>
        {
            public T addon;
            public string name;
            public string language;
            public string defaultLanguage;
            public Assembly notificationAssembly;

            internal DefaultTranslationBody(T addon, string name, string language, string defaultLanguage, Assembly notificationAssembly)
            {
                this.addon = addon;
                this.name = name;
                this.language = language;
                this.defaultLanguage = defaultLanguage;
                this.notificationAssembly = notificationAssembly;
            }

            public override FSharpChoice<string, ChoiceMessage> Invoke(Unit unitVar)
            {
                FSharpChoice<string, ChoiceMessage> translation = GetTranslation(name, language, notificationAssembly);
                var missing = translation as FSharpChoice<string, ChoiceMessage>.Choice2Of2;
                if (missing != null && missing.Item.IsDoNotTrigger)
                {
                    LogAddonV4(addon, LogLevel.Warn, string.Format("warning: {0}_{1}_missing", language, name));
                    LogAddonV4(addon, LogLevel.Info, string.Format("Attempting to retrieve default language: {0}", defaultLanguage));
                    translation = GetTranslation(name, defaultLanguage, notificationAssembly);
                }
                return either.ReturnFrom(translation);
            }
        }
    }
}
