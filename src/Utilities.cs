/*
 * Gathers shared helpers for version parsing and comparison, case-name text for field-less unions,
 * ISO 8601 date text, zip extraction, download-size probes, app-state key building, service-tag
 * CSV checks and JSON translation lookup from embedded resources. Most fallible helpers return an
 * F# Choice whose second case is a ChoiceMessage. Callers chain them with FSharpx Choice.bind, so
 * the first failure short-circuits the remaining steps. The small sealed classes further down are
 * function objects that those binds and the F# collection functions invoke, each holding its
 * captured arguments as fields. The union and record types carry tag-based or field-by-field
 * equality, ordering and hashing, so they compare structurally and can serve as keys.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using FSharp.Data.Runtime.BaseTypes;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Reflection;
using JsonRuntime = FSharp.Data.Runtime.JsonRuntime;

namespace Addon.Common {
  [CompilationMapping(SourceConstructFlags.Module)]
  public static partial class Utilities {
    /// <summary>
    /// One builder instance, created when the type is initialised and handed out by the either
    /// property, so every caller shares the same object.
    /// </summary>
    private static readonly FSharpx.Choice.EitherBuilder eitherBuilder = new FSharpx.Choice.EitherBuilder();

    /// <summary>
    ///   TryFinally of the either computation expression: runs the compensation after the value is produced.
    /// </summary>
    public static T TryFinally<T>(FSharpx.Choice.EitherBuilder @this, T m,
                                  FSharpFunc<Unit, Unit> compensation) {
      // m arrives already evaluated by the caller, so the try only covers taking the value.
      // Compensation still runs exactly once before the return, and an exception thrown by
      // compensation replaces the result.
      T result;
      try {
        result = m;
      } finally {
        compensation.Invoke(null);
      }

      return result;
    }

    /// <summary>
    ///   TryWith of the either computation expression: hands any exception of the body to the handler.
    /// </summary>
    public static T TryWith<T>(FSharpx.Choice.EitherBuilder @this,
                               FSharpFunc<Unit, T> body,
                               FSharpFunc<Exception, T> handler) {
      T result;
      try {
        // The body runs inside the try, so any exception it raises reaches the handler, and the
        // handler's return value becomes the result of the whole expression.
        result = body.Invoke(null);
      } catch (Exception caught) {
#pragma warning disable 618
        // A RuntimeWrappedException wraps a thrown object that does not derive from Exception; it
        // is unwrapped so the handler sees what was thrown rather than the wrapper.
        var wrapped = (caught is RuntimeWrappedException
                         ? ((RuntimeWrappedException)caught).WrappedException
                         : caught);
#pragma warning restore 618
        var exception = (Exception)wrapped;
        // Exceptions raised by the handler itself are not caught here and propagate to the caller.
        result = handler.Invoke(exception);
      }

      return result;
    }

    /// <summary>
    ///   Using of the either computation expression: disposes the resource after the body has run.
    /// </summary>
    public static TResult Using<TResource, TResult>(FSharpx.Choice.EitherBuilder @this, TResource res,
                                                    FSharpFunc<TResource, TResult> body)
      where TResource : class, IDisposable {
      // The body runs first, on the live resource. Its result is then held while the finally block
      // disposes res, so the resource is closed before the value goes back to the caller.
      var value = body.Invoke(res);
      // ResourceDisposer skips disposal when res is null, so a null resource passes through
      // without an exception at this point.
      var disposer = new ResourceDisposer<TResource>(res);
      TResult result;
      try {
        result = value;
      } finally {
        disposer.Invoke(null);
      }

      return result;
    }

    /// <summary>
    ///   An either computation expressions. You can use the let! syntax inside either to treat Left/Right
    ///   Either values as local exceptions.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.Value)]
    public static FSharpx.Choice.EitherBuilder either {
      // Returns the shared builder from the static field, so repeated reads yield the same
      // instance.
      get { return eitherBuilder; }
    }

    /// <summary>
    ///   Some value becomes the success of a Choice; None becomes the given failure.
    /// </summary>
    public static FSharpChoice<T, TErr> OptionToChoice<TErr, T>(TErr err, FSharpOption<T> option) {
      // Some x becomes Choice1Of2 x and None becomes Choice2Of2 err; for example
      // OptionToChoice(msg, Some 5) gives Choice1Of2 5. err is built by the caller even when the
      // option holds a value.
      return FSharpx.Choice.ofOption<TErr, T>(err, option);
    }

    /// <summary>
    /// Yields the zero-based position of every character that char.IsUpper accepts, in order.
    /// </summary>
    public static System.Collections.Generic.IEnumerable<int> SplitUpperIndexes(string s) {
      // MapIndexed turns each character into Some index or None, and Choose with the identity
      // function keeps only the Some values; "DownloadStart" gives 0 and 8. The sequence is lazy
      // and is recomputed each time it is enumerated.
      return SeqModule.Choose<FSharpOption<int>, int>(new OptionIdentity(),
                                                      SeqModule.MapIndexed<char, FSharpOption<int>>(new UpperCaseIndex(), s));
    }

    /// <summary>
    ///   - Summary:
    ///   joins the array with a character
    /// </summary>
    public static string join(string delim, FSharpList<string> arr) {
      // string.Join enumerates the F# list as an IEnumerable of strings, so an empty list gives an
      // empty string and a one-item list gives that item with no delimiter.
      return string.Join(delim, arr);
    }

    /// <summary>
    /// Turns a PascalCase name into lower-case words joined by underscores, starting a new word at
    /// each uppercase letter.
    /// </summary>
    public static string SnakeCaseParser(string rawStr) {
      // The first character is upper-cased so index 0 always starts a word, even for a name that
      // begins in lower case. An empty rawStr makes Substring throw, so callers must pass at least
      // one character.
      var fixedUp = rawStr.Substring(0, 1).ToUpperInvariant() + rawStr.Substring(1);
      // Materialises the uppercase positions as an F# list so the end position can be appended
      // after them.
      var indexes = SeqModule.ToList(SplitUpperIndexes(fixedUp));
      // The string length is appended as a final boundary and neighbouring boundaries are paired,
      // so each pair (start, end) marks one word. For "FailureRetrieveEtag" the boundaries are 0,
      // 7, 15 and 19, giving the pairs (0,7), (7,15) and (15,19) and the words failure, retrieve
      // and etag.
      var parts = ListModule.Map(new SnakeCaseSegment(fixedUp),
                                 ListModule.Pairwise(ListModule.Append(indexes,
                                                                       FSharpList<int>.Cons(fixedUp.Length,
                                                                                            FSharpList<int>.Empty))));
      // Joins the lower-cased words with underscores, giving failure_retrieve_etag for the example
      // above. Consecutive capitals each start their own word, so "ABc" becomes a_bc.
      return string.Join("_", parts);
    }

    /// <summary>
    ///   - Summary:
    ///   converts the input to string
    /// </summary>
    public static string toString<T>(T x) {
      // Reflects on x as a value of the F# union type T to find its case; T must be an F# union
      // type for GetUnionFields to succeed.
      var tuple = FSharpValue.GetUnionFields(x, typeof(T), null);
      var @case = tuple.Item1;
      // The EmptyString case maps to the empty string instead of its snake-case name, so
      // AddonActionStrings.EmptyString prints as nothing.
      if (string.Equals(@case.Name, "EmptyString")) {
        return "";
      }

      @case = tuple.Item1;
      // Every other case name goes through SnakeCaseParser; for example, DownloadComplete becomes
      // download_complete.
      return SnakeCaseParser(@case.Name);
    }

    /// <summary>
    ///   - Summary:
    ///   converts the input to s polymorphic type
    /// </summary>
    public static FSharpOption<T> FromString<T>(string s) {
      // Keeps the union cases of T whose declared name equals s ordinally. The lookup is
      // case-sensitive and expects the declared name, such as "DownloadStart", not the snake-case
      // text that toString produces.
      var cases = ArrayModule.Filter(new UnionCaseNameEquals(s), FSharpType.GetUnionCases(typeof(T), null));
      // Case names within a union are distinct, so at most one case can match; no match falls
      // through to None.
      if (cases != null && cases.Length == 1) {
        var @case = cases[0];
        // MakeUnion is called with no field values, so this suits unions whose cases carry no
        // fields, such as AddonActionStrings. The object it returns is unboxed to T.
        return FSharpOption<T>.Some(
                                    LanguagePrimitives.IntrinsicFunctions.UnboxGeneric<T>(
                                                                                          FSharpValue.MakeUnion(@case,
                                                                                                                new object[] { },
                                                                                                                null)));
      }

      // An F# None option is represented by null.
      return null;
    }

    /// <summary>
    ///   - Summary:
    ///   converts the input to bool if possible
    /// </summary>
    public static FSharpOption<bool> StringToBool(string s) {
      bool spark;
      // bool.TryParse accepts "True" or "False" in any letter case, with surrounding whitespace.
      // Anything else, including null, gives None rather than false.
      return bool.TryParse(s, out spark) ? FSharpOption<bool>.Some(spark) : null;
    }

    /// <summary>
    ///   - Summary:
    ///   try call the function if it fails will return None
    /// </summary>
    public static FSharpOption<T> OptionTryWith<T>(FSharpFunc<Unit, T> f) {
      try {
        // The function is invoked inside the try, so a value is wrapped in Some only when f
        // returns normally.
        return FSharpOption<T>.Some(f.Invoke(null));
      } catch (Exception caught) {
#pragma warning disable 618
        var wrapped = (caught is RuntimeWrappedException
                         ? ((RuntimeWrappedException)caught).WrappedException
                         : caught);
#pragma warning restore 618
        var exception = (Exception)wrapped;
      }

      // Reached only after an exception, so any failure in f, whatever its type, yields None and
      // the caller cannot tell one failure from another.
      return null;
    }

    /// <summary>
    ///   - Summary:
    ///   builds the key for the key/value operation
    /// </summary>
    public static string BuildAppStateKey(AppStateKey key) {
      // Reads the case fields straight from the AppStateKey: _key becomes the last segment and
      // _addonName the middle one.
      var suffixKey = key._key;
      var name = key._addonName;
      // AppStateKeySequence yields "addon", the add-on name and the key, in that order, and the
      // parts are joined with dots; addonName "notes" with key "lastRun" gives
      // "addon.notes.lastRun". string.Join treats a null part as empty, which leaves two adjacent
      // dots.
      return string.Join(".", SeqModule.ToArray(new AppStateKeySequence(suffixKey, name, 0, null)));
    }

    /// <summary>
    /// Converts text to a System.Version, or to an Action failure message when the text is not a
    /// version.
    /// </summary>
    internal static FSharpChoice<Version, ChoiceMessage> ParseVersion(string ver) {
      Version version;
      // Version.TryParse needs two to four dot-separated numeric components, so "1.2.3" parses
      // while "1" or "1.x" fails. A failure becomes an Action tagged Parsing whose detail embeds
      // the rejected text, such as failed_to_parse_1.x, and whose optional map is None.
      return Version.TryParse(ver, out version)
               ? FSharpChoice<Version, ChoiceMessage>.NewChoice1Of2(version)
               : FSharpChoice<Version, ChoiceMessage>.NewChoice2Of2(
                                                                    ChoiceMessage.NewAction(
                                                                                            new Tuple<AddonActionStrings,
                                                                                              FSharpOption<string>,
                                                                                              FSharpOption<FSharpMap<string, string>>>(
                                                                                                                                       AddonActionStrings.Parsing,
                                                                                                                                       FSharpOption<string>.Some("failed_to_parse_" + ver),
                                                                                                                                       null)));
    }

    /// <summary>
    ///   - Summary:
    ///   Tries to match two versions and returns the matching values if possible
    /// </summary>
    public static FSharpChoice<int, ChoiceMessage> VersionDifference(string versionA, string versionB) {
      // Parses versionA first and binds into VersionDifferenceBinder, which parses versionB and
      // compares the two. If versionA fails, versionB is never parsed. The success value is the
      // sign of Version.CompareTo: negative when A is older. Version treats a missing component as
      // lower than 0, so "1.2" against "1.2.0" is negative.
      return FSharpx.Choice.bind<Version, int, ChoiceMessage>(new VersionDifferenceBinder(versionB), ParseVersion(versionA));
    }

    /// <summary>
    /// Three-way version comparison of two version strings, reported as a CompareType or the parse
    /// failure of whichever string failed first.
    /// </summary>
    public static FSharpChoice<CompareType, ChoiceMessage> CompareVersions(string versionA, string versionB) {
      // Maps the sign from VersionDifference onto a CompareType case, and parse failures pass
      // through unchanged. "1.2" against "1.10" gives LessThan because each component is compared
      // numerically, 2 against 10.
      return FSharpx.Choice.bind<int, CompareType, ChoiceMessage>(new CompareTypeFromDifference(),
                                                                  VersionDifference(versionA, versionB));
    }

    /// <summary>
    ///   - Summary:
    ///   ISO 8601 format yyyy-MM-dd'T'HH:mm:ss'Z'
    /// </summary>
    public static string ToISO8601(DateTime dateToConvert) {
      // The custom format copies T and Z as literal characters and applies no time-zone
      // conversion, so the trailing Z is only accurate when dateToConvert already holds UTC. The
      // invariant culture keeps the digits and separators fixed regardless of the machine's
      // settings.
      return dateToConvert.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Parses the exact layout that ToISO8601 writes and returns a success flag together with the
    /// parsed value.
    /// </summary>
    public static Tuple<bool, DateTime> ParseISO8601(string s) {
      // Must match the format ToISO8601 writes so its output parses back. Any other layout, such
      // as one with fractional seconds or an offset like +02:00, fails.
      var format = "yyyy-MM-ddTHH:mm:ssZ";
      var result = new DateTime();
      // TryParseExact fills result before the tuple is built, because arguments are evaluated left
      // to right. On failure the flag is false and the date is DateTime.MinValue. AssumeUniversal
      // reads the text as UTC and, without AdjustToUniversal, the value returned is converted to
      // local time.
      return new Tuple<bool, DateTime>(
                                       DateTime.TryParseExact(s, format,
                                                              DateTimeFormatInfo.InvariantInfo,
                                                              DateTimeStyles.AssumeUniversal,
                                                              out result), result);
    }

    /// <summary>
    ///   - Summary:
    ///   Splits the '.' input string, parses each character as
    ///    hexadecimal and return an int array.
    /// </summary>
    public static FSharpOption<int[]> ParseHexadecimalVersionStr(string hexVersionStr) {
      try {
        // Each dot-separated part is parsed on its own; "1.a.ff" yields 1, 10 and 255.
        var strArray = hexVersionStr.Split(new[] { '.' });
        if (strArray == null) {
          throw new ArgumentNullException("array");
        }

        var numArray = new int[strArray.Length];
        for (var index = 0; index < numArray.Length; ++index) {
          // AllowHexSpecifier reads bare hex digits only. A "0x" prefix, a sign, or an empty part
          // as in "1..2" makes Parse throw, and the whole result becomes None. Leading and
          // trailing spaces are tolerated.
          numArray[index] = int.Parse(strArray[index],
                                      NumberStyles.AllowHexSpecifier
                                      | NumberStyles.AllowLeadingWhite
                                      | NumberStyles.AllowTrailingWhite);
        }

        return FSharpOption<int[]>.Some(numArray);
      } catch (Exception caught) {
#pragma warning disable 618
        var wrapped = (caught is RuntimeWrappedException
                         ? ((RuntimeWrappedException)caught).WrappedException
                         : caught);
#pragma warning restore 618
        var exception = (Exception)wrapped;
      }

      // Reached only after an exception, including the one that a null input raises at Split, so
      // every failure gives None.
      return null;
    }

    /// <summary>
    ///   - Summary:
    ///   Normalizes the supplied int array.
    ///   Adds 0's in order to have the same size as the second array supplied
    /// </summary>
    internal static int[] NormalizeBy(int[] arrayToUpdate, int count) {
      // Appends one zero per loop pass and builds a new array each time, so the caller's array is
      // left unchanged. [1, 2] with count 2 becomes [1, 2, 0, 0], and count 0 returns the same
      // array instance.
      while (count != 0) {
        var numArray = ArrayModule.Append(arrayToUpdate, new[] { 0 });
        --count;
        arrayToUpdate = numArray;
      }

      return arrayToUpdate;
    }

    /// <summary>
    ///   - Summary:
    ///   Match the versions and return the version token
    /// </summary>
    public static CompareType CompareIntVersionArr(int[] versionOne, int[] versionTwo) {
      var length1 = versionOne.Length;
      var length2 = versionTwo.Length;
      Tuple<int[], int[]> tuple;
      // The shorter array is padded with trailing zeros to the longer length, because Array.zip
      // needs equal lengths; missing components therefore count as 0.
      if (length1 == length2) {
        tuple = new Tuple<int[], int[]>(versionOne, versionTwo);
      } else if (length1 > length2) {
        tuple = new Tuple<int[], int[]>(versionOne, NormalizeBy(versionTwo, length1 - length2));
      } else {
        tuple = new Tuple<int[], int[]>(NormalizeBy(versionOne, length2 - length1), versionTwo);
      }

      var array2 = tuple.Item2;
      var array1 = tuple.Item1;
      // Finds the first position, from the most significant component down, where the two numbers
      // differ; that position alone decides the result.
      var option = ArrayModule.TryFind(new VersionPartsDiffer(), ArrayModule.Zip(array1, array2));
      if (option != null) {
        // [1, 3] against [1, 2, 9] pads to [1, 3, 0] and stops at index 1, where 3 > 2, so the
        // result is GreaterThan even though the second array is longer.
        if (option.Value.Item1 < option.Value.Item2) {
          return CompareType.LessThan;
        }

        return CompareType.GreaterThan;
      }

      // No pair differs. [1, 2] and [1, 2, 0] compare Equal after padding, unlike
      // Version.CompareTo, which would rank "1.2" below "1.2.0".
      return CompareType.Equal;
    }

    /// <summary>
    /// Replaces destPath with the contents of the zip at zippedPath, succeeding with unit or
    /// failing with an Except message.
    /// </summary>
    public static FSharpChoice<Unit, ChoiceMessage> ExtractContents(string basePath, string zippedPath, string destPath) {
      FSharpChoice<Unit, ChoiceMessage> fsharpChoice;
      try {
        // Any earlier extraction is removed recursively first, so the folder holds only this
        // archive's files. ExtractToDirectory refuses to overwrite existing files, so clearing the
        // folder keeps leftover files from making it fail.
        if (Directory.Exists(destPath)) {
          Directory.Delete(destPath, true);
        }

        Directory.CreateDirectory(destPath);
        // Extracts every entry under destPath, keeping the folder layout stored in the archive.
        ZipFile.ExtractToDirectory(zippedPath, destPath);
        fsharpChoice = FSharpChoice<Unit, ChoiceMessage>.NewChoice1Of2(null);
      } catch (Exception caught) {
#pragma warning disable 618
        var wrapped = (caught is RuntimeWrappedException
                         ? ((RuntimeWrappedException)caught).WrappedException
                         : caught);
#pragma warning restore 618
        var exception = (Exception)wrapped;
        // On any failure the whole basePath tree is removed as cleanup. Errors from that delete
        // are swallowed so that the original exception is the one reported.
        try {
          Directory.Delete(basePath, true);
        } catch (Exception) {
        }

        // The exception is reported with the context text ExtractContents. How much of the folder
        // tree remains depends on how far the cleanup got.
        fsharpChoice =
          FSharpChoice<Unit, ChoiceMessage>.NewChoice2Of2(
                                                         ChoiceMessage.NewExcept(
                                                                                 new Tuple<Exception, string>(exception,
                                                                                                              "ExtractContents")));
      }

      return fsharpChoice;
    }

    // This function was maine purpose is to build the local destination path
    public static FSharpChoice<string, ChoiceMessage> BuildLocalDestinationPathHelper(
      FSharpFunc<Unit, FSharpOption<Version>> versionFunc, string suffix) {
      // versionFunc is called once, eagerly. None becomes an Action failure carrying
      // failed_to_retrieve_version. Some version goes to LocalDestinationPathBuilder, which turns
      // it into the full folder path or an Except message.
      return FSharpx.Choice.bind<Version, string, ChoiceMessage>(
                                                                 new LocalDestinationPathBuilder(suffix),
                                                                 OptionToChoice<ChoiceMessage, Version>(
                                                                                                        ChoiceMessage.NewAction(
                                                                                                                                new Tuple<AddonActionStrings,
                                                                                                                                  FSharpOption<string>,
                                                                                                                                  FSharpOption<FSharpMap<string, string>>>(
                                                                                                                                                                           AddonActionStrings.FailureReaverAdapter,
                                                                                                                                                                           FSharpOption<string>.Some("failed_to_retrieve_version"),
                                                                                                                                                                           null)),
                                                                                                        versionFunc.Invoke(null)));
    }

    /// <summary>
    /// Asks the server at url for the resource and reports the Content-Length it answers with.
    /// </summary>
    public static FSharpChoice<long, ChoiceMessage> GetDownloadSize(string url) {
      FSharpChoice<long, ChoiceMessage> fsharpChoice;
      try {
        // WebRequest.Create chooses the request type from the URL scheme, so an http or https URL
        // yields an HttpWebRequest. Other schemes fail the cast and are reported as an Except,
        // like any other error.
        var httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
        httpWebRequest.UserAgent = "MelvaTo Addon";
        // A GET request is sent and only the response headers are used. GetResponse throws a
        // WebException for error status codes, which lands in the catch below.
        var response = httpWebRequest.GetResponse();
        // ContentLength is -1 when the server sends no Content-Length header, and that -1 is
        // returned as a success value.
        var contentLength = response.ContentLength;
        // The response is closed as soon as the length is known, releasing the connection without
        // reading the body.
        response.Close();
        fsharpChoice = FSharpChoice<long, ChoiceMessage>.NewChoice1Of2(contentLength);
      } catch (Exception caught) {
#pragma warning disable 618
        var wrapped = (caught is RuntimeWrappedException
                         ? ((RuntimeWrappedException)caught).WrappedException
                         : caught);
#pragma warning restore 618
        var exception = (Exception)wrapped;
        fsharpChoice =
          FSharpChoice<long, ChoiceMessage>.NewChoice2Of2(
                                                          ChoiceMessage.NewExcept(
                                                                                  new Tuple<Exception, string>(exception,
                                                                                                               "failure_check_file_size")));
      }

      return fsharpChoice;
    }

    /// <summary>
    ///   - Summary:
    ///   Loads the JSON translation from assembly
    /// </summary>
    public static FSharpChoice<IJsonDocument[], ChoiceMessage> LoadJsonTranslationsFromAssembly(
      Assembly notificationAssembly) {
      FSharpChoice<IJsonDocument[], ChoiceMessage> fsharpChoice;
      try {
        // Resource names are searched in the order the assembly returns them. The first name
        // containing Translation.json, compared case-sensitively, is used.
        var manifestResourceNames = notificationAssembly.GetManifestResourceNames();
        // No matching resource gives a DoNotTrigger failure naming Translation.json. A match is
        // opened and parsed by TranslationsResourceLoader, whose StreamReader is disposed by Using
        // once parsing ends. A null resource stream or invalid JSON throws and is caught below.
        fsharpChoice = FSharpx.Choice.bind<string, IJsonDocument[], ChoiceMessage>(
                                                                                   new TranslationsResourceLoader(notificationAssembly),
                                                                                   OptionToChoice<ChoiceMessage, string>(
                                                                                                                         ChoiceMessage.NewDoNotTrigger(
                                                                                                                                                       new Tuple<string, FSharpOption<string>>(
                                                                                                                                                                                               "failure_missing_item",
                                                                                                                                                                                               FSharpOption<string>.Some("Translation.json"))),
                                                                                                                         ArrayModule.TryFind(new TranslationsResourceMatcher(),
                                                                                                                                             manifestResourceNames)));
      } catch (Exception caught) {
#pragma warning disable 618
        var wrapped = (caught is RuntimeWrappedException
                         ? ((RuntimeWrappedException)caught).WrappedException
                         : caught);
#pragma warning restore 618
        // Every exception, whether from reading resources or from the JSON runtime, becomes an
        // Except message with the method name as its context.
        var exception = (Exception)wrapped;
        fsharpChoice =
          FSharpChoice<IJsonDocument[], ChoiceMessage>.NewChoice2Of2(
                                                                     ChoiceMessage.NewExcept(
                                                                                             new Tuple<Exception, string>(exception,
                                                                                                                          "LoadJsonTranslationsFromAssembly")));
      }

      return fsharpChoice;
    }

    /// <summary>
    ///   - Summary:
    ///   Get the translation from the JSON file based on the string and culture provided
    /// </summary>
    public static FSharpChoice<string, ChoiceMessage> GetTranslationFromJson(string name,
                                                                             string language,
                                                                             IJsonDocument[] rawJson) {
      FSharpChoice<string, ChoiceMessage> fsharpChoice;
      try {
        // Created before the lookup so it can be bound to the translations array found below.
        var selectTranslation = new JsonTranslationSelector(name, language);
        // Finds the first top-level object whose name property equals name exactly and takes its
        // translations array. The expected shape is an array of objects with name and
        // translations, where each translation has language and subString.
        var translations =
          OptionModule.Map<IJsonDocument, IJsonDocument[]>(new JsonTranslationsSelector(),
                                                           ArrayModule.TryFind(new JsonNameMatcher(name), rawJson));
        // A missing name yields DoNotTrigger with string_translation_ followed by the name. A
        // found entry goes to JsonTranslationSelector, which returns the subString for the
        // language or its own DoNotTrigger. For name "greeting" and language "fr" with no fr
        // translation, the detail reads "missing: greeting - fr".
        fsharpChoice = FSharpx.Choice.bind<IJsonDocument[], string, ChoiceMessage>(
                                                                                   selectTranslation,
                                                                                   OptionToChoice<ChoiceMessage, IJsonDocument[]>(
                                                                                                                                  ChoiceMessage.NewDoNotTrigger(
                                                                                                                                                                new Tuple<string, FSharpOption<string>>(
                                                                                                                                                                                                        "failure_missing_item",
                                                                                                                                                                                                        FSharpOption<string>.Some("string_translation_" + name))),
                                                                                                                                  translations));
      } catch (Exception caught) {
#pragma warning disable 618
        var wrapped = (caught is RuntimeWrappedException
                         ? ((RuntimeWrappedException)caught).WrappedException
                         : caught);
#pragma warning restore 618
        var exception = (Exception)wrapped;
        // Errors from the JSON runtime while reading properties become an Except labelled
        // GetTranslation.
        fsharpChoice =
          FSharpChoice<string, ChoiceMessage>.NewChoice2Of2(
                                                            ChoiceMessage.NewExcept(
                                                                                    new Tuple<Exception, string>(exception,
                                                                                                                 "GetTranslation")));
      }

      return fsharpChoice;
    }

    /// <summary>
    /// Looks up one translated string directly from the assembly's embedded Translation.json
    /// resource.
    /// </summary>
    public static FSharpChoice<string, ChoiceMessage> GetTranslation(string name, string language,
                                                                     Assembly notificationAssembly) {
      FSharpChoice<string, ChoiceMessage> fsharpChoice;
      try {
        // Unlike GetTranslationFromJson, this reads and parses the embedded resource again on
        // every call and resolves the name and language in the same pass.
        var manifestResourceNames = notificationAssembly.GetManifestResourceNames();
        // Resource lookup, JSON parsing and translation selection are chained, so the first
        // missing piece decides the DoNotTrigger detail: Translation.json when no resource
        // matches, string_translation_ plus the name when no entry has that name, or missing: name
        // - language when no translation has that language.
        fsharpChoice = FSharpx.Choice.bind<string, string, ChoiceMessage>(
                                                                          new TranslationResourceLoader(name, language,
                                                                                                        notificationAssembly),
                                                                          OptionToChoice<ChoiceMessage, string>(
                                                                                                                ChoiceMessage.NewDoNotTrigger(
                                                                                                                                              new Tuple<string, FSharpOption<string>>(
                                                                                                                                                                                      "failure_missing_item",
                                                                                                                                                                                      FSharpOption<string>.Some("Translation.json"))),
                                                                                                                ArrayModule.TryFind(new TranslationResourceMatcher(),
                                                                                                                                    manifestResourceNames)));
      } catch (Exception caught) {
#pragma warning disable 618
        var wrapped = (caught is RuntimeWrappedException
                         ? ((RuntimeWrappedException)caught).WrappedException
                         : caught);
#pragma warning restore 618
        var exception = (Exception)wrapped;
        // Uses the same GetTranslation context text as GetTranslationFromJson, so the context
        // alone does not tell which of the two failed.
        fsharpChoice =
          FSharpChoice<string, ChoiceMessage>.NewChoice2Of2(
                                                            ChoiceMessage.NewExcept(
                                                                                    new Tuple<Exception, string>(exception,
                                                                                                                 "GetTranslation")));
      }

      return fsharpChoice;
    }

    /// <summary>
    ///   The hosted service-tag list is a GZip-compressed CSV: the tags, separated by commas and line ends.
    ///   Gives the non-empty entries, or None when the bytes don't decompress.
    /// </summary>
    public static FSharpOption<string[]> UncompressServiceTags(byte[] compressed) {
      try {
        // Disposing the StreamReader also closes the GZipStream and MemoryStream it wraps.
        using (var reader = new StreamReader(new GZipStream(new MemoryStream(compressed), CompressionMode.Decompress))) {
          // Splitting on commas, carriage returns and line feeds leaves empty strings where
          // separators meet, such as between \r and \n, and those are filtered out; "a,b\r\nc,"
          // gives a, b and c. Spaces are not trimmed, so "a, b" yields " b".
          return FSharpOption<string[]>.Some(ArrayModule.Filter(new NonEmptyString(),
                                                                reader.ReadToEnd().Split(',', '\r', '\n')));
        }
      } catch (Exception) {
        // Any exception gives None. This includes bytes that are not GZip data and a null array,
        // which MemoryStream rejects.
        return null;
      }
    }

    /// <summary>
    /// Tells whether rawServiceTag appears in parsedCSV, ignoring letter case.
    /// </summary>
    public static bool CompareParsedCSV(string rawServiceTag, string[] parsedCSV) {
      // Both sides are lower-cased with the invariant culture, so "abc12" matches "ABC12". A null
      // rawServiceTag throws here.
      var lowerInvariant = rawServiceTag.ToLowerInvariant();
      if (parsedCSV == null) {
        throw new ArgumentNullException("array");
      }

      // A lower-cased copy is built so parsedCSV itself stays unchanged; a null entry in the array
      // throws.
      var array = new string[parsedCSV.Length];
      for (var index = 0; index < array.Length; ++index) {
        array[index] = parsedCSV[index].ToLowerInvariant();
      }

      if (array == null) {
        throw new ArgumentNullException("array");
      }

      var flag = false;
      // Linear scan that stops at the first equal entry; an empty array returns false.
      for (var index = 0; !flag && index < array.Length; ++index) {
        flag = string.Equals(lowerInvariant, array[index]);
      }

      return flag;
    }

    /// <summary>
    /// Structural hash for ResumeDownloaderResources, kept consistent with its Equals over the same
    /// six fields.
    /// </summary>
    internal static int HashResumeDownloaderResources(IEqualityComparer comp, ResumeDownloaderResources @this,
                                                      Unit unitVar) {
      // Folds the fields in reverse declaration order, trackAction first and requestUrl last. Each
      // step adds the field's hash to the running value shifted left by 6 plus the value shifted
      // right by 2, then adds a fixed constant, so field order affects the result and equal
      // records always hash equally.
      var hash = 0;
      hash = -1640531527 + ((@this.trackAction ? 1 : 0) + ((hash << 6) + (hash >> 2)));
      // Null strings hash as 0, so records with null paths or key names can still be hashed.
      var text = @this.contentLengthKey;
      hash = -1640531527 + ((text != null ? text.GetHashCode() : 0) + ((hash << 6) + (hash >> 2)));
      text = @this.etagKey;
      hash = -1640531527 + ((text != null ? text.GetHashCode() : 0) + ((hash << 6) + (hash >> 2)));
      text = @this.destPath;
      hash = -1640531527 + ((text != null ? text.GetHashCode() : 0) + ((hash << 6) + (hash >> 2)));
      text = @this.baseDirPath;
      hash = -1640531527 + ((text != null ? text.GetHashCode() : 0) + ((hash << 6) + (hash >> 2)));
      // requestUrl is hashed through the comparer, matching the comparer-based URL equality used
      // in Equals.
      hash = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, @this.requestUrl)
                            + ((hash << 6) + (hash >> 2)));
      return hash;
    }

    /// <summary>
    /// Function object that Using invokes in its finally block. It captures the resource and
    /// disposes it unless it is null, then returns null, the value used for unit.
    /// </summary>
    [Serializable]
    internal sealed class ResourceDisposer<T> : FSharpFunc<Unit, Unit> where T : class, IDisposable {
      public T res;

      internal ResourceDisposer(T res) {
        this.res = res;
      }

      public override Unit Invoke(Unit unitVar0) {
        if (res != null) {
          res.Dispose();
        }

        return null;
      }
    }

    /// <summary>
    /// Identity over option values, passed to Seq.choose so that Some index is kept and None is
    /// dropped.
    /// </summary>
    [Serializable]
    internal sealed class OptionIdentity : FSharpFunc<FSharpOption<int>, FSharpOption<int>> {
      internal OptionIdentity() {
      }

      public override FSharpOption<int> Invoke(FSharpOption<int> x) {
        return x;
      }
    }

    /// <summary>
    /// Indexed mapper for Seq.mapi that yields Some index for characters char.IsUpper accepts,
    /// including non-ASCII capitals, and None for all others.
    /// </summary>
    [Serializable]
    internal sealed class UpperCaseIndex : OptimizedClosures.FSharpFunc<int, char, FSharpOption<int>> {
      internal UpperCaseIndex() {
      }

      public override FSharpOption<int> Invoke(int index, char c) {
        return char.IsUpper(c) ? FSharpOption<int>.Some(index) : null;
      }
    }

    /// <summary>
    /// Maps a (start, end) boundary pair to the lower-cased slice of fixedUp between them, with end
    /// exclusive, so (0, 8) on DownloadStart gives download.
    /// </summary>
    [Serializable]
    internal sealed class SnakeCaseSegment : FSharpFunc<Tuple<int, int>, string> {
      public string fixedUp;

      internal SnakeCaseSegment(string fixedUp) {
        this.fixedUp = fixedUp;
      }

      public override string Invoke(Tuple<int, int> tupledArg) {
        var startIndex = tupledArg.Item1;
        var endIndex = tupledArg.Item2;
        // Substring takes a length, hence end minus start. Start is always below end, because
        // uppercase indexes strictly rise and the final bound is the string length.
        return fixedUp.Substring(startIndex, endIndex - startIndex).ToLowerInvariant();
      }
    }

    /// <summary>
    /// Predicate for Array.filter in FromString that compares a case name with the wanted text
    /// using ordinal, case-sensitive equality.
    /// </summary>
    [Serializable]
    internal sealed class UnionCaseNameEquals : FSharpFunc<UnionCaseInfo, bool> {
      public string s;

      internal UnionCaseNameEquals(string s) {
        this.s = s;
      }

      public override bool Invoke(UnionCaseInfo @case) {
        return string.Equals(@case.Name, s);
      }
    }

    //info or notification strings
    [Serializable]
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    [DebuggerDisplay("{__DebugDisplay(),nq}")]
    [CompilationMapping(SourceConstructFlags.SumType)]
    public sealed class AddonActionStrings : IEquatable<AddonActionStrings>, IStructuralEquatable,
                                             IComparable<AddonActionStrings>, IComparable, IStructuralComparable {
      /// <summary>
      /// Field-less union of action and notification codes, with one cached instance per case and
      /// tags 0 to 26 in declaration order. Equality, hashing and ordering use only this tag, so
      /// the order of the cases also defines CompareTo. ToString gives the snake-case name;
      /// FailureServiceTagCsv becomes failure_service_tag_csv.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      internal readonly int _tag;

      /// <summary>
      /// Each case is created once here and every case property returns the same instance, so
      /// values obtained through the properties are reference-equal exactly when Equals says so.
      /// </summary>
      internal static readonly AddonActionStrings _unique_Database = new AddonActionStrings(0);
      internal static readonly AddonActionStrings _unique_DownloadComplete = new AddonActionStrings(1);
      internal static readonly AddonActionStrings _unique_DownloadNotEnabled = new AddonActionStrings(2);
      internal static readonly AddonActionStrings _unique_DownloadProgress = new AddonActionStrings(3);
      internal static readonly AddonActionStrings _unique_DownloadStart = new AddonActionStrings(4);
      internal static readonly AddonActionStrings _unique_EmptyString = new AddonActionStrings(5);
      internal static readonly AddonActionStrings _unique_FailureAppstate = new AddonActionStrings(6);
      internal static readonly AddonActionStrings _unique_FailureLocalPath = new AddonActionStrings(7);
      internal static readonly AddonActionStrings _unique_FailureReaverAdapter = new AddonActionStrings(8);
      internal static readonly AddonActionStrings _unique_FailureRetrieveEtag = new AddonActionStrings(9);
      internal static readonly AddonActionStrings _unique_FailureRetrievingPath = new AddonActionStrings(10);
      internal static readonly AddonActionStrings _unique_FailureServiceTagCsv = new AddonActionStrings(11);
      internal static readonly AddonActionStrings _unique_FileDelete = new AddonActionStrings(12);
      internal static readonly AddonActionStrings _unique_FileWrite = new AddonActionStrings(13);
      internal static readonly AddonActionStrings _unique_MaxAttemptsReached = new AddonActionStrings(14);
      internal static readonly AddonActionStrings _unique_Parsing = new AddonActionStrings(15);
      internal static readonly AddonActionStrings _unique_PathRetrieved = new AddonActionStrings(16);
      internal static readonly AddonActionStrings _unique_ProcessComplete = new AddonActionStrings(17);
      internal static readonly AddonActionStrings _unique_ProcessStart = new AddonActionStrings(18);
      internal static readonly AddonActionStrings _unique_ProcessTimeout = new AddonActionStrings(19);
      internal static readonly AddonActionStrings _unique_RemoveAppstateValue = new AddonActionStrings(20);
      internal static readonly AddonActionStrings _unique_SendingCompletion = new AddonActionStrings(21);
      internal static readonly AddonActionStrings _unique_SetAppstateValue = new AddonActionStrings(22);
      internal static readonly AddonActionStrings _unique_TaskComplete = new AddonActionStrings(23);
      internal static readonly AddonActionStrings _unique_Verification = new AddonActionStrings(24);
      internal static readonly AddonActionStrings _unique_ConnectionError = new AddonActionStrings(25);
      internal static readonly AddonActionStrings _unique_DownloadCompleteNoRedirection = new AddonActionStrings(26);

      internal AddonActionStrings(int _tag) {
        this._tag = _tag;
      }

      /// <summary>
      /// Every case below follows the same pattern: a static property returning the cached instance
      /// and an Is property testing the tag. The numbers in the CompilationMapping attributes match
      /// the constructor arguments above, and the F# reflection used by toString and FromString
      /// reads those attributes.
      /// </summary>
      public static AddonActionStrings Database {
        [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
        get { return _unique_Database; }
      }

      public bool IsDatabase {
        get { return Tag == 0; }
      }

      public static AddonActionStrings DownloadComplete {
        [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
        get { return _unique_DownloadComplete; }
      }

      public bool IsDownloadComplete {
        get { return Tag == 1; }
      }

      public static AddonActionStrings DownloadNotEnabled {
        [CompilationMapping(SourceConstructFlags.UnionCase, 2)]
        get { return _unique_DownloadNotEnabled; }
      }

      public bool IsDownloadNotEnabled {
        get { return Tag == 2; }
      }

      public static AddonActionStrings DownloadProgress {
        [CompilationMapping(SourceConstructFlags.UnionCase, 3)]
        get { return _unique_DownloadProgress; }
      }

      public bool IsDownloadProgress {
        get { return Tag == 3; }
      }

      public static AddonActionStrings DownloadStart {
        [CompilationMapping(SourceConstructFlags.UnionCase, 4)]
        get { return _unique_DownloadStart; }
      }

      public bool IsDownloadStart {
        get { return Tag == 4; }
      }

      /// <summary>
      /// EmptyString is the one case that toString renders as the empty string rather than
      /// empty_string.
      /// </summary>
      public static AddonActionStrings EmptyString {
        [CompilationMapping(SourceConstructFlags.UnionCase, 5)]
        get { return _unique_EmptyString; }
      }

      public bool IsEmptyString {
        get { return Tag == 5; }
      }

      public static AddonActionStrings FailureAppstate {
        [CompilationMapping(SourceConstructFlags.UnionCase, 6)]
        get { return _unique_FailureAppstate; }
      }

      public bool IsFailureAppstate {
        get { return Tag == 6; }
      }

      public static AddonActionStrings FailureLocalPath {
        [CompilationMapping(SourceConstructFlags.UnionCase, 7)]
        get { return _unique_FailureLocalPath; }
      }

      public bool IsFailureLocalPath {
        get { return Tag == 7; }
      }

      public static AddonActionStrings FailureReaverAdapter {
        [CompilationMapping(SourceConstructFlags.UnionCase, 8)]
        get { return _unique_FailureReaverAdapter; }
      }

      public bool IsFailureReaverAdapter {
        get { return Tag == 8; }
      }

      public static AddonActionStrings FailureRetrieveEtag {
        [CompilationMapping(SourceConstructFlags.UnionCase, 9)]
        get { return _unique_FailureRetrieveEtag; }
      }

      public bool IsFailureRetrieveEtag {
        get { return Tag == 9; }
      }

      public static AddonActionStrings FailureRetrievingPath {
        [CompilationMapping(SourceConstructFlags.UnionCase, 10)]
        get { return _unique_FailureRetrievingPath; }
      }

      public bool IsFailureRetrievingPath {
        get { return Tag == 10; }
      }

      public static AddonActionStrings FailureServiceTagCsv {
        [CompilationMapping(SourceConstructFlags.UnionCase, 11)]
        get { return _unique_FailureServiceTagCsv; }
      }

      public bool IsFailureServiceTagCsv {
        get { return Tag == 11; }
      }

      public static AddonActionStrings FileDelete {
        [CompilationMapping(SourceConstructFlags.UnionCase, 12)]
        get { return _unique_FileDelete; }
      }

      public bool IsFileDelete {
        get { return Tag == 12; }
      }

      public static AddonActionStrings FileWrite {
        [CompilationMapping(SourceConstructFlags.UnionCase, 13)]
        get { return _unique_FileWrite; }
      }

      public bool IsFileWrite {
        get { return Tag == 13; }
      }

      public static AddonActionStrings MaxAttemptsReached {
        [CompilationMapping(SourceConstructFlags.UnionCase, 14)]
        get { return _unique_MaxAttemptsReached; }
      }

      public bool IsMaxAttemptsReached {
        get { return Tag == 14; }
      }

      public static AddonActionStrings Parsing {
        [CompilationMapping(SourceConstructFlags.UnionCase, 15)]
        get { return _unique_Parsing; }
      }

      public bool IsParsing {
        get { return Tag == 15; }
      }

      public static AddonActionStrings PathRetrieved {
        [CompilationMapping(SourceConstructFlags.UnionCase, 16)]
        get { return _unique_PathRetrieved; }
      }

      public bool IsPathRetrieved {
        get { return Tag == 16; }
      }

      public static AddonActionStrings ProcessComplete {
        [CompilationMapping(SourceConstructFlags.UnionCase, 17)]
        get { return _unique_ProcessComplete; }
      }

      public bool IsProcessComplete {
        get { return Tag == 17; }
      }

      public static AddonActionStrings ProcessStart {
        [CompilationMapping(SourceConstructFlags.UnionCase, 18)]
        get { return _unique_ProcessStart; }
      }

      public bool IsProcessStart {
        get { return Tag == 18; }
      }

      public static AddonActionStrings ProcessTimeout {
        [CompilationMapping(SourceConstructFlags.UnionCase, 19)]
        get { return _unique_ProcessTimeout; }
      }

      public bool IsProcessTimeout {
        get { return Tag == 19; }
      }

      public static AddonActionStrings RemoveAppstateValue {
        [CompilationMapping(SourceConstructFlags.UnionCase, 20)]
        get { return _unique_RemoveAppstateValue; }
      }

      public bool IsRemoveAppstateValue {
        get { return Tag == 20; }
      }

      public static AddonActionStrings SendingCompletion {
        [CompilationMapping(SourceConstructFlags.UnionCase, 21)]
        get { return _unique_SendingCompletion; }
      }

      public bool IsSendingCompletion {
        get { return Tag == 21; }
      }

      public static AddonActionStrings SetAppstateValue {
        [CompilationMapping(SourceConstructFlags.UnionCase, 22)]
        get { return _unique_SetAppstateValue; }
      }

      public bool IsSetAppstateValue {
        get { return Tag == 22; }
      }

      public static AddonActionStrings TaskComplete {
        [CompilationMapping(SourceConstructFlags.UnionCase, 23)]
        get { return _unique_TaskComplete; }
      }

      public bool IsTaskComplete {
        get { return Tag == 23; }
      }

      public static AddonActionStrings Verification {
        [CompilationMapping(SourceConstructFlags.UnionCase, 24)]
        get { return _unique_Verification; }
      }

      public bool IsVerification {
        get { return Tag == 24; }
      }

      /// <summary>
      /// ConnectionError and DownloadCompleteNoRedirection carry tags 25 and 26, after
      /// Verification, so they sort last although the earlier cases run alphabetically.
      /// </summary>
      public static AddonActionStrings ConnectionError {
        [CompilationMapping(SourceConstructFlags.UnionCase, 25)]
        get { return _unique_ConnectionError; }
      }

      public bool IsConnectionError {
        get { return Tag == 25; }
      }

      public static AddonActionStrings DownloadCompleteNoRedirection {
        [CompilationMapping(SourceConstructFlags.UnionCase, 26)]
        get { return _unique_DownloadCompleteNoRedirection; }
      }

      public bool IsDownloadCompleteNoRedirection {
        get { return Tag == 26; }
      }

      /// <summary>
      /// The raw tag, from 0 to 26, which also serves as the hash code.
      /// </summary>
      public int Tag {
        get { return _tag; }
      }

      [SpecialName]
      internal object __DebugDisplay() {
        // Debugger display text, produced by F# structured formatting of this value.
        return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<AddonActionStrings, string>>(
                                                                                                 new PrintfFormat<FSharpFunc<AddonActionStrings, string>,
                                                                                                   Unit, string, string, string>("%+0.8A")).Invoke(this);
      }

      /// <summary>
      /// Orders by tag difference; Parsing (15) against FileWrite (13) returns 2. A non-null value
      /// sorts after null. The subtraction cannot overflow because the tags stay between 0 and 26.
      /// </summary>
      public int CompareTo(AddonActionStrings obj) {
        if (this != null) {
          if (obj != null) {
            var thisTag = _tag;
            var otherTag = obj._tag;
            if (thisTag == otherTag) {
              return 0;
            }

            return thisTag - otherTag;
          }

          return 1;
        }

        if (obj != null) {
          return -1;
        }

        return 0;
      }

      /// <summary>
      /// The cast throws InvalidCastException when obj is another type, while a null obj reaches
      /// the typed overload as null.
      /// </summary>
      public int CompareTo(object obj) {
        return CompareTo((AddonActionStrings)obj);
      }

      /// <summary>
      /// The comparer is not used, since the tag comparison needs none.
      /// </summary>
      public int CompareTo(object obj, IComparer comp) {
        return CompareTo((AddonActionStrings)obj);
      }

      /// <summary>
      /// Returns the tag, so each case has a distinct hash in the range 0 to 26.
      /// </summary>
      public int GetHashCode(IEqualityComparer comp) {
        if (this != null) {
          return _tag;
        }

        return 0;
      }

      public sealed override int GetHashCode() {
        return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
      }

      /// <summary>
      /// Any object that is not an AddonActionStrings, including null, is unequal.
      /// </summary>
      public bool Equals(object obj, IEqualityComparer comp) {
        if (this != null) {
          var other = obj as AddonActionStrings;
          if (other != null) {
            return _tag == other._tag;
          }

          return false;
        }

        return !(obj != null);
      }

      /// <summary>
      /// Delegates to toString, so DownloadNotEnabled prints as download_not_enabled and
      /// EmptyString as the empty string. fromString expects the declared case name, so it does not
      /// read this text back.
      /// </summary>
      public override string ToString() {
        return toString<AddonActionStrings>(this);
      }

      /// <summary>
      /// Exact, case-sensitive case-name lookup: "Parsing" gives Some Parsing, while "parsing" or
      /// an unknown name gives None.
      /// </summary>
      public static FSharpOption<AddonActionStrings> fromString(string s) {
        return FromString<AddonActionStrings>(s);
      }

      public bool Equals(AddonActionStrings obj) {
        if (this != null) {
          if (obj != null) {
            return _tag == obj._tag;
          }

          return false;
        }

        return !(obj != null);
      }

      public sealed override bool Equals(object obj) {
        var other = obj as AddonActionStrings;
        if (other != null) {
          return Equals(other);
        }

        return false;
      }
    }

    /// <summary>
    /// Failure payload for the Choice results in this module, with three cases. Except holds a
    /// caught exception and a context label. Action holds an AddonActionStrings code, an optional
    /// detail text and an optional string map. DoNotTrigger holds a code string and an optional
    /// detail. Their tags are 0, 1 and 2.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    [DebuggerDisplay("{__DebugDisplay(),nq}")]
    [CompilationMapping(SourceConstructFlags.SumType)]
    public abstract class ChoiceMessage : IEquatable<ChoiceMessage>, IStructuralEquatable {
      internal ChoiceMessage() {
      }

      [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
      public static ChoiceMessage NewExcept(Tuple<Exception, string> item) {
        return new Except(item);
      }

      public bool IsExcept {
        get { return this is Except; }
      }

      [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
      public static ChoiceMessage NewAction(
        Tuple<AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>> item) {
        return new Action(item);
      }

      public bool IsAction {
        get { return this is Action; }
      }

      [CompilationMapping(SourceConstructFlags.UnionCase, 2)]
      public static ChoiceMessage NewDoNotTrigger(Tuple<string, FSharpOption<string>> item) {
        return new DoNotTrigger(item);
      }

      public bool IsDoNotTrigger {
        get { return this is DoNotTrigger; }
      }

      public int Tag {
        // Tag is derived from the runtime subclass rather than stored: DoNotTrigger is tested
        // first, then Action, and anything else counts as Except.
        get { return this is DoNotTrigger ? 2 : this is Action ? 1 : 0; }
      }

      [SpecialName]
      internal object __DebugDisplay() {
        return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<ChoiceMessage, string>>(
                                                                                            new PrintfFormat<FSharpFunc<ChoiceMessage, string>,
                                                                                              Unit, string, string, string>("%+0.8A")).Invoke(this);
      }

      /// <summary>
      /// F# structured printing shows the case name with its tuple contents, including the
      /// exception for Except.
      /// </summary>
      public override string ToString() {
        return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<ChoiceMessage, string>>(
                                                                                            new PrintfFormat<FSharpFunc<ChoiceMessage, string>,
                                                                                              Unit, string, string, ChoiceMessage>("%+A")).Invoke(this);
      }

      public int GetHashCode(IEqualityComparer comp) {
        if (this != null) {
          int tag;
          int partial;
          // Each case mixes its fields with multiply-by-33 steps, (h << 5) + h, and XOR. It then
          // adds a term built from the case tag and a fixed constant, so equal messages of the
          // same case always hash equally.
          if (this is Action) {
            var action = (Action)this;
            tag = 1;
            var actionItem = action.item;
            // The action code contributes its tag through AddonActionStrings.GetHashCode, and the
            // two options contribute through the comparer.
            var actionHash = actionItem.Item1.GetHashCode(comp);
            partial = (actionHash << 5) + actionHash ^
                      LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, actionItem.Item2);
            return -1640531527 + (((partial << 5) + partial ^
                                   LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, actionItem.Item3))
                                  + ((tag << 6) + (tag >> 2)));
          }

          if (this is DoNotTrigger) {
            var doNotTrigger = (DoNotTrigger)this;
            tag = 2;
            var doNotTriggerItem = doNotTrigger.item;
            var text = doNotTriggerItem.Item1;
            // A null code string hashes as 0.
            partial = text != null ? text.GetHashCode() : 0;
            return -1640531527 + (((partial << 5) + partial ^
                                   LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, doNotTriggerItem.Item2))
                                  + ((tag << 6) + (tag >> 2)));
          }

          var except = (Except)this;
          tag = 0;
          var exceptItem = except.item;
          // The exception is hashed through the comparer. Exception does not override GetHashCode,
          // so this hash is identity-based, and Except messages built from different exception
          // instances usually hash differently.
          var exceptionHash = LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, exceptItem.Item1);
          var context = exceptItem.Item2;
          var contextHash = context != null ? context.GetHashCode() : 0;
          return -1640531527 + ((((exceptionHash << 5) + exceptionHash) ^ contextHash) + ((tag << 6) + (tag >> 2)));
        }

        return 0;
      }

      public sealed override int GetHashCode() {
        return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
      }

      public bool Equals(object obj, IEqualityComparer comp) {
        if (this != null) {
          var other = obj as ChoiceMessage;
          if (other != null) {
            // Messages of different cases are never equal, and matching tags guarantee that the
            // casts below succeed.
            if (Tag == other.Tag) {
              if (this is Action) {
                var first = ((Action)this).item;
                var second = ((Action)other).item;
                // Action compares the code by tag and the detail and map options structurally
                // through the comparer; all three must match.
                if (first.Item1.Equals((object)second.Item1, comp) &&
                    LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, first.Item2, second.Item2)) {
                  return LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, first.Item3, second.Item3);
                }

                return false;
              }

              if (this is DoNotTrigger) {
                var first = ((DoNotTrigger)this).item;
                var second = ((DoNotTrigger)other).item;
                if (string.Equals(first.Item1, second.Item1)) {
                  return LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, first.Item2, second.Item2);
                }

                return false;
              }

              // Except compares the exception with generic equality, which for Exception means the
              // same instance, and compares the context label ordinally.
              var firstExcept = ((Except)this).item;
              var secondExcept = ((Except)other).item;
              if (LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, firstExcept.Item1,
                                                                                      secondExcept.Item1)) {
                return string.Equals(firstExcept.Item2, secondExcept.Item2);
              }

              return false;
            }

            return false;
          }

          return false;
        }

        return !(obj != null);
      }

      public bool Equals(ChoiceMessage obj) {
        if (this != null) {
          if (obj != null) {
            if (Tag == obj.Tag) {
              if (this is Action) {
                // The typed overload compares the whole item tuples field by field with F#
                // structural equality.
                return LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic(((Action)this).item, ((Action)obj).item);
              }

              if (this is DoNotTrigger) {
                return LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic(((DoNotTrigger)this).item,
                                                                                 ((DoNotTrigger)obj).item);
              }

              return LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic(((Except)this).item, ((Except)obj).item);
            }

            return false;
          }

          return false;
        }

        return !(obj != null);
      }

      public sealed override bool Equals(object obj) {
        var other = obj as ChoiceMessage;
        if (other != null) {
          return Equals(other);
        }

        return false;
      }

      /// <summary>
      /// Case classes hold their payload in a readonly tuple exposed through Item. Instances are
      /// made only through the New factory methods, because the constructors are internal.
      /// </summary>
      [Serializable]
      [SpecialName]
      [DebuggerTypeProxy(typeof(ExceptDebugView))]
      [DebuggerDisplay("{__DebugDisplay(),nq}")]
      public class Except : ChoiceMessage {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal readonly Tuple<Exception, string> item;

        internal Except(Tuple<Exception, string> item) {
          this.item = item;
        }

        [CompilationMapping(SourceConstructFlags.Field, 0, 0)]
        public Tuple<Exception, string> Item {
          get { return item; }
        }
      }

      [Serializable]
      [SpecialName]
      [DebuggerTypeProxy(typeof(ActionDebugView))]
      [DebuggerDisplay("{__DebugDisplay(),nq}")]
      public class Action : ChoiceMessage {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal readonly Tuple<AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>> item;

        internal Action(Tuple<AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>> item) {
          this.item = item;
        }

        [CompilationMapping(SourceConstructFlags.Field, 1, 0)]
        public Tuple<AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>> Item {
          get { return item; }
        }
      }

      [Serializable]
      [SpecialName]
      [DebuggerTypeProxy(typeof(DoNotTriggerDebugView))]
      [DebuggerDisplay("{__DebugDisplay(),nq}")]
      public class DoNotTrigger : ChoiceMessage {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal readonly Tuple<string, FSharpOption<string>> item;

        internal DoNotTrigger(Tuple<string, FSharpOption<string>> item) {
          this.item = item;
        }

        [CompilationMapping(SourceConstructFlags.Field, 2, 0)]
        public Tuple<string, FSharpOption<string>> Item {
          get { return item; }
        }
      }

      /// <summary>
      /// Debugger proxy classes. Each wraps one case instance and exposes its item tuple as a
      /// single Item property, so a debugger shows the payload while the backing field stays
      /// hidden.
      /// </summary>
      [SpecialName]
      internal class ExceptDebugView {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal Except _obj;

        public ExceptDebugView(Except obj) {
          _obj = obj;
        }

        public Tuple<Exception, string> Item {
          get { return _obj.item; }
        }
      }

      [SpecialName]
      internal class ActionDebugView {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal Action _obj;

        public ActionDebugView(Action obj) {
          _obj = obj;
        }

        public Tuple<AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>> Item {
          get { return _obj.item; }
        }
      }

      [SpecialName]
      internal class DoNotTriggerDebugView {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal DoNotTrigger _obj;

        public DoNotTriggerDebugView(DoNotTrigger obj) {
          _obj = obj;
        }

        public Tuple<string, FSharpOption<string>> Item {
          get { return _obj.item; }
        }
      }
    }

    // Logging levels
    [Serializable]
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    [DebuggerDisplay("{__DebugDisplay(),nq}")]
    [CompilationMapping(SourceConstructFlags.SumType)]
    public sealed class LogLevel : IEquatable<LogLevel>, IStructuralEquatable, IComparable<LogLevel>, IComparable,
                                   IStructuralComparable {
      /// <summary>
      /// Four logging levels with tags Error 0, Warn 1, Info 2 and Debug 3. CompareTo orders by
      /// tag, so Error sorts lowest and Debug highest, and Tags repeats the same numbers as
      /// constants.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      internal readonly int _tag;

      /// <summary>
      /// Cached instances; the case properties always return these same objects.
      /// </summary>
      internal static readonly LogLevel _unique_Error = new LogLevel(0);
      internal static readonly LogLevel _unique_Warn = new LogLevel(1);
      internal static readonly LogLevel _unique_Info = new LogLevel(2);
      internal static readonly LogLevel _unique_Debug = new LogLevel(3);

      internal LogLevel(int _tag) {
        this._tag = _tag;
      }

      public static LogLevel Error {
        [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
        get { return _unique_Error; }
      }

      public bool IsError {
        get { return Tag == 0; }
      }

      public static LogLevel Warn {
        [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
        get { return _unique_Warn; }
      }

      public bool IsWarn {
        get { return Tag == 1; }
      }

      public static LogLevel Info {
        [CompilationMapping(SourceConstructFlags.UnionCase, 2)]
        get { return _unique_Info; }
      }

      public bool IsInfo {
        get { return Tag == 2; }
      }

      public static LogLevel Debug {
        [CompilationMapping(SourceConstructFlags.UnionCase, 3)]
        get { return _unique_Debug; }
      }

      public bool IsDebug {
        get { return Tag == 3; }
      }

      public int Tag {
        get { return _tag; }
      }

      /// <summary>
      /// Constant copies of the tags, usable in switch cases and attribute arguments; they must
      /// stay equal to the constructor arguments above.
      /// </summary>
      public static class Tags {
        public const int Error = 0;
        public const int Warn = 1;
        public const int Info = 2;
        public const int Debug = 3;
      }

      [SpecialName]
      internal object __DebugDisplay() {
        return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<LogLevel, string>>(
                                                                                       new PrintfFormat<FSharpFunc<LogLevel, string>,
                                                                                         Unit, string, string, string>("%+0.8A")).Invoke(this);
      }

      public override string ToString() {
        return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<LogLevel, string>>(
                                                                                       new PrintfFormat<FSharpFunc<LogLevel, string>,
                                                                                         Unit, string, string, LogLevel>("%+A")).Invoke(this);
      }

      /// <summary>
      /// Same tag-difference ordering as AddonActionStrings: Warn against Debug gives 1 - 3 = -2.
      /// </summary>
      public int CompareTo(LogLevel obj) {
        if (this != null) {
          if (obj != null) {
            var thisTag = _tag;
            var otherTag = obj._tag;
            if (thisTag == otherTag) {
              return 0;
            }

            return thisTag - otherTag;
          }

          return 1;
        }

        if (obj != null) {
          return -1;
        }

        return 0;
      }

      public int CompareTo(object obj) {
        return CompareTo((LogLevel)obj);
      }

      public int CompareTo(object obj, IComparer comp) {
        return CompareTo((LogLevel)obj);
      }

      /// <summary>
      /// The hash code is the tag itself, 0 to 3.
      /// </summary>
      public int GetHashCode(IEqualityComparer comp) {
        if (this != null) {
          return _tag;
        }

        return 0;
      }

      public sealed override int GetHashCode() {
        return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
      }

      public bool Equals(object obj, IEqualityComparer comp) {
        if (this != null) {
          var other = obj as LogLevel;
          if (other != null) {
            return _tag == other._tag;
          }

          return false;
        }

        return !(obj != null);
      }

      public bool Equals(LogLevel obj) {
        if (this != null) {
          if (obj != null) {
            return _tag == obj._tag;
          }

          return false;
        }

        return !(obj != null);
      }

      public sealed override bool Equals(object obj) {
        var other = obj as LogLevel;
        if (other != null) {
          return Equals(other);
        }

        return false;
      }
    }

    /// <summary>
    /// Unit-of-measure type for kilobytes with binary scaling: FromBytes divides by 1024, so 2048
    /// bytes give 2.0, and ToBytes multiplies back.
    /// </summary>
    [Serializable]
    [Measure]
    [CompilationMapping(SourceConstructFlags.ObjectType)]
    public class KB {
      public static double FromBytes(double x) {
        return x / 1024d;
      }

      public static double ToBytes(double x) {
        return x * 1024d;
      }
    }

    /// <summary>
    /// Megabytes with binary scaling of 1024 × 1024 = 1,048,576 bytes; FromBytes(3145728) gives
    /// 3.0. Doubles keep fractions, so 524288 bytes give 0.5.
    /// </summary>
    [Serializable]
    [Measure]
    [CompilationMapping(SourceConstructFlags.ObjectType)]
    public class MB {
      public static double FromBytes(double x) {
        return x / (1024d * 1024d);
      }

      public static double ToBytes(double x) {
        return x * (1024d * 1024d);
      }
    }

    /// <summary>
    ///   Appstate format
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    [DebuggerDisplay("{__DebugDisplay(),nq}")]
    [CompilationMapping(SourceConstructFlags.SumType)]
    public sealed class AppStateKey : IEquatable<AppStateKey>, IStructuralEquatable, IComparable<AppStateKey>,
                                      IComparable, IStructuralComparable {
      /// <summary>
      /// Single-case union holding an add-on name and a key; BuildAppStateKey joins them as addon,
      /// name and key separated by dots. Tag is always 0.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      internal readonly string _addonName;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      internal readonly string _key;

      // Constructors
      [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
      public static AppStateKey NewAddonFormat(string _addonName, string _key) {
        // The public way to create a key, because the constructor is internal.
        return new AppStateKey(_addonName, _key);
      }

      internal AppStateKey(string _addonName, string _key) {
        this._addonName = _addonName;
        this._key = _key;
      }

      // Members

      [CompilationMapping(SourceConstructFlags.Field, 0, 0)]
      public string addonName {
        get { return _addonName; }
      }

      [CompilationMapping(SourceConstructFlags.Field, 0, 1)]
      public string key {
        get { return _key; }
      }

      public int Tag {
        get { return 0; }
      }

      [SpecialName]
      internal object __DebugDisplay() {
        return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<AppStateKey, string>>(
                                                                                          new PrintfFormat<FSharpFunc<AppStateKey, string>,
                                                                                            Unit, string, string, string>("%+0.8A")).Invoke(this);
      }

      public override string ToString() {
        return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<AppStateKey, string>>(
                                                                                          new PrintfFormat<FSharpFunc<AppStateKey, string>,
                                                                                            Unit, string, string, AppStateKey>("%+A")).Invoke(this);
      }

      /// <summary>
      /// Orders ordinally by addonName first and compares key only when the names are equal, so
      /// ("a", "z") sorts before ("b", "a"). CompareOrdinal ranks null below any string.
      /// </summary>
      public int CompareTo(AppStateKey obj) {
        if (this != null) {
          if (obj != null) {
            var num = string.CompareOrdinal(_addonName, obj._addonName);
            if (num < 0) {
              return num;
            }

            if (num > 0) {
              return num;
            }

            return string.CompareOrdinal(_key, obj._key);
          }

          return 1;
        }

        if (obj != null) {
          return -1;
        }

        return 0;
      }

      public int CompareTo(object obj) {
        return CompareTo((AppStateKey)obj);
      }

      public int CompareTo(object obj, IComparer comp) {
        return CompareTo((AppStateKey)obj);
      }

      public int GetHashCode(IEqualityComparer comp) {
        if (this != null) {
          // Hashes key first and addonName second, shifting the running value and adding a fixed
          // constant at each step. Null fields count as 0, and equal keys always give equal
          // hashes, matching the ordinal equality below.
          var hash = 0;
          var keyHash = _key != null ? _key.GetHashCode() : 0;
          hash = -1640531527 + (keyHash + ((hash << 6) + (hash >> 2)));
          var nameHash = _addonName != null ? _addonName.GetHashCode() : 0;
          hash = -1640531527 + (nameHash + ((hash << 6) + (hash >> 2)));
          return hash;
        }

        return 0;
      }

      public sealed override int GetHashCode() {
        return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
      }

      public bool Equals(object obj, IEqualityComparer comp) {
        if (this != null) {
          var other = obj as AppStateKey;
          if (other != null) {
            // Both fields must match ordinally and case-sensitively, and two null names count as
            // equal.
            if (string.Equals(_addonName, other._addonName)) {
              return string.Equals(_key, other._key);
            }

            return false;
          }

          return false;
        }

        return !(obj != null);
      }

      public bool Equals(AppStateKey obj) {
        if (this != null) {
          if (obj != null) {
            if (string.Equals(_addonName, obj._addonName)) {
              return string.Equals(_key, obj._key);
            }

            return false;
          }

          return false;
        }

        return !(obj != null);
      }

      public sealed override bool Equals(object obj) {
        var other = obj as AppStateKey;
        if (other != null) {
          return Equals(other);
        }

        return false;
      }
    }

    /// <summary>
    /// Sequence state machine behind BuildAppStateKey. pc holds the position: 0 yields "addon", 1
    /// yields name, 2 yields suffixKey, and 3 or 4 ends the sequence. current holds the value just
    /// yielded.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    [SpecialName]
    [CompilationMapping(SourceConstructFlags.Closure)]
    internal sealed class AppStateKeySequence : Microsoft.FSharp.Core.CompilerServices.GeneratedSequenceBase<string> {
      public string suffixKey;
      public string name;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public int pc;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public string current;

      public AppStateKeySequence(string suffixKey, string name, int pc, string current) {
        this.suffixKey = suffixKey;
        this.name = name;
        this.pc = pc;
        this.current = current;
      }

      public override int GenerateNext(ref System.Collections.Generic.IEnumerable<string> next) {
        // Returns 1 when it has placed a value in current and 0 when the sequence has finished.
        // next is never set, because nothing is delegated to another sequence.
        switch (pc) {
          case 1:
            pc = 2;
            current = name;
            return 1;
          case 2:
            pc = 3;
            current = suffixKey;
            return 1;
          case 3:
            // After the third value the state moves to 4, so any later call keeps reporting the
            // end.
            pc = 4;
            current = null;
            return 0;
          case 4:
            current = null;
            return 0;
          default:
            // State 0 falls to the default branch, which yields the fixed first segment and moves
            // to state 1.
            pc = 1;
            current = "addon";
            return 1;
        }
      }

      /// <summary>
      /// Close jumps straight to the finished state, since there are no resources to release.
      /// </summary>
      public override void Close() {
        pc = 4;
      }

      /// <summary>
      /// There is no cleanup to run on early disposal, so CheckClose reports false.
      /// </summary>
      public override bool CheckClose {
        get { return false; }
      }

      public override string LastGenerated {
        get { return current; }
      }

      /// <summary>
      /// Each enumeration starts from a new instance at state 0 with the same captured name and
      /// key, so the sequence can be enumerated repeatedly with identical output.
      /// </summary>
      public override System.Collections.Generic.IEnumerator<string> GetFreshEnumerator() {
        return new AppStateKeySequence(suffixKey, name, 0, null);
      }
    }

    /// <summary>
    /// Last step of the version bind. It holds the already parsed first version and returns its
    /// CompareTo result against the second version, always as a success.
    /// </summary>
    [Serializable]
    internal sealed class VersionCompareTo : FSharpFunc<Version, FSharpChoice<int, ChoiceMessage>> {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public Version firstVersion;

      internal VersionCompareTo(Version firstVersion) {
        this.firstVersion = firstVersion;
      }

      public override FSharpChoice<int, ChoiceMessage> Invoke(Version secondVersion) {
        return FSharpChoice<int, ChoiceMessage>.NewChoice1Of2(firstVersion.CompareTo(secondVersion));
      }
    }

    [Serializable]
    internal sealed partial class VersionDifferenceBinder : FSharpFunc<Version, FSharpChoice<int, ChoiceMessage>> {
      /// <summary>
      /// Continuation after versionA has parsed: it parses the captured versionB and binds into
      /// VersionCompareTo, so a bad versionB yields its own failed_to_parse message.
      /// </summary>
      public string versionB;

      internal VersionDifferenceBinder(string versionB) {
        this.versionB = versionB;
      }

      public override FSharpChoice<int, ChoiceMessage> Invoke(Version firstVersion) {
        return FSharpx.Choice.bind<Version, int, ChoiceMessage>(new VersionCompareTo(firstVersion), ParseVersion(versionB));
      }
    }

    /// <summary>
    /// Three-way comparison result with tags LessThan 0, GreaterThan 1 and Equal 2. Its own
    /// CompareTo orders by these tags, so Equal sorts after GreaterThan. The cases are cached
    /// instances compared by tag only.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    [DebuggerDisplay("{__DebugDisplay(),nq}")]
    [CompilationMapping(SourceConstructFlags.SumType)]
    public sealed class CompareType : IEquatable<CompareType>, IStructuralEquatable, IComparable<CompareType>,
                                      IComparable, IStructuralComparable {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      internal readonly int _tag;

      internal static readonly CompareType _unique_LessThan = new CompareType(0);

      internal static readonly CompareType _unique_GreaterThan = new CompareType(1);

      internal static readonly CompareType _unique_Equal = new CompareType(2);

      internal CompareType(int _tag) {
        this._tag = _tag;
      }

      public static CompareType LessThan {
        [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
        get { return _unique_LessThan; }
      }

      public bool IsLessThan {
        get { return Tag == 0; }
      }

      public static CompareType GreaterThan {
        [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
        get { return _unique_GreaterThan; }
      }

      public bool IsGreaterThan {
        get { return Tag == 1; }
      }

      public static CompareType Equal {
        [CompilationMapping(SourceConstructFlags.UnionCase, 2)]
        get { return _unique_Equal; }
      }

      public bool IsEqual {
        get { return Tag == 2; }
      }

      public int Tag {
        get { return _tag; }
      }

      [SpecialName]
      internal object __DebugDisplay() {
        return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<CompareType, string>>(
                                                                                          new PrintfFormat<FSharpFunc<CompareType, string>,
                                                                                            Unit, string, string, string>("%+0.8A")).Invoke(this);
      }

      public override string ToString() {
        return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<CompareType, string>>(
                                                                                          new PrintfFormat<FSharpFunc<CompareType, string>,
                                                                                            Unit, string, string, CompareType>("%+A")).Invoke(this);
      }

      /// <summary>
      /// Tag difference: Equal against LessThan returns 2 - 0 = 2.
      /// </summary>
      public int CompareTo(CompareType obj) {
        if (this != null) {
          if (obj != null) {
            var num1 = _tag;
            var num2 = obj._tag;
            if (num1 == num2) {
              return 0;
            }

            return num1 - num2;
          }

          return 1;
        }

        if (obj != null) {
          return -1;
        }

        return 0;
      }

      public int CompareTo(object obj) {
        return CompareTo((CompareType)obj);
      }

      public int CompareTo(object obj, IComparer comp) {
        return CompareTo((CompareType)obj);
      }

      public int GetHashCode(IEqualityComparer comp) {
        if (this != null) {
          return _tag;
        }

        return 0;
      }

      public sealed override int GetHashCode() {
        return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
      }

      public bool Equals(object obj, IEqualityComparer comp) {
        if (this != null) {
          var compareType = obj as CompareType;
          if (compareType != null) {
            return _tag == compareType._tag;
          }

          return false;
        }

        return !(obj != null);
      }

      public bool Equals(CompareType obj) {
        if (this != null) {
          if (obj != null) {
            return _tag == obj._tag;
          }

          return false;
        }

        return !(obj != null);
      }

      public sealed override bool Equals(object obj) {
        var other = obj as CompareType;
        if (other != null) {
          return Equals(other);
        }

        return false;
      }
    }

    /// <summary>
    /// Turns a comparison sign into a CompareType, always as a success. Only the sign matters, so
    /// -1 and -5 both give LessThan.
    /// </summary>
    [Serializable]
    internal sealed class CompareTypeFromDifference : FSharpFunc<int, FSharpChoice<CompareType, ChoiceMessage>> {
      internal CompareTypeFromDifference() {
      }

      public override FSharpChoice<CompareType, ChoiceMessage> Invoke(int difference) {
        CompareType compareType;
        if (difference < 0) {
          compareType = CompareType.LessThan;
        } else if (difference > 0) {
          compareType = CompareType.GreaterThan;
        } else {
          compareType = CompareType.Equal;
        }

        return FSharpChoice<CompareType, ChoiceMessage>.NewChoice1Of2(compareType);
      }
    }

    /// <summary>
    /// Predicate for Array.tryFind over zipped version components; it is true for the first pair
    /// whose numbers differ.
    /// </summary>
    [Serializable]
    internal sealed class VersionPartsDiffer : FSharpFunc<Tuple<int, int>, bool> {
      internal VersionPartsDiffer() {
      }

      public override bool Invoke(Tuple<int, int> tupledArg) {
        var num1 = tupledArg.Item1;
        var num2 = tupledArg.Item2;
        return !(num1 == num2);
      }
    }

    [Serializable]
    internal sealed class LocalDestinationPathBuilder : FSharpFunc<Version, FSharpChoice<string, ChoiceMessage>> {
      public string suffix;

      internal LocalDestinationPathBuilder(string suffix) {
        this.suffix = suffix;
      }

      public override FSharpChoice<string, ChoiceMessage> Invoke(Version version) {
        FSharpChoice<string, ChoiceMessage> fsharpChoice;
        try {
          // When ProgramData is not defined, ExpandEnvironmentVariables leaves the text unchanged,
          // and the result is a relative path starting with %ProgramData%.
          var environmentVariable = Environment.ExpandEnvironmentVariables("%ProgramData%");
          var rootFolder = "MelvaTo";
          // Build is an int boxed to object, so it is never null and is formatted with the
          // invariant culture. Only the Build component names the folder, not Major, Minor or
          // Revision.
          var build = (object)version.Build;
          var buildFolder =
            build == null
              ? ""
              : (build is IFormattable
                   ? ((IFormattable)build).ToString(null, CultureInfo.InvariantCulture)
                   : build.ToString());
          // If suffix is a rooted path, Path.Combine returns it alone and drops the earlier parts.
          // A null suffix throws, and that exception is caught below.
          var path = Path.Combine(rootFolder, buildFolder, suffix);
          fsharpChoice = FSharpChoice<string, ChoiceMessage>.NewChoice1Of2(Path.Combine(environmentVariable, path));
        } catch (Exception caught) {
#pragma warning disable 618
          var wrapped = (caught is RuntimeWrappedException
                           ? ((RuntimeWrappedException)caught).WrappedException
                           : caught);
#pragma warning restore 618
          var exception = (Exception)wrapped;
          // Any exception while building the path becomes an Except with the context
          // BuildLocalDestinationPath.
          fsharpChoice =
            FSharpChoice<string, ChoiceMessage>.NewChoice2Of2(
                                                              ChoiceMessage.NewExcept(
                                                                                      new Tuple<Exception, string>(exception,
                                                                                                                   "BuildLocalDestinationPath")));
        }

        return fsharpChoice;
      }
    }

    /// <summary>
    /// Record of an optional proxy URL, port, user and password. Equality, hashing and ordering
    /// consider all four fields.
    /// </summary>
    [Serializable]
    [CompilationMapping(SourceConstructFlags.RecordType)]
    public sealed class ProxySettings : IEquatable<ProxySettings>, IStructuralEquatable, IComparable<ProxySettings>,
                                        IComparable, IStructuralComparable {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      internal FSharpOption<string> proxyUrl;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      internal FSharpOption<int> proxyPort;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      internal FSharpOption<string> proxyUser;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      internal FSharpOption<string> proxyPassword;

      [CompilationMapping(SourceConstructFlags.Field, 0)]
      public FSharpOption<string> ProxyUrl {
        get { return proxyUrl; }
      }

      [CompilationMapping(SourceConstructFlags.Field, 1)]
      public FSharpOption<int> ProxyPort {
        get { return proxyPort; }
      }

      [CompilationMapping(SourceConstructFlags.Field, 2)]
      public FSharpOption<string> ProxyUser {
        get { return proxyUser; }
      }

      [CompilationMapping(SourceConstructFlags.Field, 3)]
      public FSharpOption<string> ProxyPassword {
        get { return proxyPassword; }
      }

      public ProxySettings(FSharpOption<string> proxyUrl, FSharpOption<int> proxyPort,
                           FSharpOption<string> proxyUser, FSharpOption<string> proxyPassword) {
        this.proxyUrl = proxyUrl;
        this.proxyPort = proxyPort;
        this.proxyUser = proxyUser;
        this.proxyPassword = proxyPassword;
      }

      public override string ToString() {
        return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<ProxySettings, string>>(
                                                                                            new PrintfFormat<FSharpFunc<ProxySettings, string>,
                                                                                              Unit, string, string, ProxySettings>("%+A")).Invoke(this);
      }

      public int CompareTo(ProxySettings obj) {
        if (this != null) {
          if (obj != null) {
            // Delegates to the comparer-based overload using the F# generic comparer.
            return CompareTo(obj, LanguagePrimitives.GenericComparer);
          }

          return 1;
        }

        if (obj != null) {
          return -1;
        }

        return 0;
      }

      public int CompareTo(object obj) {
        return CompareTo((ProxySettings)obj);
      }

      public int CompareTo(object obj, IComparer comp) {
        var proxySettings = (ProxySettings)obj;
        if (this != null) {
          if (proxySettings != null) {
            // Lexicographic comparison: the fields are compared in declaration order (URL, port,
            // user, password), and the first non-zero result decides. F# orders None before any
            // Some.
            var num1 = LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic(comp, proxyUrl,
                                                                                             proxySettings.proxyUrl);
            if (num1 < 0) {
              return num1;
            }

            if (num1 > 0) {
              return num1;
            }

            var num2 = LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic(comp, proxyPort,
                                                                                             proxySettings.proxyPort);
            if (num2 < 0) {
              return num2;
            }

            if (num2 > 0) {
              return num2;
            }

            var num3 = LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic(comp, proxyUser,
                                                                                             proxySettings.proxyUser);
            if (num3 < 0) {
              return num3;
            }

            if (num3 > 0) {
              return num3;
            }

            return LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic(comp, proxyPassword,
                                                                                         proxySettings.proxyPassword);
          }

          return 1;
        }

        if (proxySettings != null) {
          return -1;
        }

        return 0;
      }

      public int GetHashCode(IEqualityComparer comp) {
        if (this != null) {
          // Combines the four fields in reverse order, password first and URL last, with the same
          // shift-and-add step as the other records, so equal settings always hash equally.
          var hash = 0;
          hash = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, proxyPassword)
                                + ((hash << 6) + (hash >> 2)));
          hash = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, proxyUser)
                                + ((hash << 6) + (hash >> 2)));
          hash = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, proxyPort)
                                + ((hash << 6) + (hash >> 2)));
          hash = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, proxyUrl)
                                + ((hash << 6) + (hash >> 2)));
          return hash;
        }

        return 0;
      }

      public sealed override int GetHashCode() {
        return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
      }

      public bool Equals(object obj, IEqualityComparer comp) {
        if (this != null) {
          var proxySettings = obj as ProxySettings;
          if (proxySettings != null) {
            // Field-by-field equality through the comparer, stopping at the first field that
            // differs.
            return LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, proxyUrl, proxySettings.proxyUrl)
                   && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, proxyPort, proxySettings.proxyPort)
                   && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, proxyUser, proxySettings.proxyUser)
                   && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, proxyPassword,
                                                                                          proxySettings.proxyPassword);
          }

          return false;
        }

        return !(obj != null);
      }

      public bool Equals(ProxySettings obj) {
        if (this != null) {
          if (obj != null) {
            return LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic(proxyUrl, obj.proxyUrl)
                   && LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic(proxyPort, obj.proxyPort)
                   && LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic(proxyUser, obj.proxyUser)
                   && LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic(proxyPassword, obj.proxyPassword);
          }

          return false;
        }

        return !(obj != null);
      }

      public sealed override bool Equals(object obj) {
        var other = obj as ProxySettings;
        if (other != null) {
          return Equals(other);
        }

        return false;
      }
    }

    /// <summary>
    /// Identity converter handed to ConvertArray, so each element of the JSON array is kept as the
    /// IJsonDocument it already is.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    [SpecialName]
    [CompilationMapping(SourceConstructFlags.Closure)]
    internal sealed class TranslationsIdentity {
      public TranslationsIdentity() {
      }

      internal IJsonDocument Invoke(IJsonDocument t) {
        return t;
      }
    }

    /// <summary>
    /// Reads the whole translation resource and parses it as JSON with an array at the top level,
    /// returning its elements. Parse errors surface as exceptions to the caller's catch rather than
    /// as a failure Choice.
    /// </summary>
    [Serializable]
    internal sealed class TranslationsReader : FSharpFunc<StreamReader, FSharpChoice<IJsonDocument[], ChoiceMessage>> {
      internal TranslationsReader() {
      }

      public override FSharpChoice<IJsonDocument[], ChoiceMessage> Invoke(StreamReader reader) {
        var content = reader.ReadToEnd();
        return
          FSharpChoice<IJsonDocument[], ChoiceMessage>.NewChoice1Of2(
                                                                     JsonRuntime.ConvertArray<IJsonDocument>(
                                                                                                            JsonDocument.Create(new StringReader(content)),
                                                                                                            new Func<IJsonDocument, IJsonDocument>(new TranslationsIdentity().Invoke)));
      }
    }

    /// <summary>
    /// Opens the named manifest resource and passes a StreamReader over it to TranslationsReader
    /// through Using, which disposes the reader, and with it the resource stream, after parsing.
    /// </summary>
    [Serializable]
    internal sealed class TranslationsResourceLoader : FSharpFunc<string, FSharpChoice<IJsonDocument[], ChoiceMessage>> {
      public Assembly notificationAssembly;

      internal TranslationsResourceLoader(Assembly notificationAssembly) {
        this.notificationAssembly = notificationAssembly;
      }

      public override FSharpChoice<IJsonDocument[], ChoiceMessage> Invoke(string resourceName) {
        return Using<StreamReader, FSharpChoice<IJsonDocument[], ChoiceMessage>>(
                                                                                 either,
                                                                                 new StreamReader(notificationAssembly.GetManifestResourceStream(resourceName)),
                                                                                 new TranslationsReader());
      }
    }

    /// <summary>
    /// Picks the translation resource: any name containing Translation.json, compared ordinally and
    /// case-sensitively, so a name ending in translation.json is not found.
    /// </summary>
    [Serializable]
    internal sealed class TranslationsResourceMatcher : FSharpFunc<string, bool> {
      internal TranslationsResourceMatcher() {
      }

      public override bool Invoke(string str) {
        return str.Contains("Translation.json");
      }
    }

    /// <summary>
    /// Reads the subString property of one translation entry as a string; this is the text handed
    /// back to the caller.
    /// </summary>
    [Serializable]
    internal sealed class SubStringSelector : FSharpFunc<IJsonDocument, string> {
      internal SubStringSelector() {
      }

      public override string Invoke(IJsonDocument t) {
        var valueAndPath = JsonRuntime.TryGetPropertyUnpackedWithPath(t, "subString");
        return JsonRuntime.GetNonOptionalValue<string>(valueAndPath.Path,
                                                       JsonRuntime.ConvertString("", valueAndPath.JsonOpt),
                                                       valueAndPath.JsonOpt);
      }
    }

    /// <summary>
    /// Matches a translation entry whose language property equals the wanted language exactly:
    /// "en-US" matches neither "en-us" nor "en".
    /// </summary>
    [Serializable]
    internal sealed class LanguageMatcher : FSharpFunc<IJsonDocument, bool> {
      public string language;

      internal LanguageMatcher(string language) {
        this.language = language;
      }

      public override bool Invoke(IJsonDocument t) {
        var valueAndPath = JsonRuntime.TryGetPropertyUnpackedWithPath(t, "language");
        return string.Equals(
                             JsonRuntime.GetNonOptionalValue<string>(valueAndPath.Path,
                                                                     JsonRuntime.ConvertString("", valueAndPath.JsonOpt),
                                                                     valueAndPath.JsonOpt), language);
      }
    }

    [Serializable]
    internal sealed class MissingMessageLanguage : FSharpFunc<string, string> {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, string> clo2;

      internal MissingMessageLanguage(FSharpFunc<string, string> clo2) {
        this.clo2 = clo2;
      }

      public override string Invoke(string arg20) {
        return clo2.Invoke(arg20);
      }
    }

    /// <summary>
    /// First stage: it applies the "missing: %s - %s" formatter to the name and wraps the remaining
    /// function. InvokeFast(name, language) therefore yields text such as "missing: greeting - fr".
    /// </summary>
    [Serializable]
    internal sealed class MissingMessageName : FSharpFunc<string, FSharpFunc<string, string>> {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, FSharpFunc<string, string>> clo1;

      internal MissingMessageName(FSharpFunc<string, FSharpFunc<string, string>> clo1) {
        this.clo1 = clo1;
      }

      public override FSharpFunc<string, string> Invoke(string arg10) {
        var formatLanguage = clo1.Invoke(arg10);
        return new MissingMessageLanguage(formatLanguage);
      }
    }

    /// <summary>
    /// Picks the first entry in translations whose language matches and returns its subString as
    /// success. Otherwise it returns a DoNotTrigger failure coded failure_missing_item with the
    /// missing name and language as detail.
    /// </summary>
    [Serializable]
    internal sealed class JsonTranslationSelector : FSharpFunc<IJsonDocument[], FSharpChoice<string, ChoiceMessage>> {
      public string name;
      public string language;

      internal JsonTranslationSelector(string name, string language) {
        this.name = name;
        this.language = language;
      }

      public override FSharpChoice<string, ChoiceMessage> Invoke(IJsonDocument[] translations) {
        // When several entries share a language, the first in array order wins.
        var choice = OptionModule.Map<IJsonDocument, string>(new SubStringSelector(),
                                                             ArrayModule.TryFind(new LanguageMatcher(language), translations));
        // The formatter, and the failure text below, are built on every call, even when a
        // translation was found, because C# evaluates the arguments before OptionToChoice picks a
        // side.
        var formatMissing =
          PrintfModule.PrintFormatToStringThen<FSharpFunc<string, FSharpFunc<string, string>>>(
                                                                                              new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>,
                                                                                                Unit, string, string, Tuple<string, string>>("missing: %s - %s"));
        return OptionToChoice<ChoiceMessage, string>(
                                                     ChoiceMessage.NewDoNotTrigger(
                                                                                   new Tuple<string, FSharpOption<string>>(
                                                                                                                           "failure_missing_item",
                                                                                                                           FSharpOption<string>.Some(
                                                                                                                                                     FSharpFunc<string, string>.InvokeFast<string>(
                                                                                                                                                                                                   new MissingMessageName(formatMissing),
                                                                                                                                                                                                   name,
                                                                                                                                                                                                   language)))),
                                                     choice);
      }
    }

    /// <summary>
    /// Identity converter for the translations array of a named entry, keeping each element as an
    /// IJsonDocument.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    [SpecialName]
    [CompilationMapping(SourceConstructFlags.Closure)]
    internal sealed class JsonTranslationsIdentity {
      public JsonTranslationsIdentity() {
      }

      internal IJsonDocument Invoke(IJsonDocument t) {
        return t;
      }
    }

    /// <summary>
    /// Reads the translations property of a named entry and converts it to an array of translation
    /// entries.
    /// </summary>
    [Serializable]
    internal sealed class JsonTranslationsSelector : FSharpFunc<IJsonDocument, IJsonDocument[]> {
      internal JsonTranslationsSelector() {
      }

      public override IJsonDocument[] Invoke(IJsonDocument validObj) {
        return JsonRuntime.ConvertArray<IJsonDocument>(JsonRuntime.GetPropertyPackedOrNull(validObj, "translations"),
                                                       new Func<IJsonDocument, IJsonDocument>(new JsonTranslationsIdentity().Invoke));
      }
    }

    /// <summary>
    /// Matches a top-level entry by its name property, ordinally and case-sensitively; the first
    /// match in file order is used.
    /// </summary>
    [Serializable]
    internal sealed class JsonNameMatcher : FSharpFunc<IJsonDocument, bool> {
      public string name;

      internal JsonNameMatcher(string name) {
        this.name = name;
      }

      public override bool Invoke(IJsonDocument jsonObj) {
        var valueAndPath = JsonRuntime.TryGetPropertyUnpackedWithPath(jsonObj, "name");
        return string.Equals(
                             JsonRuntime.GetNonOptionalValue<string>(valueAndPath.Path,
                                                                     JsonRuntime.ConvertString("", valueAndPath.JsonOpt),
                                                                     valueAndPath.JsonOpt), name);
      }
    }

    /// <summary>
    /// Identity converter for the top-level array parsed by TranslationReader.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    [SpecialName]
    [CompilationMapping(SourceConstructFlags.Closure)]
    internal sealed class TranslationIdentity {
      public TranslationIdentity() {
      }

      internal IJsonDocument Invoke(IJsonDocument t) {
        return t;
      }
    }

    /// <summary>
    /// Same subString read as SubStringSelector, used on the GetTranslation path.
    /// </summary>
    [Serializable]
    internal sealed class TranslationSubStringSelector : FSharpFunc<IJsonDocument, string> {
      internal TranslationSubStringSelector() {
      }

      public override string Invoke(IJsonDocument t) {
        var valueAndPath = JsonRuntime.TryGetPropertyUnpackedWithPath(t, "subString");
        return JsonRuntime.GetNonOptionalValue<string>(valueAndPath.Path,
                                                       JsonRuntime.ConvertString("", valueAndPath.JsonOpt),
                                                       valueAndPath.JsonOpt);
      }
    }

    /// <summary>
    /// Same exact language match as LanguageMatcher, used on the GetTranslation path.
    /// </summary>
    [Serializable]
    internal sealed class TranslationLanguageMatcher : FSharpFunc<IJsonDocument, bool> {
      public string language;

      internal TranslationLanguageMatcher(string language) {
        this.language = language;
      }

      public override bool Invoke(IJsonDocument t) {
        var valueAndPath = JsonRuntime.TryGetPropertyUnpackedWithPath(t, "language");
        return string.Equals(
                             JsonRuntime.GetNonOptionalValue<string>(valueAndPath.Path,
                                                                     JsonRuntime.ConvertString("", valueAndPath.JsonOpt),
                                                                     valueAndPath.JsonOpt), language);
      }
    }

    /// <summary>
    /// Second formatter stage on the GetTranslation path: it applies the name-bound formatter to
    /// the language.
    /// </summary>
    [Serializable]
    internal sealed class TranslationMissingLanguage : FSharpFunc<string, string> {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, string> clo2;

      internal TranslationMissingLanguage(FSharpFunc<string, string> clo2) {
        this.clo2 = clo2;
      }

      public override string Invoke(string arg20) {
        return clo2.Invoke(arg20);
      }
    }

    /// <summary>
    /// First formatter stage on the GetTranslation path: it binds the name into "missing: %s - %s"
    /// and wraps what remains.
    /// </summary>
    [Serializable]
    internal sealed class TranslationMissingName : FSharpFunc<string, FSharpFunc<string, string>> {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, FSharpFunc<string, string>> clo1;

      internal TranslationMissingName(FSharpFunc<string, FSharpFunc<string, string>> clo1) {
        this.clo1 = clo1;
      }

      public override FSharpFunc<string, string> Invoke(string arg10) {
        var formatLanguage = clo1.Invoke(arg10);
        return new TranslationMissingLanguage(formatLanguage);
      }
    }

    /// <summary>
    /// Counterpart of JsonTranslationSelector for the resource-reading path, producing the same
    /// success and failure values.
    /// </summary>
    [Serializable]
    internal sealed class TranslationSelector : FSharpFunc<IJsonDocument[], FSharpChoice<string, ChoiceMessage>> {
      public string name;
      public string language;

      internal TranslationSelector(string name, string language) {
        this.name = name;
        this.language = language;
      }

      public override FSharpChoice<string, ChoiceMessage> Invoke(IJsonDocument[] translations) {
        var choice = OptionModule.Map<IJsonDocument, string>(new TranslationSubStringSelector(),
                                                             ArrayModule.TryFind(new TranslationLanguageMatcher(language),
                                                                                 translations));
        var formatMissing =
          PrintfModule.PrintFormatToStringThen<FSharpFunc<string, FSharpFunc<string, string>>>(
                                                                                              new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>,
                                                                                                Unit, string, string, Tuple<string, string>>("missing: %s - %s"));
        return OptionToChoice<ChoiceMessage, string>(
                                                     ChoiceMessage.NewDoNotTrigger(
                                                                                   new Tuple<string, FSharpOption<string>>(
                                                                                                                           "failure_missing_item",
                                                                                                                           FSharpOption<string>.Some(
                                                                                                                                                     FSharpFunc<string, string>.InvokeFast<string>(
                                                                                                                                                                                                   new TranslationMissingName(formatMissing),
                                                                                                                                                                                                   name,
                                                                                                                                                                                                   language)))),
                                                     choice);
      }
    }

    /// <summary>
    /// Identity converter for the translations array on the GetTranslation path.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    [SpecialName]
    [CompilationMapping(SourceConstructFlags.Closure)]
    internal sealed class TranslationsArrayIdentity {
      public TranslationsArrayIdentity() {
      }

      internal IJsonDocument Invoke(IJsonDocument t) {
        return t;
      }
    }

    /// <summary>
    /// Reads the translations property of the entry found by name and converts it to an array of
    /// entries.
    /// </summary>
    [Serializable]
    internal sealed class TranslationsArraySelector : FSharpFunc<IJsonDocument, IJsonDocument[]> {
      internal TranslationsArraySelector() {
      }

      public override IJsonDocument[] Invoke(IJsonDocument validObj) {
        return JsonRuntime.ConvertArray<IJsonDocument>(JsonRuntime.GetPropertyPackedOrNull(validObj, "translations"),
                                                       new Func<IJsonDocument, IJsonDocument>(new TranslationsArrayIdentity().Invoke));
      }
    }

    /// <summary>
    /// Matches a top-level entry by its exact name, on the GetTranslation path.
    /// </summary>
    [Serializable]
    internal sealed class TranslationNameMatcher : FSharpFunc<IJsonDocument, bool> {
      public string name;

      internal TranslationNameMatcher(string name) {
        this.name = name;
      }

      public override bool Invoke(IJsonDocument jsonObj) {
        var valueAndPath = JsonRuntime.TryGetPropertyUnpackedWithPath(jsonObj, "name");
        return string.Equals(
                             JsonRuntime.GetNonOptionalValue<string>(valueAndPath.Path,
                                                                     JsonRuntime.ConvertString("", valueAndPath.JsonOpt),
                                                                     valueAndPath.JsonOpt), name);
      }
    }

    /// <summary>
    /// Runs the whole GetTranslation lookup on an open reader: it parses the resource as a JSON
    /// array, finds the entry by name, then finds the translation by language.
    /// </summary>
    [Serializable]
    internal sealed class TranslationReader : FSharpFunc<StreamReader, FSharpChoice<string, ChoiceMessage>> {
      public string name;
      public string language;

      internal TranslationReader(string name, string language) {
        this.name = name;
        this.language = language;
      }

      public override FSharpChoice<string, ChoiceMessage> Invoke(StreamReader reader) {
        // ReadToEnd consumes the entire resource before parsing, so Using can dispose the reader
        // as soon as this method returns.
        var content = reader.ReadToEnd();
        var iJsonDocumentArray =
          JsonRuntime.ConvertArray<IJsonDocument>(JsonDocument.Create(new StringReader(content)),
                                                  new Func<IJsonDocument, IJsonDocument>(new TranslationIdentity().Invoke));
        var selectTranslation = new TranslationSelector(name, language);
        var choice =
          OptionModule.Map<IJsonDocument, IJsonDocument[]>(new TranslationsArraySelector(),
                                                           ArrayModule.TryFind(new TranslationNameMatcher(name),
                                                                               iJsonDocumentArray));
        // No entry with this name gives DoNotTrigger with string_translation_ followed by the
        // name; otherwise TranslationSelector decides the result.
        return FSharpx.Choice.bind<IJsonDocument[], string, ChoiceMessage>(
                                                                          selectTranslation,
                                                                          OptionToChoice<ChoiceMessage, IJsonDocument[]>(
                                                                                                                         ChoiceMessage.NewDoNotTrigger(
                                                                                                                                                       new Tuple<string, FSharpOption<string>>(
                                                                                                                                                                                               "failure_missing_item",
                                                                                                                                                                                               FSharpOption<string>.Some("string_translation_" + name))),
                                                                                                                         choice));
      }
    }

    /// <summary>
    /// Captures name, language and assembly, opens the found resource, and runs TranslationReader
    /// inside Using so the stream is closed after one lookup.
    /// </summary>
    [Serializable]
    internal sealed class TranslationResourceLoader : FSharpFunc<string, FSharpChoice<string, ChoiceMessage>> {
      public string name;
      public string language;
      public Assembly notificationAssembly;

      internal TranslationResourceLoader(string name, string language, Assembly notificationAssembly) {
        this.name = name;
        this.language = language;
        this.notificationAssembly = notificationAssembly;
      }

      public override FSharpChoice<string, ChoiceMessage> Invoke(string resourceName) {
        return Using<StreamReader, FSharpChoice<string, ChoiceMessage>>(
                                                                        either,
                                                                        new StreamReader(notificationAssembly.GetManifestResourceStream(resourceName)),
                                                                        new TranslationReader(name, language));
      }
    }

    /// <summary>
    /// Same Translation.json substring test as TranslationsResourceMatcher, used by GetTranslation.
    /// </summary>
    [Serializable]
    internal sealed class TranslationResourceMatcher : FSharpFunc<string, bool> {
      internal TranslationResourceMatcher() {
      }

      public override bool Invoke(string str) {
        return str.Contains("Translation.json");
      }
    }

    /// <summary>
    /// Filter predicate that drops null and empty strings from the split service-tag entries, while
    /// whitespace-only entries are kept.
    /// </summary>
    [Serializable]
    internal sealed class NonEmptyString : FSharpFunc<string, bool> {
      internal NonEmptyString() {
      }

      public override bool Invoke(string str) {
        return !string.IsNullOrEmpty(str);
      }
    }

    /// <summary>
    ///   - Summary:
    ///   Result that can support cases where most but not all UI actions/FL operations succeed
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    [DebuggerDisplay("{__DebugDisplay(),nq}")]
    [CompilationMapping(SourceConstructFlags.SumType)]
    public abstract class ChoiceOverload<_Data> : IEquatable<ChoiceOverload<_Data>>, IStructuralEquatable {
      /// <summary>
      /// Two-case result: EarlySuccess carries data and EarlyFailure carries a ChoiceMessage. Tag
      /// is 1 for EarlyFailure and 0 otherwise, derived from the runtime subclass.
      /// </summary>
      internal ChoiceOverload() {
      }

      [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
      public static ChoiceOverload<_Data> NewEarlySuccess(_Data item) {
        return new EarlySuccess(item);
      }

      public bool IsEarlySuccess {
        get { return this is EarlySuccess; }
      }

      [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
      public static ChoiceOverload<_Data> NewEarlyFailure(ChoiceMessage item) {
        return new EarlyFailure(item);
      }

      public bool IsEarlyFailure {
        get { return this is EarlyFailure; }
      }

      public int Tag {
        get { return this is EarlyFailure ? 1 : 0; }
      }

      [SpecialName]
      internal object __DebugDisplay() {
        return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<ChoiceOverload<_Data>, string>>(
                                                                                                    new PrintfFormat<FSharpFunc<ChoiceOverload<_Data>, string>,
                                                                                                      Unit, string, string, string>("%+0.8A")).Invoke(this);
      }

      public override string ToString() {
        return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<ChoiceOverload<_Data>, string>>(
                                                                                                    new PrintfFormat<FSharpFunc<ChoiceOverload<_Data>, string>,
                                                                                                      Unit, string, string, ChoiceOverload<_Data>>("%+A")).Invoke(this);
      }

      /// <summary>
      /// EarlySuccess hashes its data through the comparer, while EarlyFailure uses the
      /// ChoiceMessage hash. Each adds a tag-dependent term and a fixed constant.
      /// </summary>
      public int GetHashCode(IEqualityComparer comp) {
        if (this != null) {
          int tag;
          if (this is EarlySuccess) {
            var earlySuccess = (EarlySuccess)this;
            tag = 0;
            return -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, earlySuccess.item)
                                  + ((tag << 6) + (tag >> 2)));
          }

          var earlyFailure = (EarlyFailure)this;
          tag = 1;
          return -1640531527 + (earlyFailure.item.GetHashCode(comp) + ((tag << 6) + (tag >> 2)));
        }

        return 0;
      }

      public sealed override int GetHashCode() {
        return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
      }

      public bool Equals(object obj, IEqualityComparer comp) {
        if (this != null) {
          var overload = obj as ChoiceOverload<_Data>;
          if (overload != null) {
            // Different cases are never equal, and equal tags guarantee that the casts below
            // succeed.
            if (Tag == overload.Tag) {
              if (this is EarlySuccess) {
                var first = ((EarlySuccess)this).item;
                var second = ((EarlySuccess)overload).item;
                return LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, first, second);
              }

              var firstMessage = ((EarlyFailure)this).item;
              var secondMessage = ((EarlyFailure)overload).item;
              return firstMessage.Equals((object)secondMessage, comp);
            }

            return false;
          }

          return false;
        }

        return !(obj != null);
      }

      public bool Equals(ChoiceOverload<_Data> obj) {
        if (this != null) {
          if (obj != null) {
            if (Tag == obj.Tag) {
              if (this is EarlySuccess) {
                var first = ((EarlySuccess)this).item;
                var second = ((EarlySuccess)obj).item;
                // Data is compared with F# structural equality, so arrays and lists compare by
                // their contents.
                return LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic(first, second);
              }

              var firstFailure = (EarlyFailure)this;
              var secondFailure = (EarlyFailure)obj;
              return firstFailure.item.Equals(secondFailure.item);
            }

            return false;
          }

          return false;
        }

        return !(obj != null);
      }

      public sealed override bool Equals(object obj) {
        var overload = obj as ChoiceOverload<_Data>;
        if (overload != null) {
          return Equals(overload);
        }

        return false;
      }

      /// <summary>
      /// Case classes with a readonly payload exposed through Item. The debugger proxies below show
      /// the same value.
      /// </summary>
      [Serializable]
      [SpecialName]
      [DebuggerTypeProxy(typeof(ChoiceOverload<>.EarlySuccessDebugView))]
      [DebuggerDisplay("{__DebugDisplay(),nq}")]
      public class EarlySuccess : ChoiceOverload<_Data> {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal readonly _Data item;

        internal EarlySuccess(_Data item) {
          this.item = item;
        }

        [CompilationMapping(SourceConstructFlags.Field, 0, 0)]
        public _Data Item {
          get { return item; }
        }
      }

      [Serializable]
      [SpecialName]
      [DebuggerTypeProxy(typeof(ChoiceOverload<>.EarlyFailureDebugView))]
      [DebuggerDisplay("{__DebugDisplay(),nq}")]
      public class EarlyFailure : ChoiceOverload<_Data> {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal readonly ChoiceMessage item;

        internal EarlyFailure(ChoiceMessage item) {
          this.item = item;
        }

        [CompilationMapping(SourceConstructFlags.Field, 1, 0)]
        public ChoiceMessage Item {
          get { return item; }
        }
      }

      [SpecialName]
      internal class EarlySuccessDebugView {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal EarlySuccess _obj;

        public EarlySuccessDebugView(EarlySuccess obj) {
          _obj = obj;
        }

        public _Data Item {
          get { return _obj.item; }
        }
      }

      [SpecialName]
      internal class EarlyFailureDebugView {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal EarlyFailure _obj;

        public EarlyFailureDebugView(EarlyFailure obj) {
          _obj = obj;
        }

        public ChoiceMessage Item {
          get { return _obj.item; }
        }
      }
    }

    /// <summary>
    /// Record of what a resumable download needs: the request URL, base and destination paths, two
    /// key names and a trackAction flag. Equality covers all six fields, and hashing uses
    /// HashResumeDownloaderResources over the same fields, so the two agree.
    /// </summary>
    [Serializable]
    [CompilationMapping(SourceConstructFlags.RecordType)]
    public sealed class ResumeDownloaderResources : IEquatable<ResumeDownloaderResources>, IStructuralEquatable {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      internal Uri requestUrl;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      internal string baseDirPath;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      internal string destPath;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      internal string etagKey;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      internal string contentLengthKey;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      internal bool trackAction;

      [CompilationMapping(SourceConstructFlags.Field, 0)]
      public Uri RequestUrl {
        get { return requestUrl; }
      }

      [CompilationMapping(SourceConstructFlags.Field, 1)]
      public string BaseDirPath {
        get { return baseDirPath; }
      }

      [CompilationMapping(SourceConstructFlags.Field, 2)]
      public string DestPath {
        get { return destPath; }
      }

      [CompilationMapping(SourceConstructFlags.Field, 3)]
      public string EtagKey {
        get { return etagKey; }
      }

      [CompilationMapping(SourceConstructFlags.Field, 4)]
      public string ContentLengthKey {
        get { return contentLengthKey; }
      }

      [CompilationMapping(SourceConstructFlags.Field, 5)]
      public bool TrackAction {
        get { return trackAction; }
      }

      public ResumeDownloaderResources(Uri requestUrl, string baseDirPath, string destPath, string etagKey,
                                       string contentLengthKey, bool trackAction) {
        this.requestUrl = requestUrl;
        this.baseDirPath = baseDirPath;
        this.destPath = destPath;
        this.etagKey = etagKey;
        this.contentLengthKey = contentLengthKey;
        this.trackAction = trackAction;
      }

      public override string ToString() {
        return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<ResumeDownloaderResources, string>>(
                                                                                                        new PrintfFormat<FSharpFunc<ResumeDownloaderResources, string>,
                                                                                                          Unit, string, string, ResumeDownloaderResources>("%+A")).Invoke(this);
      }

      public int GetHashCode(IEqualityComparer comp) {
        if (this != null) {
          // Hashing is delegated to the module-level helper, which combines the fields in reverse
          // order.
          return HashResumeDownloaderResources(comp, this, null);
        }

        return 0;
      }

      public sealed override int GetHashCode() {
        return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
      }

      public bool Equals(object obj, IEqualityComparer comp) {
        if (this != null) {
          var other = obj as ResumeDownloaderResources;
          if (other != null) {
            // Fields are compared in declaration order and the check stops at the first
            // difference. Only the URL goes through the comparer; the strings use ordinal
            // equality.
            return LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, requestUrl, other.requestUrl)
                   && string.Equals(baseDirPath, other.baseDirPath)
                   && string.Equals(destPath, other.destPath)
                   && string.Equals(etagKey, other.etagKey)
                   && string.Equals(contentLengthKey, other.contentLengthKey)
                   && trackAction == other.trackAction;
          }

          return false;
        }

        return !(obj != null);
      }

      public bool Equals(ResumeDownloaderResources obj) {
        if (this != null) {
          if (obj != null) {
            return LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic(requestUrl, obj.requestUrl)
                   && string.Equals(baseDirPath, obj.baseDirPath)
                   && string.Equals(destPath, obj.destPath)
                   && string.Equals(etagKey, obj.etagKey)
                   && string.Equals(contentLengthKey, obj.contentLengthKey)
                   && trackAction == obj.trackAction;
          }

          return false;
        }

        return !(obj != null);
      }

      public sealed override bool Equals(object obj) {
        var other = obj as ResumeDownloaderResources;
        if (other != null) {
          return Equals(other);
        }

        return false;
      }
    }
  }
}
