/*
 * Provides fixtures for the tests: a loopback HTTP server, an assembly that serves given texts as
 * manifest resources, helpers that unwrap or describe F# choice results, a gzip compressor and a
 * temporary folder. Each file on the server is set per path, with an optional ETag and an optional
 * forced status code. The constructor starts a background loop, so files added with Serve later
 * are answered from then on. Every incoming request is logged in order to Requests, which lets
 * tests check which methods and ranges reached the server.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Addon.Common;
using Microsoft.FSharp.Core;

namespace Device.Resource.Conflict.Tests {
  /// <summary>A file served by LocalHttpServer: its bytes and ETag; Status, when set, answers every request.</summary>
  public sealed class ServedFile {
    /// <summary>
    /// Defaults to empty, so a file registered without a body answers with zero bytes.
    /// </summary>
    public byte[] Body = Array.Empty<byte>();
    public string ETag;
    /// <summary>
    /// A forced status is sent as it is and any Range header is ignored, so the full body follows
    /// it.
    /// </summary>
    public int? Status;
  }

  /// <summary>
  /// An HttpListener on 127.0.0.1 with a free port, serving files by path: HEAD gives the headers,
  /// a Range "bytes=N-" gives 206 with the rest, or 416 when N is past the end; an If-Range other
  /// than the file's ETag drops the Range, so the whole file comes back with 200.
  /// </summary>
  public sealed class LocalHttpServer : IDisposable {
    private readonly HttpListener listener = new HttpListener();
    public readonly ConcurrentDictionary<string, ServedFile> Files = new ConcurrentDictionary<string, ServedFile>();
    /// <summary>
    /// Each entry is "METHOD /path", plus a space and the Range header when one was sent, for
    /// example "GET /file.bin bytes=4-".
    /// </summary>
    public readonly ConcurrentQueue<string> Requests = new ConcurrentQueue<string>();
    public readonly string BaseUrl;

    public LocalHttpServer() {
      // Port 0 asks the system for a free port; the probe is stopped at once so the HttpListener
      // can bind that same port.
      var probe = new TcpListener(IPAddress.Loopback, 0);
      probe.Start();
      var port = ((IPEndPoint)probe.LocalEndpoint).Port;
      probe.Stop();
      BaseUrl = $"http://127.0.0.1:{port}/";
      listener.Prefixes.Add(BaseUrl);
      listener.Start();
      // The loop is not awaited and runs on the thread pool until the listener is closed.
      Task.Run(Serve);
    }

    /// <summary>
    /// Registers or replaces the file at a path given without a leading slash and returns its full
    /// URL, for example BaseUrl + "a.xml".
    /// </summary>
    public string Serve(string path, byte[] body, string etag = null, int? status = null) {
      Files[path] = new ServedFile { Body = body, ETag = etag, Status = status };
      return BaseUrl + path;
    }

    private async Task Serve() {
      while (listener.IsListening) {
        HttpListenerContext context;
        try {
          // GetContextAsync throws once Dispose closes the listener, and that ends the loop.
          context = await listener.GetContextAsync();
        } catch (Exception) {
          return;
        }

        var request = context.Request;
        var response = context.Response;
        var range = request.Headers["Range"];
        var ifRange = request.Headers["If-Range"];
        Requests.Enqueue($"{request.HttpMethod} {request.Url.AbsolutePath}{(range == null ? "" : " " + range)}");
        // Stored paths carry no leading slash, so "/a.xml" is looked up as "a.xml"; an unknown
        // path gets 404 with no body.
        if (!Files.TryGetValue(request.Url.AbsolutePath.TrimStart('/'), out var file)) {
          response.StatusCode = 404;
          response.Close();
          continue;
        }

        if (file.ETag != null) response.Headers["ETag"] = file.ETag;
        var body = file.Body;
        response.StatusCode = file.Status ?? 200;
        // A range is honoured only with no forced status, and only when If-Range is absent or
        // equals the stored ETag; otherwise the whole body is sent with the status already set.
        if (file.Status == null && range != null && range.StartsWith("bytes=") && (ifRange == null || ifRange == file.ETag)) {
          // Only the start of "bytes=N-" is read, and an end after the dash is ignored; "bytes=4-"
          // on a 10-byte body gives 206, Content-Range "bytes 4-9/10" and six bytes.
          var start = long.Parse(range.Substring(6).Split('-')[0]);
          // A start equal to the length, such as "bytes=10-" on 10 bytes, already counts as past
          // the end.
          if (start >= body.Length) {
            response.StatusCode = 416;
            body = Array.Empty<byte>();
          } else {
            response.StatusCode = 206;
            response.Headers["Content-Range"] = $"bytes {start}-{file.Body.Length - 1}/{file.Body.Length}";
            body = body.Skip((int)start).ToArray();
          }
        }

        // The length is set for HEAD too, so HEAD reports the size that a GET with the same
        // headers would send.
        response.ContentLength64 = body.Length;
        if (request.HttpMethod != "HEAD") {
          try {
            // Write errors, such as a client that has already gone, are ignored so the loop keeps
            // serving.
            response.OutputStream.Write(body, 0, body.Length);
          } catch (Exception) {
          }
        }

        response.Close();
      }
    }

    public void Dispose() => listener.Close();
  }

  /// <summary>An assembly whose manifest resources are the given texts, for the translation lookups.</summary>
  public sealed class InMemoryAssembly : Assembly {
    private readonly Dictionary<string, string> resources;

    public InMemoryAssembly(Dictionary<string, string> resources) => this.resources = resources;

    public override string[] GetManifestResourceNames() => resources.Keys.ToArray();

    /// <summary>
    /// Unknown names give null; each call returns a new stream over the UTF-8 bytes of the text.
    /// </summary>
    public override Stream GetManifestResourceStream(string name) =>
      resources.TryGetValue(name, out var text) ? new MemoryStream(Encoding.UTF8.GetBytes(text)) : null;
  }

  public static class Choices {
    /// <summary>
    /// Asserts the first case and returns its value; if the choice holds a failure, the assertion
    /// message is that failure's description.
    /// </summary>
    public static T Success<T>(FSharpChoice<T, Utilities.ChoiceMessage> choice) {
      // Describe(Failure(...)) is built only for the second case, because Failure asserts that
      // case before unwrapping.
      Assert.True(choice.IsChoice1Of2, choice.IsChoice2Of2 ? Describe(Failure(choice)) : "");
      return ((FSharpChoice<T, Utilities.ChoiceMessage>.Choice1Of2)choice).Item;
    }

    public static Utilities.ChoiceMessage Failure<T>(FSharpChoice<T, Utilities.ChoiceMessage> choice) {
      Assert.True(choice.IsChoice2Of2);
      return ((FSharpChoice<T, Utilities.ChoiceMessage>.Choice2Of2)choice).Item;
    }

    /// <summary>"except: kind", "action: snake_case[: detail]" or "donottrigger: reason[: detail]".</summary>
    public static string Describe(Utilities.ChoiceMessage message) {
      switch (message) {
        case Utilities.ChoiceMessage.Except except:
          // For Except only the tuple's second item appears in the text.
          return "except: " + except.Item.Item2;
        case Utilities.ChoiceMessage.Action action:
          return "action: " + Utilities.toString(action.Item.Item1) + Detail(action.Item.Item2);
        default:
          // Any message that is neither Except nor Action is cast to DoNotTrigger.
          var doNotTrigger = (Utilities.ChoiceMessage.DoNotTrigger)message;
          return "donottrigger: " + doNotTrigger.Item.Item1 + Detail(doNotTrigger.Item.Item2);
      }
    }

    public static string FailureText<T>(FSharpChoice<T, Utilities.ChoiceMessage> choice) => Describe(Failure(choice));

    /// <summary>
    /// An F# None option arrives here as null, which gives no suffix.
    /// </summary>
    private static string Detail(FSharpOption<string> detail) => detail == null ? "" : ": " + detail.Value;
  }

  public static class Gzip {
    public static byte[] Compress(string text) {
      var output = new MemoryStream();
      // The GZipStream must be disposed before ToArray, so that the compressed tail is flushed
      // into output.
      using (var gzip = new GZipStream(output, CompressionMode.Compress)) {
        var bytes = Encoding.UTF8.GetBytes(text);
        gzip.Write(bytes, 0, bytes.Length);
      }

      return output.ToArray();
    }
  }

  /// <summary>A fresh folder under the temp folder, deleted on Dispose.</summary>
  public sealed class TempFolder : IDisposable {
    /// <summary>
    /// A new GUID in "N" form gives each instance its own folder, even when tests run at the same
    /// time.
    /// </summary>
    public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "drc-" + Guid.NewGuid().ToString("N"));

    public TempFolder() => Directory.CreateDirectory(Path);

    public string File(string name) => System.IO.Path.Combine(Path, name);

    public void Dispose() {
      try {
        // Delete errors, such as a file that is still open, are ignored.
        Directory.Delete(Path, true);
      } catch (Exception) {
      }
    }
  }
}
