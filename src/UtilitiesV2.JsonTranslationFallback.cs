/*
 * Provides F# function objects for logging and for reading translations with a language fallback.
 * LogDebugClosure forwards three values to a captured logger's Debug method.
 * TranslationJsonLogHandler gets the current load parameters from the parameter agent, picks out
 * their logger adapter, and logs only if parameters are present. GetTranslationWithFallback looks
 * a name up in the JSON translations and, when the lookup fails with DoNotTrigger, logs a warning
 * and an info line and then retries with the default language.
 */
namespace Addon.Common {
  using AddOn.Interfaces;
  using AddOn.Interfaces.V1;
  using FSharp.Data.Runtime.BaseTypes;
  using Microsoft.FSharp.Collections;
  using Microsoft.FSharp.Control;
  using Microsoft.FSharp.Core;
  using Microsoft.FSharp.Core.CompilerServices;
  using System;
  using System.Diagnostics;
  using System.IO.Compression;
  using System.Net.Http;
  using System.Security;
  
  public static partial class UtilitiesV2 {
    [Serializable]
    internal sealed class LogDebugClosure : OptimizedClosures.FSharpFunc<string, int, string, Unit> {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public ILoggerAdapterV1 logger;
      
      [DebuggerNonUserCode]
      internal LogDebugClosure(ILoggerAdapterV1 logger)
        : base() {
        this.logger = logger;
      }

      public override Unit Invoke(string arg00, int arg10, string arg20) {
        this.logger.Debug(arg00, arg10, arg20);
        return default(Unit);
      }
    }

    [Serializable]
    internal sealed class GetLoggerAdapter : FSharpFunc<Addon.Interfaces.V2.LoadParametersV2, ILoggerAdapterV1> {
      [DebuggerNonUserCode]
      internal GetLoggerAdapter()
        : base() {
      }

      public override ILoggerAdapterV1 Invoke(Addon.Interfaces.V2.LoadParametersV2 p) {
        return p.loggerAdapter;
      }
    }

    [Serializable]
    internal sealed class TranslationJsonLogHandler<T> : OptimizedClosures.FSharpFunc<T, Utilities.LogLevel, string, Unit> {
      [DebuggerNonUserCode]
      internal TranslationJsonLogHandler()
        : base() {
      }

      /// <summary>
      /// PostAndReply blocks until the agent answers, and its null timeout is None, so it waits
      /// with no limit. If the reply is None, Map gives None and Iterate logs nothing, so the
      /// message is dropped without error.
      /// </summary>
      public override Unit Invoke(T addon, Utilities.LogLevel level, string msg) {
        OptionModule.Iterate<ILoggerAdapterV1>(new UtilitiesV2.LogToAdapter<T>(addon, level, msg), OptionModule.Map<Addon.Interfaces.V2.LoadParametersV2, AddOn.Interfaces.V1.ILoggerAdapterV1>(new UtilitiesV2.GetLoggerAdapter(), UtilitiesV2.ParameterStateV2.PostAndReply<FSharpOption<Addon.Interfaces.V2.LoadParametersV2>>(new UtilitiesV2.GetAdaptersRequest(), null)));
        return default(Unit);
      }
    }

    /// <summary>
    /// <para>
    /// Returns a value from the supplied json translations for the
    /// specified language; if it is missing, a warning is logged and
    /// the defaultLanguage value is returned if available.
    /// </para>
    /// </summary>
    [Serializable]
    internal sealed class GetTranslationWithFallback<T> : FSharpFunc<Unit, FSharpChoice<string, Utilities.ChoiceMessage>> {
      public T addon;
      
      public string name;
      
      public string language;
      
      public string defaultLanguage;
      
      /// <summary>
      /// Parsed translation documents; both the first lookup and the fallback lookup search this
      /// same array.
      /// </summary>
      public IJsonDocument[] jsonTranslations;
      
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction;
      
      [DebuggerNonUserCode]
      internal GetTranslationWithFallback(T addon, string name, string language, string defaultLanguage, IJsonDocument[] jsonTranslations, FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction)
        : base() {
        this.addon = addon;
        this.name = name;
        this.language = language;
        this.defaultLanguage = defaultLanguage;
        this.jsonTranslations = jsonTranslations;
        this.logFunction = logFunction;
      }

      /// <summary>
      /// Only a Choice2Of2 carrying DoNotTrigger starts the fallback; a success or any other
      /// ChoiceMessage is returned as the first lookup gave it. For example, a missing name under
      /// language "de" with defaultLanguage "en" logs a warning built from "de" and the name, logs
      /// an info line naming "en", then looks the name up again under "en".
      /// </summary>
      public override FSharpChoice<string, Utilities.ChoiceMessage> Invoke(Unit unitVar) {
        FSharpx.Choice.EitherBuilder builder = Utilities.either;
        FSharpChoice<string, Utilities.ChoiceMessage> translation = Utilities.GetTranslationFromJson(this.name, this.language, this.jsonTranslations);
        FSharpChoice<string, Utilities.ChoiceMessage>.Choice2Of2 missing = translation as FSharpChoice<string, Utilities.ChoiceMessage>.Choice2Of2;
        if (missing != null && missing.Item is Utilities.ChoiceMessage.DoNotTrigger) {
          FSharpFunc<string, FSharpFunc<string, string>> warning = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("warning: %s_%s_missing"));
          FSharpFunc<T, Utilities.LogLevel>.InvokeFast<string, Unit>(this.logFunction, this.addon, Utilities.LogLevel.Warn, FSharpFunc<string, string>.InvokeFast<string>(new UtilitiesV2.FormatFirstArgument(warning), this.language, this.name));
          FSharpFunc<string, string> info = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, string>>(new PrintfFormat<FSharpFunc<string, string>, Unit, string, string, string>("Attempting to retrieve default language: %s"));
          FSharpFunc<T, Utilities.LogLevel>.InvokeFast<string, Unit>(this.logFunction, this.addon, Utilities.LogLevel.Info, info.Invoke(this.defaultLanguage));
          // The retry result replaces the first result with no further check, so a name missing in
          // both languages returns the default-language failure.
          translation = Utilities.GetTranslationFromJson(this.name, this.defaultLanguage, this.jsonTranslations);
        }
        // ReturnFrom hands the choice back unchanged through the either builder.
        return builder.ReturnFrom<FSharpChoice<string, Utilities.ChoiceMessage>>(translation);
      }
    }
  }
}
