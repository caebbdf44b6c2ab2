/*
 * Routes add-on log messages to a logger adapter, sends action reports either to telemetry or to
 * the log, and appends an HTTP response body to a destination file. LogMessage asks the shared
 * ParameterStateV4 for the current load parameters, takes their loggerAdapter and, if one exists,
 * lets LogToAdapter pick the logger method for the level. LogAndTrack turns an action and an
 * optional description into text and sends it to one of two functions, chosen by the downloader
 * resources' TrackAction flag. ResponseHandler writes the body to DestPath; on any exception it
 * reports a FileWrite failure through logAndTrack, tagged with the request GUID, and returns an
 * EarlyFailure. ResponseHandlerFunc and GuidHandlerFunc build handlers for a concrete add-on type
 * T, and each handler shares the same resources and logAndTrack function.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using AddOn.Interfaces.V1;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Core.CompilerServices;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Collections;


namespace Addon.Common
{
public static partial class UtilitiesV4 {
  [global::System.Serializable]
  internal sealed class InfoLog : OptimizedClosures.FSharpFunc<string,int,string,Unit> {
    [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
    public AddOn.Interfaces.V1.ILoggerAdapterV1 logger;
    [DebuggerNonUserCode]
    internal InfoLog(AddOn.Interfaces.V1.ILoggerAdapterV1 logger){
      this.logger = logger;
    }
    public override Unit Invoke(string source, int code, string message){
      this.logger.Info(source, code, message);
      return null;
    }
  }
  [global::System.Serializable]
  internal sealed class DebugLog : OptimizedClosures.FSharpFunc<string,int,string,Unit> {
    [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
    public AddOn.Interfaces.V1.ILoggerAdapterV1 logger;
    [DebuggerNonUserCode]
    internal DebugLog(AddOn.Interfaces.V1.ILoggerAdapterV1 logger){
      this.logger = logger;
    }
    public override Unit Invoke(string source, int code, string message){
      this.logger.Debug(source, code, message);
      return null;
    }
  }
  [global::System.Serializable]
  internal sealed class LogToAdapter<T> : FSharpFunc<ILoggerAdapterV1,Unit> {
    [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
    public T addon;
    [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
    public Utilities.LogLevel level;
    [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
    public string msg;
    [DebuggerNonUserCode]
    internal LogToAdapter(T addon, Utilities.LogLevel level, string msg){
      this.addon = addon;
      this.level = level;
      this.msg = msg;
    }
    public override Unit Invoke(ILoggerAdapterV1 logger){
      // The level picks the logger method; any level not listed, Error included, is logged as an
      // error. The add-on's Name and Id go first, as in logMsg.
      OptimizedClosures.FSharpFunc<string,int,string,Unit> log;
      switch(this.level.Tag){
        case Utilities.LogLevel.Tags.Warn: log = new WarnLog(logger); break;
        case Utilities.LogLevel.Tags.Info: log = new InfoLog(logger); break;
        case Utilities.LogLevel.Tags.Debug: log = new DebugLog(logger); break;
        default: log = new ErrorLog(logger); break;
      }
      // Name and Id are read through dynamic binding at run time, so T must expose a Name
      // convertible to string and an Id convertible to int; otherwise this line throws instead of
      // logging.
      return log.Invoke((string)((dynamic)this.addon).Name, (int)((dynamic)this.addon).Id, this.msg);
    }
  }
  [global::System.Serializable]
  internal sealed class SelectLoggerAdapter : FSharpFunc<Addon.Interfaces.V4.LoadParametersV4,ILoggerAdapterV1> {
    [DebuggerNonUserCode]
    internal SelectLoggerAdapter(){
    }
    public override ILoggerAdapterV1 Invoke(Addon.Interfaces.V4.LoadParametersV4 p){
      return p.loggerAdapter;
    }
  }
  [global::System.Serializable]
  internal sealed class RequestAdapters : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<Addon.Interfaces.V4.LoadParametersV4>>,UtilitiesV4.LoadParameterMsgsV4> {
    [DebuggerNonUserCode]
    internal RequestAdapters(){
    }
    public override UtilitiesV4.LoadParameterMsgsV4 Invoke(FSharpAsyncReplyChannel<FSharpOption<Addon.Interfaces.V4.LoadParametersV4>> rc){
      return UtilitiesV4.LoadParameterMsgsV4.NewGetAdapters(rc);
    }
  }
  [global::System.Serializable]
  internal sealed class LogMessage<T> : OptimizedClosures.FSharpFunc<T,Utilities.LogLevel,string,Unit> {
    [DebuggerNonUserCode]
    internal LogMessage(){
    }
    public override Unit Invoke(T addon, Utilities.LogLevel level, string msg){
      // Posts a GetAdapters request with a reply channel and waits for the reply; the null second
      // argument is a None timeout.
      FSharpOption<Addon.Interfaces.V4.LoadParametersV4> parameters = UtilitiesV4.ParameterStateV4.PostAndReply<FSharpOption<Addon.Interfaces.V4.LoadParametersV4>>(new RequestAdapters(), null);
      // When the state holds no parameters, the result is None and the Iterate call below does
      // nothing, so the message is dropped without an error.
      FSharpOption<ILoggerAdapterV1> logger = OptionModule.Map<Addon.Interfaces.V4.LoadParametersV4,ILoggerAdapterV1>(new SelectLoggerAdapter(), parameters);
      OptionModule.Iterate<ILoggerAdapterV1>(new LogToAdapter<T>(addon, level, msg), logger);
      return null;
    }
  }
  [global::System.Serializable]
  internal sealed class FormatWithDescription : FSharpFunc<string,string> {
    [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
    public FSharpFunc<string,string> format;
    [DebuggerNonUserCode]
    internal FormatWithDescription(FSharpFunc<string,string> format){
      this.format = format;
    }
    public override string Invoke(string description){
      return this.format.Invoke(description);
    }
  }
  [global::System.Serializable]
  internal sealed class FormatWithAction : FSharpFunc<string,FSharpFunc<string,string>> {
    [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
    public FSharpFunc<string,FSharpFunc<string,string>> format;
    [DebuggerNonUserCode]
    internal FormatWithAction(FSharpFunc<string,FSharpFunc<string,string>> format){
      this.format = format;
    }
    public override FSharpFunc<string,string> Invoke(string action){
      FSharpFunc<string,string> withAction = this.format.Invoke(action);
      return new FormatWithDescription(withAction);
    }
  }
  [global::System.Serializable]
  internal sealed class LogAndTrack<T> : OptimizedClosures.FSharpFunc<Utilities.AddonActionStrings,FSharpOption<string>,FSharpOption<FSharpMap<string,string>>,Utilities.LogLevel,Unit> {
    public T addon;
    public Utilities.ResumeDownloaderResources downloaderResources;
    [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
    public FSharpFunc<Utilities.AddonActionStrings,FSharpFunc<FSharpOption<string>,FSharpFunc<FSharpOption<FSharpMap<string,string>>,FSharpFunc<T,Unit>>>> telemetryFunction;
    [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
    public FSharpFunc<T,FSharpFunc<Utilities.LogLevel,FSharpFunc<string,Unit>>> logFunction;
    [DebuggerNonUserCode]
    internal LogAndTrack(T addon, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings,FSharpFunc<FSharpOption<string>,FSharpFunc<FSharpOption<FSharpMap<string,string>>,FSharpFunc<T,Unit>>>> telemetryFunction, FSharpFunc<T,FSharpFunc<Utilities.LogLevel,FSharpFunc<string,Unit>>> logFunction){
      this.addon = addon;
      this.downloaderResources = downloaderResources;
      this.telemetryFunction = telemetryFunction;
      this.logFunction = logFunction;
    }
    public override Unit Invoke(Utilities.AddonActionStrings action, FSharpOption<string> description, FSharpOption<FSharpMap<string,string>> metaData, Utilities.LogLevel level){
      object obj = action;
      // A null action becomes an empty string, so the message text is never null.
      string msg = obj != null ? obj.ToString() : "";
      // A None option is null here, so this branch runs only for Some description.
      if (description != null) {
        string details = description.Value;
        FSharpFunc<string,FSharpFunc<string,string>> format = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string,FSharpFunc<string,string>>>(new PrintfFormat<FSharpFunc<string,FSharpFunc<string,string>>,Unit,string,string,Tuple<string,string>>("%s: %s"));
        // Gives "action: description", e.g. an action whose text is "FileWrite" with Some
        // "failure" becomes "FileWrite: failure"; without a description msg stays the action text
        // alone.
        msg = FSharpFunc<string,string>.InvokeFast<string>(new FormatWithAction(format), msg, details);
      }
      // Exactly one path runs, never both. When TrackAction is set, telemetry gets the raw action,
      // description and metadata, and the formatted msg and the level are not used. Otherwise only
      // the log gets msg at the given level, and metaData is ignored.
      if (this.downloaderResources.TrackAction) {
        // Arguments go in the order the telemetry function is curried: action, description,
        // metadata, then the add-on last.
        return FSharpFunc<Utilities.AddonActionStrings,FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string,string>>,T,Unit>(telemetryFunction, action, description, metaData, addon);
      }
      // The log function is curried as add-on, then level, then message.
      return this.logFunction.Invoke(this.addon).Invoke(level).Invoke(msg);
    }
  }
  [global::System.Serializable]
  [CompilationMapping(SourceConstructFlags.Closure)]
  internal sealed class FirstRequestGuidParams : GeneratedSequenceBase<Tuple<string,string>> {
    [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
    public Guid requestGuid;
    [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
    public int pc;
    [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
    public Tuple<string,string> current;
    public FirstRequestGuidParams(Guid requestGuid, int pc, Tuple<string,string> current){
      this.requestGuid = requestGuid;
      this.pc = pc;
      this.current = current;
    }
    public override int GenerateNext(ref IEnumerable<Tuple<string,string>> next){
      switch(this.pc){
        case 1:
          this.pc = 2;
          this.current = null;
          return 0;
        case 2:
          this.current = null;
          return 0;
        default:
          // The first call stores the pair and moves to state 1; the next call moves to 2 and ends
          // the sequence, so a single pass gives exactly one element.
          this.pc = 1;
          object guid = requestGuid;
          // A Guid is a value type, so once boxed it is never null; the default ToString gives the
          // hyphenated 32-digit form.
          this.current = new Tuple<string,string>("request_guid", guid != null ? guid.ToString() : "");
          return 1;
      }
    }
    public override void Close(){
      // Closing jumps straight to the finished state, so any later GenerateNext call yields
      // nothing.
      this.pc = 2;
    }
    public override bool CheckClose {
      get {
        switch(this.pc){
          case 0: case 2: return false;
          default: return false;
        }
      }
    }
    public override Tuple<string,string> LastGenerated {
      [DebuggerNonUserCode]
      get {
        return this.current;
      }
    }
    [DebuggerNonUserCode]
    public override IEnumerator<Tuple<string,string>> GetFreshEnumerator(){
      // Each enumeration starts a new instance at state 0, so the map can enumerate the sequence
      // again and still see the pair.
      return new FirstRequestGuidParams(requestGuid, 0, null);
    }
  }
  [global::System.Serializable]
  internal sealed class ResponseHandlerFunc : FSharpTypeFunc {
    public Utilities.ResumeDownloaderResources downloaderResources;
    [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
    public FSharpFunc<Utilities.AddonActionStrings,FSharpFunc<FSharpOption<string>,FSharpFunc<FSharpOption<FSharpMap<string,string>>,FSharpFunc<Utilities.LogLevel,Unit>>>> logAndTrack;
    [DebuggerNonUserCode]
    internal ResponseHandlerFunc(Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings,FSharpFunc<FSharpOption<string>,FSharpFunc<FSharpOption<FSharpMap<string,string>>,FSharpFunc<Utilities.LogLevel,Unit>>>> logAndTrack){
      this.downloaderResources = downloaderResources;
      this.logAndTrack = logAndTrack;
    }
    [DebuggerNonUserCode]
    public override object Specialize<T>(){
      // Passes itself as typeFunc, so every specialized handler points back to the function that
      // made it.
      return new ResponseHandler<T>(downloaderResources, logAndTrack, this);
    }
  }
  [global::System.Serializable]
  internal sealed class ResponseHandler<T> : OptimizedClosures.FSharpFunc<HttpResponseMessage,Guid,FSharpChoice<long,Utilities.ChoiceOverload<T>>> {
    public Utilities.ResumeDownloaderResources downloaderResources;
    [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
    public FSharpFunc<Utilities.AddonActionStrings,FSharpFunc<FSharpOption<string>,FSharpFunc<FSharpOption<FSharpMap<string,string>>,FSharpFunc<Utilities.LogLevel,Unit>>>> logAndTrack;
    [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
    public ResponseHandlerFunc typeFunc;
    [DebuggerNonUserCode]
    internal ResponseHandler(Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings,FSharpFunc<FSharpOption<string>,FSharpFunc<FSharpOption<FSharpMap<string,string>>,FSharpFunc<Utilities.LogLevel,Unit>>>> logAndTrack, ResponseHandlerFunc typeFunc){
      this.downloaderResources = downloaderResources;
      this.logAndTrack = logAndTrack;
      this.typeFunc = typeFunc;
    }
    /// <summary>
    /// Appends the response body to the destination file, creating the file and its folder when
    /// missing: after a 200 the folder was just deleted, after a 206 the part on disk grows. Gives
    /// the number of bytes written; a failure is logged and becomes an EarlyFailure.
    /// </summary>
    public override FSharpChoice<long,Utilities.ChoiceOverload<T>> Invoke(HttpResponseMessage response, Guid requestGuid){
      // The tags are built before the try block so the catch block can attach the request GUID to
      // the failure report.
      FSharpOption<FSharpMap<string,string>> tags = FSharpOption<FSharpMap<string,string>>.Some(new FSharpMap<string,string>(new FirstRequestGuidParams(requestGuid, 0, null)));
      try {
        // GetFullPath resolves a relative DestPath against the current directory before the folder
        // is taken from it; CreateDirectory does nothing when the folder already exists.
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(this.downloaderResources.DestPath)));
        using (System.IO.Stream body = response.Content.ReadAsStream())
        using (System.IO.FileStream file = new System.IO.FileStream(this.downloaderResources.DestPath, System.IO.FileMode.Append, System.IO.FileAccess.Write)) {
          // Position starts at the existing file length, so the difference counts only this
          // response's bytes: a 1000-byte file and a 500-byte body give 1500 - 1000 = 500.
          long start = file.Position;
          body.CopyTo(file);
          return FSharpChoice<long,Utilities.ChoiceOverload<T>>.NewChoice1Of2(file.Position - start);
        }
      } catch (Exception ex) {
        // Reports action FileWrite with description "failure", the request_guid tags and Error
        // level; the exception itself is not passed to logAndTrack.
        this.logAndTrack.Invoke(Utilities.AddonActionStrings.FileWrite).Invoke(FSharpOption<string>.Some("failure")).Invoke(tags).Invoke(Utilities.LogLevel.Error);
        // The exception goes into the EarlyFailure together with a fixed label string, so the
        // caller sees the cause and where it arose.
        return FSharpChoice<long,Utilities.ChoiceOverload<T>>.NewChoice2Of2(Utilities.ChoiceOverload<T>.NewEarlyFailure(Utilities.ChoiceMessage.NewExcept(new Tuple<Exception,string>(ex, "DownloadWithResumeHelperV1"))));
      }
    }
  }
  [global::System.Serializable]
  [CompilationMapping(SourceConstructFlags.Closure)]
  internal sealed class SecondRequestGuidParams : GeneratedSequenceBase<Tuple<string,string>> {
    [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
    public Guid requestGuid;
    [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
    public int pc;
    [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
    public Tuple<string,string> current;
    public SecondRequestGuidParams(Guid requestGuid, int pc, Tuple<string,string> current){
      this.requestGuid = requestGuid;
      this.pc = pc;
      this.current = current;
    }
    public override int GenerateNext(ref IEnumerable<Tuple<string,string>> next){
      switch(this.pc){
        case 1:
          this.pc = 2;
          this.current = null;
          return 0;
        case 2:
          this.current = null;
          return 0;
        default:
          this.pc = 1;
          object guid = requestGuid;
          this.current = new Tuple<string,string>("request_guid", guid != null ? guid.ToString() : "");
          return 1;
      }
    }
    public override void Close(){
      this.pc = 2;
    }
    public override bool CheckClose {
      get {
        switch(this.pc){
          case 0: case 2: return false;
          default: return false;
        }
      }
    }
    public override Tuple<string,string> LastGenerated {
      [DebuggerNonUserCode]
      get {
        return this.current;
      }
    }
    [DebuggerNonUserCode]
    public override IEnumerator<Tuple<string,string>> GetFreshEnumerator(){
      return new SecondRequestGuidParams(requestGuid, 0, null);
    }
  }
  [global::System.Serializable]
  internal sealed class GuidHandlerFunc : FSharpTypeFunc {
    public Utilities.ResumeDownloaderResources downloaderResources;
    [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
    public FSharpFunc<Utilities.AddonActionStrings,FSharpFunc<FSharpOption<string>,FSharpFunc<FSharpOption<FSharpMap<string,string>>,FSharpFunc<Utilities.LogLevel,Unit>>>> logAndTrack;
    [DebuggerNonUserCode]
    internal GuidHandlerFunc(Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings,FSharpFunc<FSharpOption<string>,FSharpFunc<FSharpOption<FSharpMap<string,string>>,FSharpFunc<Utilities.LogLevel,Unit>>>> logAndTrack){
      this.downloaderResources = downloaderResources;
      this.logAndTrack = logAndTrack;
    }
    [DebuggerNonUserCode]
    public override object Specialize<T>(){
      // As in ResponseHandlerFunc, the new handler gets a back-reference to this function as
      // typeFunc.
      return new GuidHandler<T>(downloaderResources, logAndTrack, this);
    }
  }
  [global::System.Serializable]
  internal sealed partial class GuidHandler<T> : FSharpFunc<Guid,FSharpChoice<Unit,Utilities.ChoiceOverload<T>>> {
    /// <summary>
    /// Downloader resources and the logAndTrack function come from the GuidHandlerFunc that built
    /// this handler, so every T it produces uses the same ones.
    /// </summary>
    public Utilities.ResumeDownloaderResources downloaderResources;
    [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
    public FSharpFunc<Utilities.AddonActionStrings,FSharpFunc<FSharpOption<string>,FSharpFunc<FSharpOption<FSharpMap<string,string>>,FSharpFunc<Utilities.LogLevel,Unit>>>> logAndTrack;
    [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
    public GuidHandlerFunc typeFunc;
    [DebuggerNonUserCode]
    internal GuidHandler(Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings,FSharpFunc<FSharpOption<string>,FSharpFunc<FSharpOption<FSharpMap<string,string>>,FSharpFunc<Utilities.LogLevel,Unit>>>> logAndTrack, GuidHandlerFunc typeFunc){
      this.downloaderResources = downloaderResources;
      this.logAndTrack = logAndTrack;
      this.typeFunc = typeFunc;
    }
  }
}
}
