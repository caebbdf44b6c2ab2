/*
 * Supports a resumable download flow built on F# library types. It has a helper that deletes a
 * download directory and reports the outcome through a curried logging function, a three-case
 * union describing what kind of download request to make, and a thunk that sends an HTTP HEAD
 * request to read a resource's ETag. Results come back as FSharpChoice values: Choice1Of2 carries
 * success and Choice2Of2 carries a ChoiceMessage describing either a failed action or a caught
 * exception. REQUEST_TYPE compares, equates and hashes its cases by tag first (FULL 0, PARTIAL 1,
 * NO_REQUEST 2), then by PARTIAL's string and long payload.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq.Expressions;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using AddOn.Interfaces.V1;
using Addon.Common;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using static Addon.Common.Utilities;

namespace Addon.Common
{
    public static partial class UtilitiesV1
    {
        [Serializable]
        [CompilationMapping(SourceConstructFlags.ObjectType)]
        public partial class DefaultDownloadResumeHelper : IDownloadResumeHelper
        {
            /// <summary>
            /// Deletes dirPath and everything under it, reporting through logAndTrack. That
            /// function is curried: action, outcome text, optional property map, then log level;
            /// each Invoke applies one argument, and only the last one makes the call. A directory
            /// that does not exist counts as success and is not logged, so calling this twice on
            /// the same path is harmless.
            /// </summary>
            [CompilationArgumentCounts(new[] { 1, 1, 1 })]
            FSharpChoice<Unit, ChoiceMessage> IDownloadResumeHelper.TryDeleteDirectory(Guid guid, string dirPath, FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack)
            {
                try
                {
                    // Checking for the directory first keeps the call from going into the catch
                    // block with a not-found error when the directory is already gone.
                    if (Directory.Exists(dirPath))
                    {
                        // The true flag deletes recursively; without it a directory that still
                        // holds partial download files would throw.
                        Directory.Delete(dirPath, true);
                        // A successful delete is logged at Info, with the guid under the FileId
                        // key so the event can be linked to a specific file.
                        logAndTrack.Invoke(AddonActionStrings.FileDelete).Invoke(FSharpOption<string>.Some("success")).Invoke(FSharpOption<FSharpMap<string, string>>.Some(MapModule.OfSeq(new List<Tuple<string, string>> { Tuple.Create("FileId", guid.ToString()) }))).Invoke(LogLevel.Info);
                    }
                    else { /*Do Nothing*/ }

                    // The null passed here stands for F#'s unit value, so Choice1Of2 means "done"
                    // and carries no data.
                    return FSharpChoice<Unit, ChoiceMessage>.NewChoice1Of2(null);
                }
                catch (Exception e)
                {
                    // RuntimeWrappedException wraps thrown objects that do not derive from
                    // Exception; unwrapping it keeps the logged message and trace about the real
                    // error.
                    var ex = e is RuntimeWrappedException ? (Exception)((RuntimeWrappedException)e).WrappedException : e;
                    // The label in this tuple travels with the exception in ChoiceMessage.Except,
                    // so the caller can tell where the failure came from.
                    var failure = new Tuple<Exception, string>(ex, "ConditionalDownloadWithResumeHelperV1");
                    // The exception's message, stack trace and source go into the tracking
                    // properties under fixed keys, along with the same subgroup label as the
                    // failure tuple.
                    var data1 = MapModule.OfSeq(new List<Tuple<String, String>> { Tuple.Create("exceptionName", ex.Message), Tuple.Create("exceptionTrace", ex.StackTrace), Tuple.Create("exceptionSource", ex.Source), Tuple.Create("subGroup", "ConditionalDownloadWithResumeHelperV1"), });
                    // Failures are logged at Error with outcome "failure", mirroring the success
                    // log so both outcomes share the FileDelete action.
                    logAndTrack.Invoke(AddonActionStrings.FileDelete).Invoke(FSharpOption<string>.Some("failure")).Invoke(FSharpOption<FSharpMap<string, string>>.Some(data1)).Invoke(LogLevel.Error);
                    // Every exception becomes a Choice2Of2 value, so the caller never sees a
                    // thrown error from this method.
                    return FSharpChoice<Unit, ChoiceMessage>.NewChoice2Of2(ChoiceMessage.NewExcept(failure));
                }
            }
        }

        /// <summary>
        /// A closed set of three request kinds. FULL and NO_REQUEST have no data, and PARTIAL holds
        /// a string and a long. Callers create values only through FULL, NO_REQUEST and NewPARTIAL,
        /// because the base constructor is internal.
        /// </summary>
        [Serializable]
        [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
        [DebuggerDisplay("{__DebugDisplay(),nq}")]
        [CompilationMapping(SourceConstructFlags.SumType)]
        public abstract class REQUEST_TYPE : IEquatable<REQUEST_TYPE>, IStructuralEquatable, IComparable<REQUEST_TYPE>, IComparable, IStructuralComparable
        {
            /// <summary>
            /// One shared instance backs the FULL property, so every FULL value is the same object.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly static REQUEST_TYPE _unique_FULL = new _FULL();
            [DebuggerNonUserCode]
            internal REQUEST_TYPE()
            { }

            [DebuggerNonUserCode]
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public static REQUEST_TYPE FULL
            {
                [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
                get
                {
                    return REQUEST_TYPE._unique_FULL;
                }
            }
            /// <summary>
            /// Case tests check the runtime subclass, not object identity, so they hold for any
            /// instance of the case.
            /// </summary>
            [DebuggerNonUserCode]
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public bool IsFULL
            {
                [DebuggerNonUserCode]
                get
                {
                    return this is REQUEST_TYPE._FULL;
                }
            }
            /// <summary>
            /// Builds a new PARTIAL on every call, so two PARTIAL values with the same data are
            /// different objects but are still Equal.
            /// </summary>
            [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
            public static REQUEST_TYPE NewPARTIAL(string item1, long item2)
            {
                return new REQUEST_TYPE.PARTIAL(item1, item2);
            }
            [DebuggerNonUserCode]
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public bool IsPARTIAL
            {
                [DebuggerNonUserCode]
                get
                {
                    return this is REQUEST_TYPE.PARTIAL;
                }
            }
            /// <summary>
            /// One shared instance backs NO_REQUEST, in the same way as FULL.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly static REQUEST_TYPE _unique_NO_REQUEST = new _NO_REQUEST();
            [DebuggerNonUserCode]
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public static REQUEST_TYPE NO_REQUEST
            {
                [CompilationMapping(SourceConstructFlags.UnionCase, 2)]
                get
                {
                    return REQUEST_TYPE._unique_NO_REQUEST;
                }
            }
            [DebuggerNonUserCode]
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public bool IsNO_REQUEST
            {
                [DebuggerNonUserCode]
                get
                {
                    return this is REQUEST_TYPE._NO_REQUEST;
                }
            }
            /// <summary>
            /// Maps each case to its declared position. Comparison, equality and hashing all rely
            /// on this same numbering.
            /// </summary>
            [DebuggerNonUserCode]
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public int Tag
            {
                [DebuggerNonUserCode]
                get
                {
                    return this is _NO_REQUEST ? 2 : this is PARTIAL ? 1 : 0;
                }
            }
            [SpecialName]
            [DebuggerNonUserCode]
            internal object __DebugDisplay()
            {
                // Formats the value with F#'s structured %A printing, with output shortened for
                // the debugger window.
                return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<REQUEST_TYPE, string>>(new PrintfFormat<FSharpFunc<REQUEST_TYPE, string>, Unit, string, string, string>("%+0.8A")).Invoke(this);
            }
            public override string ToString()
            {
                // Uses %+A, so the debugger and ToString show the case name and any PARTIAL fields
                // in the same style.
                return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<REQUEST_TYPE, string>>(new PrintfFormat<FSharpFunc<REQUEST_TYPE, string>, Unit, string, string, REQUEST_TYPE>("%+A")).Invoke(this);
            }
            /// <summary>
            /// Orders values first by case tag, so FULL &lt; PARTIAL &lt; NO_REQUEST. For example,
            /// FULL against NO_REQUEST gives 0 - 2 = -2. A non-null value always sorts above null.
            /// </summary>
            public int CompareTo(REQUEST_TYPE obj)
            {
                if (this == null)
                {
                    return obj != null ? -1 : 0;
                }
                if (obj == null)
                {
                    return 1;
                }
                int num = (this is _NO_REQUEST ? 2 : this is PARTIAL ? 1 : 0) - (obj is _NO_REQUEST ? 2 : obj is PARTIAL ? 1 : 0);
                if (num != 0)
                {
                    return num;
                }
                // The tags are equal here, so if this is PARTIAL then obj is PARTIAL too and the
                // cast cannot fail. FULL and NO_REQUEST have no fields, so they fall through to 0.
                if (this is PARTIAL)
                {
                    PARTIAL self = (PARTIAL)this;
                    PARTIAL other = (PARTIAL)obj;
                    // Compares item1 by ordinal code points, not by culture. For example,
                    // PARTIAL("a",5) against PARTIAL("a",9) ties here and then returns -1 from the
                    // item2 step.
                    int result = string.CompareOrdinal(self.item1, other.item1);
                    if (result != 0)
                    {
                        return result;
                    }
                    return self.item2 < other.item2 ? -1 : self.item2 > other.item2 ? 1 : 0;
                }
                return 0;
            }
            /// <summary>
            /// Casting to REQUEST_TYPE throws InvalidCastException if obj is some other type.
            /// </summary>
            public int CompareTo(object obj)
            {
                return this.CompareTo((REQUEST_TYPE)obj);
            }
            /// <summary>
            /// Follows the same ordering as the typed CompareTo. The comparer argument is not used
            /// for either field.
            /// </summary>
            public int CompareTo(object obj, IComparer comp)
            {
                REQUEST_TYPE other = (REQUEST_TYPE)obj;
                if (this == null)
                {
                    return other != null ? -1 : 0;
                }
                if (other == null)
                {
                    return 1;
                }
                int num = (this is _NO_REQUEST ? 2 : this is PARTIAL ? 1 : 0) - (other is _NO_REQUEST ? 2 : other is PARTIAL ? 1 : 0);
                if (num != 0)
                {
                    return num;
                }
                if (this is PARTIAL)
                {
                    PARTIAL self = (PARTIAL)this;
                    PARTIAL otherPartial = (PARTIAL)other;
                    int result = string.CompareOrdinal(self.item1, otherPartial.item1);
                    if (result != 0)
                    {
                        return result;
                    }
                    return self.item2 < otherPartial.item2 ? -1 : self.item2 > otherPartial.item2 ? 1 : 0;
                }
                return 0;
            }
            /// <summary>
            /// Values that are Equal get the same hash: FULL gives 0, NO_REQUEST gives 2, and
            /// PARTIAL mixes both fields.
            /// </summary>
            public int GetHashCode(IEqualityComparer comp)
            {
                if (this == null)
                {
                    return 0;
                }
                PARTIAL item;
                if (this is PARTIAL)
                {
                    item = (PARTIAL)this;
                    int num = 1;
                    // Folds the 64-bit item2 to 32 bits by XOR of its low and high halves, then
                    // adds the shifted running value. At the start, num = 1 contributes (1 << 6) +
                    // (1 >> 2) = 64.
                    num = -1640531527 + (((int)item.item2 ^ (int)(item.item2 >> 32)) + ((num << 6) + (num >> 2)));
                    // A null item1 adds 0, so PARTIAL(null, n) can still be hashed.
                    num = -1640531527 + ((item.item1 == null ? 0 : item.item1.GetHashCode()) + ((num << 6) + (num >> 2)));
                    return num;
                }
                return this is _NO_REQUEST ? 2 : 0;
            }
            [DebuggerNonUserCode]
            public override sealed int GetHashCode()
            {
                return this.GetHashCode(LanguagePrimitives.GenericEqualityComparer);
            }
            /// <summary>
            /// Two values are equal only when both their tags match and, for PARTIAL, both item1
            /// (ordinal string equality) and item2 match. Any non-REQUEST_TYPE object is unequal.
            /// </summary>
            public bool Equals(object obj, IEqualityComparer comp)
            {
                if (this == null)
                {
                    return obj == null;
                }
                REQUEST_TYPE requestType = obj as REQUEST_TYPE;
                if (requestType != null)
                {
                    if ((this is _NO_REQUEST ? 2 : this is PARTIAL ? 1 : 0) == (requestType is _NO_REQUEST ? 2 : requestType is PARTIAL ? 1 : 0))
                    {
                        // The cast of requestType to PARTIAL is safe because the tags matched.
                        // FULL and NO_REQUEST instances are equal to any other instance of the
                        // same case.
                        return this is PARTIAL ? string.Equals(((PARTIAL)this).item1, ((PARTIAL)requestType).item1) && ((PARTIAL)this).item2 == ((PARTIAL)requestType).item2 : true;
                    }
                    return false;
                }
                return false;
            }
            /// <summary>
            /// Uses the same rules as Equals(object, IEqualityComparer), without the type test.
            /// </summary>
            public bool Equals(REQUEST_TYPE obj)
            {
                if (this == null)
                {
                    return obj == null;
                }
                if (obj != null)
                {
                    if ((this is _NO_REQUEST ? 2 : this is PARTIAL ? 1 : 0) == (obj is _NO_REQUEST ? 2 : obj is PARTIAL ? 1 : 0))
                    {
                        return this is PARTIAL ? string.Equals(((PARTIAL)this).item1, ((PARTIAL)obj).item1) && ((PARTIAL)this).item2 == ((PARTIAL)obj).item2 : true;
                    }
                    return false;
                }
                return false;
            }
            [DebuggerNonUserCode]
            public override sealed bool Equals(object obj)
            {
                // The override passes REQUEST_TYPE arguments to the typed Equals and returns false
                // for null or any other type.
                REQUEST_TYPE requestType = obj as REQUEST_TYPE;
                if (requestType != null)
                {
                    return this.Equals(requestType);
                }
                return false;
            }


            /// <summary>
            /// The data-carrying case. The fields are readonly, so a PARTIAL never changes after
            /// construction and its hash stays stable.
            /// </summary>
            [Serializable]
            [DebuggerTypeProxy(typeof(PartialDebugView))]
            [DebuggerDisplay("{__DebugDisplay(),nq}")]
            [SpecialName]
            public class PARTIAL : REQUEST_TYPE
            {
                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                internal readonly string item1;

                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                internal readonly long item2;
                [DebuggerNonUserCode]
                internal PARTIAL(string item1, long item2)
                {
                    this.item1 = item1;
                    this.item2 = item2;

                }
                /// <summary>
                /// Item1 and Item2 give read access to the payload. The debugger hides them because
                /// PartialDebugView shows them instead.
                /// </summary>
                [SpecialName]
                [CompilationMapping(SourceConstructFlags.Field, 1, 0)]
                [DebuggerNonUserCode]
                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                public string Item1
                {
                    [DebuggerNonUserCode]
                    get
                    {
                        return this.item1;
                    }
                }
                [SpecialName]
                [CompilationMapping(SourceConstructFlags.Field, 1, 1)]
                [DebuggerNonUserCode]
                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                public long Item2
                {
                    [DebuggerNonUserCode]
                    get
                    {
                        return this.item2;
                    }
                }
            }


            /// <summary>
            /// The singleton FULL instance is of this type. It is internal, so callers test for it
            /// with IsFULL or Tag.
            /// </summary>
            [DebuggerTypeProxy(typeof(FullDebugView))]
            [DebuggerDisplay("{__DebugDisplay(),nq}")]
            [SpecialName]
            [Serializable]
            internal class _FULL : REQUEST_TYPE
            {
                [DebuggerNonUserCode]
                internal _FULL()
                { }
            }

            /// <summary>
            /// The singleton NO_REQUEST instance is of this type. It is also internal and has no
            /// fields.
            /// </summary>
            [DebuggerTypeProxy(typeof(NoRequestDebugView))]
            [DebuggerDisplay("{__DebugDisplay(),nq}")]
            [SpecialName]
            [Serializable]
            internal class _NO_REQUEST : REQUEST_TYPE
            {
                [DebuggerNonUserCode]
                internal _NO_REQUEST()
                { }
            }

            [SpecialName]
            internal class FullDebugView
            {
                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                internal _FULL _obj;
                [DebuggerNonUserCode]
                public FullDebugView(_FULL obj)
                {
                    this._obj = obj;
                }
            }
            /// <summary>
            /// The debugger shows this object in place of a PARTIAL, listing Item1 and Item2 read
            /// from the wrapped instance's fields.
            /// </summary>
            [SpecialName]
            internal class PartialDebugView
            {
                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                internal PARTIAL _obj;
                [DebuggerNonUserCode]
                public PartialDebugView(PARTIAL obj)
                {
                    this._obj = obj;
                }
                [SpecialName]
                [CompilationMapping(SourceConstructFlags.Field, 1, 0)]
                [DebuggerNonUserCode]
                public string Item1
                {
                    [DebuggerNonUserCode]
                    get
                    {
                        return this._obj.item1;
                    }
                }
                [SpecialName]
                [CompilationMapping(SourceConstructFlags.Field, 1, 1)]
                [DebuggerNonUserCode]
                public long Item2
                {
                    [DebuggerNonUserCode]
                    get
                    {
                        return this._obj.item2;
                    }
                }
            }

            [SpecialName]
            internal class NoRequestDebugView
            {
                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                internal _NO_REQUEST _obj;
                [DebuggerNonUserCode]
                public NoRequestDebugView(_NO_REQUEST obj)
                {
                    this._obj = obj;
                }
            }

        }

        internal sealed partial class FetchEtagThunk : FSharpFunc<Unit, FSharpChoice<string, ChoiceMessage>>
        {
            /// <summary>
            /// Sends a HEAD request to url and returns its ETag header. Every failure becomes
            /// Choice2Of2: Action(FailureRetrieveEtag) when the header is missing or empty, and
            /// Except tagged "EtagRequest" when something throws.
            /// </summary>
            public override FSharpChoice<string, ChoiceMessage> Invoke(Unit unit)
            {
                try
                {
                    HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                    // Applies a proxy only when CreateWebProxyV1 returns Some for appstate. With
                    // None the request goes out with the default proxy settings.
                    OptionModule.Iterate<WebProxy>(new ApplyProxy(httpWebRequest), CreateWebProxyV1(appstate));
                    httpWebRequest.UserAgent = "MelvaTo Addon";
                    // HEAD returns only the headers, so the ETag is read without downloading the
                    // body.
                    httpWebRequest.Method = "HEAD";
                    // GetResponse throws a WebException on error status codes and network
                    // failures; the catch block below turns those into Except.
                    var response = httpWebRequest.GetResponse();
                    var etag = response.Headers["ETag"];
                    // The header value has already been copied into etag, so the response is
                    // closed before branching, which frees the connection on every path.
                    response.Close();
                    // An empty ETag is handled like a missing one: both return the same
                    // FailureRetrieveEtag action, with url attached for logging.
                    if (string.Equals(etag, ""))
                    {
                        return FSharpChoice<string, ChoiceMessage>.NewChoice2Of2(ChoiceMessage.NewAction(Tuple.Create(AddonActionStrings.FailureRetrieveEtag, FSharpOption<string>.Some(url), FSharpOption<FSharpMap<string, string>>.None)));
                    }
                    else if (etag != null)
                        return FSharpChoice<string, ChoiceMessage>.NewChoice1Of2(etag);
                    else
                        return FSharpChoice<string, ChoiceMessage>.NewChoice2Of2(ChoiceMessage.NewAction(Tuple.Create(AddonActionStrings.FailureRetrieveEtag, FSharpOption<string>.Some(url), FSharpOption<FSharpMap<string, string>>.None)));
                }
                catch(Exception e)
                {
                    // Unwraps non-Exception throws the same way TryDeleteDirectory does, so the
                    // returned Except always holds a real Exception.
                    Exception ex = e is RuntimeWrappedException ? (Exception)((RuntimeWrappedException)e).WrappedException : e;
                    return FSharpChoice<string, ChoiceMessage>.NewChoice2Of2(ChoiceMessage.NewExcept(Tuple.Create(ex, "EtagRequest")));
                }
            }
        }

    }
}
