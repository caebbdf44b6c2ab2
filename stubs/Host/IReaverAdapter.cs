// Stand-in for the host's reaver adapter interfaces (IReaverAdapter.V1..V4): only the members src/ calls.
// GetVersion is the host version getter whose name the code doesn't keep (BuildLocalDestinationPathV1..V4).
using System;
using System.Collections.Generic;
using Host.StandIn;
using Microsoft.FSharp.Core;

namespace IReaverAdapter.V1 {
  public interface IReaverAdapterV1 {
    FSharpOption<int> RunExecutableWithUserImpersonation(string executablePath);
    FSharpOption<Version> GetVersion();
  }

  public sealed class LocaleV1 : Record {
    public LocaleV1(string language) => this.language = language;
    public string language { get; }
    protected override object[] Fields => new object[] { language };
  }

  public sealed class DeviceV1 : Record {
    public DeviceV1(IEnumerable<DeviceV1> children, IEnumerable<DevicePropertyV1> properties) {
      this.children = children;
      this.properties = properties;
    }

    public IEnumerable<DeviceV1> children { get; }
    public IEnumerable<DevicePropertyV1> properties { get; }
    protected override object[] Fields => new object[] { children, properties };
  }

  public sealed class DevicePropertyV1 : Record {
    public DevicePropertyV1(string key, IEnumerable<string> values, IEnumerable<DevicePropertyV1> properties) {
      this.key = key;
      this.values = values;
      this.properties = properties;
    }

    public string key { get; }
    public IEnumerable<string> values { get; }
    public IEnumerable<DevicePropertyV1> properties { get; }
    protected override object[] Fields => new object[] { key, values, properties };
  }
}

namespace IReaverAdapter.V2 {
  public interface IReaverAdapterV2 {
    FSharpOption<Version> GetVersion();
  }
}

namespace IReaverAdapter.V3 {
  public interface IReaverAdapterV3 {
    V1.LocaleV1 GetLocale();
    FSharpOption<Version> GetVersion();
  }

  public sealed class DeviceV3 : Record {
    public DeviceV3(IEnumerable<DeviceV3> children, IEnumerable<DevicePropertyV3> properties) {
      this.children = children;
      this.properties = properties;
    }

    public IEnumerable<DeviceV3> children { get; }
    public IEnumerable<DevicePropertyV3> properties { get; }
    protected override object[] Fields => new object[] { children, properties };
  }

  public sealed class DevicePropertyV3 : Record {
    public DevicePropertyV3(string key, IEnumerable<DevicePropertyValueV3> values,
                            IEnumerable<DevicePropertyV3> properties) {
      this.key = key;
      this.values = values;
      this.properties = properties;
    }

    public string key { get; }
    public IEnumerable<DevicePropertyValueV3> values { get; }
    public IEnumerable<DevicePropertyV3> properties { get; }
    protected override object[] Fields => new object[] { key, values, properties };
  }

  public sealed class DevicePropertyValueV3 : Record {
    public DevicePropertyValueV3(string localizedString) => LocalizedString = localizedString;
    public string LocalizedString { get; }
    protected override object[] Fields => new object[] { LocalizedString };
  }
}

namespace IReaverAdapter.V4 {
  public interface IReaverAdapterV4 {
    FSharpOption<Version> GetVersion();
  }
}
