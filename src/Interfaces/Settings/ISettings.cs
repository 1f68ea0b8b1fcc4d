/*
 * Root settings contract: a get-only AutoFunctionType tag plus a bool-returning CopyFrom.
 */
#region Usings

using AutoFunctionLibrarySem.Interfaces.Types;

#endregion

namespace AutoFunctionLibrarySem.Interfaces.Settings;

public interface ISettings
{
    AutoFunctionType Type { get; }
    bool CopyFrom(ISettings source);
}
