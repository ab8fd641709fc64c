/*
 * Declares marker attributes that carry hints for code analysis: whether an element needs
 * localizing, which parameter is a format string, which parameter receives a caller's parameter
 * name, which method raises property-change notices, and whether a value may be null. None of them
 * has behaviour of its own. Each one only keeps its constructor argument in a property with a
 * private setter, so the argument can be read back through reflection.
 */
using System;
namespace MIRONO.Client.Domain.Annotations
{
  /// <summary>
  /// Indicates whether the marked element is required to be localized.
  /// </summary>
  [AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
  public sealed class LocalizationRequiredAttribute : Attribute
  {
    /// <summary>
    /// The parameterless form chains to the bool constructor with true, so a bare
    /// [LocalizationRequired] means required.
    /// </summary>
    public LocalizationRequiredAttribute() : this(true)
    { }

    public LocalizationRequiredAttribute(bool required)
    {
      Required = required;
    }

    [UsedImplicitly]
    public bool Required { get; private set; }

    public override bool Equals(object obj)
    {
      // Two instances are equal when both are this attribute type and their Required flags match.
      // Any other object, null included, fails the is test and compares unequal.
      return (obj is LocalizationRequiredAttribute) && ((LocalizationRequiredAttribute)obj).Required == Required;
    }

    public override int GetHashCode()
    {
      return base.GetHashCode();
    }
  }

  /// <summary>
  /// Indicates that the marked parameter (or method) is string format.<br/>
  /// Enables format string problem detection diagnostics for the annotated method invocations:
  ///   Incorrect<sup>1</sup>/Incomplete<sup>2</sup> number of arguments supplied<br/>
  ///   Format strings that are not a composite <see cref="M:System.String.Format(System.String,System.Object[])">formatting</see> 
  ///    string<br/>
  ///   "<sup>1</sup> to low; <sup>2</sup> to high" 
  /// </summary>
  /// <example>
  /// [StringFormatMethod("format")]
  /// static void WriteLine(string format, params object[] args) {...}
  /// 
  /// WriteLine("normal", 1);
  /// WriteLine("{0}, {1}{{}}", 1);    // Incomplete number of arguments
  /// WriteLine("{0}abc{1}");          // Incorrect number of arguments
  ///</example>
  [AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method)]
  public sealed class StringFormatMethodAttribute : Attribute
  {
    /// <param name="formatParameterName">
    /// Specifies which parameter of an annotated method should be treated as format string
    /// </param>
    public StringFormatMethodAttribute(string formatParameterName)
    {
      // The name is stored as given. Null, or a name that matches no parameter, is not rejected
      // here.
      FormatParameterName = formatParameterName;
    }

    [UsedImplicitly]
    public string FormatParameterName { get; private set; }
  }

  /// <summary>
  /// Indicates that the marked parameter receives the name of a parameter of the calling method.
  /// </summary>
  [AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false)]
  public sealed class InvokerParameterNameAttribute : Attribute
  {
  }

  /// <summary>
  /// Marks a method as a property change notification method.
  /// If a parameter name is given, assignments to that parameter count as property accesses.
  /// </summary>
  [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
  public sealed class NotifyPropertyChangedInvocatorAttribute : Attribute
  {
    /// <summary>
    /// This form leaves ParameterName null. The single-argument form sets it to whatever it is
    /// passed.
    /// </summary>
    public NotifyPropertyChangedInvocatorAttribute()
    {
    }

    public NotifyPropertyChangedInvocatorAttribute(string parameterName)
    {
      ParameterName = parameterName;
    }

    [UsedImplicitly]
    public string ParameterName { get; private set; }
  }

  /// <summary>
  /// Indicates the value of a field or local variable may be null.
  /// </summary>
  [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.Delegate, AllowMultiple = false)]
  public sealed class CanBeNullAttribute : Attribute
  {
  }

  /// <summary>
  /// Indicates the value of a field or local variable is not allowed to be null.
  /// </summary>
  [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.Delegate, AllowMultiple = false)]
  public sealed class NotNullAttribute : Attribute
  {
  }

}
