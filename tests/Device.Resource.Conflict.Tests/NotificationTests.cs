using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Addon.Interfaces.V3;
using AddOn.Interfaces.V1;
using Host.StandIn;
using IEventDataStoreAdapter.V2;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

namespace Device.Resource.Conflict.Tests {
  /// <summary>The notice as the host uses it: Load, the properties, HandleCallbackAsync.</summary>
  [Collection("V3 mailbox")]
  public class NotificationTests : IDisposable {
    private readonly TempFolder temp = new TempFolder();
    private readonly StringWriter output = new StringWriter();
    /// <summary>
    /// A new notice per test, since xUnit constructs the class once for each test.
    /// </summary>
    private readonly IToolboxCustomNotificationV3 notice = new DeviceResourceConflict.l();

    public void Dispose() => temp.Dispose();

    /// <summary>
    /// The JSON is built by interpolation without escaping, so titles and messages must not contain
    /// quotes or backslashes. The "O" format writes a round-trip timestamp, and every event names
    /// the device PC-1.
    /// </summary>
    private string Events(params (string key, DateTime time, string title, string message)[] events) {
      var path = temp.File("events.json");
      File.WriteAllText(path, "[" + string.Join(",", events.Select(e =>
        $"{{\"key\":\"{e.key}\",\"timeStamp\":\"{e.time:O}\",\"title\":\"{e.title}\",\"message\":\"{e.message}\",\"deviceName\":\"PC-1\"}}")) + "]");
      return path;
    }

    /// <summary>
    /// appState false and a null eventsPath each give None. Every store opens the same
    /// appstate.json, so later Loads in one test see statuses saved by earlier callbacks.
    /// </summary>
    private LoadParametersV3 Parameters(string eventsPath, string language = "en", bool appState = true) =>
      new LoadParametersV3(new TextWriterLogger(output), new TextWriterTelemetry(output),
                           appState ? FSharpOption<IAppStateDataStoreAdapterV1>.Some(new JsonFileAppStateStore(temp.File("appstate.json"))) : null,
                           eventsPath == null ? null : FSharpOption<IEventDataStoreAdapterV2>.Some(new JsonFileEventStore(eventsPath)),
                           new ReaverAdapter(language, null));

    private void Callback(string notificationEvent) =>
      FSharpAsync.RunSynchronously(notice.HandleCallbackAsync(notificationEvent, Array.Empty<Tuple<string, string>>()), null, null);

    /// <summary>
    /// One day old, inside the window that a 40-day-old event falls outside. It is static, so it is
    /// computed once for the class.
    /// </summary>
    private static readonly DateTime Recent = DateTime.UtcNow.AddDays(-1);

    [Fact]
    public void LoadShowsARecentResourceConflict() {
      // A key with other letter case and a trailing space still matches.
      var events = Events(("ResourceConflict ", Recent, "Conflict on <COM3>", "Two devices & one IRQ"));
      Assert.Equal(Tuple.Create(true, "Two devices & one IRQ"), notice.Load(Parameters(events)));
      Assert.Equal(ToolboxNotificationStatusV3.Unread, notice.Status);
      Assert.Equal("Conflict on <COM3>", notice.Title);
      Assert.Equal("Conflict on <COM3>", notice.ToastTitle);
      Assert.Equal("Two devices & one IRQ", notice.ShortDescription);
      Assert.Equal("Two devices & one IRQ", notice.ToastDescription);
      // DisplayDate is near the time of Load, not the day-old event time.
      Assert.True((DateTime.UtcNow - notice.DisplayDate.ToUniversalTime()).Duration() < TimeSpan.FromMinutes(1));
      Assert.Equal(("Device.Resource.Conflict.Warning", 1, 215), (notice.Id, notice.Version, notice.Rank));
      Assert.Equal(ToolboxNotificationLevelV3.CustomAlert, notice.Level);
      Assert.Equal(ToolboxNotificationCategoryV3.Notification, notice.Category);
    }

    [Fact]
    public void LoadGivesTheReasonWhenNothingIsShown() {
      Assert.Equal(Tuple.Create(false, "warning_not_found"),
                   notice.Load(Parameters(Events(("otherevent", Recent, "t", "m"), ("resourceconflict", DateTime.UtcNow.AddDays(-40), "t", "m")))));
      // A title of only whitespace counts as missing, and so does an empty message.
      Assert.Equal(Tuple.Create(false, "title_missing"), notice.Load(Parameters(Events(("resourceconflict", Recent, " ", "m")))));
      Assert.Equal(Tuple.Create(false, "message_missing"), notice.Load(Parameters(Events(("resourceconflict", Recent, "t", "")))));
      Assert.Equal(Tuple.Create(false, "event_datastore_missing"), notice.Load(Parameters(null)));
      Assert.Equal(Tuple.Create(false, "appstate_missing"), notice.Load(Parameters(Events(("resourceconflict", Recent, "t", "m")), appState: false)));
      // An events file that cannot be read makes Load throw rather than return false.
      Assert.Throws<NotificationBase.NotificationException>(() => notice.Load(Parameters(temp.File("missing.json"))));
    }

    [Fact]
    public void HtmlIsFilledFromTheResourcesAndTranslations() {
      notice.Load(Parameters(Events(("resourceconflict", Recent, "Conflict on <COM3>", "Two devices & one IRQ"))));
      var html = notice.HTML;
      Assert.Contains("dir=\"ltr\"", html);
      // Title and message are HTML-escaped: < becomes &lt; and & becomes &amp;.
      Assert.Contains("Conflict on &lt;COM3&gt;", html);
      Assert.Contains("Two devices &amp; one IRQ", html);
      // The date appears in local time in the "M/d/yyyy h:mm tt" pattern.
      Assert.Contains(notice.DisplayDate.ToLocalTime().ToString("M/d/yyyy h:mm tt"), html);
      Assert.Contains(">Dismiss</button>", html);
      Assert.Contains(">Device Manager</button>", html);
      Assert.Contains("id: \"Device.Resource.Conflict.Warning\", version: 1", html);
      Assert.Contains("<svg class=\"status_icon\"", html);
      // Checks that no template placeholder is left unfilled.
      Assert.DoesNotContain("{{", html);

      // Arabic turns the page direction to rtl, while the button text checked is still "Dismiss".
      notice.Load(Parameters(Events(("resourceconflict", Recent, "t", "m")), "ar"));
      Assert.Contains("dir=\"rtl\"", notice.HTML);
      Assert.Contains(">Dismiss</button>", notice.HTML);
    }

    [Fact]
    public void StatusFollowsTheAppState() {
      var parameters = Parameters(Events(("resourceconflict", Recent, "t", "m")));
      notice.Load(parameters);
      var appState = parameters.appStateDataStoreAdapter.Value;
      Assert.Equal(ToolboxNotificationStatusV3.Unread, notice.Status);
      // Status is read from the app-state entry on each access, so changing the entry changes it
      // without another Load; "archived" reads as Opened.
      foreach (var (value, status) in new[] { ("unread", ToolboxNotificationStatusV3.Unread), ("read", ToolboxNotificationStatusV3.Read),
                                              ("dismissed", ToolboxNotificationStatusV3.Dismissed), ("archived", ToolboxNotificationStatusV3.Opened) }) {
        appState.AddEntry("notification.Device.Resource.Conflict.Warning.status", value);
        Assert.Equal(status, notice.Status);
      }
    }

    [Fact]
    public void ButtonsSetTheStatusAndDismissLastsUntilANewerEvent() {
      // A culture whose time separator is '.': the stored dates must still read back.
      var culture = CultureInfo.CurrentCulture;
      CultureInfo.CurrentCulture = new CultureInfo("da-DK");
      try {
        DismissThenOtherButtons();
      } finally {
        // The culture is restored even when an assertion fails, so later tests do not run under
        // da-DK.
        CultureInfo.CurrentCulture = culture;
      }
    }

    private void DismissThenOtherButtons() {
      // Today's date from Recent at a fixed time with 700 ms, reused both when dismissing and when
      // reloading the same event.
      var alertTime = new DateTime(Recent.Year, Recent.Month, Recent.Day, 10, 15, 30, 700, DateTimeKind.Utc);
      var events = Events(("resourceconflict", alertTime, "t", "m"));
      notice.Load(Parameters(events));
      // Dismiss stores "dismissed", logs it, and sends a click and an action to telemetry.
      Callback("dismiss");
      Assert.Equal(ToolboxNotificationStatusV3.Dismissed, notice.Status);
      var log = output.ToString();
      Assert.Contains("log info Device.Resource.Conflict.Warning 1: set_appstate_value: dismissed", log);
      Assert.Contains("telemetry click button_dismiss /notifications/details Some(Device.Resource.Conflict.Warning) Some(1) navigate", log);
      Assert.Contains("telemetry action Device.Resource.Conflict.Warning 1 set_appstate_value Some(dismissed)", log);

      // Reloading the same event still shows the notice, but the dismissal is kept because the
      // event is not newer.
      Assert.True(notice.Load(Parameters(events)).Item1);
      Assert.Equal(ToolboxNotificationStatusV3.Dismissed, notice.Status);

      Callback("read");
      Assert.Equal(ToolboxNotificationStatusV3.Read, notice.Status);
      Callback("archive");
      Assert.Equal(ToolboxNotificationStatusV3.Opened, notice.Status);
      // The output length is noted so that only what device_manager writes is compared.
      var before = output.ToString().Length;
      Callback("device_manager");
      Assert.Equal(ToolboxNotificationStatusV3.Opened, notice.Status);
      // The Device Manager button leaves the status as it was and writes exactly one telemetry
      // line, which names devmgmt.msc.
      Assert.Equal("telemetry click link_device_manager /notifications/details Some(Device.Resource.Conflict.Warning) Some(1) launch_exe Some(devmgmt.msc)",
                   output.ToString().Substring(before).Trim());

      // An event five seconds newer clears the dismissal and becomes the one shown.
      notice.Load(Parameters(Events(("resourceconflict", alertTime, "t", "m"), ("resourceconflict", alertTime.AddSeconds(5), "t2", "m2"))));
      Assert.Equal(ToolboxNotificationStatusV3.Unread, notice.Status);
      Assert.Equal("t2", notice.Title);
    }
  }
}
