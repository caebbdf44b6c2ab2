/*
 * xUnit tests that call the shared Utilities functions directly with in-memory inputs. The inputs
 * cover an embedded translation resource, ISO 8601 text, version strings, union-case names,
 * app-state keys, gzip service-tag lists, zip extraction and an HTTP content length. Results are
 * F# choices: Success gives the value and FailureText gives the failure case with its detail, such
 * as "donottrigger: failure_missing_item" or "except: ExtractContents". Each test builds its own
 * inputs, so the tests share no state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using Addon.Common;
using static Device.Resource.Conflict.Tests.Choices;

namespace Device.Resource.Conflict.Tests {
  public class CoreTests {
    /// <summary>
    /// Translations are an array of named strings, each with per-language substrings; only "en" and
    /// "fr" exist here, so "de" lookups fail.
    /// </summary>
    private const string Translations =
      "[{\"name\":\"Dismiss\",\"translations\":[{\"language\":\"en\",\"subString\":\"Dismiss\"}," +
      "{\"language\":\"fr\",\"subString\":\"Ignorer\"}]}]";

    /// <summary>
    /// The resource name ends in Translation.json, the name the empty-assembly failure reports as
    /// missing.
    /// </summary>
    private static InMemoryAssembly WithTranslations(string json) =>
      new InMemoryAssembly(new Dictionary<string, string> { ["Test.Translation.json"] = json });

    [Fact]
    public void GetTranslationReadsTheEmbeddedTranslationFile() {
      var assembly = WithTranslations(Translations);
      Assert.Equal("Ignorer", Success(Utilities.GetTranslation("Dismiss", "fr", assembly)));
      // A missing language and a missing name both give donottrigger, not except.
      Assert.StartsWith("donottrigger: failure_missing_item", FailureText(Utilities.GetTranslation("Dismiss", "de", assembly)));
      Assert.StartsWith("donottrigger: failure_missing_item", FailureText(Utilities.GetTranslation("Close", "en", assembly)));
      // A file whose root is an object instead of an array gives except, not a missing item.
      Assert.Equal("except: GetTranslation",
                   FailureText(Utilities.GetTranslation("Dismiss", "en", WithTranslations("{\"name\":\"Dismiss\"}"))));
      Assert.Equal("donottrigger: failure_missing_item: Translation.json",
                   FailureText(Utilities.GetTranslation("Dismiss", "en", new InMemoryAssembly(new Dictionary<string, string>()))));
    }

    [Fact]
    public void GetTranslationFromJsonLooksUpLoadedTranslations() {
      // The translations are parsed once here, and GetTranslationFromJson then looks up in these
      // documents without reading the assembly again.
      var documents = Success(Utilities.LoadJsonTranslationsFromAssembly(WithTranslations(Translations)));
      Assert.Equal("Dismiss", Success(Utilities.GetTranslationFromJson("Dismiss", "en", documents)));
      Assert.Equal("donottrigger: failure_missing_item: string_translation_Close",
                   FailureText(Utilities.GetTranslationFromJson("Close", "en", documents)));
      Assert.StartsWith("donottrigger: failure_missing_item", FailureText(Utilities.GetTranslationFromJson("Dismiss", "de", documents)));
    }

    [Fact]
    public void Iso8601RoundTripsAndRejectsOtherText() {
      var time = new DateTime(2026, 3, 4, 10, 15, 30, DateTimeKind.Utc);
      var culture = CultureInfo.CurrentCulture;
      // The text is formatted under a culture whose time separator is '.'. The culture is restored
      // before parsing, so a round trip proves the format does not follow the current culture.
      CultureInfo.CurrentCulture = new CultureInfo("da-DK");
      var text = Utilities.ToISO8601(time);
      CultureInfo.CurrentCulture = culture;
      var parsed = Utilities.ParseISO8601(text);
      Assert.True(parsed.Item1);
      // Item2 is compared after ToUniversalTime, so the parsed value may come back in local time.
      Assert.Equal(time, parsed.Item2.ToUniversalTime());
      // A space in place of the "T" separator is rejected.
      Assert.False(Utilities.ParseISO8601("2026-03-04 10:15:30.5").Item1);
    }

    [Fact]
    public void VersionsCompareAndDiffer() {
      // Parts compare as numbers: 2 is less than 10, though "1.2" sorts after "1.10" as text.
      Assert.True(Success(Utilities.VersionDifference("1.2.0", "1.10.0")) < 0);
      Assert.Equal(0, Success(Utilities.VersionDifference("2.0.1", "2.0.1")));
      // The failure names the version string that did not parse.
      Assert.Equal("action: parsing: failed_to_parse_x.y", FailureText(Utilities.VersionDifference("1.0", "x.y")));
      // A missing trailing part counts as zero, so 1.2 equals 1.2.0.
      Assert.Equal(Utilities.CompareType.Equal, Utilities.CompareIntVersionArr(new[] { 1, 2 }, new[] { 1, 2, 0 }));
    }

    [Fact]
    public void UnionCasesReadAsSnakeCaseAndBack() {
      Assert.Equal("failure_reaver_adapter", Utilities.toString(Utilities.AddonActionStrings.FailureReaverAdapter));
      Assert.Equal("", Utilities.toString(Utilities.AddonActionStrings.EmptyString));
      // FromString needs the exact case name; "parsing" gives null, which is None.
      Assert.Equal(Utilities.AddonActionStrings.Parsing, Utilities.FromString<Utilities.AddonActionStrings>("Parsing").Value);
      Assert.Null(Utilities.FromString<Utilities.AddonActionStrings>("parsing"));
    }

    [Fact]
    public void AppStateKeysAndServiceTagsMatch() {
      Assert.Equal("addon.Device.lastRun", Utilities.BuildAppStateKey(Utilities.AppStateKey.NewAddonFormat("Device", "lastRun")));
      // Letter case is ignored, but surrounding spaces are not, as " abc123" shows in the next
      // assertion.
      Assert.True(Utilities.CompareParsedCSV("AbC123", new[] { "xyz", "abc123" }));
      Assert.False(Utilities.CompareParsedCSV("abc123", new[] { " abc123" }));
    }

    [Fact]
    public void UncompressServiceTagsSplitsTheGzipCsv() {
      Assert.Equal(new[] { "ABC123", "DEF456", "GHI789" },
                   Utilities.UncompressServiceTags(Gzip.Compress("ABC123,DEF456\r\nGHI789,,\n")).Value);
      // Bytes that are not gzip give None rather than throwing.
      Assert.Null(Utilities.UncompressServiceTags(new byte[] { 1, 2, 3, 4 }));
    }

    [Fact]
    public void ExtractContentsUnpacksOrRemovesTheBaseFolder() {
      using var temp = new TempFolder();
      var source = Directory.CreateDirectory(temp.File("source")).FullName;
      File.WriteAllText(Path.Combine(source, "driver.inf"), "inf");
      ZipFile.CreateFromDirectory(source, temp.File("package.zip"));
      var basePath = Directory.CreateDirectory(temp.File("base")).FullName;
      var destination = Path.Combine(basePath, "out");
      Success(Utilities.ExtractContents(basePath, temp.File("package.zip"), destination));
      Assert.Equal("inf", File.ReadAllText(Path.Combine(destination, "driver.inf")));

      File.WriteAllText(temp.File("bad.zip"), "not a zip");
      Assert.Equal("except: ExtractContents", FailureText(Utilities.ExtractContents(basePath, temp.File("bad.zip"), destination)));
      // A failed extraction removes the whole base folder, not only the destination inside it.
      Assert.False(Directory.Exists(basePath));
    }

    [Fact]
    public void GetDownloadSizeReadsTheContentLength() {
      using var server = new LocalHttpServer();
      var url = server.Serve("file.bin", new byte[1234]);
      // The 1234 bytes served give a size of 1234; an unknown path gives the except case named
      // failure_check_file_size.
      Assert.Equal(1234L, Success(Utilities.GetDownloadSize(url)));
      Assert.Equal("except: failure_check_file_size", FailureText(Utilities.GetDownloadSize(server.BaseUrl + "missing")));
    }
  }
}
