namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Lets the compiler run a method when the test assembly loads (the attribute is not in
    /// .NET Framework 4.8).
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}
