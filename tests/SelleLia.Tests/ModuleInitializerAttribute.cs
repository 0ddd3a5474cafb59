namespace System.Runtime.CompilerServices
{
    // .NET Framework lacks this attribute; the compiler only needs it to exist.
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}
