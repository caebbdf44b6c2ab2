using System.Diagnostics;

namespace Addon.Common
{
    public static partial class Condition
    {
        /// <summary>
        /// The condition computation expression's builder; no member of it is called.
        /// </summary>
        public sealed class ConditionBuilder
        {
        }

        /// <summary>
        /// Condition builder.
        /// </summary>
        public static Condition.ConditionBuilder condition
        {
            // Exposes the internal builder publicly without making the internal class visible.
            get
            {
                // Forwards to the internal field, so every caller outside gets the same builder
                // instance created once by the internal static constructor.
                return global::Addon.Common.Internal.Condition.condition;
            }
        }
    }
}

namespace Addon.Common.Internal
{
    /// <summary>
    /// Local condition builder.
    /// </summary>
    internal static class Condition
    {
        /// <summary>
        /// Condition builder.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static readonly global::Addon.Common.Condition.ConditionBuilder condition;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static int conditionValue;

        /// <summary>
        /// Ctor.
        /// </summary>
        static Condition()
        {
            // Runs once before first access of the field, so the public property never returns
            // null.
            condition = new global::Addon.Common.Condition.ConditionBuilder();
        }
    }
}
