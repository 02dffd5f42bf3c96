// Stand-in for Il2CppInterop's HideFromIl2Cpp: marks members the class injector leaves unexposed.
namespace Il2CppInterop.Runtime.Attributes;

[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Constructor)]
public sealed class HideFromIl2CppAttribute : Attribute
{
}
