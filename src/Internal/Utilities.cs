/*
 * Holds one shared either builder, created once by the static constructor, and a counter starting
 * at zero; debugger variable views hide both fields.
 */
using static FSharpx.Choice;
using System.Diagnostics;

namespace Addon.Common.Internal
{
    internal static class Utilities
    {
        /// <summary>
        /// Either builder.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static readonly EitherBuilder either;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static int cumulativeLength;

        /// <summary>
        /// Ctor.
        /// </summary>
        static Utilities()
        {
            // The static constructor runs before the first access to the class, so readers of
            // either never see null.
            either = new EitherBuilder();
        }
    }
}
