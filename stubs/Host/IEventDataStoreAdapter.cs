// Stand-in for the host's event store interface (IEventDataStoreAdapter.V2): only the members src/ calls.
using System;
using System.Collections.Generic;

namespace IEventDataStoreAdapter.V2 {
  public interface IEventDataStoreAdapterV2 {
    IEnumerable<SystemEventV2> GetSystemEvents(DateTime since);
  }

  public sealed class SystemEventV2 {
    public SystemEventV2(AlertV2 alert) => Alert = alert;
    public AlertV2 Alert { get; }
  }

  public sealed class AlertV2 {
    public AlertV2(string key, DateTime timeStamp, string title, string message, string deviceName) {
      Key = key;
      TimeStamp = timeStamp;
      Title = title;
      Message = message;
      DeviceName = deviceName;
    }

    public string Key { get; }
    public DateTime TimeStamp { get; }
    public string Title { get; }
    public string Message { get; }
    public string DeviceName { get; }
  }
}
