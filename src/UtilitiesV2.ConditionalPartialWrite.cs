/*
 * Writes a downloaded HTTP response to disk, checks it against an expected size, and builds the
 * small string maps used as log metadata. WriteResponseToDisk asks the download helper to write
 * the response, then hands the byte count to CheckExpectedFileSize through Utilities.either.Bind.
 * That step turns the optional expected size into a choice and passes it to VerifyDownloadedFile,
 * which verifies the file and continues with LogDownloadCompleteStep. Each step copies the same
 * resources, helper, logger, request guid, metadata and response into the next step's constructor,
 * so the chain must be built from WriteResponseToDisk down. The sequence classes yield key/value
 * pairs that become FSharpMap metadata, and StoreSizeEntry records a content length in the app
 * state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Http;
using AddOn.Interfaces.V1;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Core.CompilerServices;
namespace Addon.Common {
  public static partial class UtilitiesV2 {
    /// <summary>
    /// Last step of the write chain, invoked with the expected size once it is known to be present.
    /// It verifies the file under BaseDirPath and DestPath against that size, and binds the result
    /// into LogDownloadCompleteStep, which receives the logger, metadata and response.
    /// </summary>
    [Serializable]
    internal sealed class VerifyDownloadedFile : FSharpFunc<long, FSharpChoice<Unit, Utilities.ChoiceMessage>> {
      /// <summary>
      /// Supplies BaseDirPath and DestPath, the same paths WriteResponseToDisk wrote to, so
      /// verification looks at the file just written.
      /// </summary>
      public Utilities.ResumeDownloaderResources downloaderResources;
      [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public UtilitiesV1.IDownloadResumeHelper mDownLoaderHelper;
      [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
      [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public Guid requestGuid;
      [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public FSharpOption<FSharpMap<string, string>> metaData;
      [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public HttpResponseMessage response;
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      internal VerifyDownloadedFile(Utilities.ResumeDownloaderResources downloaderResources, UtilitiesV1.IDownloadResumeHelper mDownLoaderHelper, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, Guid requestGuid, FSharpOption<FSharpMap<string, string>> metaData, HttpResponseMessage response)  {
        this.downloaderResources = downloaderResources;
        this.mDownLoaderHelper = mDownLoaderHelper;
        this.logAndTrack = logAndTrack;
        this.requestGuid = requestGuid;
        this.metaData = metaData;
        this.response = response;
      }
      /// <summary>
      /// The helper's choice result goes first into Utilities.either.Bind and
      /// LogDownloadCompleteStep second, so the logging step receives the Unit success value of
      /// VerifyFile.
      /// </summary>
      public override FSharpChoice<Unit, Utilities.ChoiceMessage> Invoke(long expectedSize) {
        return Utilities.either.Bind<Unit, Utilities.ChoiceMessage, Unit>(this.mDownLoaderHelper.VerifyFile(expectedSize, this.requestGuid, this.downloaderResources.BaseDirPath, this.downloaderResources.DestPath, this.logAndTrack), new UtilitiesV2.LogDownloadCompleteStep(this.logAndTrack, this.metaData, this.response));
      }
    }
    /// <summary>
    /// Middle step of the write chain. It receives the byte count from WriteDisk's success result,
    /// but the size it passes on to verification is the expected size captured at construction.
    /// </summary>
    [Serializable]
    internal sealed class CheckExpectedFileSize : FSharpFunc<long, FSharpChoice<Unit, Utilities.ChoiceMessage>> {
      public Utilities.ResumeDownloaderResources downloaderResources;
      [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public UtilitiesV1.IDownloadResumeHelper mDownLoaderHelper;
      [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
      [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public FSharpOption<long> expectedFileSize;
      [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public Guid requestGuid;
      [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public FSharpOption<FSharpMap<string, string>> metaData;
      [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public HttpResponseMessage response;
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      internal CheckExpectedFileSize(Utilities.ResumeDownloaderResources downloaderResources, UtilitiesV1.IDownloadResumeHelper mDownLoaderHelper, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, FSharpOption<long> expectedFileSize, Guid requestGuid, FSharpOption<FSharpMap<string, string>> metaData, HttpResponseMessage response)  {
        this.downloaderResources = downloaderResources;
        this.mDownLoaderHelper = mDownLoaderHelper;
        this.logAndTrack = logAndTrack;
        this.expectedFileSize = expectedFileSize;
        this.requestGuid = requestGuid;
        this.metaData = metaData;
        this.response = response;
      }
      /// <summary>
      /// OptionToChoice turns expectedFileSize into a choice, with the FailureAppstate action
      /// labelled "content_length_missing" as the failure value for an empty option. That choice is
      /// bound into a new VerifyDownloadedFile, so a value such as Some 2048 reaches VerifyFile as
      /// 2048.
      /// </summary>
      public override FSharpChoice<Unit, Utilities.ChoiceMessage> Invoke(long writtenBytes) {
        return Utilities.either.Bind<long, Utilities.ChoiceMessage, Unit>(Utilities.OptionToChoice<Utilities.ChoiceMessage, long>(Utilities.ChoiceMessage.NewAction(new Tuple<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(Utilities.AddonActionStrings.FailureAppstate, FSharpOption<string>.Some("content_length_missing"), null)), this.expectedFileSize), new UtilitiesV2.VerifyDownloadedFile(this.downloaderResources, this.mDownLoaderHelper, this.logAndTrack, this.requestGuid, this.metaData, this.response));
      }
    }
    /// <summary>
    /// Entry point of the write chain, a function of Unit so the whole write-check-verify sequence
    /// runs only when it is invoked. The expected size and all other captured values are handed on
    /// to CheckExpectedFileSize.
    /// </summary>
    [Serializable]
    internal sealed class WriteResponseToDisk : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceMessage>> {
      public Utilities.ResumeDownloaderResources downloaderResources;
      [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public UtilitiesV1.IDownloadResumeHelper mDownLoaderHelper;
      [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
      [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public FSharpOption<long> expectedFileSize;
      [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public Guid requestGuid;
      [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public FSharpOption<FSharpMap<string, string>> metaData;
      [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public HttpResponseMessage response;
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      internal WriteResponseToDisk(Utilities.ResumeDownloaderResources downloaderResources, UtilitiesV1.IDownloadResumeHelper mDownLoaderHelper, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, FSharpOption<long> expectedFileSize, Guid requestGuid, FSharpOption<FSharpMap<string, string>> metaData, HttpResponseMessage response)  {
        this.downloaderResources = downloaderResources;
        this.mDownLoaderHelper = mDownLoaderHelper;
        this.logAndTrack = logAndTrack;
        this.expectedFileSize = expectedFileSize;
        this.requestGuid = requestGuid;
        this.metaData = metaData;
        this.response = response;
      }
      /// <summary>
      /// WriteToDisk gets the response and both paths; its long success value is bound into
      /// CheckExpectedFileSize, which in turn builds VerifyDownloadedFile.
      /// </summary>
      public override FSharpChoice<Unit, Utilities.ChoiceMessage> Invoke(Unit unitVar) {
        return Utilities.either.Bind<long, Utilities.ChoiceMessage, Unit>(this.mDownLoaderHelper.WriteToDisk(this.response, this.downloaderResources.BaseDirPath, this.downloaderResources.DestPath, this.logAndTrack), new UtilitiesV2.CheckExpectedFileSize(this.downloaderResources, this.mDownLoaderHelper, this.logAndTrack, this.expectedFileSize, this.requestGuid, this.metaData, this.response));
      }
    }
    /// <summary>
    /// Lazy two-item sequence that yields ("size", sizeText) and then ("request_guid", guid), which
    /// BuildSizeMetaData feeds to an FSharpMap.
    /// </summary>
    [Serializable]
    [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Auto, CharSet = global::System.Runtime.InteropServices.CharSet.Auto)]
    [global::Microsoft.FSharp.Core.CompilationMappingAttribute(global::Microsoft.FSharp.Core.SourceConstructFlags.Closure)]
    internal sealed class SizeMetaDataSequence : GeneratedSequenceBase<Tuple<string, string>> {
      [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public Guid requestGuid;
      [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public string sizeText;
      /// <summary>
      /// Position in the sequence: 0 before the first item, 1 after size, 2 after request_guid, 3
      /// finished or closed.
      /// </summary>
      [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public int pc;
      /// <summary>
      /// Pair most recently yielded, read through LastGenerated; it is reset to null once the
      /// sequence ends.
      /// </summary>
      [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public Tuple<string, string> current;
      public SizeMetaDataSequence(Guid requestGuid, string sizeText, int pc, Tuple<string, string> current) : base()  {
        this.requestGuid = requestGuid;
        this.sizeText = sizeText;
        this.pc = pc;
        this.current = current;
      }
      /// <summary>
      /// A return of 1 means current holds a new item and 0 means the sequence is done. Starting
      /// from pc 0, the calls yield size (pc becomes 1), then request_guid (pc becomes 2), then
      /// return 0 (pc becomes 3).
      /// </summary>
      public override int GenerateNext(ref IEnumerable<Tuple<string, string>> next) {
        switch (this.pc) {
          case 1: {
            this.pc = 2;
            // The Guid is boxed so it can be formatted through IFormattable with the invariant
            // culture, which gives the standard hyphenated text.
            object value = this.requestGuid;
            string guidText;
            if (value == null) {
              guidText = "";
            }
            else {
              IFormattable formattable = value as IFormattable;
              if (null != formattable) {
                guidText = formattable.ToString(null, (IFormatProvider)CultureInfo.InvariantCulture);
              }
              else {
                guidText = value.ToString();
              }
            }
            this.current = System.Tuple.Create<string, string>("request_guid", guidText);
            return 1;
          }
          // After both pairs have been yielded, this call marks the sequence finished and clears
          // current.
          case 2:
            this.pc = 3;
            this.current = null;
            return 0;
          // A finished or closed sequence keeps returning 0, so further calls yield nothing.
          case 3:
            this.current = null;
            return 0;
          default:
            this.pc = 1;
            this.current = System.Tuple.Create<string, string>("size", this.sizeText);
            return 1;
        }
      }
      /// <summary>
      /// Jumps straight to the finished state, so any later GenerateNext returns 0.
      /// </summary>
      public override void Close() {
        this.pc = 3;
      }
      /// <summary>
      /// Reports false in every state, since the sequence holds nothing that needs releasing when
      /// it is closed early.
      /// </summary>
      public override bool CheckClose {
        get {
          switch (this.pc) {
            case 3: {
              return false;
            }
            case 1:
            case 2: {
              return false;
            }
            default: {
              return false;
            }
          }
        }
      }
      /// <summary>
      /// Hands out the pair stored by the last GenerateNext call; it is null before the first item
      /// and after the end.
      /// </summary>
      public override Tuple<string, string> LastGenerated {
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        get {
          return this.current;
        }
      }
      /// <summary>
      /// Each enumeration starts a new instance at pc 0 with no current item, so enumerating again
      /// yields both pairs from the start.
      /// </summary>
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      public override IEnumerator<Tuple<string, string>> GetFreshEnumerator() {
        return new UtilitiesV2.SizeMetaDataSequence(this.requestGuid, this.sizeText, 0, null);
      }
    }
    
    /// <summary>
    /// Function from size text to a metadata map holding the entries "size" and "request_guid" for
    /// the captured request.
    /// </summary>
    [Serializable]
    internal sealed class BuildSizeMetaData : FSharpFunc<string, FSharpMap<string, string>> {
      [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public Guid requestGuid;
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      internal BuildSizeMetaData(Guid requestGuid)  {
        this.requestGuid = requestGuid;
      }
      /// <summary>
      /// FSharpMap enumerates the sequence once. For sizeText "512" the result is the map
      /// {request_guid = guid text; size = "512"}, and the keys never collide.
      /// </summary>
      public override FSharpMap<string, string> Invoke(string sizeText) {
        return new FSharpMap<string, string>((IEnumerable<Tuple<string, string>>)new UtilitiesV2.SizeMetaDataSequence(this.requestGuid, sizeText, 0, null));
      }
    }
    /// <summary>
    /// Formats a long with the invariant culture, so the text does not depend on the machine's
    /// regional settings.
    /// </summary>
    [Serializable]
    internal sealed class FormatSizeInvariant : FSharpFunc<long, string> {
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      internal FormatSizeInvariant()  {
      }
      /// <summary>
      /// The long is boxed and formatted through IFormattable with a null format, so 1048576
      /// becomes "1048576" with no group separators and -1 becomes "-1".
      /// </summary>
      public override string Invoke(long value) {
        object boxed = (object)value;
        if (boxed != null) {
          IFormattable formattable = boxed as IFormattable;
          if (null != formattable) {
            return formattable.ToString(null, (IFormatProvider)CultureInfo.InvariantCulture);
          } else {
            return boxed.ToString();
          }
        } else {
          return "";
        }
      }
    }
    /// <summary>
    /// Function that logs a SetAppstateValue action and stores the given size text under the
    /// resources' ContentLengthKey in the app state.
    /// </summary>
    [Serializable]
    internal sealed class StoreSizeEntry : FSharpFunc<string, Unit> {
      public IAppStateDataStoreAdapterV1 appstate;
      public Utilities.ResumeDownloaderResources downloaderResources;
      [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
      /// <summary>
      /// Metadata attached to the log entry, for example a map built by BuildSizeMetaData.
      /// </summary>
      [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public FSharpOption<FSharpMap<string, string>> sizeMetaData;
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      internal StoreSizeEntry(IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, FSharpOption<FSharpMap<string, string>> sizeMetaData)  {
        this.appstate = appstate;
        this.downloaderResources = downloaderResources;
        this.logAndTrack = logAndTrack;
        this.sizeMetaData = sizeMetaData;
      }
      public override Unit Invoke(string sizeText) {
        // InvokeFast applies all four curried arguments at once. The log entry labelled "size" is
        // written at Info level before the app state is touched, so it appears even if AddEntry
        // throws.
        FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Unit>(this.logAndTrack, Utilities.AddonActionStrings.SetAppstateValue, FSharpOption<string>.Some("size"), this.sizeMetaData, Utilities.LogLevel.Info);
        // The size is stored as text, such as "2048", under the key taken from
        // downloaderResources.
        this.appstate.AddEntry(this.downloaderResources.ContentLengthKey, sizeText);
        // F# represents the Unit result as null, so null here means the function completed.
        return null;
      }
    }
    /// <summary>
    /// Same invariant-culture long formatting as FormatSizeInvariant, kept as a separate function
    /// object; 4096 becomes "4096".
    /// </summary>
    [Serializable]
    internal sealed class FormatLengthInvariant : FSharpFunc<long, string> {
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      internal FormatLengthInvariant()  {
      }
      public override string Invoke(long value) {
        object boxed = (object)value;
        if (boxed != null) {
          IFormattable formattable = boxed as IFormattable;
          if (null != formattable) {
            return formattable.ToString(null, (IFormatProvider)CultureInfo.InvariantCulture);
          } else {
            return boxed.ToString();
          }
        } else {
          return "";
        }
      }
    }
    /// <summary>
    /// Lazy two-item sequence for etag metadata, yielding ("request_guid", guid) first and then
    /// ("etag", etag), which is the reverse order from the size sequence.
    /// </summary>
    [Serializable]
    [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Auto, CharSet = global::System.Runtime.InteropServices.CharSet.Auto)]
    [global::Microsoft.FSharp.Core.CompilationMappingAttribute(global::Microsoft.FSharp.Core.SourceConstructFlags.Closure)]
    internal sealed class EtagMetaDataSequence : GeneratedSequenceBase<Tuple<string, string>> {
      [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public Guid requestGuid;
      [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public string etag;
      [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public int pc;
      [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public Tuple<string, string> current;
      public EtagMetaDataSequence(Guid requestGuid, string etag, int pc, Tuple<string, string> current) : base()  {
        this.requestGuid = requestGuid;
        this.etag = etag;
        this.pc = pc;
        this.current = current;
      }
      /// <summary>
      /// It uses the same pc protocol as SizeMetaDataSequence: pc 0 yields request_guid and moves
      /// to 1, pc 1 yields etag and moves to 2, pc 2 ends and moves to 3.
      /// </summary>
      public override int GenerateNext(ref IEnumerable<Tuple<string, string>> next) {
        switch (this.pc) {
          case 1:
            this.pc = 2;
            // The etag string is used as stored, with no formatting or trimming.
            this.current = System.Tuple.Create<string, string>("etag", this.etag);
            return 1;
          case 2:
            this.pc = 3;
            this.current = null;
            return 0;
          case 3:
            this.current = null;
            return 0;
          // The first call formats the Guid with the invariant culture before anything else is
          // yielded.
          default: {
            this.pc = 1;
            object value = this.requestGuid;
            string guidText;
            if (value == null) {
              guidText = "";
            }
            else {
              IFormattable formattable = value as IFormattable;
              if (null != formattable) {
                guidText = formattable.ToString(null, (IFormatProvider)CultureInfo.InvariantCulture);
              }
              else {
                guidText = value.ToString();
              }
            }
            this.current = System.Tuple.Create<string, string>("request_guid", guidText);
            return 1;
          }
        }
      }
      /// <summary>
      /// Closing moves to state 3, after which the sequence reports no more items.
      /// </summary>
      public override void Close() {
        this.pc = 3;
      }
      /// <summary>
      /// Always false, so no cleanup is run when enumeration stops early.
      /// </summary>
      public override bool CheckClose {
        get {
          switch (this.pc) {
            case 3: {
              return false;
            }
            case 1:
            case 2: {
              return false;
            }
            default: {
              return false;
            }
          }
        }
      }
      public override Tuple<string, string> LastGenerated {
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        get {
          return this.current;
        }
      }
      /// <summary>
      /// A new instance at pc 0 lets the same etag sequence be enumerated more than once with
      /// identical results.
      /// </summary>
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      public override IEnumerator<Tuple<string, string>> GetFreshEnumerator() {
        return new UtilitiesV2.EtagMetaDataSequence(this.requestGuid, this.etag, 0, null);
      }
    }
    [Serializable]
    [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Auto, CharSet = global::System.Runtime.InteropServices.CharSet.Auto)]
    [global::Microsoft.FSharp.Core.CompilationMappingAttribute(global::Microsoft.FSharp.Core.SourceConstructFlags.Closure)]
    internal sealed partial class FileSizeMetaDataSequence : GeneratedSequenceBase<Tuple<string, string>> {
      [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public Guid requestGuid;
      /// <summary>
      /// Size kept as a long and turned into text only when the "size" pair is produced, so
      /// formatting happens during enumeration.
      /// </summary>
      [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public long fileSize;
      [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public int pc;
      [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public Tuple<string, string> current;
      public FileSizeMetaDataSequence(Guid requestGuid, long fileSize, int pc, Tuple<string, string> current) : base()  {
        this.requestGuid = requestGuid;
        this.fileSize = fileSize;
        this.pc = pc;
        this.current = current;
      }
      /// <summary>
      /// It yields ("size", invariant text of fileSize) first and then ("request_guid", guid),
      /// using the same pc states 0 to 3 as the other sequences. For fileSize 300 it yields
      /// ("size", "300") and then the guid pair.
      /// </summary>
      public override int GenerateNext(ref IEnumerable<Tuple<string, string>> next) {
        switch (this.pc) {
          case 1: {
            this.pc = 2;
            object value = this.requestGuid;
            string guidText;
            if (value == null) {
              guidText = "";
            }
            else {
              IFormattable formattable = value as IFormattable;
              if (null != formattable) {
                guidText = formattable.ToString(null, (IFormatProvider)CultureInfo.InvariantCulture);
              }
              else {
                guidText = value.ToString();
              }
            }
            this.current = System.Tuple.Create<string, string>("request_guid", guidText);
            return 1;
          }
          case 2:
            this.pc = 3;
            this.current = null;
            return 0;
          case 3:
            this.current = null;
            return 0;
          default: {
            this.pc = 1;
            // The long is boxed and formatted with the invariant culture, the same way as
            // FormatSizeInvariant, so the output matches what SizeMetaDataSequence receives as
            // pre-formatted text.
            object value = this.fileSize;
            string sizeText;
            if (value == null) {
              sizeText = "";
            }
            else {
              IFormattable formattable = value as IFormattable;
              if (null != formattable) {
                sizeText = formattable.ToString(null, (IFormatProvider)CultureInfo.InvariantCulture);
              }
              else {
                sizeText = value.ToString();
              }
            }
            this.current = System.Tuple.Create<string, string>("size", sizeText);
            return 1;
          }
        }
      }
      /// <summary>
      /// Ends the sequence at once; later GenerateNext calls return 0 and clear current.
      /// </summary>
      public override void Close() {
        this.pc = 3;
      }
      /// <summary>
      /// False in every pc state, so an early stop has nothing to dispose.
      /// </summary>
      public override bool CheckClose {
        get {
          switch (this.pc) {
            case 3: {
              return false;
            }
            case 1:
            case 2: {
              return false;
            }
            default: {
              return false;
            }
          }
        }
      }
    }
  }
}
