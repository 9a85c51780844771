namespace System.Runtime.CompilerServices;

/// <summary>System.Runtime.CompilerServices.RefSafetyRulesAttribute.
/// In recent versions of .NET (Core), this attribute is defined in corelib, but manual polyfilling is necessary otherwise.</summary>
[AttributeUsage(AttributeTargets.Module, AllowMultiple=false, Inherited=false)]
internal sealed class RefSafetyRulesAttribute : Attribute
{ /// <summary>Create a new RefSafetyRulesAttribute.</summary>
  /// <param name="version">The attribute's version.</param>
  public RefSafetyRulesAttribute(int version) => Version = version;

  /// <summary>
  /// Version of the ref safety rules the module was compiled under; it is set once in the
  /// constructor.
  /// </summary>
  public int Version { get; }
}
