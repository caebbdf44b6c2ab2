/*
 * Defines startup state and a notification record for device resource conflict warnings. A static
 * class, when its type is first initialized, takes a reference to a shared parameter mailbox and
 * starts a state agent. The TestInterfaces module adds three setting-key constants, a date/time
 * format picker keyed by language code, and TriggerResources. TriggerResources is an immutable
 * record of display date, device name, title and message with structural equality, ordering and
 * hashing. Comparison and equality check the date first, then the three strings in declaration
 * order, using ordinal string semantics.
 */
namespace NotificationConflictStartup {
    using Device.Resource.Conflict;

    /// <summary>
    /// Both readonly fields are assigned only in the static constructor, so they are set before any
    /// static member of this class can be read.
    /// </summary>
    internal static class TestInterfacesStartup {
        /// <summary>
        /// Holds the same mailbox instance that UtilitiesV3.ParameterStateV3 returns, so messages
        /// posted through either reference reach one processor.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        internal static readonly Microsoft.FSharp.Control.FSharpMailboxProcessor<Addon.Common.UtilitiesV3.LoadParameterMsgsV3> parameterState;

        /// <summary>
        /// Holds the agent started by the static constructor, running
        /// NotificationBase.StateAgentBody over NotificationBase.AddonState.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        internal static readonly FSharpx.Control.AutoCancelAgent<NotificationBase.AddonState> addonAgent;

        /// <summary>
        /// Not set in the static constructor, so it keeps the int default of 0 until other code
        /// writes it.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        internal static int initTrigger;

        /// <summary>
        /// Runs once per application domain, on first access to a static member. The agent
        /// therefore starts as a side effect of the first read of either field, not at program
        /// start.
        /// </summary>
        static TestInterfacesStartup() {
            parameterState = Addon.Common.UtilitiesV3.ParameterStateV3;
            addonAgent = FSharpx.Control.AutoCancelAgent<NotificationBase.AddonState>.Start(new NotificationBase.StateAgentBody());
        }
    }
}

[Microsoft.FSharp.Core.CompilationMappingAttribute(Microsoft.FSharp.Core.SourceConstructFlags.Module)]
public static class TestInterfaces {
    /// <summary>
    /// C# const values are copied into calling assemblies at compile time, so changing a key string
    /// requires recompiling every caller to take effect.
    /// </summary>
    [Microsoft.FSharp.Core.LiteralAttribute()]
    [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
    public const string statusKey = "notification.Device.Resource.Conflict.Warning.status";

    [Microsoft.FSharp.Core.LiteralAttribute()]
    [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
    public const string displayDateKey = "notification.Device.Resource.Conflict.Warning.display.date";

    [Microsoft.FSharp.Core.LiteralAttribute()]
    [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
    public const string lastEventDate = "notification.Device.Resource.Conflict.Warning.last.event.date";

    /// <summary>
    /// Matches the lowercased code exactly, so region-qualified codes such as "en-us" or "de-at" do
    /// not match and fall through to "g". Only zh-cn and zh-tw carry a region. A null language
    /// throws at ToLowerInvariant. Example: "DE" becomes "de" and returns "d.M.yyyy HH:mm", a
    /// 24-hour pattern with no leading zeros on day or month.
    /// </summary>
    public static string getDateTimeFormat(string language) {
        string lang;
        lang = language.ToLowerInvariant();
        if (string.Equals(lang, "de")) {
            return "d.M.yyyy HH:mm";
        }
        if (string.Equals(lang, "en")) {
            // Uses a 12-hour clock, where "h" is the hour without a leading zero and "tt" is the
            // AM/PM designator of the formatting culture.
            return "M/d/yyyy h:mm tt";
        }
        if (string.Equals(lang, "es")) {
            return "d/M/yyyy H:mm";
        }
        if (string.Equals(lang, "ja")) {
            return "yyyy/MM/dd HH:mm";
        }
        if (string.Equals(lang, "nl")) {
            return "d-M-yyyy HH:mm";
        }
        // French, Italian and Portuguese share one day-first, 24-hour pattern.
        if (string.Equals(lang, "fr") || (string.Equals(lang, "it") || string.Equals(lang, "pt"))) {
            return "d/M/yyyy HH:mm";
        }
        if (string.Equals(lang, "zh-cn") || string.Equals(lang, "zh-tw")) {
            return "yyyy/M/d HH:mm";
        }
        // "g" is the .NET standard short date plus short time pattern, so its output depends on
        // the culture supplied when formatting, not on the language argument.
        return "g";
    }

    /// <summary>
    /// Reference type with read-only fields set only by the constructor. Two instances with equal
    /// fields are equal and hash alike even when they are different objects.
    /// </summary>
    [System.SerializableAttribute()]
    [Microsoft.FSharp.Core.CompilationMappingAttribute(Microsoft.FSharp.Core.SourceConstructFlags.RecordType)]
    public sealed class TriggerResources : System.IEquatable<TestInterfaces.TriggerResources>, System.Collections.IStructuralEquatable, System.IComparable<TestInterfaces.TriggerResources>, System.IComparable, System.Collections.IStructuralComparable {
        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        internal System.DateTime displayDate;
        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        internal string deviceName;
        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        internal string title;
        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        internal string message;
        [Microsoft.FSharp.Core.CompilationMappingAttribute(Microsoft.FSharp.Core.SourceConstructFlags.Field, 0)]
        public System.DateTime DisplayDate {
            get {
                return this.displayDate;
            }
        }
        [Microsoft.FSharp.Core.CompilationMappingAttribute(Microsoft.FSharp.Core.SourceConstructFlags.Field, 1)]
        public string DeviceName {
            get {
                return this.deviceName;
            }
        }
        [Microsoft.FSharp.Core.CompilationMappingAttribute(Microsoft.FSharp.Core.SourceConstructFlags.Field, 2)]
        public string Title {
            get {
                return this.title;
            }
        }
        [Microsoft.FSharp.Core.CompilationMappingAttribute(Microsoft.FSharp.Core.SourceConstructFlags.Field, 3)]
        public string Message {
            get {
                return this.message;
            }
        }
        /// <summary>
        /// Stores the arguments without validation, so any of the three strings may be null. The
        /// comparison and hashing methods handle null strings.
        /// </summary>
        public TriggerResources(System.DateTime displayDate, string deviceName, string title, string message) {
            this.displayDate = displayDate;
            this.deviceName = deviceName;
            this.title = title;
            this.message = message;
        }
        /// <summary>
        /// Uses F# "%+A" structured printing, which renders the record with its field names and
        /// values.
        /// </summary>
        public override string ToString() {
            return Microsoft.FSharp.Core.ExtraTopLevelOperators.PrintFormatToString<Microsoft.FSharp.Core.FSharpFunc<TestInterfaces.TriggerResources,string>>(new Microsoft.FSharp.Core.PrintfFormat<Microsoft.FSharp.Core.FSharpFunc<TestInterfaces.TriggerResources,string>, Microsoft.FSharp.Core.Unit, string, string, TestInterfaces.TriggerResources>("%+A")).Invoke(this);
        }
        /// <summary>
        /// Orders lexicographically by displayDate, then deviceName, then title, then message,
        /// returning the first nonzero result. Example: with equal dates, deviceName "A" against
        /// "B" gives a negative value and the titles are never examined. A null argument sorts
        /// below a non-null instance, which returns 1.
        /// </summary>
        public int CompareTo(TestInterfaces.TriggerResources obj) {
            int dateResult;
            if (this != null) {
                if (obj != null) {
                    dateResult = Microsoft.FSharp.Core.LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<System.DateTime>(Microsoft.FSharp.Core.LanguagePrimitives.GenericComparer, this.displayDate, obj.displayDate);
                    if (dateResult < 0) {
                        return dateResult;
                    }
                    if (dateResult > 0) {
                        return dateResult;
                    }
                    int nameResult;
                    // CompareOrdinal compares UTF-16 code units case-sensitively, so "Z" sorts
                    // before "a". A null string sorts before any non-null string.
                    nameResult = string.CompareOrdinal(this.deviceName, obj.deviceName);
                    if (nameResult < 0) {
                        return nameResult;
                    }
                    if (nameResult > 0) {
                        return nameResult;
                    }
                    int titleResult = string.CompareOrdinal(this.title, obj.title);
                    if (titleResult < 0) {
                        return titleResult;
                    }
                    if (titleResult > 0) {
                        return titleResult;
                    }
                    return string.CompareOrdinal(this.message, obj.message);
                }
                else {
                    return 1;
                }
            }
            else {
                if (obj != null) {
                    return (-1);
                }
                else {
                    return 0;
                }
            }
        }
        /// <summary>
        /// The cast throws InvalidCastException for an object of another type. A null argument
        /// casts to null and so yields 1.
        /// </summary>
        public int CompareTo(object obj) {
            return this.CompareTo((TestInterfaces.TriggerResources) obj);
        }
        /// <summary>
        /// The supplied comparer applies only to the date. The three strings are still compared
        /// ordinally, so a culture-aware comparer does not change string order.
        /// </summary>
        public int CompareTo(object obj, System.Collections.IComparer comp) {
            int dateResult;
            TestInterfaces.TriggerResources other;
            other = (TestInterfaces.TriggerResources) obj;
            if (this != null) {
                if (other != null) {
                    dateResult = Microsoft.FSharp.Core.LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<System.DateTime>(comp, this.displayDate, other.displayDate);
                    if (dateResult < 0) {
                        return dateResult;
                    }
                    if (dateResult > 0) {
                        return dateResult;
                    }
                    int nameResult;
                    nameResult = string.CompareOrdinal(this.deviceName, other.deviceName);
                    if (nameResult < 0) {
                        return nameResult;
                    }
                    if (nameResult > 0) {
                        return nameResult;
                    }
                    int titleResult;
                    titleResult = string.CompareOrdinal(this.title, other.title);
                    if (titleResult < 0) {
                        return titleResult;
                    }
                    if (titleResult > 0) {
                        return titleResult;
                    }
                    return string.CompareOrdinal(this.message, other.message);
                }
                else {
                    return 1;
                }
            }
            else {
                if (other != null) {
                    return (-1);
                }
                else {
                    return 0;
                }
            }
        }
        /// <summary>
        /// Combines field hashes in reverse declaration order: message, title, deviceName, then
        /// date. Each step adds the constant, the field hash and (hash &lt;&lt; 6) + (hash &gt;&gt;
        /// 2) of the running value. A null string contributes 0. Example: the first step starts
        /// from hash 0, so it gives the constant plus the message hash. Sums wrap on overflow in
        /// the default unchecked context.
        /// </summary>
        public int GetHashCode(System.Collections.IEqualityComparer comp) {
            if (this != null) {
                int next;
                int hash;
                hash = 0;
                next = (-1640531527) + ((((this.message != null) ? this.message.GetHashCode() : 0) + ((hash << 6) + (hash >> 2))));
                hash = next;
                next = (-1640531527) + ((((this.title != null) ? this.title.GetHashCode() : 0) + ((hash << 6) + (hash >> 2))));
                hash = next;
                next = (-1640531527) + ((((this.deviceName != null) ? this.deviceName.GetHashCode() : 0) + ((hash << 6) + (hash >> 2))));
                hash = next;
                next = (-1640531527) + ((Microsoft.FSharp.Core.LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<System.DateTime>(comp, this.displayDate) + ((hash << 6) + (hash >> 2))));
                return next;
            }
            else {
                return 0;
            }
        }
        /// <summary>
        /// Hashes with F#'s GenericEqualityComparer so that equal records, as judged by Equals,
        /// produce equal hash codes.
        /// </summary>
        public sealed override int GetHashCode() {
            return this.GetHashCode(Microsoft.FSharp.Core.LanguagePrimitives.GenericEqualityComparer);
        }
        /// <summary>
        /// Checks the date with the given comparer, then the strings with string.Equals, which is
        /// ordinal and case-sensitive. It stops at the first mismatch. An argument of another type
        /// or a null argument returns false.
        /// </summary>
        public bool Equals(object obj, System.Collections.IEqualityComparer comp) {
            if (this != null) {
                TestInterfaces.TriggerResources other;
                other = obj as TestInterfaces.TriggerResources;
                if (other != null) {
                    if (Microsoft.FSharp.Core.LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<System.DateTime>(comp, this.displayDate, other.displayDate)) {
                        if (string.Equals(this.deviceName, other.deviceName)) {
                            if (string.Equals(this.title, other.title)) {
                                return string.Equals(this.message, other.message);
                            }
                            else {
                                return false;
                            }
                        }
                        else {
                            return false;
                        }
                    }
                    else {
                        return false;
                    }
                }
                else {
                    return false;
                }
            }
            else {
                return obj == null;
            }
        }
        /// <summary>
        /// Compares the date with F# ER equality without a comparer. The string checks match the
        /// comparer overload, so both overloads agree for records with equal fields.
        /// </summary>
        public bool Equals(TestInterfaces.TriggerResources obj) {
            if (this != null) {
                if (obj != null) {
                    if (Microsoft.FSharp.Core.LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<System.DateTime>(this.displayDate, obj.displayDate)) {
                        if (string.Equals(this.deviceName, obj.deviceName)) {
                            if (string.Equals(this.title, obj.title)) {
                                return string.Equals(this.message, obj.message);
                            }
                            else {
                                return false;
                            }
                        }
                        else {
                            return false;
                        }
                    }
                    else {
                        return false;
                    }
                }
                else {
                    return false;
                }
            }
            else {
                return obj == null;
            }
        }
        /// <summary>
        /// Forwards to the typed overload only when the argument is a TriggerResources. A null
        /// argument or one of another type returns false.
        /// </summary>
        public sealed override bool Equals(object obj) {
            TestInterfaces.TriggerResources other;
            other = obj as TestInterfaces.TriggerResources;
            if (other != null) {
                return this.Equals(other);
            }
            else {
                return false;
            }
        }
    }
}
