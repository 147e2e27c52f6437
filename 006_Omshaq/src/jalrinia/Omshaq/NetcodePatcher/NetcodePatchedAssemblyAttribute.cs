/*
 * Memberless marker attribute whose only permitted target is a module.
 */
using System;

namespace jalrinia.Omshaq.NetcodePatcher
{
    [System.AttributeUsage(System.AttributeTargets.Module)]
    internal class NetcodePatchedAssemblyAttribute : Attribute
    {
    }
}
