/*
 * Holds the closures behind a resumable download. One deletes the download's base directory.
 * Another compares the destination file's length with an expected length and deletes the base
 * directory on a mismatch. Two more build an HttpClient from a handler and a handler from a proxy.
 * The generic closures come from type-function objects whose Specialize<a> passes them the same
 * downloaderResources and curried logAndTrack logger. Results come back as an FSharpChoice,
 * Choice1Of2 unit on success or Choice2Of2 carrying an EarlyFailure, and three sequence classes
 * yield tag pairs through a pc-driven state machine.
 */
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Core.CompilerServices;
using Microsoft.FSharp.Collections;
using System;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using AddOn.Interfaces.V1;
using System.Net;
using System.Net.Http;
using FSharp.Data;

namespace Addon.Common
{
  public static partial class UtilitiesV3
  {
    internal sealed partial class CleanupResumeDirectoryTypeFunc : FSharpTypeFunc
    {
      /// <summary>
      /// Captures the resources and logger so that every later specialization shares the same pair.
      /// </summary>
      [DebuggerNonUserCode()]
      internal CleanupResumeDirectoryTypeFunc(Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack)
      {
        this.downloaderResources = downloaderResources;
        this.logAndTrack = logAndTrack;
      }
      /// <summary>
      /// Each call returns a new closure for the requested type a, sharing the captured fields and
      /// holding a back-reference to this type function.
      /// </summary>
      [DebuggerNonUserCode()]
      public override object Specialize<a>()
      {
        return (object)(new CleanupResumeDirectory<a>(downloaderResources, logAndTrack, this));
      }
    }

    /// <summary>
    /// Closure from a request Guid to a choice whose failure case is typed by a, so one cleanup can
    /// be plugged into pipelines with different failure types.
    /// </summary>
    [Serializable]
    internal sealed class CleanupResumeDirectory<a> : FSharpFunc<Guid, FSharpChoice<Unit, Utilities.ChoiceOverload<a>>>
    {
      public Utilities.ResumeDownloaderResources downloaderResources;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public UtilitiesV3.CleanupResumeDirectoryTypeFunc typeFunc;
      [DebuggerNonUserCode()]
      internal CleanupResumeDirectory(Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, UtilitiesV3.CleanupResumeDirectoryTypeFunc typeFunc)
      {
        this.downloaderResources = downloaderResources;
        this.logAndTrack = logAndTrack;
        this.typeFunc = typeFunc;
      }
      /// <summary>
      /// A missing directory is not an error: nothing is logged and Choice1Of2 is still returned.
      /// Any exception from Exists, the recursive Delete, or the success logAndTrack call itself
      /// lands in the catch, so a throwing logger also produces a "failure" log and an
      /// EarlyFailure.
      /// </summary>
      public override FSharpChoice<Unit, Utilities.ChoiceOverload<a>> Invoke(Guid requestGuid)
      {
        // Single-entry tag map keyed "request_guid". Guid.ToString() uses the hyphenated "D"
        // format, for example 36 characters such as 8-4-4-4-12 hex groups.
        FSharpMap<string, string> tags = new FSharpMap<string, string>(new[] { Tuple.Create("request_guid", requestGuid.ToString()) });
        FSharpOption<FSharpMap<string, string>> tagsOption = FSharpOption<FSharpMap<string, string>>.Some(tags);

        try
        {
          if (System.IO.Directory.Exists(downloaderResources.BaseDirPath))
          {
            System.IO.Directory.Delete(downloaderResources.BaseDirPath, true);
            // The curried logger is applied one argument at a time in a fixed order: action,
            // optional status, optional tags, log level. Only the last Invoke performs the
            // logging.
            logAndTrack.Invoke(Utilities.AddonActionStrings.FileDelete).Invoke(FSharpOption<string>.Some("success")).Invoke(tagsOption).Invoke(Utilities.LogLevel.Info);
          }
          // Null is how the unit value is represented, so this is the success case with no
          // payload.
          return FSharpChoice<Unit, Utilities.ChoiceOverload<a>>.NewChoice1Of2(null);
        }
        catch (Exception ex)
        {
          logAndTrack.Invoke(Utilities.AddonActionStrings.FileDelete).Invoke(FSharpOption<string>.Some("failure")).Invoke(tagsOption).Invoke(Utilities.LogLevel.Error);
          // The exception travels with a fixed context label inside an Except message, so callers
          // can tell a thrown failure apart from an Action failure such as the size mismatch
          // below.
          return FSharpChoice<Unit, Utilities.ChoiceOverload<a>>.NewChoice2Of2(Utilities.ChoiceOverload<a>.NewEarlyFailure(Utilities.ChoiceMessage.NewExcept(Tuple.Create(ex, "DownloadWithResumeHelperV1"))));
        }
      }
    }

    /// <summary>
    /// One-element sequence of tag pairs. pc 0 means not started, 1 means the single pair was
    /// produced, and 2 means finished.
    /// </summary>
    [Serializable]
    [CompilationMapping(SourceConstructFlags.Closure)]
    internal sealed class RequestGuidTags : GeneratedSequenceBase<Tuple<string, string>>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public Guid requestGuid;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public int pc;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public Tuple<string, string> current;
      public RequestGuidTags(Guid requestGuid, int pc, Tuple<string, string> current)
      {
        this.requestGuid = requestGuid;
        this.pc = pc;
        this.current = current;
      }

      /// <summary>
      /// Returns 1 when current holds a new item and 0 at the end; next is never assigned, so no
      /// nested sequence is spliced in. Trace: first call pc 0 to 1, yields ("request_guid", guid);
      /// second call pc 1 to 2, returns 0; any later call falls to default.
      /// </summary>
      public override int GenerateNext(ref IEnumerable<Tuple<string, string>> next)
      {
        switch (pc)
        {
          case 0:
            {
              this.pc = 1;
              // A null format with the invariant culture gives the same "D" text as the
              // parameterless ToString used elsewhere in this file.
              this.current = new Tuple<string, string>("request_guid", this.requestGuid.ToString(null, CultureInfo.InvariantCulture));
              return 1;
            }
          case 1:
            {
              this.pc = 2;
              this.current = null;
              return 0;
            }
          default:
            this.current = null;
            return 0;
        }
      }

      /// <summary>
      /// Jumping to the terminal state makes any further GenerateNext return 0 with current null.
      /// </summary>
      public override void Close()
      {
        this.pc = 2;
      }

      /// <summary>
      /// No resources are held, so closing needs no check.
      /// </summary>
      public override bool CheckClose
      {
        get { return false; }
      }

      /// <summary>
      /// Returns the item produced by the last GenerateNext; it is null before the first call and
      /// after the end.
      /// </summary>
      [DebuggerNonUserCode()]
      public override Tuple<string, string> LastGenerated
      {
        get { return this.current; }
      }

      /// <summary>
      /// Starts a new instance at pc 0 with null current, so each enumeration begins from the start
      /// regardless of this instance's state.
      /// </summary>
      [DebuggerNonUserCode()]
      public override IEnumerator<Tuple<string, string>> GetFreshEnumerator()
      {
        return (IEnumerator<Tuple<string, string>>)new UtilitiesV3.RequestGuidTags(this.requestGuid, 0, null);
      }
    }

    /// <summary>
    /// Yields three tags in a fixed order: expected_size, actual_size, request_guid. States pc 0 to
    /// 2 each produce one pair, 3 ends, and 4 is terminal. Example: expectedLength 1048576 and
    /// fileSize 524288 yield ("expected_size","1048576"), then ("actual_size","524288"), then the
    /// guid pair.
    /// </summary>
    [Serializable]
    [CompilationMapping(SourceConstructFlags.Closure)]
    internal sealed class SizeMismatchTags : GeneratedSequenceBase<Tuple<string, string>>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public long expectedLength;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public Guid requestGuid;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public long fileSize;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public int pc;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public Tuple<string, string> current;
      public SizeMismatchTags(long expectedLength, Guid requestGuid, long fileSize, int pc, Tuple<string, string> current)
      {
        this.expectedLength = expectedLength;
        this.requestGuid = requestGuid;
        this.fileSize = fileSize;
        this.pc = pc;
        this.current = current;
      }

      public override int GenerateNext(ref IEnumerable<Tuple<string, string>> next)
      {
        switch (pc)
        {
          case 0:
            {
              this.pc = 1;
              // The invariant culture keeps the digits as plain text, with a leading minus sign
              // only for negatives, whatever the thread culture is.
              this.current = new Tuple<string, string>("expected_size", this.expectedLength.ToString(CultureInfo.InvariantCulture));
              return 1;
            }
          case 1:
            {
              this.pc = 2;
              this.current = new Tuple<string, string>("actual_size", this.fileSize.ToString(CultureInfo.InvariantCulture));
              return 1;
            }
          case 2:
            {
              this.pc = 3;
              this.current = new Tuple<string, string>("request_guid", this.requestGuid.ToString(null, CultureInfo.InvariantCulture));
              return 1;
            }
          case 3:
            {
              this.pc = 4;
              this.current = null;
              return 0;
            }
          default:
            this.current = null;
            return 0;
        }
      }

      /// <summary>
      /// Moves straight to state 4 so that no remaining tags are produced.
      /// </summary>
      public override void Close()
      {
        this.pc = 4;
      }

      public override bool CheckClose
      {
        get { return false; }
      }

      [DebuggerNonUserCode()]
      public override Tuple<string, string> LastGenerated
      {
        get { return this.current; }
      }

      [DebuggerNonUserCode()]
      public override IEnumerator<Tuple<string, string>> GetFreshEnumerator()
      {
        // The fresh copy keeps the same three captured values but restarts at pc 0.
        return (IEnumerator<Tuple<string, string>>)new UtilitiesV3.SizeMismatchTags(this.expectedLength, this.requestGuid, this.fileSize, 0, null);
      }
    }

    /// <summary>
    /// Same pattern as the cleanup type function: Specialize&lt;a&gt; builds a size-check closure
    /// for failure type a over the shared resources and logger.
    /// </summary>
    [Serializable]
    internal sealed class VerifyDownloadSizeTypeFunc : FSharpTypeFunc
    {
      public Utilities.ResumeDownloaderResources downloaderResources;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
      [DebuggerNonUserCode()]
      internal VerifyDownloadSizeTypeFunc(Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack)
      {
        this.downloaderResources = downloaderResources;
        this.logAndTrack = logAndTrack;
      }
      [DebuggerNonUserCode()]
      public override object Specialize<a>()
      {
        return (object)(new VerifyDownloadSize<a>(downloaderResources, logAndTrack, this));
      }
    }

    /// <summary>
    /// A two-argument closure, so callers that apply both the length and the Guid at once reach
    /// Invoke(long, Guid) directly instead of going through an intermediate partial application.
    /// </summary>
    [Serializable]
    internal sealed class VerifyDownloadSize<a> : OptimizedClosures.FSharpFunc<long, Guid, FSharpChoice<Unit, Utilities.ChoiceOverload<a>>>
    {
      public Utilities.ResumeDownloaderResources downloaderResources;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public UtilitiesV3.VerifyDownloadSizeTypeFunc typeFunc;
      [DebuggerNonUserCode()]
      internal VerifyDownloadSize(Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, UtilitiesV3.VerifyDownloadSizeTypeFunc typeFunc)
      {
        this.downloaderResources = downloaderResources;
        this.logAndTrack = logAndTrack;
        this.typeFunc = typeFunc;
      }
      /// <summary>
      /// Only an exact byte-count match succeeds. For example, expected 1000 with a 999-byte file
      /// takes the mismatch path.
      /// </summary>
      public override FSharpChoice<Unit, Utilities.ChoiceOverload<a>> Invoke(long expectedLength, Guid requestGuid)
      {
        FSharpMap<string, string> tags = new FSharpMap<string, string>(new[] { Tuple.Create("request_guid", requestGuid.ToString()) });
        FSharpOption<FSharpMap<string, string>> tagsOption = FSharpOption<FSharpMap<string, string>>.Some(tags);

        // FileInfo.Length throws FileNotFoundException when DestPath does not exist. This happens
        // outside any try, so the exception propagates to the caller instead of becoming
        // Choice2Of2.
        var fileInfo = new System.IO.FileInfo(downloaderResources.DestPath);
        long fileSize = fileInfo.Length;

        if (fileSize == expectedLength)
        {
          // A matching size is logged as a successful FileWrite, not as a verification step.
          logAndTrack.Invoke(Utilities.AddonActionStrings.FileWrite).Invoke(FSharpOption<string>.Some("success")).Invoke(tagsOption).Invoke(Utilities.LogLevel.Info);
          return FSharpChoice<Unit, Utilities.ChoiceOverload<a>>.NewChoice1Of2(null);
        }
        else
        {
          try
          {
            // Recursively removes the whole base directory. If the directory is already gone,
            // Directory.Delete throws DirectoryNotFoundException, which is logged as a "failure"
            // FileDelete. Either way the method goes on to return the size error.
            System.IO.Directory.Delete(downloaderResources.BaseDirPath, true);
            logAndTrack.Invoke(Utilities.AddonActionStrings.FileDelete).Invoke(FSharpOption<string>.Some("success")).Invoke(tagsOption).Invoke(Utilities.LogLevel.Info);
          }
          catch (Exception)
          {
            logAndTrack.Invoke(Utilities.AddonActionStrings.FileDelete).Invoke(FSharpOption<string>.Some("failure")).Invoke(tagsOption).Invoke(Utilities.LogLevel.Error);
          }

          // This richer tag set is returned inside the failure rather than logged here, so the
          // caller decides how to report the two sizes and the Guid.
          var tags2 = new FSharpMap<string, string>(new []
                                                          {
                                                            Tuple.Create("expected_size", expectedLength.ToString(CultureInfo.InvariantCulture)),
                                                            Tuple.Create("actual_size", fileSize.ToString(CultureInfo.InvariantCulture)),
                                                            Tuple.Create("request_guid", requestGuid.ToString())
                                                          });
          
          FSharpOption<FSharpMap<string, string>> tagsOption2 = FSharpOption<FSharpMap<string, string>>.Some(tags2);
          // The failure is an Action message of FileWrite with status "invalid_size", which tells
          // it apart from the Except-wrapped failures above.
          return FSharpChoice<Unit, Utilities.ChoiceOverload<a>>.NewChoice2Of2(Utilities.ChoiceOverload<a>.NewEarlyFailure(Utilities.ChoiceMessage.NewAction(Tuple.Create(Utilities.AddonActionStrings.FileWrite, FSharpOption<string>.Some("invalid_size"), tagsOption2))));
        }
      }
    }

    /// <summary>
    /// Same shape and states as RequestGuidTags: one request_guid pair, then the end at pc 2.
    /// </summary>
    [Serializable]
    [CompilationMapping(SourceConstructFlags.Closure)]
    internal sealed class ResumeRequestGuidTags : GeneratedSequenceBase<Tuple<string, string>>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public Guid requestGuid;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public int pc;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public Tuple<string, string> current;
      public ResumeRequestGuidTags(Guid requestGuid, int pc, Tuple<string, string> current)
      {
        this.requestGuid = requestGuid;
        this.pc = pc;
        this.current = current;
      }

      public override int GenerateNext(ref IEnumerable<Tuple<string, string>> next)
      {
        switch (pc)
        {
          case 0:
            {
              this.pc = 1;
              this.current = new Tuple<string, string>("request_guid", this.requestGuid.ToString(null, CultureInfo.InvariantCulture));
              return 1;
            }
          case 1:
            {
              this.pc = 2;
              this.current = null;
              return 0;
            }
          default:
            this.current = null;
            return 0;
        }
      }

      public override void Close()
      {
        this.pc = 2;
      }

      public override bool CheckClose
      {
        get { return false; }
      }

      [DebuggerNonUserCode()]
      public override Tuple<string, string> LastGenerated
      {
        get { return this.current; }
      }

      [DebuggerNonUserCode()]
      public override IEnumerator<Tuple<string, string>> GetFreshEnumerator()
      {
        return (IEnumerator<Tuple<string, string>>)new UtilitiesV3.ResumeRequestGuidTags(this.requestGuid, 0, null);
      }
    }

    /// <summary>
    /// Wraps the given handler in a new HttpClient. With this constructor, disposing the client
    /// also disposes the handler, so the handler should not be reused after that.
    /// </summary>
    [Serializable]
    internal sealed class CreateHttpClient : FSharpFunc<HttpClientHandler, HttpClient>
    {
      [DebuggerNonUserCode()]
      internal CreateHttpClient()
      {
      }
      public override HttpClient Invoke(HttpClientHandler x)
      {
        return new HttpClient((HttpMessageHandler)x);
      }
    }

    /// <summary>
    /// Builds a fresh handler per call whose Proxy is the given WebProxy. UseProxy keeps its
    /// default of true, so requests are routed through it.
    /// </summary>
    [Serializable]
    internal sealed class CreateProxyHandler : FSharpFunc<WebProxy, HttpClientHandler>
    {
      [DebuggerNonUserCode()]
      internal CreateProxyHandler()
      {
      }
      public override HttpClientHandler Invoke(WebProxy x)
      {
        var httpClientHandler = new HttpClientHandler();
        httpClientHandler.Proxy = (IWebProxy) x;
        return httpClientHandler;
      }
    }

    /// <summary>
    /// Captures the app-state store as well as the resources and logger, and hands all three to
    /// each ReadCachedEntryClosure&lt;a&gt; it specializes.
    /// </summary>
    [Serializable]
    internal sealed class ReadResumeStateTypeFunc : FSharpTypeFunc
    {
      public IAppStateDataStoreAdapterV1 appstate;
      public Utilities.ResumeDownloaderResources downloaderResources;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
      [DebuggerNonUserCode()]
      internal ReadResumeStateTypeFunc(IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack)
      {
        this.appstate = appstate;
        this.downloaderResources = downloaderResources;
        this.logAndTrack = logAndTrack;
      }
      [DebuggerNonUserCode()]
      public override object Specialize<a>()
      {
        // Each specialization gets its own closure instance, but all of them share the same
        // appstate adapter object.
        return (object)(new ReadCachedEntryClosure<a>(appstate, downloaderResources, logAndTrack, this));
      }
    }

    [Serializable]
    internal sealed partial class ReadCachedEntryClosure<T> : FSharpFunc<Unit, FSharpChoice<Tuple<FSharpOption<string>, FSharpOption<long>>, Utilities.ChoiceOverload<T>>>
    {
      /// <summary>
      /// Closure from unit to either a pair of optional string and optional long or a typed
      /// failure. Its fields mirror those of the type function that creates it.
      /// </summary>
      public IAppStateDataStoreAdapterV1 appstate;
      public Utilities.ResumeDownloaderResources downloaderResources;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public UtilitiesV3.ReadResumeStateTypeFunc typeFunc;
    }
  }
}
