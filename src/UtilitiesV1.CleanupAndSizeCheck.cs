/*
 * Deletes and size-checks the files of an interrupted, resumable download, and builds HTTP
 * clients, all as F# function objects. ClearDownloadResources and ValidateDownloadSize hold the
 * download paths and a logAndTrack callback; Specialize<T> turns each into an invocable function
 * whose Invoke does the work. Each Invoke builds a small log map keyed "request_guid" from one of
 * the sequence classes, reports outcomes through logAndTrack, and returns Choice1Of2 (unit) or
 * Choice2Of2 carrying an EarlyFailure. The sequence classes step through a fixed list of key/value
 * pairs using the pc field. CreateHttpClient and CreateProxyHandler wrap a proxy in a handler and
 * a handler in a client, and ReadDownloadState specializes into a StoredHeaderFunc<T>.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using AddOn.Interfaces;
using AddOn.Interfaces.V1;


namespace Addon.Common
{
  /// <summary>
  ///@brief Utilities.fsi: interface for shared functions utilized
  ///within the Device.Resource.Conflict add-on binary
  ///</summary>
  public static partial class UtilitiesV1
  {
    internal sealed partial class ClearResourcesLogParams : global::Microsoft.FSharp.Core.CompilerServices.GeneratedSequenceBase<global::System.Tuple<string, string>>
    {
      /// <summary>
      /// Holds the Guid to report and the enumeration state; pc starts at 0 and current starts
      /// null, so a new instance yields from the beginning.
      /// </summary>
      public ClearResourcesLogParams(global::System.Guid requestGuid, int pc, global::System.Tuple<string, string> current) {
        this.requestGuid = requestGuid;
        this.pc = pc;
        this.current = current;
      }
      
      /// <summary>
      /// Yields exactly one pair. A return value of 1 means current holds an item, and 0 means the
      /// sequence has ended. Trace: pc 0 falls to default, which sets current to ("request_guid",
      /// guid) and pc to 1. The next call takes case 1, which moves pc to 2 and ends the sequence.
      /// Case 2 keeps answering 0.
      /// </summary>
      public override int GenerateNext(ref global::System.Collections.Generic.IEnumerable<global::System.Tuple<string, string>> next) {
        switch (this.pc)
        {
          case 1:
            this.pc = 2;
            this.current = null;
            return 0;
          case 2:
            this.current = null;
            return 0;
          default:
            this.pc = 1;
            // Guid.ToString with a null format uses the standard "D" layout (hyphenated hex
            // digits), and the invariant culture keeps the text the same on every machine.
            this.current = new global::System.Tuple<string, string>("request_guid", this.requestGuid.ToString(null, global::System.Globalization.CultureInfo.InvariantCulture));
            return 1;
        }
      }
      
      /// <summary>
      /// Jumps straight to the terminal state 2, so any later GenerateNext call ends the sequence
      /// without yielding.
      /// </summary>
      public override void Close() {
        this.pc = 2;
      }
      
      /// <summary>
      /// False because the sequence holds nothing that needs releasing when enumeration stops
      /// early.
      /// </summary>
      public override bool CheckClose {
        get {
          return false;
        }
      }
      
      /// <summary>
      /// Returns the pair set by the last GenerateNext call that returned 1; after the end it is
      /// null.
      /// </summary>
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]public override global::System.Tuple<string, string> LastGenerated {
        get {
          return this.current;
        }
      }
      
      /// <summary>
      /// Each enumeration gets a new instance reset to pc 0 with the same Guid, so the sequence can
      /// be enumerated more than once with the same result.
      /// </summary>
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]public override global::System.Collections.Generic.IEnumerator<global::System.Tuple<string, string>> GetFreshEnumerator() {
        return new global::Addon.Common.UtilitiesV1.ClearResourcesLogParams(this.requestGuid, 0, null);
      }
      
    }
    
    /// <summary>
    ///@brief A function that attempts to clear download resources, so as to "reset the state" before downloading a file 
    ///whose download was interrupted previously
    ///@param downloaderResources: The resources utilized specifically for downloads: directories, urls, file names
    ///@param logAndTrack: The closure for logging and tracking 
    ///@param requestGuid: A unique request identifier
    ///Returns: Unit upon success; else returns early failure information
    ///</summary>
    [global::System.Serializable]
    internal sealed class ClearDownloadResources : global::Microsoft.FSharp.Core.FSharpTypeFunc
    {
      /// <summary>
      /// Paths for the download; this function only uses BaseDirPath, the directory that is deleted
      /// as a whole.
      /// </summary>
      public global::Addon.Common.Utilities.ResumeDownloaderResources downloaderResources;
      /// <summary>
      /// Curried logger: action, optional status text ("success"/"failure" here), optional
      /// parameter map, and log level, returning unit.
      /// </summary>
      public global::Microsoft.FSharp.Core.FSharpFunc<global::Addon.Common.Utilities.AddonActionStrings, global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Core.FSharpOption<string>, global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Core.FSharpOption<global::Microsoft.FSharp.Collections.FSharpMap<string, string>>, global::Microsoft.FSharp.Core.FSharpFunc<global::Addon.Common.Utilities.LogLevel, global::Microsoft.FSharp.Core.Unit>>>> logAndTrack;
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]internal ClearDownloadResources(global::Addon.Common.Utilities.ResumeDownloaderResources downloaderResources, global::Microsoft.FSharp.Core.FSharpFunc<global::Addon.Common.Utilities.AddonActionStrings, global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Core.FSharpOption<string>, global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Core.FSharpOption<global::Microsoft.FSharp.Collections.FSharpMap<string, string>>, global::Microsoft.FSharp.Core.FSharpFunc<global::Addon.Common.Utilities.LogLevel, global::Microsoft.FSharp.Core.Unit>>>> logAndTrack) {
        this.downloaderResources = downloaderResources;
        this.logAndTrack = logAndTrack;
      }
      /// <summary>
      /// Builds the callable function for a particular T. T only shapes the failure type
      /// ChoiceOverload&lt;T&gt;, so the work done is the same for every T. The new object keeps a
      /// reference back to this instance.
      /// </summary>
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]public override object Specialize<T>() {
        return new global::Addon.Common.UtilitiesV1.ClearDownloadResourcesFunc<T>(this.downloaderResources, this.logAndTrack, this);
      }
      
    }
    
    /// <summary>
    ///@brief A function that attempts to clear download resources, so as to "reset the state" before downloading a file 
    ///whose download was interrupted previously
    ///@param downloaderResources: The resources utilized specifically for downloads: directories, urls, file names
    ///@param logAndTrack: The closure for logging and tracking 
    ///@param requestGuid: A unique request identifier
    ///Returns: Unit upon success; else returns early failure information
    ///</summary>
    [global::System.Serializable]
    internal sealed class ClearDownloadResourcesFunc<T> : global::Microsoft.FSharp.Core.FSharpFunc<global::System.Guid, global::Microsoft.FSharp.Core.FSharpChoice<global::Microsoft.FSharp.Core.Unit, global::Addon.Common.Utilities.ChoiceOverload<T>>>
    {
      public global::Addon.Common.Utilities.ResumeDownloaderResources downloaderResources;
      public global::Microsoft.FSharp.Core.FSharpFunc<global::Addon.Common.Utilities.AddonActionStrings, global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Core.FSharpOption<string>, global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Core.FSharpOption<global::Microsoft.FSharp.Collections.FSharpMap<string, string>>, global::Microsoft.FSharp.Core.FSharpFunc<global::Addon.Common.Utilities.LogLevel, global::Microsoft.FSharp.Core.Unit>>>> logAndTrack;
      /// <summary>
      /// Invoke reads downloaderResources and logAndTrack through this reference, not through its
      /// own copies, so the values on the ClearDownloadResources instance are the ones in effect
      /// when Invoke runs.
      /// </summary>
      [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]public global::Addon.Common.UtilitiesV1.ClearDownloadResources typeFunc;
      
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]internal ClearDownloadResourcesFunc(global::Addon.Common.Utilities.ResumeDownloaderResources downloaderResources, global::Microsoft.FSharp.Core.FSharpFunc<global::Addon.Common.Utilities.AddonActionStrings, global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Core.FSharpOption<string>, global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Core.FSharpOption<global::Microsoft.FSharp.Collections.FSharpMap<string, string>>, global::Microsoft.FSharp.Core.FSharpFunc<global::Addon.Common.Utilities.LogLevel, global::Microsoft.FSharp.Core.Unit>>>> logAndTrack, global::Addon.Common.UtilitiesV1.ClearDownloadResources typeFunc) {
        this.downloaderResources = downloaderResources;
        this.logAndTrack = logAndTrack;
        this.typeFunc = typeFunc;
      }
      
      /// <summary>
      /// Removes BaseDirPath and everything under it if it exists. Returns Choice1Of2 when the
      /// directory is gone or was never there. Returns Choice2Of2 EarlyFailure with an Except
      /// message when deletion throws.
      /// </summary>
      public override global::Microsoft.FSharp.Core.FSharpChoice<global::Microsoft.FSharp.Core.Unit,global::Addon.Common.Utilities.ChoiceOverload<T>> Invoke(global::System.Guid requestGuid) {
        global::Addon.Common.UtilitiesV1.ClearDownloadResources owner = this.typeFunc;
        // FSharpMap enumerates the sequence when it is built, so the map is complete here and
        // holds one entry, request_guid. Building it before the try lets both the success and
        // failure logs share it.
        global::Microsoft.FSharp.Core.FSharpOption<global::Microsoft.FSharp.Collections.FSharpMap<string, string>> logParams = global::Microsoft.FSharp.Core.FSharpOption<global::Microsoft.FSharp.Collections.FSharpMap<string, string>>.Some(new global::Microsoft.FSharp.Collections.FSharpMap<string, string>(new global::Addon.Common.UtilitiesV1.ClearResourcesLogParams(requestGuid, 0, null)));
        try {
          // A missing directory is not an error: the method skips deletion and logging and still
          // returns success.
          if ((global::System.IO.Directory.Exists(owner.downloaderResources.BaseDirPath))) {
            // The true argument deletes subdirectories and files recursively. Without it a
            // non-empty directory would throw and be reported as failure.
            global::System.IO.Directory.Delete(owner.downloaderResources.BaseDirPath, true);
            // Logged only after Delete returns, so a "success" entry means the directory was
            // actually removed.
            global::Microsoft.FSharp.Core.FSharpFunc<global::Addon.Common.Utilities.AddonActionStrings, global::Microsoft.FSharp.Core.FSharpOption<string>>.InvokeFast<global::Microsoft.FSharp.Core.FSharpOption<global::Microsoft.FSharp.Collections.FSharpMap<string, string>>, global::Addon.Common.Utilities.LogLevel, global::Microsoft.FSharp.Core.Unit>(owner.logAndTrack, global::Addon.Common.Utilities.AddonActionStrings.FileDelete, global::Microsoft.FSharp.Core.FSharpOption<string>.Some("success"), logParams, global::Addon.Common.Utilities.LogLevel.Info);
          }
        }
        catch (global::System.Exception caught) {
          // Exceptions thrown as non-Exception objects arrive wrapped in RuntimeWrappedException.
          // This unwraps them so the failure carries the thrown object itself.
          global::System.Exception exn = (global::System.Exception)(caught is global::System.Runtime.CompilerServices.RuntimeWrappedException ? ((global::System.Runtime.CompilerServices.RuntimeWrappedException)caught).WrappedException : caught);
          // The failure log uses the Error level and the same request_guid map as the success
          // path.
          global::Microsoft.FSharp.Core.FSharpFunc<global::Addon.Common.Utilities.AddonActionStrings, global::Microsoft.FSharp.Core.FSharpOption<string>>.InvokeFast<global::Microsoft.FSharp.Core.FSharpOption<global::Microsoft.FSharp.Collections.FSharpMap<string, string>>, global::Addon.Common.Utilities.LogLevel, global::Microsoft.FSharp.Core.Unit>(owner.logAndTrack, global::Addon.Common.Utilities.AddonActionStrings.FileDelete, global::Microsoft.FSharp.Core.FSharpOption<string>.Some("failure"), logParams, global::Addon.Common.Utilities.LogLevel.Error);
          // The tag string names the helper that failed. Callers receive the exception and the tag
          // inside ChoiceMessage.Except, wrapped as EarlyFailure.
          return global::Microsoft.FSharp.Core.FSharpChoice<global::Microsoft.FSharp.Core.Unit, global::Addon.Common.Utilities.ChoiceOverload<T>>.NewChoice2Of2(global::Addon.Common.Utilities.ChoiceOverload<T>.NewEarlyFailure(global::Addon.Common.Utilities.ChoiceMessage.NewExcept(new global::System.Tuple<global::System.Exception, string>(exn, "DownloadWithResumeHelperV1"))));
        }
        // Unit is represented as null at runtime, so Choice1Of2(null) is the unit success value.
        return global::Microsoft.FSharp.Core.FSharpChoice<global::Microsoft.FSharp.Core.Unit, global::Addon.Common.Utilities.ChoiceOverload<T>>.NewChoice1Of2(null);
      }
      
    }
    
    /// <summary>
    /// Same single-pair sequence as ClearResourcesLogParams: yields ("request_guid", guid) once and
    /// then ends. ValidateDownloadSize uses it for its own log calls.
    /// </summary>
    [global::System.Serializable]
    internal sealed class ValidateSizeLogParams : global::Microsoft.FSharp.Core.CompilerServices.GeneratedSequenceBase<global::System.Tuple<string, string>>
    {
      public global::System.Guid requestGuid;
      [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]public int pc;
      [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]public global::System.Tuple<string, string> current;
      public ValidateSizeLogParams(global::System.Guid requestGuid, int pc, global::System.Tuple<string, string> current) {
        this.requestGuid = requestGuid;
        this.pc = pc;
        this.current = current;
      }
      
      /// <summary>
      /// pc 0 yields the request_guid pair and moves to 1, case 1 ends the sequence and moves to 2,
      /// and case 2 stays ended.
      /// </summary>
      public override int GenerateNext(ref global::System.Collections.Generic.IEnumerable<global::System.Tuple<string, string>> next) {
        switch (this.pc)
        {
          case 1:
            this.pc = 2;
            this.current = null;
            return 0;
          case 2:
            this.current = null;
            return 0;
          default:
            this.pc = 1;
            this.current = new global::System.Tuple<string, string>("request_guid", this.requestGuid.ToString(null, global::System.Globalization.CultureInfo.InvariantCulture));
            return 1;
        }
      }
      
      public override void Close() {
        this.pc = 2;
      }
      
      public override bool CheckClose {
        get {
          return false;
        }
      }
      
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]public override global::System.Tuple<string, string> LastGenerated {
        get {
          return this.current;
        }
      }
      
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]public override global::System.Collections.Generic.IEnumerator<global::System.Tuple<string, string>> GetFreshEnumerator() {
        return new global::Addon.Common.UtilitiesV1.ValidateSizeLogParams(this.requestGuid, 0, null);
      }
      
    }
    
    /// <summary>
    /// Log parameters for a size mismatch: three pairs carrying the expected length, the measured
    /// length and the request Guid.
    /// </summary>
    [global::System.Serializable]
    internal sealed class InvalidSizeLogParams : global::Microsoft.FSharp.Core.CompilerServices.GeneratedSequenceBase<global::System.Tuple<string, string>>
    {
      public long expectedLength;
      public global::System.Guid requestGuid;
      public long fileSize;
      [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]public int pc;
      [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]public global::System.Tuple<string, string> current;
      public InvalidSizeLogParams(long expectedLength, global::System.Guid requestGuid, long fileSize, int pc, global::System.Tuple<string, string> current) {
        this.expectedLength = expectedLength;
        this.requestGuid = requestGuid;
        this.fileSize = fileSize;
        this.pc = pc;
        this.current = current;
      }
      
      /// <summary>
      /// Trace with expectedLength 2048 and fileSize 1024: the default branch (pc 0) yields
      /// ("expected_size","2048"), case 1 yields ("actual_size","1024"), case 2 yields
      /// ("request_guid", guid), and case 3 ends with pc 4. Case 4 keeps returning 0. The order
      /// does not matter to the FSharpMap built from it, which sorts by key.
      /// </summary>
      public override int GenerateNext(ref global::System.Collections.Generic.IEnumerable<global::System.Tuple<string, string>> next) {
        switch (this.pc)
        {
          case 1:
            this.pc = 2;
            // Lengths use invariant formatting, so there are no group separators; 1048576 is
            // written as "1048576" everywhere.
            this.current = new global::System.Tuple<string, string>("actual_size", this.fileSize.ToString(null, global::System.Globalization.CultureInfo.InvariantCulture));
            return 1;
          case 2:
            this.pc = 3;
            this.current = new global::System.Tuple<string, string>("request_guid", this.requestGuid.ToString(null, global::System.Globalization.CultureInfo.InvariantCulture));
            return 1;
          case 3:
            this.pc = 4;
            this.current = null;
            return 0;
          case 4:
            this.current = null;
            return 0;
          default:
            this.pc = 1;
            this.current = new global::System.Tuple<string, string>("expected_size", this.expectedLength.ToString(null, global::System.Globalization.CultureInfo.InvariantCulture));
            return 1;
        }
      }
      
      /// <summary>
      /// Sets pc to 4, the terminal state, so enumeration ends on the next call.
      /// </summary>
      public override void Close() {
        this.pc = 4;
      }
      
      public override bool CheckClose {
        get {
          return false;
        }
      }
      
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]public override global::System.Tuple<string, string> LastGenerated {
        get {
          return this.current;
        }
      }
      
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]public override global::System.Collections.Generic.IEnumerator<global::System.Tuple<string, string>> GetFreshEnumerator() {
        // Copies all three captured values into a new instance at pc 0, so repeated enumeration
        // yields the same three pairs.
        return new global::Addon.Common.UtilitiesV1.InvalidSizeLogParams(this.expectedLength, this.requestGuid, this.fileSize, 0, null);
      }
      
    }
    
    /// <summary>
    /// Type function for the post-download size check. Specialize supplies the generic failure
    /// type, and the captured paths and logger are read later through the typeFunc reference.
    /// </summary>
    [global::System.Serializable]
    internal sealed class ValidateDownloadSize : global::Microsoft.FSharp.Core.FSharpTypeFunc
    {
      public global::Addon.Common.Utilities.ResumeDownloaderResources downloaderResources;
      public global::Microsoft.FSharp.Core.FSharpFunc<global::Addon.Common.Utilities.AddonActionStrings, global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Core.FSharpOption<string>, global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Core.FSharpOption<global::Microsoft.FSharp.Collections.FSharpMap<string, string>>, global::Microsoft.FSharp.Core.FSharpFunc<global::Addon.Common.Utilities.LogLevel, global::Microsoft.FSharp.Core.Unit>>>> logAndTrack;
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]internal ValidateDownloadSize(global::Addon.Common.Utilities.ResumeDownloaderResources downloaderResources, global::Microsoft.FSharp.Core.FSharpFunc<global::Addon.Common.Utilities.AddonActionStrings, global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Core.FSharpOption<string>, global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Core.FSharpOption<global::Microsoft.FSharp.Collections.FSharpMap<string, string>>, global::Microsoft.FSharp.Core.FSharpFunc<global::Addon.Common.Utilities.LogLevel, global::Microsoft.FSharp.Core.Unit>>>> logAndTrack) {
        this.downloaderResources = downloaderResources;
        this.logAndTrack = logAndTrack;
      }
      /// <summary>
      /// Returns a two-argument function taking (expectedLength, requestGuid). The optimized
      /// closure base lets callers pass both arguments at once.
      /// </summary>
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]public override object Specialize<T>() {
        return new global::Addon.Common.UtilitiesV1.ValidateDownloadSizeFunc<T>(this.downloaderResources, this.logAndTrack, this);
      }
      
    }
    
    [global::System.Serializable]
    internal sealed class ValidateDownloadSizeFunc<T> : global::Microsoft.FSharp.Core.OptimizedClosures.FSharpFunc<long, global::System.Guid, global::Microsoft.FSharp.Core.FSharpChoice<global::Microsoft.FSharp.Core.Unit, global::Addon.Common.Utilities.ChoiceOverload<T>>>
    {
      public global::Addon.Common.Utilities.ResumeDownloaderResources downloaderResources;
      public global::Microsoft.FSharp.Core.FSharpFunc<global::Addon.Common.Utilities.AddonActionStrings, global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Core.FSharpOption<string>, global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Core.FSharpOption<global::Microsoft.FSharp.Collections.FSharpMap<string, string>>, global::Microsoft.FSharp.Core.FSharpFunc<global::Addon.Common.Utilities.LogLevel, global::Microsoft.FSharp.Core.Unit>>>> logAndTrack;
      [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]public global::Addon.Common.UtilitiesV1.ValidateDownloadSize typeFunc;
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]internal ValidateDownloadSizeFunc(global::Addon.Common.Utilities.ResumeDownloaderResources downloaderResources, global::Microsoft.FSharp.Core.FSharpFunc<global::Addon.Common.Utilities.AddonActionStrings, global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Core.FSharpOption<string>, global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Core.FSharpOption<global::Microsoft.FSharp.Collections.FSharpMap<string, string>>, global::Microsoft.FSharp.Core.FSharpFunc<global::Addon.Common.Utilities.LogLevel, global::Microsoft.FSharp.Core.Unit>>>> logAndTrack, global::Addon.Common.UtilitiesV1.ValidateDownloadSize typeFunc) {
        this.downloaderResources = downloaderResources;
        this.logAndTrack = logAndTrack;
        this.typeFunc = typeFunc;
      }
      
      /// <summary>
      /// Compares the length of DestPath with expectedLength. On a match it logs FileWrite success
      /// and returns Choice1Of2. On a mismatch it removes BaseDirPath, logs the deletion outcome,
      /// and returns an invalid_size failure. Trace: expected 5000, file 4096 leads to deletion and
      /// a failure whose map holds expected_size "5000" and actual_size "4096".
      /// </summary>
      public override global::Microsoft.FSharp.Core.FSharpChoice<global::Microsoft.FSharp.Core.Unit,global::Addon.Common.Utilities.ChoiceOverload<T>> Invoke(long expectedLength, global::System.Guid requestGuid) {
        global::Addon.Common.UtilitiesV1.ValidateDownloadSize owner = this.typeFunc;
        global::Microsoft.FSharp.Core.FSharpOption<global::Microsoft.FSharp.Collections.FSharpMap<string, string>> logParams = global::Microsoft.FSharp.Core.FSharpOption<global::Microsoft.FSharp.Collections.FSharpMap<string, string>>.Some(new global::Microsoft.FSharp.Collections.FSharpMap<string, string>(new global::Addon.Common.UtilitiesV1.ValidateSizeLogParams(requestGuid, 0, null)));
        // FileInfo.Length throws when DestPath does not exist. This line is outside the try, so
        // that exception reaches the caller instead of becoming a Choice2Of2.
        long fileSize = new global::System.IO.FileInfo(owner.downloaderResources.DestPath).Length;
        // Exact byte equality: a file one byte short or one byte over counts as a mismatch.
        if ((fileSize == expectedLength)) {
          global::Microsoft.FSharp.Core.FSharpFunc<global::Addon.Common.Utilities.AddonActionStrings, global::Microsoft.FSharp.Core.FSharpOption<string>>.InvokeFast<global::Microsoft.FSharp.Core.FSharpOption<global::Microsoft.FSharp.Collections.FSharpMap<string, string>>, global::Addon.Common.Utilities.LogLevel, global::Microsoft.FSharp.Core.Unit>(owner.logAndTrack, global::Addon.Common.Utilities.AddonActionStrings.FileWrite, global::Microsoft.FSharp.Core.FSharpOption<string>.Some("success"), logParams, global::Addon.Common.Utilities.LogLevel.Info);
          return global::Microsoft.FSharp.Core.FSharpChoice<global::Microsoft.FSharp.Core.Unit, global::Addon.Common.Utilities.ChoiceOverload<T>>.NewChoice1Of2(null);
        }
        try {
          // Runs without an existence check, so a missing BaseDirPath throws here and is handled
          // by the catch below as a logged failure.
          global::System.IO.Directory.Delete(owner.downloaderResources.BaseDirPath, true);
          global::Microsoft.FSharp.Core.FSharpFunc<global::Addon.Common.Utilities.AddonActionStrings, global::Microsoft.FSharp.Core.FSharpOption<string>>.InvokeFast<global::Microsoft.FSharp.Core.FSharpOption<global::Microsoft.FSharp.Collections.FSharpMap<string, string>>, global::Addon.Common.Utilities.LogLevel, global::Microsoft.FSharp.Core.Unit>(owner.logAndTrack, global::Addon.Common.Utilities.AddonActionStrings.FileDelete, global::Microsoft.FSharp.Core.FSharpOption<string>.Some("success"), logParams, global::Addon.Common.Utilities.LogLevel.Info);
        }
        catch (global::System.Exception caught) {
          // Deletion errors are only logged. Whether the delete succeeds or fails, execution
          // continues to the same invalid_size result.
          global::System.Exception exn = (global::System.Exception)(caught is global::System.Runtime.CompilerServices.RuntimeWrappedException ? ((global::System.Runtime.CompilerServices.RuntimeWrappedException)caught).WrappedException : caught);
          global::Microsoft.FSharp.Core.FSharpFunc<global::Addon.Common.Utilities.AddonActionStrings, global::Microsoft.FSharp.Core.FSharpOption<string>>.InvokeFast<global::Microsoft.FSharp.Core.FSharpOption<global::Microsoft.FSharp.Collections.FSharpMap<string, string>>, global::Addon.Common.Utilities.LogLevel, global::Microsoft.FSharp.Core.Unit>(owner.logAndTrack, global::Addon.Common.Utilities.AddonActionStrings.FileDelete, global::Microsoft.FSharp.Core.FSharpOption<string>.Some("failure"), logParams, global::Addon.Common.Utilities.LogLevel.Error);
        }
        // A separate three-entry map carries both lengths for the returned failure; the logs above
        // only carry request_guid.
        global::Microsoft.FSharp.Collections.FSharpMap<string, string> m = new global::Microsoft.FSharp.Collections.FSharpMap<string, string>(new global::Addon.Common.UtilitiesV1.InvalidSizeLogParams(expectedLength, requestGuid, fileSize, 0, null));
        // Returned as an Action message rather than Except: action FileWrite, status
        // "invalid_size", plus the size map. This lets callers tell a size mismatch apart from an
        // exception.
        return global::Microsoft.FSharp.Core.FSharpChoice<global::Microsoft.FSharp.Core.Unit, global::Addon.Common.Utilities.ChoiceOverload<T>>.NewChoice2Of2(global::Addon.Common.Utilities.ChoiceOverload<T>.NewEarlyFailure(global::Addon.Common.Utilities.ChoiceMessage.NewAction(new global::System.Tuple<global::Addon.Common.Utilities.AddonActionStrings, global::Microsoft.FSharp.Core.FSharpOption<string>, global::Microsoft.FSharp.Core.FSharpOption<global::Microsoft.FSharp.Collections.FSharpMap<string, string>>>(global::Addon.Common.Utilities.AddonActionStrings.FileWrite, global::Microsoft.FSharp.Core.FSharpOption<string>.Some("invalid_size"), global::Microsoft.FSharp.Core.FSharpOption<global::Microsoft.FSharp.Collections.FSharpMap<string, string>>.Some(m)))));
      }
      
    }
    
    /// <summary>
    /// Yields a single ("request_guid", guid) pair, following the same pc steps 0→1→2 as the other
    /// one-pair sequences here.
    /// </summary>
    [global::System.Serializable]
    internal sealed class RequestLogParams : global::Microsoft.FSharp.Core.CompilerServices.GeneratedSequenceBase<global::System.Tuple<string, string>>
    {
      public global::System.Guid requestGuid;
      [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]public int pc;
      [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]public global::System.Tuple<string, string> current;
      public RequestLogParams(global::System.Guid requestGuid, int pc, global::System.Tuple<string, string> current) {
        this.requestGuid = requestGuid;
        this.pc = pc;
        this.current = current;
      }
      
      public override int GenerateNext(ref global::System.Collections.Generic.IEnumerable<global::System.Tuple<string, string>> next) {
        switch (this.pc)
        {
          case 1:
            this.pc = 2;
            this.current = null;
            return 0;
          case 2:
            this.current = null;
            return 0;
          default:
            this.pc = 1;
            this.current = new global::System.Tuple<string, string>("request_guid", this.requestGuid.ToString(null, global::System.Globalization.CultureInfo.InvariantCulture));
            return 1;
        }
      }
      
      public override void Close() {
        this.pc = 2;
      }
      
      public override bool CheckClose {
        get {
          return false;
        }
      }
      
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]public override global::System.Tuple<string, string> LastGenerated {
        get {
          return this.current;
        }
      }
      
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]public override global::System.Collections.Generic.IEnumerator<global::System.Tuple<string, string>> GetFreshEnumerator() {
        // Each enumeration starts again at pc 0 with the same Guid.
        return new global::Addon.Common.UtilitiesV1.RequestLogParams(this.requestGuid, 0, null);
      }
      
    }
    
    /// <summary>
    /// Wraps a handler in an HttpClient. A client built this way also disposes the handler when it
    /// is disposed, so the handler should not be shared with other clients.
    /// </summary>
    [global::System.Serializable]
    internal sealed class CreateHttpClient : global::Microsoft.FSharp.Core.FSharpFunc<global::System.Net.Http.HttpClientHandler, global::System.Net.Http.HttpClient>
    {
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]internal CreateHttpClient() {
      }
      public override global::System.Net.Http.HttpClient Invoke(global::System.Net.Http.HttpClientHandler x) {
        return new global::System.Net.Http.HttpClient(x);
      }
      
    }
    
    [global::System.Serializable]
    internal sealed class CreateProxyHandler : global::Microsoft.FSharp.Core.FSharpFunc<global::System.Net.WebProxy, global::System.Net.Http.HttpClientHandler>
    {
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]internal CreateProxyHandler() {
      }
      /// <summary>
      /// Sets the given WebProxy on a new handler and leaves every other handler setting at its
      /// default. Together with CreateHttpClient this forms a proxy → handler → client chain.
      /// </summary>
      public override global::System.Net.Http.HttpClientHandler Invoke(global::System.Net.WebProxy x) {
        return new global::System.Net.Http.HttpClientHandler{Proxy = x};
      }
      
    }
    
    /// <summary>
    /// Type function that captures the app-state store adapter alongside the download paths and
    /// logger.
    /// </summary>
    [global::System.Serializable]
    internal sealed class ReadDownloadState : global::Microsoft.FSharp.Core.FSharpTypeFunc
    {
      /// <summary>
      /// App-state store adapter passed on to the specialized function.
      /// </summary>
      public global::AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate;
      public global::Addon.Common.Utilities.ResumeDownloaderResources downloaderResources;
      public global::Microsoft.FSharp.Core.FSharpFunc<global::Addon.Common.Utilities.AddonActionStrings, global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Core.FSharpOption<string>, global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Core.FSharpOption<global::Microsoft.FSharp.Collections.FSharpMap<string, string>>, global::Microsoft.FSharp.Core.FSharpFunc<global::Addon.Common.Utilities.LogLevel, global::Microsoft.FSharp.Core.Unit>>>> logAndTrack;
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]internal ReadDownloadState(global::AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate, global::Addon.Common.Utilities.ResumeDownloaderResources downloaderResources, global::Microsoft.FSharp.Core.FSharpFunc<global::Addon.Common.Utilities.AddonActionStrings, global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Core.FSharpOption<string>, global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Core.FSharpOption<global::Microsoft.FSharp.Collections.FSharpMap<string, string>>, global::Microsoft.FSharp.Core.FSharpFunc<global::Addon.Common.Utilities.LogLevel, global::Microsoft.FSharp.Core.Unit>>>> logAndTrack) {
        this.appstate = appstate;
        this.downloaderResources = downloaderResources;
        this.logAndTrack = logAndTrack;
      }
      /// <summary>
      /// For each T it returns a StoredHeaderFunc&lt;T&gt; built from the three captured values and
      /// this instance.
      /// </summary>
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]public override object Specialize<T>() {
        return new global::Addon.Common.UtilitiesV1.StoredHeaderFunc<T>(this.appstate, this.downloaderResources, this.logAndTrack, this);
      }
      
    }
    
  }
}
