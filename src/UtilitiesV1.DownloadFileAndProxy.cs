/*
 * Downloads an add-on installer and builds web proxies, using F# function objects that are
 * composed with the Option module and the either builder. DownloadInstallerBody creates the
 * destination directory, then binds the DownloadAllowedV1 check into DownloadWhenAllowed, which
 * runs the download synchronously with a three-day timeout and the caller's cancellation token. On
 * cancellation it fetches adapters from ParameterStateV1 by posting a reply message, then either
 * records a telemetry event or logs an error. The result is the destination path on success or a
 * DownloadComplete action message on failure. CreateProxy turns optional proxy settings into a
 * credentialed WebProxy, and ApplyProxy assigns one to a request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using AddOn.Interfaces;
using AddOn.Interfaces.V1;

namespace Addon.Common
{
  public static partial class UtilitiesV1
  {
    /// <summary>
    /// Closure that sends one telemetry event for the add-on; only the telemetry half of the
    /// adapter pair is used, and the logger is ignored.
    /// </summary>
    [Serializable]
    internal sealed class TrackActionEvent<T> : FSharpFunc<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>, Unit>
    {
      public T addon;
      public Utilities.AddonActionStrings action;
      public FSharpOption<string> details;
      public FSharpOption<FSharpMap<string, string>> metaData;

      internal TrackActionEvent(T addon, Utilities.AddonActionStrings action, FSharpOption<string> details, FSharpOption<FSharpMap<string, string>> metaData)
      {
        this.addon = addon;
        this.action = action;
        this.details = details;
        this.metaData = metaData;
      }

      public override Unit Invoke(Tuple<ITelemetryAdapterV1, ILoggerAdapterV1> tupledArg)
      {
        ITelemetryAdapterV1 telemetry = tupledArg.Item1;
        // Read through dynamic, so T must expose a string Id at run time or the binder throws when
        // the closure is invoked.
        string id = ((dynamic)addon).Id;
        string action2 = action.ToString();
        TelemetryEventArgsV1 telemetryEvent = new TelemetryEventArgsV1(id, action2, details.Value, null, null, null, metaData, " ");
        telemetry.TrackEvent(telemetryEvent);
        return null;
      }
    }

    /// <summary>
    /// Projects the loaded parameters onto the telemetry and logger pair that TrackActionEvent
    /// expects.
    /// </summary>
    [Serializable]
    internal sealed class SelectAdapters : FSharpFunc<LoadParametersV1, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>
    {
      internal SelectAdapters()
      {
      }

      public override Tuple<ITelemetryAdapterV1, ILoggerAdapterV1> Invoke(LoadParametersV1 p)
      {
        return new Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>(p.telemetryAdapter, p.loggerAdapter);
      }
    }

    /// <summary>
    /// Closure that writes msg as an error tagged with the add-on's Id and Version, both read
    /// dynamically, so Version must convert to int.
    /// </summary>
    [Serializable]
    internal sealed class LogErrorMessage<T> : FSharpFunc<ILoggerAdapterV1, Unit>
    {
      public T addon;
      public string msg;

      internal LogErrorMessage(T addon, string msg)
      {
        this.addon = addon;
        this.msg = msg;
      }

      public override Unit Invoke(ILoggerAdapterV1 logger)
      {
        string id = ((dynamic)addon).Id;
        int version = ((dynamic)addon).Version;
        logger.Error(id, version, msg);
        return null;
      }
    }

    [Serializable]
    internal sealed class SelectLogger : FSharpFunc<LoadParametersV1, ILoggerAdapterV1>
    {
      internal SelectLogger()
      {
      }

      public override ILoggerAdapterV1 Invoke(LoadParametersV1 p)
      {
        return p.loggerAdapter;
      }
    }

    /// <summary>
    /// Wraps the reply channel supplied by PostAndReply into a GetAdapters message, whose answer is
    /// an optional LoadParametersV1.
    /// </summary>
    [Serializable]
    internal sealed class RequestLoggerAdapters : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>>, LoadParameterMsgs>
    {
      internal RequestLoggerAdapters()
      {
      }

      public override LoadParameterMsgs Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>> rc)
      {
        return LoadParameterMsgs.NewGetAdapters(rc);
      }
    }

    /// <summary>
    /// Second step of the either chain: it runs only after the download has been allowed, and its
    /// result becomes the chain's result.
    /// </summary>
    [Serializable]
    internal sealed class DownloadWhenAllowed<T> : FSharpFunc<Unit, FSharpChoice<string, Utilities.ChoiceMessage>>
    {
      public T addon;
      public IDownloaderV1 downloader;
      public CancellationToken cancellationToken;
      public string destFullPath;
      public string installerUrl;
      public bool trackAction;

      internal DownloadWhenAllowed(T addon, IDownloaderV1 downloader, CancellationToken cancellationToken, string destFullPath, string installerUrl, bool trackAction)
      {
        this.addon = addon;
        this.downloader = downloader;
        this.cancellationToken = cancellationToken;
        this.destFullPath = destFullPath;
        this.installerUrl = installerUrl;
        this.trackAction = trackAction;
      }

      public override FSharpChoice<string, Utilities.ChoiceMessage> Invoke(Unit _arg1)
      {
        // Three days is 259,200,000 ms, which still fits in an int.
        int milliseconds = (int)TimeSpan.FromDays(3.0).TotalMilliseconds;
        // Progress reports from the downloader are discarded.
        FSharpFunc<DownloadProgressChangedEventArgs, Unit> progress = new IgnoreDownloadProgress();
        // Delay keeps the download from starting until RunSynchronously below starts it.
        FSharpAsync<bool> download = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<bool>(new DownloadInstaller<T>(addon, downloader, destFullPath, installerUrl, trackAction, progress));
        bool downloaded;
        try
        {
          // Only OperationCanceledException is caught here; an expired timeout raises
          // TimeoutException, which propagates to the caller.
          downloaded = FSharpAsync.RunSynchronously<bool>(download, FSharpOption<int>.Some(milliseconds), FSharpOption<CancellationToken>.Some(cancellationToken));
        }
        catch (OperationCanceledException)
        {
          if (trackAction)
          {
            // If ParameterStateV1 replies with None, Map yields None and Iterate does nothing, so
            // the cancellation goes unreported.
            OptionModule.Iterate<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>(
              new TrackActionEvent<T>(addon, Utilities.AddonActionStrings.DownloadComplete, FSharpOption<string>.Some("cancelled"), null),
              OptionModule.Map<LoadParametersV1, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>(
                new SelectAdapters(),
                ParameterStateV1.PostAndReply<FSharpOption<LoadParametersV1>>(new RequestAdapters(), null)));
          }
          else
          {
            // Produces text such as "DownloadComplete: cancelled" from the enum name.
            string message = string.Format("{0}: {1}", Utilities.AddonActionStrings.DownloadComplete.ToString(), "cancelled");
            OptionModule.Iterate<ILoggerAdapterV1>(
              new LogErrorMessage<T>(addon, message),
              OptionModule.Map<LoadParametersV1, ILoggerAdapterV1>(
                new SelectLogger(),
                ParameterStateV1.PostAndReply<FSharpOption<LoadParametersV1>>(new RequestLoggerAdapters(), null)));
          }
          // Cancellation is folded into the same failure path as a download that returned false.
          downloaded = false;
        }
        if (downloaded)
        {
          return Utilities.either.Return<string, Utilities.ChoiceMessage>(destFullPath);
        }
        else
        {
          // Both a false download result and a cancellation end here as Choice2Of2 carrying the
          // DownloadComplete action with details "failure_downloading" and no metadata.
          return Utilities.either.ReturnFrom<FSharpChoice<string, Utilities.ChoiceMessage>>(FSharpChoice<string, Utilities.ChoiceMessage>.NewChoice2Of2(Utilities.ChoiceMessage.NewAction(Tuple.Create<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(Utilities.AddonActionStrings.DownloadComplete, FSharpOption<string>.Some("failure_downloading"), null))));
        }
      }
    }

    /// <summary>
    /// Entry thunk for an installer download: it prepares the directory, then gates the download on
    /// the app-state allowance.
    /// </summary>
    [Serializable]
    internal sealed class DownloadInstallerBody<T> : FSharpFunc<Unit, FSharpChoice<string, Utilities.ChoiceMessage>>
    {
      public T addon;
      public IDownloaderV1 downloader;
      public IAppStateDataStoreAdapterV1 appstate;
      public CancellationToken cancellationToken;
      public string destDir;
      public string destFullPath;
      public string installerUrl;
      public bool trackAction;

      internal DownloadInstallerBody(T addon, IDownloaderV1 downloader, IAppStateDataStoreAdapterV1 appstate, CancellationToken cancellationToken, string destDir, string destFullPath, string installerUrl, bool trackAction)
      {
        this.addon = addon;
        this.downloader = downloader;
        this.appstate = appstate;
        this.cancellationToken = cancellationToken;
        this.destDir = destDir;
        this.destFullPath = destFullPath;
        this.installerUrl = installerUrl;
        this.trackAction = trackAction;
      }

      public override FSharpChoice<string, Utilities.ChoiceMessage> Invoke(Unit unitVar)
      {
        // Runs before the allowance check, so the directory exists even when the download is then
        // refused; an existing directory is left as is.
        Directory.CreateDirectory(destDir);
        // If DownloadAllowedV1 returns Choice2Of2, Bind short-circuits and DownloadWhenAllowed is
        // never invoked.
        return Utilities.either.Bind<Unit, Utilities.ChoiceMessage, string>(DownloadAllowedV1(appstate), new DownloadWhenAllowed<T>(addon, downloader, cancellationToken, destFullPath, installerUrl, trackAction));
      }
    }

    /// <summary>
    /// Always returns Some; input that is not a valid integer throws from ParseInt32 instead of
    /// producing None.
    /// </summary>
    [Serializable]
    internal sealed class ParseIntOption : FSharpFunc<string, FSharpOption<int>>
    {
      internal ParseIntOption()
      {
      }

      public override FSharpOption<int> Invoke(string str)
      {
        return FSharpOption<int>.Some(LanguagePrimitives.ParseInt32(str));
      }
    }

    /// <summary>
    /// Maps proxy settings to Some WebProxy, or to None when there is no address or no port.
    /// </summary>
    [Serializable]
    internal sealed class CreateProxy : FSharpFunc<Utilities.ProxySettings, FSharpOption<WebProxy>>
    {
      internal CreateProxy()
      {
      }

      public override FSharpOption<WebProxy> Invoke(Utilities.ProxySettings proxySettings)
      {
        FSharpOption<string> ipAddress = proxySettings.ProxyUrl;
        FSharpOption<int> port = proxySettings.ProxyPort;
        FSharpOption<string> username = proxySettings.ProxyUser;
        FSharpOption<string> password = proxySettings.ProxyPassword;
        // Both address and port are required; credentials alone never produce a proxy.
        if ((object)ipAddress == null || (object)port == null)
        {
          return null;
        }
        // Without a username, a password alone yields a credential with an empty user name, and no
        // password yields a proxy with no explicit credentials.
        if ((object)username == null)
        {
          if ((object)password != null)
          {
            WebProxy passwordProxy = new WebProxy(ipAddress.Value, port.Value);
            passwordProxy.UseDefaultCredentials = false;
            passwordProxy.Credentials = new NetworkCredential("", password.Value);
            return FSharpOption<WebProxy>.Some(passwordProxy);
          }
          return FSharpOption<WebProxy>.Some(new WebProxy(ipAddress.Value, port.Value));
        }
        // Username without password: the credential uses an empty password, for example ("bob",
        // "").
        if ((object)password == null)
        {
          WebProxy userProxy = new WebProxy(ipAddress.Value, port.Value);
          userProxy.UseDefaultCredentials = false;
          userProxy.Credentials = new NetworkCredential(username.Value, "");
          return FSharpOption<WebProxy>.Some(userProxy);
        }
        // Both parts present; default credentials are turned off so the explicit pair is the one
        // sent.
        WebProxy proxy = new WebProxy(ipAddress.Value, port.Value);
        proxy.UseDefaultCredentials = false;
        proxy.Credentials = new NetworkCredential(username.Value, password.Value);
        return FSharpOption<WebProxy>.Some(proxy);
      }
    }

    /// <summary>
    /// Closure that replaces the Proxy of the captured request with the given proxy.
    /// </summary>
    [Serializable]
    internal sealed class ApplyProxy : FSharpFunc<WebProxy, Unit>
    {
      public HttpWebRequest webRequest;

      internal ApplyProxy(HttpWebRequest webRequest)
      {
        this.webRequest = webRequest;
      }

      public override Unit Invoke(WebProxy proxy)
      {
        webRequest.Proxy = proxy;
        return null;
      }
    }

    [Serializable]
    internal sealed partial class FetchEtagThunk : FSharpFunc<Unit, FSharpChoice<string, Utilities.ChoiceMessage>>
    {
      /// <summary>
      /// State captured for the thunk: the target url and the app-state adapter, stored unchanged
      /// by the constructor.
      /// </summary>
      public string url;
      public IAppStateDataStoreAdapterV1 appstate;

      internal FetchEtagThunk(string url, IAppStateDataStoreAdapterV1 appstate)
      {
        this.url = url;
        this.appstate = appstate;
      }
    }
  }
}
