// Stand-in for the host: the structural equality that the host's F# records have.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Host.StandIn {
  /// <summary>Structural equality over the fields a record lists, as F# records have it, with a hash that is the same in every run.</summary>
  public abstract class Record : IStructuralEquatable {
    protected abstract object[] Fields { get; }

    public bool Equals(object other, IEqualityComparer comparer) =>
      other != null && other.GetType() == GetType() &&
      Fields.Zip(((Record)other).Fields, (a, b) => FieldEquals(a, b, comparer)).All(x => x);

    public int GetHashCode(IEqualityComparer comparer) =>
      Fields.Aggregate(17, (hash, field) => hash * 31 + FieldHash(field, comparer));

    public override bool Equals(object other) => Equals(other, EqualityComparer<object>.Default);

    public override int GetHashCode() => GetHashCode(EqualityComparer<object>.Default);

    private static bool FieldEquals(object a, object b, IEqualityComparer comparer) {
      if (a is string || b is string || !(a is IEnumerable) || !(b is IEnumerable))
        return a == null ? b == null : comparer.Equals(a, b);
      return ((IEnumerable)a).Cast<object>().SequenceEqual(((IEnumerable)b).Cast<object>());
    }

    private static int FieldHash(object field, IEqualityComparer comparer) {
      if (field == null) return 0;
      // Strings hash over their characters, the same in every process, as the host's records do.
      if (field is string text) return text.Aggregate(0, (hash, c) => hash * 31 + c);
      if (!(field is IEnumerable sequence)) return comparer.GetHashCode(field);
      return sequence.Cast<object>().Aggregate(19, (hash, item) => hash * 31 + FieldHash(item, comparer));
    }
  }
}
