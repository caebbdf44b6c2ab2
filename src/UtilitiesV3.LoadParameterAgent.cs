/*
 * Keeps the most recently loaded add-on parameters inside an F# mailbox agent and hands them out
 * on request. Callers post a Load message to replace the held LoadParametersV3, or a GetAdapters
 * message carrying a reply channel to read the held value back as an option. AgentLoop starts
 * ParameterStateLoop with no parameters (null, which is F# None). After that, ReceiveNext waits
 * for one message and HandleMessage processes it and re-enters ParameterStateLoop with the new or
 * unchanged value. The state therefore travels from step to step in closure fields, not in a
 * shared mutable variable. The remaining closures format metadata maps and curried string
 * functions, pick the telemetry and logger adapters out of parameters, build GetAdapters messages
 * and forward calls to a logger adapter.
 */
namespace Addon.Common
{
  using Microsoft.FSharp.Collections;
  using Microsoft.FSharp.Control;
  using Microsoft.FSharp.Core;
  using System;
  using System.Collections.Generic;
  using System.Linq;
  
  public static partial class UtilitiesV3
  {
    /// <summary>
    ///  Load parameters agent messages
    /// </summary>
    public abstract partial class LoadParameterMsgsV3 : IEquatable<LoadParameterMsgsV3>, global::System.Collections.IStructuralEquatable
    {
      /// <summary>
      /// Message case carrying a complete LoadParametersV3 that becomes the agent's new state when
      /// handled; in the debugger it is shown through LoadDebugView.
      /// </summary>
      [global::System.Serializable]
      [global::System.Runtime.CompilerServices.SpecialName]
      [global::System.Diagnostics.DebuggerTypeProxyAttribute(typeof(global::Addon.Common.UtilitiesV3.LoadParameterMsgsV3.LoadDebugView))]
      [global::System.Diagnostics.DebuggerDisplayAttribute("{__DebugDisplay(),nq}")]
      public class Load : LoadParameterMsgsV3 {
        /// <summary>
        /// Set only by the constructor and never reassigned; hidden from the debugger because
        /// LoadDebugView exposes the same value as Item.
        /// </summary>
        [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        internal readonly global::Addon.Interfaces.V3.LoadParametersV3 item;
        /// <summary>
        /// Internal, so code outside this assembly cannot create the case directly.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        internal Load(global::Addon.Interfaces.V3.LoadParametersV3 item) {
          this.item = item;
        }
        
        /// <summary>
        /// The mapping attribute marks Item as field 0 of union case 0, which is how F# reflection
        /// and pattern matching locate the payload.
        /// </summary>
        [global::Microsoft.FSharp.Core.CompilationMappingAttribute(global::Microsoft.FSharp.Core.SourceConstructFlags.Field, 0, 0)]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public global::Addon.Interfaces.V3.LoadParametersV3 Item {
          [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
          get { return this.item; }
        }

        }

      /// <summary>
      /// Message case carrying a reply channel; HandleMessage answers it with whatever parameter
      /// option it was built with, so a request handled before any Load gets None.
      /// </summary>
      [global::System.Serializable]
      [global::System.Runtime.CompilerServices.SpecialName]
      [global::System.Diagnostics.DebuggerTypeProxyAttribute(typeof(global::Addon.Common.UtilitiesV3.LoadParameterMsgsV3.GetAdaptersDebugView))]
      [global::System.Diagnostics.DebuggerDisplayAttribute("{__DebugDisplay(),nq}")]
      public class GetAdapters : LoadParameterMsgsV3 {
        /// <summary>
        /// The channel the handler replies on; the caller waiting on it is released only when that
        /// reply is sent.
        /// </summary>
        [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        internal readonly FSharpAsyncReplyChannel<FSharpOption<global::Addon.Interfaces.V3.LoadParametersV3>> item;
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        internal GetAdapters(FSharpAsyncReplyChannel<FSharpOption<global::Addon.Interfaces.V3.LoadParametersV3>> item) {
          this.item = item;
        }
        
        /// <summary>
        /// Marks Item as field 0 of union case 1, the second case after Load.
        /// </summary>
        [global::Microsoft.FSharp.Core.CompilationMappingAttribute(global::Microsoft.FSharp.Core.SourceConstructFlags.Field, 1, 0)]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public FSharpAsyncReplyChannel<FSharpOption<global::Addon.Interfaces.V3.LoadParametersV3>> Item {
          [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
          get { return this.item; }
        }

      }

      /// <summary>
      /// Debugger proxy for Load that surfaces the hidden item field as a plain Item property.
      /// </summary>
      [global::System.Runtime.CompilerServices.SpecialName]
      internal class LoadDebugView {
        [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        internal global::Addon.Common.UtilitiesV3.LoadParameterMsgsV3.Load _obj;
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public LoadDebugView(global::Addon.Common.UtilitiesV3.LoadParameterMsgsV3.Load obj) {
          this._obj = obj;
        }
        
        /// <summary>
        /// Reads the target's internal item directly, so the debugger shows the same reference the
        /// message holds.
        /// </summary>
        [global::Microsoft.FSharp.Core.CompilationMappingAttribute(global::Microsoft.FSharp.Core.SourceConstructFlags.Field, 0, 0)]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public global::Addon.Interfaces.V3.LoadParametersV3 Item {
          [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
          get { return this._obj.item; }
        }

        }

      /// <summary>
      /// Debugger proxy for GetAdapters, surfacing the reply channel the same way LoadDebugView
      /// surfaces the parameters.
      /// </summary>
      [global::System.Runtime.CompilerServices.SpecialName]
      internal class GetAdaptersDebugView {
        [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        internal global::Addon.Common.UtilitiesV3.LoadParameterMsgsV3.GetAdapters _obj;
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public GetAdaptersDebugView(global::Addon.Common.UtilitiesV3.LoadParameterMsgsV3.GetAdapters obj) {
          this._obj = obj;
        }
        
        [global::Microsoft.FSharp.Core.CompilationMappingAttribute(global::Microsoft.FSharp.Core.SourceConstructFlags.Field, 1, 0)]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public FSharpAsyncReplyChannel<FSharpOption<global::Addon.Interfaces.V3.LoadParametersV3>> Item {
          [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
          get { return this._obj.item; }
        }

        }

      /// <summary>
      /// Structural equality with a caller-supplied comparer: two messages are equal only when
      /// their tags match and their payloads compare equal under comp; a non-message or null
      /// argument gives false.
      /// </summary>
      public bool Equals(object obj, global::System.Collections.IEqualityComparer comp)
      {
        if (this != null)
        {
          var objT = obj as LoadParameterMsgsV3;
          if (objT != null)
          {
            // Tags are compared before any cast, so when this is a Load the cast of objT to Load
            // below cannot fail.
            int tagThis = this.Tag;
            int tagObjT = objT.Tag;
            if (tagThis == tagObjT) {
              LoadParameterMsgsV3.Load objLoad;
              global::Addon.Interfaces.V3.LoadParametersV3 ts;
              // For Load the comparer is passed on to LoadParametersV3.Equals, so nested fields
              // use the same comparison rules.
              if (this is Load) {
                objLoad = (Load)objT;
                ts = ((Load)this).item;
                return ts.Equals(objLoad.item, comp
                );
              }
              // The code treats any matching pair that is not Load as GetAdapters and casts both
              // sides accordingly.
              LoadParameterMsgsV3.GetAdapters objGetAdapters;
              FSharpAsyncReplyChannel<FSharpOption<global::Addon.Interfaces.V3.LoadParametersV3>> ys;
              objGetAdapters = (GetAdapters)objT;
              ys = ((GetAdapters)this).item;
              // Reply channels are compared with F# generic equality under comp rather than a
              // payload-specific Equals.
              return global::Microsoft.FSharp.Core.LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<FSharpAsyncReplyChannel<FSharpOption<global::Addon.Interfaces.V3.LoadParametersV3>>>(comp, ys, objGetAdapters.item);
            }
            else return false;
          }
          else return false;
        }
        else return obj == null;
      }

      /// <summary>
      /// Typed equality without a comparer; it follows the same tag-then-payload order as the
      /// overload above, but uses the default Equals of LoadParametersV3 for Load payloads.
      /// </summary>
      public bool Equals(LoadParameterMsgsV3 obj)
      {
        if (this != null)
        {
          // The cast cannot change the type here; it works as the null check, so Equals(null) on a
          // message returns false.
          var objT = obj as LoadParameterMsgsV3;
          if (objT != null)
          {
            int tagThis = this.Tag;
            int tagObjT = objT.Tag;
            if (tagThis == tagObjT) {
              LoadParameterMsgsV3.Load thisLoad;
              if (this is Load) {
                thisLoad = (Load)this;
                return thisLoad.item.Equals(((Load)obj).item
                );
              }
              LoadParameterMsgsV3.GetAdapters thisGetAdapters;
              thisGetAdapters = (GetAdapters)this;
              // Uses F# equivalence-relation equality for the reply channels, the mode behind F#'s
              // = operator.
              return global::Microsoft.FSharp.Core.LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<FSharpAsyncReplyChannel<FSharpOption<global::Addon.Interfaces.V3.LoadParametersV3>>>(thisGetAdapters.item, ((GetAdapters)obj).item);
            }
            else return false;
          }
          else return false;
        }
        else return obj == null;
      }

      /// <summary>
      /// Sealed so neither case can replace it; anything that is not a LoadParameterMsgsV3,
      /// including null, is unequal, and everything else goes to the typed Equals.
      /// </summary>
      public sealed override bool Equals(object obj) {
        var objT = obj as LoadParameterMsgsV3;
        if (objT != null) {
          return Equals(objT);
        }
        else return false;
      }


      }
    /// <summary>
    ///  Load and process addon parameters
    /// </summary>
    /// <param name="inbox">agent message queue</param>
    [global::System.Serializable]
    internal sealed class AgentLoop : global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Control.FSharpMailboxProcessor<UtilitiesV3.LoadParameterMsgsV3>, global::Microsoft.FSharp.Control.FSharpAsync<global::Microsoft.FSharp.Core.Unit>>
    {
      /// <summary>
      /// Holds no state; each call to Invoke starts a fresh loop.
      /// </summary>
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      internal AgentLoop() {}
      
      /// <summary>
      /// The body handed to the mailbox: given the inbox, it returns the async workflow that runs
      /// the agent for as long as the loop keeps recursing.
      /// </summary>
      public override global::Microsoft.FSharp.Control.FSharpAsync<global::Microsoft.FSharp.Core.Unit> Invoke(global::Microsoft.FSharp.Control.FSharpMailboxProcessor<UtilitiesV3.LoadParameterMsgsV3> inbox) {
        // null is the F# representation of None here, so the agent starts with no parameters
        // loaded.
        return UtilitiesV3.ParameterStateLoop<Unit>(inbox, null
        );
      }

      }

    /// <summary>
    /// One closure is built per received message; it carries the inbox and the state as it stood
    /// when that message was awaited.
    /// </summary>
    [global::System.Serializable]
    internal sealed class HandleMessage<TResult> : global::Microsoft.FSharp.Core.FSharpFunc<UtilitiesV3.LoadParameterMsgsV3, global::Microsoft.FSharp.Control.FSharpAsync<TResult>>
    {
      [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public FSharpMailboxProcessor<UtilitiesV3.LoadParameterMsgsV3> inbox;
      /// <summary>
      /// Parameter option current before this message; None (null) until some Load has been
      /// handled.
      /// </summary>
      public global::Microsoft.FSharp.Core.FSharpOption<global::Addon.Interfaces.V3.LoadParametersV3> parameters;
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      internal HandleMessage(FSharpMailboxProcessor<UtilitiesV3.LoadParameterMsgsV3> inbox, global::Microsoft.FSharp.Core.FSharpOption<global::Addon.Interfaces.V3.LoadParametersV3> parameters) {
        this.inbox = inbox;
        this.parameters = parameters;
      }
      
      /// <summary>
      /// Handles one message and hands the resulting state to ParameterStateLoop. A GetAdapters request never
      /// changes the stored parameters. A Load replaces them outright, so the last Load received
      /// wins and nothing is merged.
      /// </summary>
      public override global::Microsoft.FSharp.Control.FSharpAsync<TResult> Invoke(UtilitiesV3.LoadParameterMsgsV3 _arg1) {
        // GetAdapters is matched first; any other message is cast straight to Load.
        UtilitiesV3.LoadParameterMsgsV3.GetAdapters objGetAdapters;
        if (_arg1 is UtilitiesV3.LoadParameterMsgsV3.GetAdapters) {
          objGetAdapters = (UtilitiesV3.LoadParameterMsgsV3.GetAdapters)_arg1;
          var rc = objGetAdapters.item;
          // The reply is sent before the loop continues, so the waiting caller is released before
          // the agent waits for its next message.
          rc.Reply(this.parameters);
          // State is passed on unchanged, so reads never alter what later reads or loads see.
          return UtilitiesV3.ParameterStateLoop<TResult>(this.inbox, this.parameters
          );
        }
        UtilitiesV3.LoadParameterMsgsV3.Load objLoad;
        objLoad = (UtilitiesV3.LoadParameterMsgsV3.Load)_arg1;
        var loadParameters = objLoad.item;
        // The payload is wrapped in Some without inspection, so a Load carrying null yields
        // Some(null) rather than None.
        return UtilitiesV3.ParameterStateLoop<TResult>(this.inbox, FSharpOption<global::Addon.Interfaces.V3.LoadParametersV3>.Some(loadParameters)
        );
      }

      }

    /// <summary>
    /// Deferred step of the loop: invoking it with unit builds the async that waits for the next
    /// message and then dispatches it.
    /// </summary>
    [global::System.Serializable]
    internal sealed class ReceiveNext<TResult> : global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Core.Unit, global::Microsoft.FSharp.Control.FSharpAsync<TResult>>
    {
      [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public FSharpMailboxProcessor<UtilitiesV3.LoadParameterMsgsV3> inbox;
      /// <summary>
      /// State to hand to the HandleMessage built for the next message.
      /// </summary>
      public global::Microsoft.FSharp.Core.FSharpOption<global::Addon.Interfaces.V3.LoadParametersV3> parameters;
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      internal ReceiveNext(FSharpMailboxProcessor<UtilitiesV3.LoadParameterMsgsV3> inbox, global::Microsoft.FSharp.Core.FSharpOption<global::Addon.Interfaces.V3.LoadParametersV3> parameters) {
        this.inbox = inbox;
        this.parameters = parameters;
      }
      
      public override global::Microsoft.FSharp.Control.FSharpAsync<TResult> Invoke(Unit unitVar) {
        // Receive(null) passes a None timeout, so the wait has no time limit; Bind runs
        // HandleMessage only after a message has arrived, and a new HandleMessage captures this
        // step's parameters each time.
        return ExtraTopLevelOperators.DefaultAsyncBuilder.Bind<UtilitiesV3.LoadParameterMsgsV3, TResult>(inbox.Receive(null
        ), new UtilitiesV3.HandleMessage<TResult>(inbox, this.parameters
        )
        );
      }

      }

    [global::System.Serializable]
    internal sealed class FormatMetaValue : global::Microsoft.FSharp.Core.FSharpFunc<string, string>
    {
      [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public global::Microsoft.FSharp.Core.FSharpFunc<string, string> clo2;
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      internal FormatMetaValue(global::Microsoft.FSharp.Core.FSharpFunc<string, string> clo2) {
        this.clo2 = clo2;
      }
      
      /// <summary>
      /// Passes the argument through unchanged to the wrapped stage.
      /// </summary>
      public override string Invoke(string arg20) {
        return clo2.Invoke(arg20);
      }

      }

    [global::System.Serializable]
    internal sealed class FormatMetaKey : global::Microsoft.FSharp.Core.FSharpFunc<string, global::Microsoft.FSharp.Core.FSharpFunc<string, string>>
    {
      [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public global::Microsoft.FSharp.Core.FSharpFunc<string, global::Microsoft.FSharp.Core.FSharpFunc<string, string>> clo1;
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      internal FormatMetaKey(global::Microsoft.FSharp.Core.FSharpFunc<string, global::Microsoft.FSharp.Core.FSharpFunc<string, string>> clo1) {
        this.clo1 = clo1;
      }
      
      public override global::Microsoft.FSharp.Core.FSharpFunc<string, string> Invoke(string arg10) {
        global::Microsoft.FSharp.Core.FSharpFunc<string, string> clo2_2;
        clo2_2 = clo1.Invoke(arg10);
        return new UtilitiesV3.FormatMetaValue(clo2_2);
      }

      }

    /// <summary>
    /// Turns one map entry into "key: value", for example key "env" and value "prod" give "env:
    /// prod".
    /// </summary>
    [global::System.Serializable]
    internal sealed class FormatMetaEntry : global::Microsoft.FSharp.Core.FSharpFunc<global::System.Collections.Generic.KeyValuePair<string, string>, string>
    {
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      internal FormatMetaEntry() {}
      
      public override string Invoke(global::System.Collections.Generic.KeyValuePair<string, string> kvp) {
        // The format object is rebuilt on every call; its type fixes two string holes in order,
        // key then value.
        var clo1_2 = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"));
        // InvokeFast supplies both arguments; since FormatMetaKey is a plain one-argument closure,
        // this goes through Invoke(key) and then the returned stage's Invoke(value).
        return FSharpFunc<string, string>.InvokeFast<string>(new UtilitiesV3.FormatMetaKey(clo1_2
        ), kvp.Key, kvp.Value
        );
      }

      }

    /// <summary>
    /// Renders a whole metadata map as one string, for example a map of b→2 and a→1 becomes "a:
    /// 1;b: 2".
    /// </summary>
    [global::System.Serializable]
    internal sealed class FormatMetaData : global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Collections.FSharpMap<string, string>, string>
    {
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      internal FormatMetaData() {}
      
      public override string Invoke(global::Microsoft.FSharp.Collections.FSharpMap<string, string> meta) {
        // F# maps enumerate in ascending key order, so the output does not depend on insertion
        // order; entries are joined with a bare ";" and an empty map yields an empty string.
        return string.Join(";", SeqModule.Map<global::System.Collections.Generic.KeyValuePair<string, string>, string>(new UtilitiesV3.FormatMetaEntry()
        , meta
        )
        );
      }

      }

    /// <summary>
    /// Second stage of a two-argument curried string function: applies the last argument and
    /// returns the result.
    /// </summary>
    [global::System.Serializable]
    internal sealed class FormatPairSecond : global::Microsoft.FSharp.Core.FSharpFunc<string, string>
    {
      [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public global::Microsoft.FSharp.Core.FSharpFunc<string, string> clo2;
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      internal FormatPairSecond(global::Microsoft.FSharp.Core.FSharpFunc<string, string> clo2) {
        this.clo2 = clo2;
      }
      
      public override string Invoke(string arg20) {
        return clo2.Invoke(arg20);
      }

      }

    /// <summary>
    /// First stage of a two-argument curried string function: applies the first argument and wraps
    /// the partial result in FormatPairSecond.
    /// </summary>
    [global::System.Serializable]
    internal sealed class FormatPairFirst : global::Microsoft.FSharp.Core.FSharpFunc<string, global::Microsoft.FSharp.Core.FSharpFunc<string, string>>
    {
      [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public global::Microsoft.FSharp.Core.FSharpFunc<string, global::Microsoft.FSharp.Core.FSharpFunc<string, string>> clo1;
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      internal FormatPairFirst(global::Microsoft.FSharp.Core.FSharpFunc<string, global::Microsoft.FSharp.Core.FSharpFunc<string, string>> clo1) {
        this.clo1 = clo1;
      }
      
      public override global::Microsoft.FSharp.Core.FSharpFunc<string, string> Invoke(string arg10) {
        global::Microsoft.FSharp.Core.FSharpFunc<string, string> clo2_2;
        clo2_2 = clo1.Invoke(arg10);
        return new UtilitiesV3.FormatPairSecond(clo2_2);
      }

      }

    /// <summary>
    /// Last stage of a three-argument curried string function: applies the third argument and
    /// returns the final string.
    /// </summary>
    [global::System.Serializable]
    internal sealed class FormatTripleThird : global::Microsoft.FSharp.Core.FSharpFunc<string, string>
    {
      [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public global::Microsoft.FSharp.Core.FSharpFunc<string, string> clo3;
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      internal FormatTripleThird(global::Microsoft.FSharp.Core.FSharpFunc<string, string> clo3) {
        this.clo3 = clo3;
      }
      
      public override string Invoke(string arg30) {
        return clo3.Invoke(arg30);
      }

      }

    /// <summary>
    /// Middle stage: applies the second argument and wraps the remaining function in
    /// FormatTripleThird.
    /// </summary>
    [global::System.Serializable]
    internal sealed class FormatTripleSecond : global::Microsoft.FSharp.Core.FSharpFunc<string, global::Microsoft.FSharp.Core.FSharpFunc<string, string>>
    {
      [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public global::Microsoft.FSharp.Core.FSharpFunc<string, global::Microsoft.FSharp.Core.FSharpFunc<string, string>> clo2;
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      internal FormatTripleSecond(global::Microsoft.FSharp.Core.FSharpFunc<string, global::Microsoft.FSharp.Core.FSharpFunc<string, string>> clo2) {
        this.clo2 = clo2;
      }
      
      public override global::Microsoft.FSharp.Core.FSharpFunc<string, string> Invoke(string arg20) {
        global::Microsoft.FSharp.Core.FSharpFunc<string, string> clo3_2;
        clo3_2 = clo2.Invoke(arg20);
        return new UtilitiesV3.FormatTripleThird(clo3_2);
      }

      }

    /// <summary>
    /// Entry stage for three curried string arguments; each stage applies exactly one argument and
    /// wraps what is left, so all three must be supplied before any string is produced.
    /// </summary>
    [global::System.Serializable]
    internal sealed class FormatTripleFirst : global::Microsoft.FSharp.Core.FSharpFunc<string, global::Microsoft.FSharp.Core.FSharpFunc<string, global::Microsoft.FSharp.Core.FSharpFunc<string, string>>>
    {
      [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public global::Microsoft.FSharp.Core.FSharpFunc<string, global::Microsoft.FSharp.Core.FSharpFunc<string, global::Microsoft.FSharp.Core.FSharpFunc<string, string>>> clo1;
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      internal FormatTripleFirst(global::Microsoft.FSharp.Core.FSharpFunc<string, global::Microsoft.FSharp.Core.FSharpFunc<string, global::Microsoft.FSharp.Core.FSharpFunc<string, string>>> clo1) {
        this.clo1 = clo1;
      }
      
      public override global::Microsoft.FSharp.Core.FSharpFunc<string, global::Microsoft.FSharp.Core.FSharpFunc<string, string>> Invoke(string arg10) {
        global::Microsoft.FSharp.Core.FSharpFunc<string, global::Microsoft.FSharp.Core.FSharpFunc<string, string>> clo2_2;
        clo2_2 = clo1.Invoke(arg10);
        return new UtilitiesV3.FormatTripleSecond(clo2_2);
      }

      }

    /// <summary>
    /// Second stage of another two-argument curried string function, passing its argument through
    /// unchanged.
    /// </summary>
    [global::System.Serializable]
    internal sealed class FormatOtherPairSecond : global::Microsoft.FSharp.Core.FSharpFunc<string, string>
    {
      [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public global::Microsoft.FSharp.Core.FSharpFunc<string, string> clo2;
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      internal FormatOtherPairSecond(global::Microsoft.FSharp.Core.FSharpFunc<string, string> clo2) {
        this.clo2 = clo2;
      }
      
      public override string Invoke(string arg20) {
        return clo2.Invoke(arg20);
      }

      }

    /// <summary>
    /// First stage of that pair: applies the first argument and wraps the rest in
    /// FormatOtherPairSecond.
    /// </summary>
    [global::System.Serializable]
    internal sealed class FormatOtherPairFirst : global::Microsoft.FSharp.Core.FSharpFunc<string, global::Microsoft.FSharp.Core.FSharpFunc<string, string>>
    {
      [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public global::Microsoft.FSharp.Core.FSharpFunc<string, global::Microsoft.FSharp.Core.FSharpFunc<string, string>> clo1;
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      internal FormatOtherPairFirst(global::Microsoft.FSharp.Core.FSharpFunc<string, global::Microsoft.FSharp.Core.FSharpFunc<string, string>> clo1) {
        this.clo1 = clo1;
      }
      
      public override global::Microsoft.FSharp.Core.FSharpFunc<string, string> Invoke(string arg10) {
        global::Microsoft.FSharp.Core.FSharpFunc<string, string> clo2_2;
        clo2_2 = clo1.Invoke(arg10);
        return new UtilitiesV3.FormatOtherPairSecond(clo2_2);
      }

      }


    /// <summary>
    /// Projects loaded parameters onto the two adapters they carry.
    /// </summary>
    [global::System.Serializable]
    internal sealed class SelectAdapters : global::Microsoft.FSharp.Core.FSharpFunc<global::Addon.Interfaces.V3.LoadParametersV3, global::System.Tuple<global::AddOn.Interfaces.V1.ITelemetryAdapterV1, global::AddOn.Interfaces.V1.ILoggerAdapterV1>>
    {
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      internal SelectAdapters() {}
      
      public override global::System.Tuple<global::AddOn.Interfaces.V1.ITelemetryAdapterV1, global::AddOn.Interfaces.V1.ILoggerAdapterV1> Invoke(global::Addon.Interfaces.V3.LoadParametersV3 p) {
        // The tuple order is fixed as telemetry first and logger second; the values are taken as
        // they are, with no null checks.
        return new System.Tuple<global::AddOn.Interfaces.V1.ITelemetryAdapterV1, global::AddOn.Interfaces.V1.ILoggerAdapterV1>(p.telemetryAdapter, p.loggerAdapter
        );
      }

      }

    /// <summary>
    /// Message builder for reading the state: given a reply channel it yields a GetAdapters
    /// message.
    /// </summary>
    [global::System.Serializable]
    internal sealed class NewGetAdaptersMessage : global::Microsoft.FSharp.Core.FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<global::Addon.Interfaces.V3.LoadParametersV3>>, UtilitiesV3.LoadParameterMsgsV3>
    {
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      internal NewGetAdaptersMessage() {}
      
      /// <summary>
      /// This function-from-reply-channel shape is what FSharpMailboxProcessor's PostAndReply and
      /// PostAndAsyncReply take to build their request.
      /// </summary>
      public override UtilitiesV3.LoadParameterMsgsV3 Invoke(FSharpAsyncReplyChannel<FSharpOption<global::Addon.Interfaces.V3.LoadParametersV3>> rc) {
        return LoadParameterMsgsV3.NewGetAdapters(rc
        );
      }

      }

    /// <summary>
    /// Three-argument closure forwarding to the logger's Error method; deriving from the optimized
    /// closure type lets F# callers supply all arguments in a single call.
    /// </summary>
    [global::System.Serializable]
    internal sealed class LogErrorCall : global::Microsoft.FSharp.Core.OptimizedClosures.FSharpFunc<string, int, string, Unit>
    {
      public global::AddOn.Interfaces.V1.ILoggerAdapterV1 logger;
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      internal LogErrorCall(global::AddOn.Interfaces.V1.ILoggerAdapterV1 logger) {
        this.logger = logger;
      }
      
      /// <summary>
      /// The string, int and string arguments are passed to Error in the order received.
      /// </summary>
      public override Unit Invoke(string arg00, int arg10, string arg20) {
        logger.Error(arg00, arg10, arg20
        );
        // null is the runtime value of F# unit, so this only marks the call as finished.
        return null;
      }

      }

    [global::System.Serializable]
    internal sealed partial class LogWarnCall : global::Microsoft.FSharp.Core.OptimizedClosures.FSharpFunc<string, int, string, Unit>
    {
      /// <summary>
      /// Logger adapter captured by this closure; public and mutable, like the logger field of
      /// LogErrorCall.
      /// </summary>
      public global::AddOn.Interfaces.V1.ILoggerAdapterV1 logger;
    }
  }
}
