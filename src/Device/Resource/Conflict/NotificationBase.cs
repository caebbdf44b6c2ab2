/*
 * Runs custom toolbox notices whose display data sits in a shared agent. Load posts its parameters
 * to the parameterState mailbox, then runs the subclass's checkTriggering and buildHtml. On
 * success, StoreHtml posts a SetState record to the addonState agent and Load returns (true,
 * message). The interface getters later send GetState and fall back to empty text, the current UTC
 * time or Unread while nothing is stored. HandleCallbackAsync fetches the stored parameters, runs
 * handleAction and routes failures through LogChoiceMessage to the host logger and telemetry, with
 * small FSharpFunc classes as the closures these steps pass around.
 */
using Addon.Interfaces.V3;
using AddOn.Interfaces.V1;
using FSharpx;
using FSharpx.Control;
using IReaverAdapter.V1;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Device.Resource.Conflict
{
    public static partial class NotificationBase
    {
        /// <summary>
        /// Static, so every CustomAlert instance and every callback share this one mailbox. Load
        /// posts a Load message to it. Status and HandleCallbackAsync send GetAdapters requests and
        /// treat a None reply as "no parameters yet". CustomAlert's Dispose disposes this same
        /// object.
        /// </summary>
        public static Microsoft.FSharp.Control.FSharpMailboxProcessor<Addon.Common.UtilitiesV3.LoadParameterMsgsV3> parameterState
        {
            get
            {
                // The getter itself creates nothing; it hands back what
                // NotificationConflictStartup.TestInterfacesStartup holds, so posts from different
                // callers land in one queue.
                return NotificationConflictStartup.TestInterfacesStartup.parameterState;
            }
        }
        /// <summary>
        /// Orders two records by Title, ShortDescription, ToastDescription and ToastTitle using
        /// ordinal string comparison, then by DisplayDate; the first field that differs decides.
        /// Html is not looked at here because CompareTo compares it before calling this. The unit
        /// argument carries nothing. Only the sign of the result counts: CompareOrdinal may return
        /// any negative or positive value, and it is passed through unchanged.
        /// </summary>
        internal static int CompareRecords(NotificationBase.AddonStateRecord record, NotificationBase.AddonStateRecord obj, Microsoft.FSharp.Core.Unit unitVar)
        {
            // Ordinal comparison works on UTF-16 code units, so culture settings have no effect
            // and "Z" (0x5A) sorts before "a" (0x61). A null string sorts before any non-null one,
            // and two nulls compare as 0.
            int titleOrder = System.String.CompareOrdinal(record.Title, obj.Title);
            // A non-zero result ends the comparison at once; only equal titles fall through to the
            // next field, and the same pattern repeats for each field below.
            if (titleOrder < 0)
            {
                return titleOrder;
            }
            else
            {
                if (titleOrder > 0)
                {
                    return titleOrder;
                }
            }
            // Example: titles both "Alert", short descriptions "Disk" and "Fan". This gives a
            // negative value ('D' < 'F'), which is returned without looking at the toast fields or
            // the date.
            int shortDescriptionOrder = System.String.CompareOrdinal(record.ShortDescription, obj.ShortDescription);
            if (shortDescriptionOrder < 0)
            {
                return shortDescriptionOrder;
            }
            else
            {
                if (shortDescriptionOrder > 0)
                {
                    return shortDescriptionOrder;
                }
            }
            // ToastDescription is compared before ToastTitle, the reverse of their constructor
            // order, so two records differing in both are ordered by their toast descriptions.
            int toastDescriptionOrder = System.String.CompareOrdinal(record.ToastDescription, obj.ToastDescription);
            if (toastDescriptionOrder < 0)
            {
                return toastDescriptionOrder;
            }
            else
            {
                if (toastDescriptionOrder > 0)
                {
                    return toastDescriptionOrder;
                }
            }
            int toastTitleOrder = System.String.CompareOrdinal(record.ToastTitle, obj.ToastTitle);
            if (toastTitleOrder < 0)
            {
                return toastTitleOrder;
            }
            else
            {
                if (toastTitleOrder > 0)
                {
                    return toastTitleOrder;
                }
            }
            // Last tie-breaker: the dates go through F#'s generic comparison with the default
            // generic comparer, which for DateTime orders by tick count. Equal dates give 0, so
            // two records differing only in Html compare as 0 here.
            return LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<System.DateTime>(LanguagePrimitives.GenericComparer, record.DisplayDate, obj.DisplayDate);
        }
        /// <summary>
        /// Same field order and ordinal string comparisons as CompareRecords. The supplied comparer
        /// is used only for the final DisplayDate step, so a custom IComparer cannot change how the
        /// strings order. The structural CompareTo calls this after comparing Html.
        /// </summary>
        internal static int CompareRecordsWithComparer(System.Collections.IComparer comp, NotificationBase.AddonStateRecord record, NotificationBase.AddonStateRecord objTemp, Microsoft.FSharp.Core.Unit unitVar)
        {
            int titleOrder = System.String.CompareOrdinal(record.Title, objTemp.Title);
            if (titleOrder < 0)
            {
                return titleOrder;
            }
            else
            {
                if (titleOrder > 0)
                {
                    return titleOrder;
                }
            }
            int shortDescriptionOrder = System.String.CompareOrdinal(record.ShortDescription, objTemp.ShortDescription);
            if (shortDescriptionOrder < 0)
            {
                return shortDescriptionOrder;
            }
            else
            {
                if (shortDescriptionOrder > 0)
                {
                    return shortDescriptionOrder;
                }
            }
            int toastDescriptionOrder = System.String.CompareOrdinal(record.ToastDescription, objTemp.ToastDescription);
            if (toastDescriptionOrder < 0)
            {
                return toastDescriptionOrder;
            }
            else
            {
                if (toastDescriptionOrder > 0)
                {
                    return toastDescriptionOrder;
                }
            }
            int toastTitleOrder = System.String.CompareOrdinal(record.ToastTitle, objTemp.ToastTitle);
            if (toastTitleOrder < 0)
            {
                return toastTitleOrder;
            }
            else
            {
                if (toastTitleOrder > 0)
                {
                    return toastTitleOrder;
                }
            }
            // The only place comp is consulted; a comparer that orders DateTime differently
            // changes only the date tie-break.
            return LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<System.DateTime>(comp, record.DisplayDate, objTemp.DisplayDate);
        }
        /// <summary>
        /// Folds six field hashes into one int, starting from 0, in the order DisplayDate,
        /// ToastTitle, ToastDescription, ShortDescription, Title, Html. Each step sets hash to
        /// -1640531527 + fieldHash + (hash &lt;&lt; 6) + (hash &gt;&gt; 2), wrapping on overflow in
        /// the default unchecked context, so the result depends on field order as well as values.
        /// It covers every field Equals checks, so records Equals calls equal get equal hashes
        /// under the same comparer.
        /// </summary>
        internal static int HashRecord(System.Collections.IEqualityComparer comp, NotificationBase.AddonStateRecord record, Microsoft.FSharp.Core.Unit unitVar)
        {
            int hash = 0;
            // First step: with hash still 0, both shift terms are 0, so hash becomes -1640531527
            // plus the DisplayDate hash. For example, a date hash of 10 gives -1640531517.
            hash = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<System.DateTime>(comp, record.DisplayDate) + ((hash << 6) + (hash >> 2)));
            // A null string contributes 0 instead of throwing. Only the DisplayDate hash goes
            // through comp; the strings use their own GetHashCode, which agrees with the ordinal
            // String.Equals used by Equals.
            int toastTitleHash = record.ToastTitle == null ? 0 : record.ToastTitle.GetHashCode();
            // hash >> 2 is an arithmetic shift, so a negative running hash stays negative in that
            // term; for example, -8 >> 2 is -2 and -8 << 6 is -512.
            hash = -1640531527 + (toastTitleHash + ((hash << 6) + (hash >> 2)));
            int toastDescriptionHash = record.ToastDescription == null ? 0 : record.ToastDescription.GetHashCode();
            hash = -1640531527 + (toastDescriptionHash + ((hash << 6) + (hash >> 2)));
            int shortDescriptionHash = record.ShortDescription == null ? 0 : record.ShortDescription.GetHashCode();
            hash = -1640531527 + (shortDescriptionHash + ((hash << 6) + (hash >> 2)));
            int titleHash = record.Title == null ? 0 : record.Title.GetHashCode();
            hash = -1640531527 + (titleHash + ((hash << 6) + (hash >> 2)));
            // Html is mixed in last, so it weighs in the hash even though CompareRecords skips it;
            // CompareTo and Equals both check Html themselves.
            int htmlHash = record.Html == null ? 0 : record.Html.GetHashCode();
            hash = -1640531527 + (htmlHash + ((hash << 6) + (hash >> 2)));
            return hash;
        }
        /// <summary>
        /// The agent holding the current optional AddonStateRecord. StoreHtml posts SetState into
        /// it, and every CustomAlert display getter sends GetState through PostAndReply. Because it
        /// is static, all CustomAlert instances read and overwrite the same record, and every
        /// getter sees the last SetState handled.
        /// </summary>
        public static FSharpx.Control.AutoCancelAgent<NotificationBase.AddonState> addonState
        {
            get
            {
                return NotificationConflictStartup.TestInterfacesStartup.addonAgent;
            }
        }
        /// <summary>
        /// One step of the agent loop. It returns an async that, when run, waits for one message
        /// and then calls StateLoop again with the possibly new record, so the loop carries its
        /// state in the strings argument rather than in a mutable field. Delay keeps the receive
        /// from starting until the async is run. strings is None (null) on the first call from
        /// StateAgentBody and becomes Some after the first SetState.
        /// </summary>
        internal static Microsoft.FSharp.Control.FSharpAsync<T> StateLoop<T>(Microsoft.FSharp.Control.FSharpMailboxProcessor<NotificationBase.AddonState> inbox, Microsoft.FSharp.Core.FSharpOption<NotificationBase.AddonStateRecord> strings)
        {
            return Microsoft.FSharp.Core.ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<T>(new NotificationBase.StateLoopDelay<T>(inbox, strings));
        }
        /// <summary>
        /// Returns "rtl" when the locale's language, lower-cased with the invariant culture, is
        /// exactly "ar" or "he", and "ltr" for everything else. Example: "AR" becomes "ar" and
        /// gives "rtl", while "ar-sa" or "fa" give "ltr" because only whole-string equality counts.
        /// </summary>
        public static string textDirection(Addon.Interfaces.V3.LoadParametersV3 loadParameters)
        {
            // GetLocale is called on every use and nothing is cached. A null language throws
            // NullReferenceException on ToLowerInvariant below rather than falling back to "ltr".
            IReaverAdapter.V1.LocaleV1 local = loadParameters.reaverAdapter.GetLocale();
            string language = local.language.ToLowerInvariant();
            // String.Equals is ordinal and case-sensitive, so the invariant lowering above is what
            // makes the test ignore case.
            if (System.String.Equals(language, "ar") ? true : System.String.Equals(language, "he"))
            {
                return "rtl";
            }
            else
            {
                return "ltr";
            }
        }
        /// <summary>
        /// Looks up the first manifest resource name ending with resourceName, in the order
        /// GetManifestResourceNames returns them, and reads its text with readResource. If a name
        /// is found, the result is Choice1Of2 with the text. If not, it is
        /// DoNotTrigger("failure_missing_resource", Some resourceName); when that comes back from
        /// buildHtml, Load reports it as (false, "failure_missing_resource: " followed by the
        /// name).
        /// </summary>
        public static Microsoft.FSharp.Core.FSharpChoice<string, Addon.Common.Utilities.ChoiceMessage> loadResource(string resourceName, System.Reflection.Assembly assembly)
        {
            // Text is read only when a name matched, because OptionModule.Map skips
            // ReadResourceFunc on None. Matching is a plain suffix test, so "alert.html" also
            // matches a name ending in "myalert.html", and the first match in array order wins.
            return Addon.Common.Utilities.OptionToChoice<Addon.Common.Utilities.ChoiceMessage, string>(Addon.Common.Utilities.ChoiceMessage.NewDoNotTrigger(System.Tuple.Create<string, Microsoft.FSharp.Core.FSharpOption<string>>("failure_missing_resource", Microsoft.FSharp.Core.FSharpOption<string>.Some(resourceName))), Microsoft.FSharp.Core.OptionModule.Map<string, string>(new NotificationBase.ReadResourceFunc(assembly), Microsoft.FSharp.Collections.ArrayModule.TryFind<string>(new NotificationBase.ResourceNameMatcher(resourceName), assembly.GetManifestResourceNames())));
        }
        /// <summary>
        /// The app-state adapter of the load parameters, or DoNotTrigger "appstate_missing" when the host gave none.
        /// </summary>
        public static Microsoft.FSharp.Core.FSharpChoice<AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1, Addon.Common.Utilities.ChoiceMessage> getAppstate(Addon.Interfaces.V3.LoadParametersV3 loadParameters)
        {
            // The failure carries no metadata (null is F#'s None). A Load that gets it back
            // therefore reports (false, "appstate_missing") with no ": " suffix.
            return Addon.Common.Utilities.OptionToChoice<Addon.Common.Utilities.ChoiceMessage, AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1>(Addon.Common.Utilities.ChoiceMessage.NewDoNotTrigger(System.Tuple.Create<string, Microsoft.FSharp.Core.FSharpOption<string>>("appstate_missing", null)), loadParameters.appStateDataStoreAdapter);
        }
        /// <summary>
        /// Reads the whole text of the named manifest resource.
        /// </summary>
        public static string readResource(string resourceName, System.Reflection.Assembly assembly)
        {
            // GetManifestResourceStream returns null for a name it does not hold, and StreamReader
            // throws ArgumentNullException on a null stream, so callers must pass a full manifest
            // name, such as one matched in loadResource. The reader decodes as UTF-8 unless a
            // byte-order mark says otherwise. The using block disposes reader and stream even if
            // ReadToEnd throws.
            using (System.IO.StreamReader reader = new System.IO.StreamReader(assembly.GetManifestResourceStream(resourceName)))
            {
                return reader.ReadToEnd();
            }
        }
        /// <summary>
        /// Thrown by Load when the notice fails with an exception: which notice, the kind of failure, and the exception.
        /// </summary>
        public sealed class NotificationException : System.Exception
        {
            /// <summary>
            /// The message is kind, then ": ", then the notification Id; for example, kind
            /// "render_failed" and Id "n1" give "render_failed: n1". A None inner (null) leaves
            /// InnerException null; Some passes the carried exception as InnerException.
            /// </summary>
            public NotificationException(Addon.Interfaces.V3.IToolboxCustomNotificationV3 notification, string kind, Microsoft.FSharp.Core.FSharpOption<System.Exception> inner)
                : base(kind + ": " + notification.Id, inner == null ? null : inner.Value)
            {
            }
        }
        /// <summary>
        /// Reports one failed result to the host. arg must be Choice2Of2, since the first line
        /// casts it without a check and a Choice1Of2 would throw InvalidCastException; CallbackBody
        /// calls this only after testing for Choice2Of2. Except messages go to exception telemetry
        /// and then to the log. Action and DoNotTrigger messages go to the log and then to action
        /// telemetry. The unit argument carries nothing.
        /// </summary>
        internal static void LogChoiceMessage(Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.Unit> logger, Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpOption<string>, Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpOption<Microsoft.FSharp.Collections.FSharpMap<string, string>>, Microsoft.FSharp.Core.Unit>>> telemetryAction, Microsoft.FSharp.Core.FSharpFunc<System.Exception, Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.Unit>> telemetryException, Microsoft.FSharp.Core.FSharpChoice<Microsoft.FSharp.Core.Unit, Addon.Common.Utilities.ChoiceMessage> arg, Microsoft.FSharp.Core.Unit unitVar)
        {
            Microsoft.FSharp.Core.FSharpChoice<Microsoft.FSharp.Core.Unit, Addon.Common.Utilities.ChoiceMessage>.Choice2Of2 failure = (Microsoft.FSharp.Core.FSharpChoice<Microsoft.FSharp.Core.Unit, Addon.Common.Utilities.ChoiceMessage>.Choice2Of2)arg;
            Addon.Common.Utilities.ChoiceMessage choiceMessage = failure.Item;
            // Except is tested first and handled in the else branch at the bottom; Action is
            // tested next, and anything else is taken as DoNotTrigger.
            if (!(choiceMessage is Addon.Common.Utilities.ChoiceMessage.Except))
            {
                if (choiceMessage is Addon.Common.Utilities.ChoiceMessage.Action)
                {
                    Addon.Common.Utilities.ChoiceMessage.Action actionMessage = (Addon.Common.Utilities.ChoiceMessage.Action)choiceMessage;
                    Microsoft.FSharp.Core.FSharpOption<string> metadata2 = actionMessage.Item.Item2;
                    Addon.Common.Utilities.AddonActionStrings choice = actionMessage.Item.Item1;
                    // Without metadata, only the action's text is logged. With metadata, the log
                    // line is the action text, ": ", then the metadata; for example, an action
                    // whose ToString is "A" with Some "x" logs "A: x".
                    if (metadata2 == null)
                    {
                        logger.Invoke(choice.ToString());
                    }
                    else
                    {
                        string data = metadata2.Value;
                        Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.FSharpFunc<string, string>> format = Microsoft.FSharp.Core.PrintfModule.PrintFormatToStringThen<Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.FSharpFunc<string, string>>>(new Microsoft.FSharp.Core.PrintfFormat<Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.FSharpFunc<string, string>>, Microsoft.FSharp.Core.Unit, string, string, System.Tuple<string, string>>("%s: %s"));
                        // InvokeFast applies both strings to the curried printf function in one
                        // call. ActionLogFormat only wraps that function, so the output is exactly
                        // "%s: %s" filled with the action text and the metadata.
                        logger.Invoke(Microsoft.FSharp.Core.FSharpFunc<string, string>.InvokeFast<string>(new NotificationBase.ActionLogFormat(format), choice.ToString(), data));
                    }
                    // Telemetry gets the same action text and the metadata option unchanged, so
                    // None stays None. The third argument, the properties map, is None here and in
                    // the DoNotTrigger branch.
                    telemetryAction.Invoke(choice.ToString()).Invoke(metadata2).Invoke(null);
                }
                else
                {
                    // Any case other than Except and Action reaches this unchecked cast, so a
                    // ChoiceMessage case of any other kind would throw InvalidCastException here.
                    Addon.Common.Utilities.ChoiceMessage.DoNotTrigger doNotTrigger = (Addon.Common.Utilities.ChoiceMessage.DoNotTrigger)choiceMessage;
                    string message = doNotTrigger.Item.Item1;
                    Microsoft.FSharp.Core.FSharpOption<string> metadata = doNotTrigger.Item.Item2;
                    if (metadata == null)
                    {
                        logger.Invoke(message);
                    }
                    else
                    {
                        string data = metadata.Value;
                        // This format puts a space before the colon, so DoNotTrigger("x", Some
                        // "y") logs "x : y", while the Action and Except log lines and Load's
                        // reasons use "x: y".
                        Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.FSharpFunc<string, string>> format = Microsoft.FSharp.Core.PrintfModule.PrintFormatToStringThen<Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.FSharpFunc<string, string>>>(new Microsoft.FSharp.Core.PrintfFormat<Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.FSharpFunc<string, string>>, Microsoft.FSharp.Core.Unit, string, string, System.Tuple<string, string>>("%s : %s"));
                        logger.Invoke(Microsoft.FSharp.Core.FSharpFunc<string, string>.InvokeFast<string>(new NotificationBase.DoNotTriggerLogFormat(format), message, data));
                    }
                    // Telemetry receives the raw message and metadata option, not the formatted
                    // log line.
                    telemetryAction.Invoke(message).Invoke(metadata).Invoke(null);
                }
            }
            else
            {
                // Except carries the exception first and the kind second. Telemetry is sent before
                // the log line, so a logger failure cannot stop it, while a telemetry failure
                // skips the log line.
                Addon.Common.Utilities.ChoiceMessage.Except exceptMessage = (Addon.Common.Utilities.ChoiceMessage.Except)choiceMessage;
                string kind = exceptMessage.Item.Item2;
                System.Exception x = exceptMessage.Item.Item1;
                telemetryException.Invoke(x).Invoke(kind);
                Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.FSharpFunc<string, string>> format = Microsoft.FSharp.Core.PrintfModule.PrintFormatToStringThen<Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.FSharpFunc<string, string>>>(new Microsoft.FSharp.Core.PrintfFormat<Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.FSharpFunc<string, string>>, Microsoft.FSharp.Core.Unit, string, string, System.Tuple<string, string>>("%s: %s"));
                // The log line is kind, ": ", then the exception's full ToString, which includes
                // the type, message and any stack trace and inner exceptions.
                logger.Invoke(Microsoft.FSharp.Core.FSharpFunc<string, string>.InvokeFast<string>(new NotificationBase.ExceptionLogFormat(format), kind, x.ToString()));
            }
        }
        /// <summary>
        /// Immutable record of what a notice shows: the HTML body, two titles, two descriptions and
        /// a display date, set in the constructor and exposed through getters only. Equality is
        /// field by field with ordinal strings. Ordering compares Html first and then the fields in
        /// CompareRecords. The hash mixes all six fields.
        /// </summary>
        [Serializable()]
        [Microsoft.FSharp.Core.CompilationMapping(Microsoft.FSharp.Core.SourceConstructFlags.RecordType)]
        public sealed class AddonStateRecord : System.IEquatable<NotificationBase.AddonStateRecord>, System.Collections.IStructuralEquatable, System.IComparable<NotificationBase.AddonStateRecord>, System.IComparable, System.Collections.IStructuralComparable
        {
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            internal string html;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            internal string title;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            internal string shortDescription;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            internal string toastDescription;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            internal string toastTitle;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            internal System.DateTime displayDate;

            /// <summary>
            /// The CompilationMapping numbers 0 to 5 give F# reflection and %A printing the field
            /// order, which matches the constructor's argument order.
            /// </summary>
            [Microsoft.FSharp.Core.CompilationMapping(Microsoft.FSharp.Core.SourceConstructFlags.Field, 0)]
            public string Html
            {
                get
                {
                    return this.html;
                }
            }

            [Microsoft.FSharp.Core.CompilationMapping(Microsoft.FSharp.Core.SourceConstructFlags.Field, 1)]
            public string Title
            {
                get
                {
                    return this.title;
                }
            }

            [Microsoft.FSharp.Core.CompilationMapping(Microsoft.FSharp.Core.SourceConstructFlags.Field, 2)]
            public string ShortDescription
            {
                get
                {
                    return this.shortDescription;
                }
            }

            [Microsoft.FSharp.Core.CompilationMapping(Microsoft.FSharp.Core.SourceConstructFlags.Field, 3)]
            public string ToastDescription
            {
                get
                {
                    return this.toastDescription;
                }
            }

            [Microsoft.FSharp.Core.CompilationMapping(Microsoft.FSharp.Core.SourceConstructFlags.Field, 4)]
            public string ToastTitle
            {
                get
                {
                    return this.toastTitle;
                }
            }

            [Microsoft.FSharp.Core.CompilationMapping(Microsoft.FSharp.Core.SourceConstructFlags.Field, 5)]
            public System.DateTime DisplayDate
            {
                get
                {
                    return this.displayDate;
                }
            }

            /// <summary>
            /// Stores the arguments as given, nulls included. Equality treats two nulls as equal,
            /// and hashing counts a null string as 0, so null fields do not break either.
            /// </summary>
            public AddonStateRecord(string html, string title, string shortDescription, string toastDescription, string toastTitle, System.DateTime displayDate)
            {
                this.html = html;
                this.title = title;
                this.shortDescription = shortDescription;
                this.toastDescription = toastDescription;
                this.toastTitle = toastTitle;
                this.displayDate = displayDate;
            }
            /// <summary>
            /// Formats with F#'s "%+A", which prints the record structurally with each field's name
            /// and value.
            /// </summary>
            public override string ToString()
            {
                return Microsoft.FSharp.Core.ExtraTopLevelOperators.PrintFormatToString<Microsoft.FSharp.Core.FSharpFunc<NotificationBase.AddonStateRecord, string>>(new Microsoft.FSharp.Core.PrintfFormat<Microsoft.FSharp.Core.FSharpFunc<NotificationBase.AddonStateRecord, string>, Microsoft.FSharp.Core.Unit, string, string, NotificationBase.AddonStateRecord>("%+A")).Invoke(this);
            }
            /// <summary>
            /// A null argument sorts before this record (the result is 1). Otherwise Html is
            /// compared ordinally first, and any difference decides; equal Html falls through to
            /// CompareRecords. Example: Html "&lt;b&gt;" against "&lt;i&gt;" gives a negative value
            /// because 'b' &lt; 'i', even if the titles differ the other way.
            /// </summary>
            public int CompareTo(NotificationBase.AddonStateRecord obj)
            {
                if (this == null)
                {
                    if (((object)obj) == null)
                    {
                        return 0;
                    }
                    else
                    {
                        return -1;
                    }
                }
                else
                {
                    if (((object)obj) == null)
                    {
                        return 1;
                    }
                    else
                    {
                        int htmlOrder = System.String.CompareOrdinal(html, obj.html);
                        if (htmlOrder < 0)
                        {
                            return htmlOrder;
                        }
                        else
                        {
                            if (htmlOrder > 0)
                            {
                                return htmlOrder;
                            }
                        }
                        return NotificationBase.CompareRecords(this, obj, null);
                    }
                }
            }
            /// <summary>
            /// Casts without a type test, so an argument that is not an AddonStateRecord throws
            /// InvalidCastException rather than returning an order. Null passes the cast and sorts
            /// before this record.
            /// </summary>
            public int CompareTo(object obj)
            {
                return this.CompareTo((NotificationBase.AddonStateRecord)obj);
            }
            /// <summary>
            /// Structural comparison in the same field order as the typed CompareTo, with comp
            /// reaching only DisplayDate through CompareRecordsWithComparer. The cast runs before
            /// the null check, so a non-record argument throws InvalidCastException, and null
            /// compares as smaller.
            /// </summary>
            public int CompareTo(object obj, System.Collections.IComparer comp)
            {
                NotificationBase.AddonStateRecord objTemp = (NotificationBase.AddonStateRecord)obj;
                if (this == null)
                {
                    if (((object)obj) == null)
                    {
                        return 0;
                    }
                    else
                    {
                        return -1;
                    }
                }
                else
                {
                    if (((object)obj) == null)
                    {
                        return 1;
                    }
                    else
                    {
                        int htmlOrder = System.String.CompareOrdinal(html, objTemp.html);
                        if (htmlOrder < 0)
                        {
                            return htmlOrder;
                        }
                        else
                        {
                            if (htmlOrder > 0)
                            {
                                return htmlOrder;
                            }
                        }
                        return NotificationBase.CompareRecordsWithComparer(comp, this, objTemp, null);
                    }
                }
            }
            /// <summary>
            /// Delegates to HashRecord; comp affects only the DisplayDate part of the result.
            /// </summary>
            public int GetHashCode(System.Collections.IEqualityComparer comp)
            {
                if (this == null)
                {
                    return 0;
                }
                else
                {
                    return NotificationBase.HashRecord(comp, this, null);
                }
            }
            /// <summary>
            /// Uses F#'s generic equality comparer, so this hash agrees with the typed Equals,
            /// which also compares the date by generic equality.
            /// </summary>
            public sealed override int GetHashCode()
            {
                return this.GetHashCode(LanguagePrimitives.GenericEqualityComparer);
            }
            /// <summary>
            /// Returns false for null or for any object that is not an AddonStateRecord. Otherwise
            /// it checks the five strings ordinally in constructor order, stopping at the first
            /// difference, and consults comp only for DisplayDate.
            /// </summary>
            public bool Equals(object obj, System.Collections.IEqualityComparer comp)
            {
                if (this == null)
                {
                    return ((object)obj) == null;
                }
                else
                {
                    NotificationBase.AddonStateRecord objTemp = obj as NotificationBase.AddonStateRecord;
                    if (objTemp != null)
                    {
                        // String.Equals(string, string) is ordinal and case-sensitive: two nulls
                        // are equal, but null and non-null are not. For example, "Alert" against
                        // "alert" ends the check with false.
                        if (System.String.Equals(html, objTemp.html))
                        {
                            if (System.String.Equals(title, objTemp.title))
                            {
                                if (System.String.Equals(shortDescription, objTemp.shortDescription))
                                {
                                    if (System.String.Equals(toastDescription, objTemp.toastDescription))
                                    {
                                        if (System.String.Equals(toastTitle, objTemp.toastTitle))
                                        {
                                            // Reached only when all five strings match; the result
                                            // is then the date equality under comp.
                                            return LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<System.DateTime>(comp, displayDate, objTemp.displayDate);
                                        }
                                        else
                                        {
                                            return false;
                                        }
                                    }
                                    else
                                    {
                                        return false;
                                    }
                                }
                                else
                                {
                                    return false;
                                }
                            }
                            else
                            {
                                return false;
                            }
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            /// <summary>
            /// Typed equality. A null argument is unequal to any record; otherwise the checks are
            /// field by field, as in the comparer overload, with F#'s generic equality for the
            /// date.
            /// </summary>
            public bool Equals(NotificationBase.AddonStateRecord obj)
            {
                if (this == null)
                {
                    if (((object)obj) == null)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    if (((object)obj) == null)
                    {
                        return false;
                    }
                    else
                    {
                        if (System.String.Equals(html, obj.html))
                        {
                            if (System.String.Equals(title, obj.title))
                            {
                                if (System.String.Equals(shortDescription, obj.shortDescription))
                                {
                                    if (System.String.Equals(toastDescription, obj.toastDescription))
                                    {
                                        if (System.String.Equals(toastTitle, obj.toastTitle))
                                        {
                                            // For DateTime, generic equality defers to
                                            // DateTime.Equals, which compares tick counts, so two
                                            // dates with the same ticks but different Kind count
                                            // as equal.
                                            return LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<System.DateTime>(displayDate, obj.displayDate);
                                        }
                                        else
                                        {
                                            return false;
                                        }
                                    }
                                    else
                                    {
                                        return false;
                                    }
                                }
                                else
                                {
                                    return false;
                                }
                            }
                            else
                            {
                                return false;
                            }
                        }
                        else
                        {
                            return false;
                        }
                    }
                }
            }
            /// <summary>
            /// Null and non-records fail the as-cast and give false; records go to the typed
            /// Equals.
            /// </summary>
            public sealed override bool Equals(object obj)
            {
                NotificationBase.AddonStateRecord objTemp = obj as NotificationBase.AddonStateRecord;
                if (objTemp != null)
                {
                    return this.Equals(objTemp);
                }
                else
                {
                    return false;
                }
            }
        }
        /// <summary>
        /// Message type of the addonState agent, with two cases. SetState carries a record to
        /// store; GetState carries a reply channel for reading the stored option. Tag is 0 for
        /// SetState and 1 for GetState. Equality requires the same case and then compares the
        /// payload.
        /// </summary>
        [Serializable()]
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        [System.Diagnostics.DebuggerDisplay("{__DebugDisplay(),nq}")]
        [Microsoft.FSharp.Core.CompilationMapping(Microsoft.FSharp.Core.SourceConstructFlags.SumType)]
        public abstract class AddonState : System.IEquatable<NotificationBase.AddonState>, System.Collections.IStructuralEquatable
        {
            [System.Diagnostics.DebuggerNonUserCode()]
            internal AddonState()
            {
            }
            /// <summary>
            /// Factory used by StoreHtml. The record passed in becomes the agent's state when
            /// StateLoopReceive handles the message.
            /// </summary>
            [Microsoft.FSharp.Core.CompilationMapping(Microsoft.FSharp.Core.SourceConstructFlags.UnionCase, 0)]
            public static NotificationBase.AddonState NewSetState(NotificationBase.AddonStateRecord item)
            {
                return new NotificationBase.AddonState.SetState(item);
            }
            [System.Diagnostics.DebuggerNonUserCode()]
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public bool IsSetState
            {
                [System.Diagnostics.DebuggerNonUserCode()]
                get
                {
                    return this is NotificationBase.AddonState.SetState;
                }
            }

            /// <summary>
            /// Each request class in this file builds its GetState through this. The agent answers
            /// on the channel with whatever option it holds at that moment.
            /// </summary>
            [Microsoft.FSharp.Core.CompilationMapping(Microsoft.FSharp.Core.SourceConstructFlags.UnionCase, 1)]
            public static NotificationBase.AddonState NewGetState(Microsoft.FSharp.Control.FSharpAsyncReplyChannel<Microsoft.FSharp.Core.FSharpOption<NotificationBase.AddonStateRecord>> item)
            {
                return new NotificationBase.AddonState.GetState(item);
            }
            [System.Diagnostics.DebuggerNonUserCode()]
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public bool IsGetState
            {
                [System.Diagnostics.DebuggerNonUserCode()]
                get
                {
                    return this is NotificationBase.AddonState.GetState;
                }
            }

            [System.Diagnostics.DebuggerNonUserCode()]
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public int Tag
            {
                [System.Diagnostics.DebuggerNonUserCode()]
                get
                {
                    // Only GetState is tested, so every other instance reports 0, the SetState
                    // tag.
                    if (this is NotificationBase.AddonState.GetState)
                    {
                        return 1;
                    }
                    else
                    {
                        return 0;
                    }
                }
            }
            [System.Runtime.CompilerServices.SpecialName()]
            [System.Diagnostics.DebuggerNonUserCode()]
            internal object __DebugDisplay()
            {
                // Feeds the DebuggerDisplay attribute with F#'s structured %A text for the case
                // and its payload.
                return Microsoft.FSharp.Core.ExtraTopLevelOperators.PrintFormatToString<Microsoft.FSharp.Core.FSharpFunc<NotificationBase.AddonState, string>>(new Microsoft.FSharp.Core.PrintfFormat<Microsoft.FSharp.Core.FSharpFunc<NotificationBase.AddonState, string>, Microsoft.FSharp.Core.Unit, string, string, string>("%+0.8A")).Invoke(this);
            }
            public override string ToString()
            {
                return Microsoft.FSharp.Core.ExtraTopLevelOperators.PrintFormatToString<Microsoft.FSharp.Core.FSharpFunc<NotificationBase.AddonState, string>>(new Microsoft.FSharp.Core.PrintfFormat<Microsoft.FSharp.Core.FSharpFunc<NotificationBase.AddonState, string>, Microsoft.FSharp.Core.Unit, string, string, NotificationBase.AddonState>("%+A")).Invoke(this);
            }
            /// <summary>
            /// Seeds the mix with the case tag so the two cases hash apart. SetState: tag 0 gives
            /// -1640531527 + recordHash. GetState: tag 1 gives -1640531527 + channelHash + (1
            /// &lt;&lt; 6) + (1 &gt;&gt; 2), that is -1640531527 + channelHash + 64 + 0.
            /// </summary>
            public int GetHashCode(System.Collections.IEqualityComparer comp)
            {
                if (this == null)
                {
                    return 0;
                }
                else
                {
                    int tag = 0;
                    if (this is NotificationBase.AddonState.SetState)
                    {
                        NotificationBase.AddonState.SetState setState = (NotificationBase.AddonState.SetState)this;
                        tag = 0;
                        // The record's own GetHashCode(comp) is used, so the comparer reaches the
                        // record's DisplayDate hash.
                        tag = -1640531527 + (setState.item.GetHashCode(comp) + ((tag << 6) + (tag >> 2)));
                        return tag;
                    }
                    else
                    {
                        NotificationBase.AddonState.GetState getState = (NotificationBase.AddonState.GetState)this;
                        tag = 1;
                        tag = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<Microsoft.FSharp.Control.FSharpAsyncReplyChannel<Microsoft.FSharp.Core.FSharpOption<NotificationBase.AddonStateRecord>>>(comp, getState.item) + ((tag << 6) + (tag >> 2)));
                        return tag;
                    }
                }
            }
            public sealed override int GetHashCode()
            {
                return this.GetHashCode(LanguagePrimitives.GenericEqualityComparer);
            }
            /// <summary>
            /// The case test compares whether each side is GetState. Since there are two cases,
            /// equal flags mean both are SetState or both are GetState. SetState then compares
            /// records under comp; GetState compares the reply channels by generic equality.
            /// </summary>
            public bool Equals(object obj, System.Collections.IEqualityComparer comp)
            {
                if (this == null)
                {
                    return ((object)obj) == null;
                }
                else
                {
                    NotificationBase.AddonState objTemp = obj as NotificationBase.AddonState;
                    if (objTemp != null)
                    {
                        if ((this is NotificationBase.AddonState.GetState ? 1 : 0) == ((objTemp is NotificationBase.AddonState.GetState) ? 1 : 0))
                        {
                            if (this is NotificationBase.AddonState.SetState)
                            {
                                NotificationBase.AddonState.SetState setState = (NotificationBase.AddonState.SetState)this;
                                NotificationBase.AddonState.SetState otherSetState = (NotificationBase.AddonState.SetState)objTemp;
                                // The record comparison gets the same comp, so the comparer
                                // reaches the record's DisplayDate check.
                                return setState.item.Equals(otherSetState.item, comp);
                            }
                            else
                            {
                                NotificationBase.AddonState.GetState getState = (NotificationBase.AddonState.GetState)this;
                                NotificationBase.AddonState.GetState otherGetState = (NotificationBase.AddonState.GetState)objTemp;
                                return LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<Microsoft.FSharp.Control.FSharpAsyncReplyChannel<Microsoft.FSharp.Core.FSharpOption<NotificationBase.AddonStateRecord>>>(comp, getState.item, otherGetState.item);
                            }
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            /// <summary>
            /// Typed equality: null equals no instance. Otherwise the case must match, then
            /// SetState compares records with the record's typed Equals (ordinal strings, date by
            /// generic equality) and GetState compares the channels.
            /// </summary>
            public bool Equals(NotificationBase.AddonState obj)
            {
                if (this == null)
                {
                    if (((object)obj) == null)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    if (((object)obj) == null)
                    {
                        return false;
                    }
                    else
                    {
                        if ((this is NotificationBase.AddonState.GetState ? 1 : 0) == ((obj is NotificationBase.AddonState.GetState) ? 1 : 0))
                        {
                            if (this is NotificationBase.AddonState.SetState)
                            {
                                NotificationBase.AddonState.SetState setState = (NotificationBase.AddonState.SetState)this;
                                NotificationBase.AddonState.SetState otherSetState = (NotificationBase.AddonState.SetState)obj;
                                return setState.item.Equals(otherSetState.item);
                            }
                            else
                            {
                                NotificationBase.AddonState.GetState getState = (NotificationBase.AddonState.GetState)this;
                                NotificationBase.AddonState.GetState otherGetState = (NotificationBase.AddonState.GetState)obj;
                                return LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<Microsoft.FSharp.Control.FSharpAsyncReplyChannel<Microsoft.FSharp.Core.FSharpOption<NotificationBase.AddonStateRecord>>>(getState.item, otherGetState.item);
                            }
                        }
                        else
                        {
                            return false;
                        }
                    }
                }
            }
            public sealed override bool Equals(object obj)
            {
                NotificationBase.AddonState objTemp = obj as NotificationBase.AddonState;
                if (objTemp != null)
                {
                    return this.Equals(objTemp);
                }
                else
                {
                    return false;
                }
            }

            /// <summary>
            /// Carries the record to store. item is readonly, is set only in the constructor, and
            /// is read through Item.
            /// </summary>
            [Serializable()]
            [System.Runtime.CompilerServices.SpecialName()]
            [System.Diagnostics.DebuggerTypeProxy(typeof(SetStateDebugTypeProxy))]
            [System.Diagnostics.DebuggerDisplay("{__DebugDisplay(),nq}")]
            public class SetState : NotificationBase.AddonState
            {
                [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
                internal readonly NotificationBase.AddonStateRecord item;

                [System.Diagnostics.DebuggerNonUserCode()]
                internal SetState(NotificationBase.AddonStateRecord item)
                {
                    this.item = item;
                }
                [Microsoft.FSharp.Core.CompilationMapping(Microsoft.FSharp.Core.SourceConstructFlags.Field, 0, 0)]
                [System.Diagnostics.DebuggerNonUserCode()]
                public NotificationBase.AddonStateRecord Item
                {
                    [System.Diagnostics.DebuggerNonUserCode()]
                    get
                    {
                        return this.item;
                    }
                }
            }
            /// <summary>
            /// Carries the channel the agent replies on; a caller blocked in PostAndReply waits for
            /// that reply.
            /// </summary>
            [Serializable()]
            [System.Runtime.CompilerServices.SpecialName()]
            [System.Diagnostics.DebuggerTypeProxy(typeof(GetStateDebugTypeProxy))]
            [System.Diagnostics.DebuggerDisplay("{__DebugDisplay(),nq}")]
            public class GetState : NotificationBase.AddonState
            {
                [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
                internal readonly Microsoft.FSharp.Control.FSharpAsyncReplyChannel<Microsoft.FSharp.Core.FSharpOption<NotificationBase.AddonStateRecord>> item;

                [System.Diagnostics.DebuggerNonUserCode()]
                internal GetState(Microsoft.FSharp.Control.FSharpAsyncReplyChannel<Microsoft.FSharp.Core.FSharpOption<NotificationBase.AddonStateRecord>> item)
                {
                    this.item = item;
                }
                [Microsoft.FSharp.Core.CompilationMapping(Microsoft.FSharp.Core.SourceConstructFlags.Field, 1, 0)]
                [System.Diagnostics.DebuggerNonUserCode()]
                public Microsoft.FSharp.Control.FSharpAsyncReplyChannel<Microsoft.FSharp.Core.FSharpOption<NotificationBase.AddonStateRecord>> Item
                {
                    [System.Diagnostics.DebuggerNonUserCode()]
                    get
                    {
                        return this.item;
                    }
                }
            }

            /// <summary>
            /// DebuggerTypeProxy on SetState points here, so the debugger shows the stored record
            /// as Item.
            /// </summary>
            [System.Runtime.CompilerServices.SpecialName()]
            internal class SetStateDebugTypeProxy
            {
                [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
                internal NotificationBase.AddonState.SetState _obj;

                [System.Diagnostics.DebuggerNonUserCode()]
                public SetStateDebugTypeProxy(NotificationBase.AddonState.SetState obj)
                {
                    this._obj = obj;
                }
                [Microsoft.FSharp.Core.CompilationMapping(Microsoft.FSharp.Core.SourceConstructFlags.Field, 0, 0)]
                [System.Diagnostics.DebuggerNonUserCode()]
                public NotificationBase.AddonStateRecord Item
                {
                    [System.Diagnostics.DebuggerNonUserCode()]
                    get
                    {
                        return this._obj.item;
                    }
                }
            }
            /// <summary>
            /// DebuggerTypeProxy on GetState points here, so the debugger shows the reply channel
            /// as Item.
            /// </summary>
            [System.Runtime.CompilerServices.SpecialName()]
            internal class GetStateDebugTypeProxy
            {
                [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
                internal NotificationBase.AddonState.GetState _obj;

                [System.Diagnostics.DebuggerNonUserCode()]
                public GetStateDebugTypeProxy(NotificationBase.AddonState.GetState obj)
                {
                    this._obj = obj;
                }
                [Microsoft.FSharp.Core.CompilationMapping(Microsoft.FSharp.Core.SourceConstructFlags.Field, 1, 0)]
                [System.Diagnostics.DebuggerNonUserCode()]
                public Microsoft.FSharp.Control.FSharpAsyncReplyChannel<Microsoft.FSharp.Core.FSharpOption<NotificationBase.AddonStateRecord>> Item
                {
                    [System.Diagnostics.DebuggerNonUserCode()]
                    get
                    {
                        return this._obj.item;
                    }
                }
            }
        }
        /// <summary>
        /// A mailbox body function. Given an inbox, it starts StateLoop with no stored record (null
        /// is None), so until a SetState arrives, every GetState is answered with None.
        /// </summary>
        [Serializable()]
        internal sealed class StateAgentBody : Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Control.FSharpMailboxProcessor<NotificationBase.AddonState>, Microsoft.FSharp.Control.FSharpAsync<Microsoft.FSharp.Core.Unit>>
        {
            [System.Diagnostics.DebuggerNonUserCode()]
            internal StateAgentBody()
            {
            }
            public override Microsoft.FSharp.Control.FSharpAsync<Microsoft.FSharp.Core.Unit> Invoke(Microsoft.FSharp.Control.FSharpMailboxProcessor<NotificationBase.AddonState> inbox)
            {
                return NotificationBase.StateLoop<Microsoft.FSharp.Core.Unit>(inbox, null);
            }
        }
        /// <summary>
        /// Handles one received message and returns the next loop step. It holds the inbox and the
        /// state as it stood before the message.
        /// </summary>
        [Serializable()]
        internal sealed class StateLoopReceive<T> : Microsoft.FSharp.Core.FSharpFunc<NotificationBase.AddonState, Microsoft.FSharp.Control.FSharpAsync<T>>
        {
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public Microsoft.FSharp.Control.FSharpMailboxProcessor<NotificationBase.AddonState> inbox;
            public Microsoft.FSharp.Core.FSharpOption<NotificationBase.AddonStateRecord> strings;

            [System.Diagnostics.DebuggerNonUserCode()]
            internal StateLoopReceive(Microsoft.FSharp.Control.FSharpMailboxProcessor<NotificationBase.AddonState> inbox, Microsoft.FSharp.Core.FSharpOption<NotificationBase.AddonStateRecord> strings)
            {
                this.inbox = inbox;
                this.strings = strings;
            }

            public override Microsoft.FSharp.Control.FSharpAsync<T> Invoke(NotificationBase.AddonState message)
            {
                Microsoft.FSharp.Control.FSharpMailboxProcessor<NotificationBase.AddonState> mailbox = this.inbox;
                Microsoft.FSharp.Core.FSharpOption<NotificationBase.AddonStateRecord> x;
                // SetState replaces the state outright, whatever was held before, and sends no
                // reply; the new record is wrapped in Some.
                if (message is NotificationBase.AddonState.SetState)
                {
                    NotificationBase.AddonState.SetState setState = (NotificationBase.AddonState.SetState)message;
                    x = Microsoft.FSharp.Core.FSharpOption<NotificationBase.AddonStateRecord>.Some(setState.item);
                }
                else
                {
                    NotificationBase.AddonState.GetState getState = (NotificationBase.AddonState.GetState)message;
                    Microsoft.FSharp.Control.FSharpAsyncReplyChannel<Microsoft.FSharp.Core.FSharpOption<NotificationBase.AddonStateRecord>> reply = getState.item;
                    // GetState answers with the current state, None included, and keeps it
                    // unchanged. Example: after SetState(r1) then SetState(r2), a GetState is
                    // answered with Some(r2).
                    reply.Reply(strings);
                    x = strings;
                }
                // Calling StateLoop again builds a fresh delayed step instead of looping in place,
                // so each handled message is one more async step, and state passes forward only
                // through this argument.
                return NotificationBase.StateLoop<T>(mailbox, x);
            }
        }
        /// <summary>
        /// Deferred body of one loop step. When run, it receives the next message and binds it to
        /// StateLoopReceive with the same inbox and state.
        /// </summary>
        [Serializable()]
        internal sealed class StateLoopDelay<T> : Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Control.FSharpAsync<T>>
        {
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public Microsoft.FSharp.Control.FSharpMailboxProcessor<NotificationBase.AddonState> inbox;
            public Microsoft.FSharp.Core.FSharpOption<NotificationBase.AddonStateRecord> strings;

            [System.Diagnostics.DebuggerNonUserCode()]
            internal StateLoopDelay(Microsoft.FSharp.Control.FSharpMailboxProcessor<NotificationBase.AddonState> inbox, Microsoft.FSharp.Core.FSharpOption<NotificationBase.AddonStateRecord> strings)
            {
                this.inbox = inbox;
                this.strings = strings;
            }

            public override Microsoft.FSharp.Control.FSharpAsync<T> Invoke(Microsoft.FSharp.Core.Unit unitVar)
            {
                // Receive takes messages in arrival order and waits without a timeout (null is
                // None). A SetState posted before a GetState is therefore applied before that
                // GetState is answered.
                return Microsoft.FSharp.Core.ExtraTopLevelOperators.DefaultAsyncBuilder.Bind<NotificationBase.AddonState, T>(inbox.Receive(null), new NotificationBase.StateLoopReceive<T>(inbox, strings));
            }
        }
        /// <summary>
        /// Last link of a three-argument curried format. It applies the final string to a function
        /// that already holds the first two arguments.
        /// </summary>
        [Serializable()]
        internal sealed class ThreePartFormatLast : Microsoft.FSharp.Core.FSharpFunc<string, string>
        {
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public Microsoft.FSharp.Core.FSharpFunc<string, string> format;

            [System.Diagnostics.DebuggerNonUserCode()]
            internal ThreePartFormatLast(Microsoft.FSharp.Core.FSharpFunc<string, string> format)
            {
                this.format = format;
            }

            public override string Invoke(string third)
            {
                return format.Invoke(third);
            }
        }
        /// <summary>
        /// Middle link: applies the int argument and wraps the remaining function in
        /// ThreePartFormatLast.
        /// </summary>
        [Serializable()]
        internal sealed class ThreePartFormatSecond : Microsoft.FSharp.Core.FSharpFunc<int, Microsoft.FSharp.Core.FSharpFunc<string, string>>
        {
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public Microsoft.FSharp.Core.FSharpFunc<int, Microsoft.FSharp.Core.FSharpFunc<string, string>> format;

            [System.Diagnostics.DebuggerNonUserCode()]
            internal ThreePartFormatSecond(Microsoft.FSharp.Core.FSharpFunc<int, Microsoft.FSharp.Core.FSharpFunc<string, string>> format)
            {
                this.format = format;
            }

            public override Microsoft.FSharp.Core.FSharpFunc<string, string> Invoke(int second)
            {
                Microsoft.FSharp.Core.FSharpFunc<string, string> rest = format.Invoke(second);
                return new NotificationBase.ThreePartFormatLast(rest);
            }
        }
        /// <summary>
        /// Outer link: applies the first string and wraps the rest in ThreePartFormatSecond, so
        /// three Invoke calls in a row fill a string, int, string format.
        /// </summary>
        [Serializable()]
        internal sealed class ThreePartFormat : Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.FSharpFunc<int, Microsoft.FSharp.Core.FSharpFunc<string, string>>>
        {
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.FSharpFunc<int, Microsoft.FSharp.Core.FSharpFunc<string, string>>> format;

            [System.Diagnostics.DebuggerNonUserCode()]
            internal ThreePartFormat(Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.FSharpFunc<int, Microsoft.FSharp.Core.FSharpFunc<string, string>>> format)
            {
                this.format = format;
            }

            public override Microsoft.FSharp.Core.FSharpFunc<int, Microsoft.FSharp.Core.FSharpFunc<string, string>> Invoke(string first)
            {
                Microsoft.FSharp.Core.FSharpFunc<int, Microsoft.FSharp.Core.FSharpFunc<string, string>> rest = format.Invoke(first);
                return new NotificationBase.ThreePartFormatSecond(rest);
            }
        }
        /// <summary>
        /// Closure that reads a named resource from the captured assembly. loadResource maps it
        /// over the optional name, so it runs only when a name was found.
        /// </summary>
        [Serializable()]
        internal sealed class ReadResourceFunc : Microsoft.FSharp.Core.FSharpFunc<string, string>
        {
            public System.Reflection.Assembly assembly;

            [System.Diagnostics.DebuggerNonUserCode()]
            internal ReadResourceFunc(System.Reflection.Assembly assembly)
            {
                this.assembly = assembly;
            }

            public override string Invoke(string r)
            {
                return NotificationBase.readResource(r, this.assembly);
            }
        }
        [Serializable()]
        internal sealed partial class ResourceNameMatcher : Microsoft.FSharp.Core.FSharpFunc<string, bool>
        {
            /// <summary>
            /// The suffix to look for, matched ordinally and case-sensitively.
            /// </summary>
            public string resourceName;

            [System.Diagnostics.DebuggerNonUserCode()]
            internal ResourceNameMatcher(string resourceName)
            {
                this.resourceName = resourceName;
            }

            /// <summary>
            /// Example: resourceName "alert.html" matches "A.B.alert.html" but not
            /// "A.B.Alert.html", because the ordinal test is case-sensitive.
            /// </summary>
            public override bool Invoke(string name)
            {
                // The manifest name carries the namespace in front of the file's name.
                return name.EndsWith(this.resourceName, System.StringComparison.Ordinal);
            }
        }
        /// <summary>
        /// Base for a concrete notice. The subclass supplies checkTriggering, handleAction and
        /// buildHtml, and this class implements IToolboxCustomNotificationV3 around them. Id and
        /// Version come from the constructor, and Rank, Level and Category are fixed. Title,
        /// descriptions, date and HTML are read from the shared addonState agent, and Status from
        /// the app-state store reached through parameterState.
        /// </summary>
        [Serializable()]
        [Microsoft.FSharp.Core.AbstractClass()]
        [Microsoft.FSharp.Core.CompilationMapping(Microsoft.FSharp.Core.SourceConstructFlags.ObjectType)]
        public abstract class CustomAlert : Addon.Interfaces.V3.IToolboxCustomNotificationV3
        {
            /// <summary>
            /// Set in the constructor and read back through the explicit Id and Version members.
            /// The callback logger and action telemetry closures tag their output with these
            /// values.
            /// </summary>
            internal string id;
            internal int version;

            protected CustomAlert(string id, int version)
            {
                this.id = id;
                this.version = version;
            }
            /// <summary>
            /// Decides whether the notice shows. It returns Choice1Of2 with TriggerResources to
            /// continue, or a ChoiceMessage failure; Load turns that failure into a (false, reason)
            /// result or, for Except, a NotificationException.
            /// </summary>
            [Microsoft.FSharp.Core.CompilationArgumentCounts(new int[] {1, 1})]
            public abstract Microsoft.FSharp.Core.FSharpChoice<TestInterfaces.TriggerResources, Addon.Common.Utilities.ChoiceMessage> checkTriggering(Addon.Interfaces.V3.LoadParametersV3 loadParameters, Addon.Interfaces.V3.IToolboxCustomNotificationV3 notification);
            /// <summary>
            /// Runs for each callback from HandleCallbackAsync, with the event name, its key/value
            /// arguments and the parameters stored by the latest Load. A Choice2Of2 result is
            /// logged and sent to telemetry rather than thrown.
            /// </summary>
            [Microsoft.FSharp.Core.CompilationArgumentCounts(new int[] {1, 1, 1, 1})]
            public abstract Microsoft.FSharp.Core.FSharpChoice<Microsoft.FSharp.Core.Unit, Addon.Common.Utilities.ChoiceMessage> handleAction(string notificationEvent, System.Collections.Generic.IEnumerable<System.Tuple<string, string>> arguments, Addon.Interfaces.V3.LoadParametersV3 loadParameters, Addon.Interfaces.V3.IToolboxCustomNotificationV3 notification);
            /// <summary>
            /// Builds the HTML from the resources returned by checkTriggering. assembly is whatever
            /// GetExecutingAssembly gives inside BuildHtmlFromResources: the assembly holding this
            /// base class, even when the subclass lives elsewhere. Success is stored through
            /// StoreHtml; failure goes straight back to Load.
            /// </summary>
            [Microsoft.FSharp.Core.CompilationArgumentCounts(new int[] {1, 1, 1, 1})]
            public abstract Microsoft.FSharp.Core.FSharpChoice<string, Addon.Common.Utilities.ChoiceMessage> buildHtml(Addon.Interfaces.V3.LoadParametersV3 loadParameters, Addon.Interfaces.V3.IToolboxCustomNotificationV3 notification, System.Reflection.Assembly assembly, TestInterfaces.TriggerResources triggerResources);
            string Addon.Interfaces.V3.IToolboxCustomNotificationV3.Id
            {
                get
                {
                    return this.id;
                }
            }

            int Addon.Interfaces.V3.IToolboxCustomNotificationV3.Version
            {
                get
                {
                    return this.version;
                }
            }

            /// <summary>
            /// A fixed rank: every CustomAlert reports 215, whatever its subclass or state.
            /// </summary>
            int Addon.Interfaces.V3.IToolboxCustomNotificationV3.Rank
            {
                get
                {
                    return 215;
                }
            }

            /// <summary>
            /// Blocks until the agent answers a GetState. A stored record gives its DisplayDate.
            /// With no record yet, the current UTC time is returned, so repeated reads before a
            /// record is stored give different values.
            /// </summary>
            System.DateTime Addon.Interfaces.V3.IToolboxCustomNotificationV3.DisplayDate
            {
                get
                {
                    // DisplayDateRequest only wraps the reply channel in GetState. The null
                    // timeout is None, so PostAndReply waits as long as the agent takes to answer.
                    Microsoft.FSharp.Core.FSharpOption<NotificationBase.AddonStateRecord> option = NotificationBase.addonState.PostAndReply<Microsoft.FSharp.Core.FSharpOption<NotificationBase.AddonStateRecord>>(new NotificationBase.DisplayDateRequest(), null);
                    if (option != null)
                    {
                        return option.Value.DisplayDate;
                    }
                    else
                    {
                        return System.DateTime.UtcNow;
                    }
                }
            }

            /// <summary>
            /// Same GetState round trip as DisplayDate. StoreHtml fills Title from resources.Title;
            /// with no record yet, the result is String.Empty.
            /// </summary>
            string Addon.Interfaces.V3.IToolboxCustomNotificationV3.Title
            {
                get
                {
                    Microsoft.FSharp.Core.FSharpOption<NotificationBase.AddonStateRecord> option = NotificationBase.addonState.PostAndReply<Microsoft.FSharp.Core.FSharpOption<NotificationBase.AddonStateRecord>>(new NotificationBase.TitleRequest(), null);
                    if (option != null)
                    {
                        return option.Value.Title;
                    }
                    else
                    {
                        return System.String.Empty;
                    }
                }
            }

            /// <summary>
            /// StoreHtml fills ShortDescription from resources.Message; before any record is
            /// stored, this gives String.Empty.
            /// </summary>
            string Addon.Interfaces.V3.IToolboxCustomNotificationV3.ShortDescription
            {
                get
                {
                    Microsoft.FSharp.Core.FSharpOption<NotificationBase.AddonStateRecord> option = NotificationBase.addonState.PostAndReply<Microsoft.FSharp.Core.FSharpOption<NotificationBase.AddonStateRecord>>(new NotificationBase.ShortDescriptionRequest(), null);
                    if (option != null)
                    {
                        return option.Value.ShortDescription;
                    }
                    else
                    {
                        return System.String.Empty;
                    }
                }
            }

            /// <summary>
            /// Also filled from resources.Message by StoreHtml, so for records it stores, this
            /// equals ShortDescription.
            /// </summary>
            string Addon.Interfaces.V3.IToolboxCustomNotificationV3.ToastDescription
            {
                get
                {
                    Microsoft.FSharp.Core.FSharpOption<NotificationBase.AddonStateRecord> option = NotificationBase.addonState.PostAndReply<Microsoft.FSharp.Core.FSharpOption<NotificationBase.AddonStateRecord>>(new NotificationBase.ToastDescriptionRequest(), null);
                    if (option != null)
                    {
                        return option.Value.ToastDescription;
                    }
                    else
                    {
                        return System.String.Empty;
                    }
                }
            }

            /// <summary>
            /// Filled from resources.Title by StoreHtml, so for records it stores, this equals
            /// Title.
            /// </summary>
            string Addon.Interfaces.V3.IToolboxCustomNotificationV3.ToastTitle
            {
                get
                {
                    Microsoft.FSharp.Core.FSharpOption<NotificationBase.AddonStateRecord> option = NotificationBase.addonState.PostAndReply<Microsoft.FSharp.Core.FSharpOption<NotificationBase.AddonStateRecord>>(new NotificationBase.ToastTitleRequest(), null);
                    if (option != null)
                    {
                        return option.Value.ToastTitle;
                    }
                    else
                    {
                        return System.String.Empty;
                    }
                }
            }

            Addon.Interfaces.V3.ToolboxNotificationLevelV3 Addon.Interfaces.V3.IToolboxCustomNotificationV3.Level
            {
                get
                {
                    // Level and Category below are constants, the same for every CustomAlert.
                    return Addon.Interfaces.V3.ToolboxNotificationLevelV3.CustomAlert;
                }
            }

            Addon.Interfaces.V3.ToolboxNotificationCategoryV3 Addon.Interfaces.V3.IToolboxCustomNotificationV3.Category
            {
                get
                {
                    return Addon.Interfaces.V3.ToolboxNotificationCategoryV3.Notification;
                }
            }

            /// <summary>
            /// Reads the notice's status string from the app-state store under
            /// TestInterfaces.statusKey, after asking parameterState for the latest load
            /// parameters. No parameters, no app-state adapter, or no entry each give Unread.
            /// "unread", "read" and "dismissed" map to their statuses by exact ordinal match; any
            /// other string, such as "Read" or "opened", gives Opened.
            /// </summary>
            Addon.Interfaces.V3.ToolboxNotificationStatusV3 Addon.Interfaces.V3.IToolboxCustomNotificationV3.Status
            {
                get
                {
                    Microsoft.FSharp.Core.FSharpOption<Addon.Interfaces.V3.LoadParametersV3> option = NotificationBase.parameterState.PostAndReply<Microsoft.FSharp.Core.FSharpOption<Addon.Interfaces.V3.LoadParametersV3>>(new NotificationBase.StatusAdaptersRequest(), null);
                    if (option != null)
                    {
                        Addon.Interfaces.V3.LoadParametersV3 parameters = option.Value;
                        Microsoft.FSharp.Core.FSharpOption<AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1> option2 = parameters.appStateDataStoreAdapter;
                        if (option2 != null)
                        {
                            AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appStateDataStoreAdapter = option2.Value;
                            // RequestEntry runs on every read and nothing is cached here, so a
                            // status written to the store shows up on the next call.
                            Microsoft.FSharp.Core.FSharpOption<string> entry = appStateDataStoreAdapter.RequestEntry(TestInterfaces.statusKey);
                            if (entry == null)
                            {
                                return Addon.Interfaces.V3.ToolboxNotificationStatusV3.Unread;
                            }
                            string status = entry.Value;
                            if (System.String.Equals(status, "unread"))
                            {
                                return Addon.Interfaces.V3.ToolboxNotificationStatusV3.Unread;
                            }
                            if (System.String.Equals(status, "read"))
                            {
                                return Addon.Interfaces.V3.ToolboxNotificationStatusV3.Read;
                            }
                            else
                            {
                                if (System.String.Equals(status, "dismissed"))
                                {
                                    return Addon.Interfaces.V3.ToolboxNotificationStatusV3.Dismissed;
                                }
                                else
                                {
                                    // Catch-all: every unrecognised value, including other casings
                                    // of the three words above, reads as Opened.
                                    return Addon.Interfaces.V3.ToolboxNotificationStatusV3.Opened;
                                }
                            }
                        }
                        else
                        {
                            return Addon.Interfaces.V3.ToolboxNotificationStatusV3.Unread;
                        }
                    }
                    else
                    {
                        return Addon.Interfaces.V3.ToolboxNotificationStatusV3.Unread;
                    }
                }
            }

            /// <summary>
            /// Returns the stored record's Html, or String.Empty while no record exists. A Load
            /// that does not trigger stores nothing, so any earlier record and its HTML stay in
            /// place.
            /// </summary>
            string Addon.Interfaces.V3.IToolboxCustomNotificationV3.HTML
            {
                get
                {
                    Microsoft.FSharp.Core.FSharpOption<NotificationBase.AddonStateRecord> option = NotificationBase.addonState.PostAndReply<Microsoft.FSharp.Core.FSharpOption<NotificationBase.AddonStateRecord>>(new NotificationBase.HtmlRequest(), null);
                    if (option == null)
                    {
                        return System.String.Empty;
                    }
                    else
                    {
                        return option.Value.Html;
                    }
                }
            }
            /// <summary>
            /// Stores the parameters, then runs checkTriggering and, on success, buildHtml and
            /// StoreHtml. It returns (true, resources.Message) when the notice triggers and (false,
            /// reason) for an Action or DoNotTrigger failure. An Except failure, or any exception
            /// thrown along the way, surfaces as NotificationException.
            /// </summary>
            System.Tuple<bool, string> Addon.Interfaces.V3.IToolboxCustomNotificationV3.Load(LoadParametersV3 loadParameters)
            {
                // Posted before anything else and outside the try, so Status and callbacks can
                // find these parameters even when triggering fails, and an exception from Post
                // itself is not wrapped. Post returns without waiting for the mailbox to handle
                // the message.
                NotificationBase.parameterState.Post(Addon.Common.UtilitiesV3.LoadParameterMsgsV3.NewLoad(loadParameters));
                // The same object seen through the interface, so the explicit members such as Id
                // can be read and the object can be handed to the abstract methods.
                Addon.Interfaces.V3.IToolboxCustomNotificationV3 notification = this;
                System.Tuple<bool, string> result;
                try
                {
                    // Choice.bind runs BuildHtmlFromResources only when checkTriggering returned
                    // Choice1Of2. A failure from checkTriggering skips buildHtml and StoreHtml and
                    // comes straight out here.
                    Microsoft.FSharp.Core.FSharpChoice<string, Addon.Common.Utilities.ChoiceMessage> choice = FSharpx.Choice.bind<TestInterfaces.TriggerResources, string, Addon.Common.Utilities.ChoiceMessage>(new NotificationBase.BuildHtmlFromResources(this, loadParameters, notification), this.checkTriggering(loadParameters, notification));
                    if (choice is Microsoft.FSharp.Core.FSharpChoice<string, Addon.Common.Utilities.ChoiceMessage>.Choice2Of2)
                    {
                        Microsoft.FSharp.Core.FSharpChoice<string, Addon.Common.Utilities.ChoiceMessage>.Choice2Of2 failure = (Microsoft.FSharp.Core.FSharpChoice<string, Addon.Common.Utilities.ChoiceMessage>.Choice2Of2)choice;
                        Addon.Common.Utilities.ChoiceMessage choiceMessage = failure.Item;
                        if (!(choiceMessage is Addon.Common.Utilities.ChoiceMessage.Except))
                        {
                            if (choiceMessage is Addon.Common.Utilities.ChoiceMessage.Action)
                            {
                                Addon.Common.Utilities.ChoiceMessage.Action actionMessage = (Addon.Common.Utilities.ChoiceMessage.Action)choiceMessage;
                                Microsoft.FSharp.Core.FSharpOption<string> metadata2 = actionMessage.Item.Item2;
                                Addon.Common.Utilities.AddonActionStrings action = actionMessage.Item.Item1;
                                if (metadata2 == null)
                                {
                                    // An Action without metadata makes the reason just the
                                    // action's text.
                                    result = new System.Tuple<bool, string>(false, action.ToString());
                                }
                                else
                                {
                                    string data = metadata2.Value;
                                    bool triggered = false;
                                    Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.FSharpFunc<string, string>> format = Microsoft.FSharp.Core.PrintfModule.PrintFormatToStringThen<Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.FSharpFunc<string, string>>>(new Microsoft.FSharp.Core.PrintfFormat<Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.FSharpFunc<string, string>>, Microsoft.FSharp.Core.Unit, string, string, System.Tuple<string, string>>("%s: %s"));
                                    // With metadata, the reason is the action text, ": ", then the
                                    // metadata; for example, an action whose text is "A" with Some
                                    // "x" gives (false, "A: x").
                                    result = new System.Tuple<bool, string>(triggered, Microsoft.FSharp.Core.FSharpFunc<string, string>.InvokeFast<string>(new NotificationBase.LoadActionFormat(format), action.ToString(), data));
                                }
                            }
                            else
                            {
                                Addon.Common.Utilities.ChoiceMessage.DoNotTrigger doNotTrigger = (Addon.Common.Utilities.ChoiceMessage.DoNotTrigger)choiceMessage;
                                string message = doNotTrigger.Item.Item1;
                                Microsoft.FSharp.Core.FSharpOption<string> metadata = doNotTrigger.Item.Item2;
                                if (metadata == null)
                                {
                                    // A DoNotTrigger without metadata returns the bare message,
                                    // such as (false, "appstate_missing") for the failure built in
                                    // getAppstate.
                                    result = new System.Tuple<bool, string>(false, message);
                                }
                                else
                                {
                                    string data = metadata.Value;
                                    bool triggered = false;
                                    Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.FSharpFunc<string, string>> format = Microsoft.FSharp.Core.PrintfModule.PrintFormatToStringThen<Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.FSharpFunc<string, string>>>(new Microsoft.FSharp.Core.PrintfFormat<Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.FSharpFunc<string, string>>, Microsoft.FSharp.Core.Unit, string, string, System.Tuple<string, string>>("%s: %s"));
                                    // With metadata, the reason is the message, ": ", then the
                                    // metadata, with no space before the colon, unlike the
                                    // callback log line. For example, a missing resource named
                                    // "n.html" gives (false, "failure_missing_resource: n.html").
                                    result = new System.Tuple<bool, string>(triggered, Microsoft.FSharp.Core.FSharpFunc<string, string>.InvokeFast<string>(new NotificationBase.LoadReasonFormat(format), message, data));
                                }
                            }
                        }
                        else
                        {
                            Addon.Common.Utilities.ChoiceMessage.Except exceptMessage = (Addon.Common.Utilities.ChoiceMessage.Except)choiceMessage;
                            string kind = exceptMessage.Item.Item2;
                            System.Exception exn = exceptMessage.Item.Item1;
                            // Except does not become a result. It is thrown with the failure kind
                            // as the message prefix and the carried exception as InnerException,
                            // and the catch below lets it pass unchanged.
                            throw new NotificationBase.NotificationException(notification, kind, Microsoft.FSharp.Core.FSharpOption<System.Exception>.Some(exn));
                        }
                    }
                    else
                    {
                        Microsoft.FSharp.Core.FSharpChoice<string, Addon.Common.Utilities.ChoiceMessage>.Choice1Of2 success = (Microsoft.FSharp.Core.FSharpChoice<string, Addon.Common.Utilities.ChoiceMessage>.Choice1Of2)choice;
                        // The success value is what StoreHtml returned, which is
                        // resources.Message, not the HTML.
                        result = new System.Tuple<bool, string>(true, success.Item);
                    }
                }
                catch (System.Exception ex)
                {
                    // The bare throw keeps the NotificationException built above with its stack
                    // trace, so it is not wrapped twice.
                    if (ex is NotificationBase.NotificationException)
                    {
                        throw;
                    }
                    else
                    {
                        // Any other exception, whether from checkTriggering, buildHtml, resource
                        // reading or the agent, is wrapped with its own Message as the kind; for
                        // example, message "boom" and Id "n1" give "boom: n1".
                        throw new NotificationBase.NotificationException(notification, ex.Message, Microsoft.FSharp.Core.FSharpOption<System.Exception>.Some(ex));
                    }
                }
                return result;
            }
            /// <summary>
            /// Returns a cold async: nothing happens, not even the parameter lookup, until the
            /// caller runs it. CallbackDelay then does the work, and exceptions from handleAction
            /// are logged and reported instead of failing the async.
            /// </summary>
            [Microsoft.FSharp.Core.CompilationArgumentCounts(new int[] {1, 1})]
            Microsoft.FSharp.Control.FSharpAsync<Microsoft.FSharp.Core.Unit> Addon.Interfaces.V3.IToolboxCustomNotificationV3.HandleCallbackAsync(string notificationEvent, System.Collections.Generic.IEnumerable<System.Tuple<string, string>> arguments)
            {
                return Microsoft.FSharp.Core.ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<Microsoft.FSharp.Core.Unit>(new NotificationBase.CallbackDelay(this, notificationEvent, arguments));
            }
            /// <summary>
            /// Disposes the static parameterState that every CustomAlert shares, not something
            /// owned by this instance alone, so Load, Status and callbacks of every other instance
            /// use the disposed mailbox from then on.
            /// </summary>
            void System.IDisposable.Dispose()
            {
                (NotificationBase.parameterState as System.IDisposable).Dispose();
            }
        }
        /// <summary>
        /// Builds the GetState message for PostAndReply from the channel it is handed. It picks no
        /// field; the DisplayDate getter reads the date from the full record in the reply.
        /// </summary>
        [Serializable()]
        internal sealed class DisplayDateRequest : Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Control.FSharpAsyncReplyChannel<Microsoft.FSharp.Core.FSharpOption<NotificationBase.AddonStateRecord>>, NotificationBase.AddonState>
        {
            [System.Diagnostics.DebuggerNonUserCode()]
            internal DisplayDateRequest()
            {
            }

            public override NotificationBase.AddonState Invoke(Microsoft.FSharp.Control.FSharpAsyncReplyChannel<Microsoft.FSharp.Core.FSharpOption<NotificationBase.AddonStateRecord>> rc)
            {
                return NotificationBase.AddonState.NewGetState(rc);
            }
        }
        /// <summary>
        /// Same message as DisplayDateRequest; the Title getter picks its field from the reply.
        /// </summary>
        [Serializable()]
        internal sealed class TitleRequest : Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Control.FSharpAsyncReplyChannel<Microsoft.FSharp.Core.FSharpOption<NotificationBase.AddonStateRecord>>, NotificationBase.AddonState>
        {
            [System.Diagnostics.DebuggerNonUserCode()]
            internal TitleRequest()
            {
            }

            public override NotificationBase.AddonState Invoke(Microsoft.FSharp.Control.FSharpAsyncReplyChannel<Microsoft.FSharp.Core.FSharpOption<NotificationBase.AddonStateRecord>> rc)
            {
                return NotificationBase.AddonState.NewGetState(rc);
            }
        }
        /// <summary>
        /// Same message as DisplayDateRequest; the ShortDescription getter picks its field from the
        /// reply.
        /// </summary>
        [Serializable()]
        internal sealed class ShortDescriptionRequest : Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Control.FSharpAsyncReplyChannel<Microsoft.FSharp.Core.FSharpOption<NotificationBase.AddonStateRecord>>, NotificationBase.AddonState>
        {
            [System.Diagnostics.DebuggerNonUserCode()]
            internal ShortDescriptionRequest()
            {
            }

            public override NotificationBase.AddonState Invoke(Microsoft.FSharp.Control.FSharpAsyncReplyChannel<Microsoft.FSharp.Core.FSharpOption<NotificationBase.AddonStateRecord>> rc)
            {
                return NotificationBase.AddonState.NewGetState(rc);
            }
        }
        /// <summary>
        /// Same message as DisplayDateRequest; the ToastDescription getter picks its field from the
        /// reply.
        /// </summary>
        [Serializable()]
        internal sealed class ToastDescriptionRequest : Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Control.FSharpAsyncReplyChannel<Microsoft.FSharp.Core.FSharpOption<NotificationBase.AddonStateRecord>>, NotificationBase.AddonState>
        {
            [System.Diagnostics.DebuggerNonUserCode()]
            internal ToastDescriptionRequest()
            {
            }

            public override NotificationBase.AddonState Invoke(Microsoft.FSharp.Control.FSharpAsyncReplyChannel<Microsoft.FSharp.Core.FSharpOption<NotificationBase.AddonStateRecord>> rc)
            {
                return NotificationBase.AddonState.NewGetState(rc);
            }
        }
        /// <summary>
        /// Same message as DisplayDateRequest; the ToastTitle getter picks its field from the
        /// reply.
        /// </summary>
        [Serializable()]
        internal sealed class ToastTitleRequest : Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Control.FSharpAsyncReplyChannel<Microsoft.FSharp.Core.FSharpOption<NotificationBase.AddonStateRecord>>, NotificationBase.AddonState>
        {
            [System.Diagnostics.DebuggerNonUserCode()]
            internal ToastTitleRequest()
            {
            }

            public override NotificationBase.AddonState Invoke(Microsoft.FSharp.Control.FSharpAsyncReplyChannel<Microsoft.FSharp.Core.FSharpOption<NotificationBase.AddonStateRecord>> rc)
            {
                return NotificationBase.AddonState.NewGetState(rc);
            }
        }
        /// <summary>
        /// Wraps the reply channel in a GetAdapters message for parameterState. The reply is the
        /// optional load parameters that Status reads the app-state adapter from.
        /// </summary>
        [Serializable()]
        internal sealed class StatusAdaptersRequest : Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Control.FSharpAsyncReplyChannel<Microsoft.FSharp.Core.FSharpOption<Addon.Interfaces.V3.LoadParametersV3>>, Addon.Common.UtilitiesV3.LoadParameterMsgsV3>
        {
            [System.Diagnostics.DebuggerNonUserCode()]
            internal StatusAdaptersRequest()
            {
            }

            public override Addon.Common.UtilitiesV3.LoadParameterMsgsV3 Invoke(Microsoft.FSharp.Control.FSharpAsyncReplyChannel<Microsoft.FSharp.Core.FSharpOption<Addon.Interfaces.V3.LoadParametersV3>> rc)
            {
                return Addon.Common.UtilitiesV3.LoadParameterMsgsV3.NewGetAdapters(rc);
            }
        }
        /// <summary>
        /// Same GetState message again; the HTML getter reads Html from the reply.
        /// </summary>
        [Serializable()]
        internal sealed class HtmlRequest : Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Control.FSharpAsyncReplyChannel<Microsoft.FSharp.Core.FSharpOption<NotificationBase.AddonStateRecord>>, NotificationBase.AddonState>
        {
            [System.Diagnostics.DebuggerNonUserCode()]
            internal HtmlRequest()
            {
            }

            public override NotificationBase.AddonState Invoke(Microsoft.FSharp.Control.FSharpAsyncReplyChannel<Microsoft.FSharp.Core.FSharpOption<NotificationBase.AddonStateRecord>> rc)
            {
                return NotificationBase.AddonState.NewGetState(rc);
            }
        }
        /// <summary>
        /// Last step of a successful Load. It stores the finished HTML with the resources' texts
        /// and date in the agent, and passes resources.Message on as Load's success value.
        /// </summary>
        [Serializable()]
        internal sealed class StoreHtml : Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.FSharpChoice<string, Addon.Common.Utilities.ChoiceMessage>>
        {
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public TestInterfaces.TriggerResources resources;

            [System.Diagnostics.DebuggerNonUserCode()]
            internal StoreHtml(TestInterfaces.TriggerResources resources)
            {
                this.resources = resources;
            }

            public override Microsoft.FSharp.Core.FSharpChoice<string, Addon.Common.Utilities.ChoiceMessage> Invoke(string html)
            {
                // Post returns without waiting; GetState requests posted afterwards queue behind
                // this SetState and see the new record. Title fills both title fields and Message
                // fills both description fields.
                NotificationBase.addonState.Post(NotificationBase.AddonState.NewSetState(new NotificationBase.AddonStateRecord(html, resources.Title, resources.Message, resources.Message, resources.Title, resources.DisplayDate)));
                return Microsoft.FSharp.Core.FSharpChoice<string, Addon.Common.Utilities.ChoiceMessage>.NewChoice1Of2(resources.Message);
            }
        }
        [Serializable()]
        internal sealed partial class BuildHtmlFromResources : Microsoft.FSharp.Core.FSharpFunc<TestInterfaces.TriggerResources, Microsoft.FSharp.Core.FSharpChoice<string, Addon.Common.Utilities.ChoiceMessage>>
        {
            /// <summary>
            /// owner is the alert whose buildHtml is called, and notification is the same object
            /// seen through the interface; both, with loadParameters, are captured when Load
            /// starts.
            /// </summary>
            public NotificationBase.CustomAlert owner;
            public Addon.Interfaces.V3.LoadParametersV3 loadParameters;
            public Addon.Interfaces.V3.IToolboxCustomNotificationV3 notification;

            internal BuildHtmlFromResources(NotificationBase.CustomAlert owner, Addon.Interfaces.V3.LoadParametersV3 loadParameters, Addon.Interfaces.V3.IToolboxCustomNotificationV3 notification)
            {
                this.owner = owner;
                this.loadParameters = loadParameters;
                this.notification = notification;
            }

            public override Microsoft.FSharp.Core.FSharpChoice<string, Addon.Common.Utilities.ChoiceMessage> Invoke(TestInterfaces.TriggerResources resources)
            {
                // GetExecutingAssembly yields the assembly that contains this class, so buildHtml
                // receives that assembly even when the subclass is defined in another one.
                System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
                // bind calls StoreHtml only when buildHtml succeeds. A failed buildHtml stores
                // nothing and leaves any earlier record in the agent.
                return FSharpx.Choice.bind<string, string, Addon.Common.Utilities.ChoiceMessage>(new NotificationBase.StoreHtml(resources), this.owner.buildHtml(loadParameters, notification, assembly, resources));
            }
        }
        /// <summary>
        /// Second half of the curried "%s: %s" used for DoNotTrigger reasons in Load; it applies
        /// the metadata string.
        /// </summary>
        [Serializable()]
        internal sealed class LoadReasonFormatRest : Microsoft.FSharp.Core.FSharpFunc<string, string>
        {
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public Microsoft.FSharp.Core.FSharpFunc<string, string> format;

            [System.Diagnostics.DebuggerNonUserCode()]
            internal LoadReasonFormatRest(Microsoft.FSharp.Core.FSharpFunc<string, string> format)
            {
                this.format = format;
            }

            public override string Invoke(string second)
            {
                return format.Invoke(second);
            }
        }
        /// <summary>
        /// First half: applies the message and returns LoadReasonFormatRest. InvokeFast in Load
        /// makes both calls in one go.
        /// </summary>
        [Serializable()]
        internal sealed class LoadReasonFormat : Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.FSharpFunc<string, string>>
        {
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.FSharpFunc<string, string>> format;

            [System.Diagnostics.DebuggerNonUserCode()]
            internal LoadReasonFormat(Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.FSharpFunc<string, string>> format)
            {
                this.format = format;
            }

            public override Microsoft.FSharp.Core.FSharpFunc<string, string> Invoke(string first)
            {
                Microsoft.FSharp.Core.FSharpFunc<string, string> rest = format.Invoke(first);
                return new NotificationBase.LoadReasonFormatRest(rest);
            }
        }
        /// <summary>
        /// Second half of the curried "%s: %s" used for Action reasons in Load; it applies the
        /// metadata string.
        /// </summary>
        [Serializable()]
        internal sealed class LoadActionFormatRest : Microsoft.FSharp.Core.FSharpFunc<string, string>
        {
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public Microsoft.FSharp.Core.FSharpFunc<string, string> format;

            [System.Diagnostics.DebuggerNonUserCode()]
            internal LoadActionFormatRest(Microsoft.FSharp.Core.FSharpFunc<string, string> format)
            {
                this.format = format;
            }

            public override string Invoke(string second)
            {
                return format.Invoke(second);
            }
        }
        /// <summary>
        /// First half: applies the action text and returns LoadActionFormatRest.
        /// </summary>
        [Serializable()]
        internal sealed class LoadActionFormat : Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.FSharpFunc<string, string>>
        {
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.FSharpFunc<string, string>> format;

            [System.Diagnostics.DebuggerNonUserCode()]
            internal LoadActionFormat(Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.FSharpFunc<string, string>> format)
            {
                this.format = format;
            }

            public override Microsoft.FSharp.Core.FSharpFunc<string, string> Invoke(string first)
            {
                Microsoft.FSharp.Core.FSharpFunc<string, string> rest = format.Invoke(first);
                return new NotificationBase.LoadActionFormatRest(rest);
            }
        }
        /// <summary>
        /// Same GetAdapters wrapping as StatusAdaptersRequest, used by CallbackDelay to fetch the
        /// parameters of the latest Load.
        /// </summary>
        [Serializable()]
        internal sealed class CallbackAdaptersRequest : Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Control.FSharpAsyncReplyChannel<Microsoft.FSharp.Core.FSharpOption<Addon.Interfaces.V3.LoadParametersV3>>, Addon.Common.UtilitiesV3.LoadParameterMsgsV3>
        {
            [System.Diagnostics.DebuggerNonUserCode()]
            internal CallbackAdaptersRequest()
            {
            }

            public override Addon.Common.UtilitiesV3.LoadParameterMsgsV3 Invoke(Microsoft.FSharp.Control.FSharpAsyncReplyChannel<Microsoft.FSharp.Core.FSharpOption<Addon.Interfaces.V3.LoadParametersV3>> rc)
            {
                return Addon.Common.UtilitiesV3.LoadParameterMsgsV3.NewGetAdapters(rc);
            }
        }
        /// <summary>
        /// Logger closure for callbacks. Every message, whatever its kind, goes to the adapter's
        /// Error method, tagged with the notice's Id and Version.
        /// </summary>
        [Serializable()]
        internal sealed class CallbackLogger : Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.Unit>
        {
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public AddOn.Interfaces.V1.ILoggerAdapterV1 loggerAdapter;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public string notificationId;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public int notificationVersion;

            [System.Diagnostics.DebuggerNonUserCode()]
            internal CallbackLogger(AddOn.Interfaces.V1.ILoggerAdapterV1 loggerAdapter, string notificationId, int notificationVersion)
            {
                this.loggerAdapter = loggerAdapter;
                this.notificationId = notificationId;
                this.notificationVersion = notificationVersion;
            }

            public override Microsoft.FSharp.Core.Unit Invoke(string message)
            {
                this.loggerAdapter.Error(this.notificationId, this.notificationVersion, message);
                return null;
            }
        }
        /// <summary>
        /// Three-argument closure over the telemetry adapter. OptimizedClosures gathers the chained
        /// single-argument Invoke calls from LogChoiceMessage into one call of the override below.
        /// </summary>
        [Serializable()]
        internal sealed class CallbackTelemetryAction : Microsoft.FSharp.Core.OptimizedClosures.FSharpFunc<string, Microsoft.FSharp.Core.FSharpOption<string>, Microsoft.FSharp.Core.FSharpOption<Microsoft.FSharp.Collections.FSharpMap<string, string>>, Microsoft.FSharp.Core.Unit>
        {
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public AddOn.Interfaces.V1.ITelemetryAdapterV1 telemetryAdapter;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public string notificationId;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public int notificationVersion;

            [System.Diagnostics.DebuggerNonUserCode()]
            internal CallbackTelemetryAction(AddOn.Interfaces.V1.ITelemetryAdapterV1 telemetryAdapter, string notificationId, int notificationVersion)
            {
                this.telemetryAdapter = telemetryAdapter;
                this.notificationId = notificationId;
                this.notificationVersion = notificationVersion;
            }

            /// <summary>
            /// Forwards action, metadata and properties unchanged, adding the Id and Version
            /// captured in CallbackDelay.
            /// </summary>
            public override Microsoft.FSharp.Core.Unit Invoke(string action, Microsoft.FSharp.Core.FSharpOption<string> metadata, Microsoft.FSharp.Core.FSharpOption<Microsoft.FSharp.Collections.FSharpMap<string, string>> properties)
            {
                this.telemetryAdapter.TrackAddonAction(this.notificationId, this.notificationVersion, action, metadata, properties);
                return null;
            }
        }
        /// <summary>
        /// Two-argument closure that sends an exception and its kind string to TrackException;
        /// unlike the logger and action closures, it adds no Id or Version.
        /// </summary>
        [Serializable()]
        internal sealed class CallbackTelemetryException : Microsoft.FSharp.Core.OptimizedClosures.FSharpFunc<System.Exception, string, Microsoft.FSharp.Core.Unit>
        {
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public AddOn.Interfaces.V1.ITelemetryAdapterV1 telemetryAdapter;

            [System.Diagnostics.DebuggerNonUserCode()]
            internal CallbackTelemetryException(AddOn.Interfaces.V1.ITelemetryAdapterV1 telemetryAdapter)
            {
                this.telemetryAdapter = telemetryAdapter;
            }

            public override Microsoft.FSharp.Core.Unit Invoke(System.Exception exception, string kind)
            {
                this.telemetryAdapter.TrackException(exception, kind);
                return null;
            }
        }
        [Serializable()]
        internal sealed partial class CallbackBody : Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Control.FSharpAsync<Microsoft.FSharp.Core.Unit>>
        {
            /// <summary>
            /// owner, event and arguments come from HandleCallbackAsync. The parameters and the
            /// three reporting closures are built in CallbackDelay from the latest Load's
            /// parameters.
            /// </summary>
            public NotificationBase.CustomAlert owner;
            public string notificationEvent;
            public System.Collections.Generic.IEnumerable<System.Tuple<string, string>> arguments;
            public Addon.Interfaces.V3.IToolboxCustomNotificationV3 notification;
            public Addon.Interfaces.V3.LoadParametersV3 loadParameters;
            public Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.Unit> logger;
            public Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpOption<string>, Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpOption<Microsoft.FSharp.Collections.FSharpMap<string, string>>, Microsoft.FSharp.Core.Unit>>> telemetryAction;
            public Microsoft.FSharp.Core.FSharpFunc<System.Exception, Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.Unit>> telemetryException;

            internal CallbackBody(NotificationBase.CustomAlert owner, string notificationEvent, System.Collections.Generic.IEnumerable<System.Tuple<string, string>> arguments, Addon.Interfaces.V3.IToolboxCustomNotificationV3 notification, Addon.Interfaces.V3.LoadParametersV3 loadParameters, Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.Unit> logger, Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpOption<string>, Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpOption<Microsoft.FSharp.Collections.FSharpMap<string, string>>, Microsoft.FSharp.Core.Unit>>> telemetryAction, Microsoft.FSharp.Core.FSharpFunc<System.Exception, Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.Unit>> telemetryException)
            {
                this.owner = owner;
                this.notificationEvent = notificationEvent;
                this.arguments = arguments;
                this.notification = notification;
                this.loadParameters = loadParameters;
                this.logger = logger;
                this.telemetryAction = telemetryAction;
                this.telemetryException = telemetryException;
            }

            /// <summary>
            /// Runs handleAction synchronously once the async starts. A Choice2Of2 result is logged
            /// and sent to telemetry through LogChoiceMessage; Choice1Of2 needs nothing more.
            /// Either way the async finishes with unit, so a failed action is not visible to the
            /// caller.
            /// </summary>
            public override Microsoft.FSharp.Control.FSharpAsync<Microsoft.FSharp.Core.Unit> Invoke(Microsoft.FSharp.Core.Unit unitVar)
            {
                // loadParameters here are the ones parameterState returned, not anything passed by
                // the caller of HandleCallbackAsync.
                Microsoft.FSharp.Core.FSharpChoice<Microsoft.FSharp.Core.Unit, Addon.Common.Utilities.ChoiceMessage> resultAction = this.owner.handleAction(notificationEvent, arguments, loadParameters, notification);
                // This test is what lets LogChoiceMessage cast to Choice2Of2 without checking.
                if (resultAction is Microsoft.FSharp.Core.FSharpChoice<Microsoft.FSharp.Core.Unit, Addon.Common.Utilities.ChoiceMessage>.Choice2Of2)
                {
                    NotificationBase.LogChoiceMessage(logger, telemetryAction, telemetryException, resultAction, null);
                }
                return Microsoft.FSharp.Core.ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
            }
        }
        /// <summary>
        /// Handler half of the TryWith in CallbackDelay. Any exception raised while CallbackBody
        /// runs ends here, including ones from LogChoiceMessage or the adapters it calls.
        /// </summary>
        [Serializable()]
        internal sealed class CallbackExceptionHandler : Microsoft.FSharp.Core.FSharpFunc<System.Exception, Microsoft.FSharp.Control.FSharpAsync<Microsoft.FSharp.Core.Unit>>
        {
            public Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.Unit> logger;
            public Microsoft.FSharp.Core.FSharpFunc<System.Exception, Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.Unit>> telemetryException;

            [System.Diagnostics.DebuggerNonUserCode()]
            internal CallbackExceptionHandler(Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.Unit> logger, Microsoft.FSharp.Core.FSharpFunc<System.Exception, Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.Unit>> telemetryException)
            {
                this.logger = logger;
                this.telemetryException = telemetryException;
            }

            public override Microsoft.FSharp.Control.FSharpAsync<Microsoft.FSharp.Core.Unit> Invoke(System.Exception exception)
            {
                // The log text is "handlecallbackasync_exception: " followed by the exception's
                // ToString; the same constant is the telemetry kind on the next line.
                logger.Invoke(Microsoft.FSharp.Core.PrintfModule.PrintFormatToStringThen<Microsoft.FSharp.Core.FSharpFunc<string, string>>(new Microsoft.FSharp.Core.PrintfFormat<Microsoft.FSharp.Core.FSharpFunc<string, string>, Microsoft.FSharp.Core.Unit, string, string, string>("handlecallbackasync_exception: %s")).Invoke(exception.ToString()));
                telemetryException.Invoke(exception).Invoke("handlecallbackasync_exception");
                // Returning Zero swallows the exception, so the callback's async completes
                // normally.
                return Microsoft.FSharp.Core.ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
            }
        }
        [Serializable()]
        internal sealed partial class CallbackDelay : Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Control.FSharpAsync<Microsoft.FSharp.Core.Unit>>
        {
            public NotificationBase.CustomAlert owner;
            public string notificationEvent;
            public System.Collections.Generic.IEnumerable<System.Tuple<string, string>> arguments;

            internal CallbackDelay(NotificationBase.CustomAlert owner, string notificationEvent, System.Collections.Generic.IEnumerable<System.Tuple<string, string>> arguments)
            {
                this.owner = owner;
                this.notificationEvent = notificationEvent;
                this.arguments = arguments;
            }

            /// <summary>
            /// Runs when the async starts. It asks parameterState for the latest load parameters,
            /// blocking until the reply; with none stored, the callback does nothing. Otherwise it
            /// builds the logger and telemetry closures from those parameters and returns the
            /// handleAction step wrapped in TryWith. The lookup sits outside the TryWith, so an
            /// exception from it is not caught by CallbackExceptionHandler.
            /// </summary>
            public override Microsoft.FSharp.Control.FSharpAsync<Microsoft.FSharp.Core.Unit> Invoke(Microsoft.FSharp.Core.Unit unitVar)
            {
                Addon.Interfaces.V3.IToolboxCustomNotificationV3 notification = this.owner;
                Microsoft.FSharp.Core.FSharpOption<Addon.Interfaces.V3.LoadParametersV3> option = NotificationBase.parameterState.PostAndReply<Microsoft.FSharp.Core.FSharpOption<Addon.Interfaces.V3.LoadParametersV3>>(new NotificationBase.CallbackAdaptersRequest(), null);
                if (option != null)
                {
                    Addon.Interfaces.V3.LoadParametersV3 p = option.Value;
                    Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.Unit> logger;
                    AddOn.Interfaces.V1.ILoggerAdapterV1 loggerAdapter = p.loggerAdapter;
                    string notificationId = notification.Id;
                    int notificationVersion = notification.Version;
                    // Id and Version are read through the interface here, so every log line from
                    // this callback carries the values given to the CustomAlert constructor.
                    logger = new NotificationBase.CallbackLogger(loggerAdapter, notificationId, notificationVersion);
                    Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpOption<string>, Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpOption<Microsoft.FSharp.Collections.FSharpMap<string, string>>, Microsoft.FSharp.Core.Unit>>> telemetryAction;
                    AddOn.Interfaces.V1.ITelemetryAdapterV1 telemetryAdapter = p.telemetryAdapter;
                    notificationId = notification.Id;
                    notificationVersion = notification.Version;
                    telemetryAction = new NotificationBase.CallbackTelemetryAction(telemetryAdapter, notificationId, notificationVersion);
                    telemetryAdapter = p.telemetryAdapter;
                    // The exception closure takes only the adapter; the exception and kind arrive
                    // at call time.
                    Microsoft.FSharp.Core.FSharpFunc<System.Exception, Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.Unit>> telemetryException = new NotificationBase.CallbackTelemetryException(telemetryAdapter);
                    // Delay makes CallbackBody run inside the TryWith, so exceptions thrown by
                    // handleAction are caught rather than escaping while the computation is being
                    // built.
                    return Microsoft.FSharp.Core.ExtraTopLevelOperators.DefaultAsyncBuilder.TryWith<Microsoft.FSharp.Core.Unit>(Microsoft.FSharp.Core.ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<Microsoft.FSharp.Core.Unit>(new NotificationBase.CallbackBody(this.owner, notificationEvent, arguments, notification, p, logger, telemetryAction, telemetryException)), new NotificationBase.CallbackExceptionHandler(logger, telemetryException));
                }
                else
                {
                    // Without parameters there is no logger either, so nothing is logged or
                    // reported for this callback.
                    return Microsoft.FSharp.Core.ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
                }
            }
        }
        /// <summary>
        /// Second half of the curried "%s : %s" used for DoNotTrigger log lines in
        /// LogChoiceMessage; it applies the metadata string.
        /// </summary>
        [Serializable()]
        internal sealed class DoNotTriggerLogFormatRest : Microsoft.FSharp.Core.FSharpFunc<string, string>
        {
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public Microsoft.FSharp.Core.FSharpFunc<string, string> format;

            [System.Diagnostics.DebuggerNonUserCode()]
            internal DoNotTriggerLogFormatRest(Microsoft.FSharp.Core.FSharpFunc<string, string> format)
            {
                this.format = format;
            }

            public override string Invoke(string second)
            {
                return format.Invoke(second);
            }
        }
        /// <summary>
        /// First half: applies the message and returns DoNotTriggerLogFormatRest.
        /// </summary>
        [Serializable()]
        internal sealed class DoNotTriggerLogFormat : Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.FSharpFunc<string, string>>
        {
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.FSharpFunc<string, string>> format;

            [System.Diagnostics.DebuggerNonUserCode()]
            internal DoNotTriggerLogFormat(Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.FSharpFunc<string, string>> format)
            {
                this.format = format;
            }

            public override Microsoft.FSharp.Core.FSharpFunc<string, string> Invoke(string first)
            {
                Microsoft.FSharp.Core.FSharpFunc<string, string> rest = format.Invoke(first);
                return new NotificationBase.DoNotTriggerLogFormatRest(rest);
            }
        }
        /// <summary>
        /// Second half of the curried "%s: %s" used for exception log lines; it applies the
        /// exception's ToString text.
        /// </summary>
        [Serializable()]
        internal sealed class ExceptionLogFormatRest : Microsoft.FSharp.Core.FSharpFunc<string, string>
        {
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public Microsoft.FSharp.Core.FSharpFunc<string, string> format;

            [System.Diagnostics.DebuggerNonUserCode()]
            internal ExceptionLogFormatRest(Microsoft.FSharp.Core.FSharpFunc<string, string> format)
            {
                this.format = format;
            }

            public override string Invoke(string second)
            {
                return format.Invoke(second);
            }
        }
        /// <summary>
        /// First half: applies the failure kind and returns ExceptionLogFormatRest.
        /// </summary>
        [Serializable()]
        internal sealed class ExceptionLogFormat : Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.FSharpFunc<string, string>>
        {
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.FSharpFunc<string, string>> format;

            [System.Diagnostics.DebuggerNonUserCode()]
            internal ExceptionLogFormat(Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.FSharpFunc<string, string>> format)
            {
                this.format = format;
            }

            public override Microsoft.FSharp.Core.FSharpFunc<string, string> Invoke(string first)
            {
                Microsoft.FSharp.Core.FSharpFunc<string, string> rest = format.Invoke(first);
                return new NotificationBase.ExceptionLogFormatRest(rest);
            }
        }
        /// <summary>
        /// Second half of the curried "%s: %s" used for Action log lines; it applies the metadata
        /// string.
        /// </summary>
        [Serializable()]
        internal sealed class ActionLogFormatRest : Microsoft.FSharp.Core.FSharpFunc<string, string>
        {
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public Microsoft.FSharp.Core.FSharpFunc<string, string> format;

            [System.Diagnostics.DebuggerNonUserCode()]
            internal ActionLogFormatRest(Microsoft.FSharp.Core.FSharpFunc<string, string> format)
            {
                this.format = format;
            }

            public override string Invoke(string second)
            {
                return format.Invoke(second);
            }
        }
        /// <summary>
        /// First half: applies the action text and returns ActionLogFormatRest.
        /// </summary>
        [Serializable()]
        internal sealed class ActionLogFormat : Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.FSharpFunc<string, string>>
        {
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.FSharpFunc<string, string>> format;

            [System.Diagnostics.DebuggerNonUserCode()]
            internal ActionLogFormat(Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.FSharpFunc<string, string>> format)
            {
                this.format = format;
            }

            public override Microsoft.FSharp.Core.FSharpFunc<string, string> Invoke(string first)
            {
                Microsoft.FSharp.Core.FSharpFunc<string, string> rest = format.Invoke(first);
                return new NotificationBase.ActionLogFormatRest(rest);
            }
        }
    }
}
