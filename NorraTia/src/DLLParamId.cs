/*
 * Three identifiers; Unknown comes first, so it is zero and the default.
 */
using System.Runtime.CompilerServices;
using System.Security.Policy;
using System.Security.Principal;
using System.Windows;

namespace NorraTia
{
    public enum DLLParamId
    {
        Unknown,
        FWVERSION,
        RESET,
    };
}
