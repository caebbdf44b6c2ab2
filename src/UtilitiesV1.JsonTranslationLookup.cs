/*
 * Resolves a named translation from JSON translation documents, falling back to a default
 * language, and builds a logging function for add-ons. The translation lookup delegates to
 * Utilities.GetTranslationFromJson and reports a missing entry through the caller's curried log
 * function before retrying with the default language. DriveLogging produces such a curried log
 * function: each call asks ParameterStateV1 for the current load parameters and writes through
 * their logger adapter. An interface also declares curried download and resume operations for
 * deleting directories, writing and verifying files, and making conditional GET requests.
 */
using AddOn.Interfaces.V1;
using FSharp.Data;
using FSharp.Data.Runtime.BaseTypes;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using System;
using System.Linq;

using System.Net.Http;
using AggregateException = System.AggregateException;
using FSharpx;
using static Addon.Common.Utilities;

namespace Addon.Common
{
    /// <summary>
    /// AddOn communication support functions 
    /// and datatypes.  Functions operate on strings
    /// consistent with AddOn communication types
    /// </summary>

    public static partial class UtilitiesV1
    {
        /// <summary>
        /// Get filesystem equivalent language specific
        /// text or if default language, then the 
        /// default translated text.
        /// Inputs are language encoded in I18N format,
        /// jsonTranslations that are translation objects
        /// matching the format of translation file,
        /// and a function that will log the error and
        /// returns Unit.
        /// </summary>
        public static Microsoft.FSharp.Core.FSharpChoice<string, ChoiceMessage> GetTranslationFromJson<T>(T addon, string name, string language, string defaultLanguage,
            IJsonDocument[] jsonTranslations, FSharpFunc<T, FSharpFunc<LogLevel, FSharpFunc<string, Unit>>> logFunction)
        {
            // The lookup runs inside the either builder's Delay, and Run runs the delayed body.
            return Utilities.either.Run(Utilities.either.Delay(FuncConvert.FromFunc<Unit, FSharpChoice<string, ChoiceMessage>>(_ =>
            {
                // The first attempt always uses the requested language, so a hit is returned
                // without any logging.
                var firstT = Utilities.GetTranslationFromJson(name, language, jsonTranslations);

                // Only a failure result can trigger the fallback, and only when its message is
                // DoNotTrigger.
                if (firstT is FSharpChoice<string, ChoiceMessage>.Choice2Of2)
                {
                    var msgs = ((FSharpChoice<string, ChoiceMessage>.Choice2Of2)firstT).Item;

                    if (msgs is ChoiceMessage.DoNotTrigger)
                    {
                        // For example, with language "fr-FR" and name "title", a miss logs
                        // "warning: fr-FR_title_missing" and then an Info line naming the default
                        // language.
                        FSharpFunc<T, LogLevel>.InvokeFast(logFunction, addon, LogLevel.Warn, $"warning: {language}_{name}_missing");
                        FSharpFunc<T, LogLevel>.InvokeFast(logFunction, addon, LogLevel.Info, $"Attempting to retrieve default language: {defaultLanguage}");
                        // The default-language result is returned as is, success or failure, with
                        // no further fallback or logging.
                        return Utilities.either.ReturnFrom(Utilities.GetTranslationFromJson(name, defaultLanguage, jsonTranslations));
                    }
                    else
                    {
                        // Any other failure message passes through unchanged and no
                        // default-language lookup is made.
                        return Utilities.either.ReturnFrom(firstT);
                    }
                }
                else
                {
                    return Utilities.either.ReturnFrom(firstT);
                }
            })));
        }

        /// <summary>
        /// CompilationArgumentCounts marks each parameter as its own curried group, so F# callers
        /// can apply these methods one argument at a time.
        /// </summary>
        public interface IDownloadResumeHelper
        {
            /// <summary>
            /// Tries to delete a directory.
            /// </summary>
            [CompilationArgumentCounts(new Int32[] { 1, 1, 1 })]
            Microsoft.FSharp.Core.FSharpChoice<Unit, ChoiceMessage> TryDeleteDirectory(Guid Guid, string DirPath, FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> LogAndTrack);


            /// <summary>
            /// Writes to disk from a HttpResponseMessage
            /// </summary>
            [CompilationArgumentCounts(new Int32[] { 1, 1, 1, 1 })]
            Microsoft.FSharp.Core.FSharpChoice<long, ChoiceMessage> WriteToDisk(HttpResponseMessage Response, string BaseDir, string DestPath, FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> LogAndTrack);

            /// <summary>
            /// Check file size on disk
            /// </summary>
            FSharpOption<long> GetFileSize(string FilePath);

            /// <summary>
            /// VerifyFile
            /// </summary>
            [CompilationArgumentCounts(new Int32[] { 1, 1, 1, 1, 1 })]
            Microsoft.FSharp.Core.FSharpChoice<Unit, ChoiceMessage> VerifyFile(long ExpectedLength, Guid Guid, string BaseDir, string DestPath, FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> LogAndTrack);

            /// <summary>
            /// MakeConditionalGetRequest
            /// </summary>
            [CompilationArgumentCounts(new Int32[] { 1, 1 })]
            HttpResponseMessage MakeConditionalGetRequest(Uri Url, HttpClient ClientRequest);
        }

        /// <summary>
        /// Each call of the returned function looks up the logger again, so an adapter that is
        /// loaded later is used without rebuilding this function.
        /// </summary>
        public static FSharpFunc<T, FSharpFunc<LogLevel, FSharpFunc<string, Unit>>> DriveLogging<T>()
        {
            return FuncConvert.FromFunc<T, LogLevel, string, Unit>((addon, level, msg) =>
            {
                // When the parameter state replies with None, the iterate does nothing and the
                // message is dropped without an error.
                OptionModule.Iterate(FuncConvert.FromFunc<ILoggerAdapterV1, Unit>(logger =>
                {
                    // The level's tag picks the adapter method; every branch passes the same
                    // add-on Id, Version and message.
                    switch (level.Tag)
                    {
                        case LogLevel.Tags.Error:
                            // Id and Version are read through dynamic binding, so T must expose
                            // both members at runtime or the call throws when it runs.
                            logger.Error(((dynamic)addon).Id, ((dynamic)addon).Version, msg);
                            break;
                        case LogLevel.Tags.Info:
                            logger.Info(((dynamic)addon).Id, ((dynamic)addon).Version, msg);
                            break;
                        case LogLevel.Tags.Warn:
                            logger.Warn(((dynamic)addon).Id, ((dynamic)addon).Version, msg);
                            break;
                        case LogLevel.Tags.Debug:
                            logger.Debug(((dynamic)addon).Id, ((dynamic)addon).Version, msg);
                            break;
                    }
                    // Null stands for F# Unit, which the iterate callback must return.
                    return null;
                }),
                OptionModule.Map(FuncConvert.FromFunc<LoadParametersV1, ILoggerAdapterV1>(item => item.loggerAdapter),
                    ParameterStateV1.PostAndReply(FuncConvert.FromFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>>, LoadParameterMsgs>(rc => LoadParameterMsgs.NewGetAdapters(rc)), null)));
                // The outer function also returns Unit as null; the caller gets no sign of whether
                // anything was logged.
                return null;
            });
        }
    }
}
