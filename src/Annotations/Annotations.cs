using System;
using System.Diagnostics;

namespace Zallatra.Visio.Annotations
{
  /// <summary>
  /// Every attribute in this file is marked Conditional("JETBRAINS_ANNOTATIONS"). The compiler
  /// drops each use of one unless that symbol is defined where it is applied. The types still
  /// exist, but marked members otherwise carry no attribute in metadata, and none of these classes
  /// has runtime behaviour. This pair may also be applied to events.
  /// </summary>
  [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Parameter | AttributeTargets.Delegate)]
  [Conditional("JETBRAINS_ANNOTATIONS")]
  public sealed class CanBeNullAttribute : Attribute { }

  [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Parameter | AttributeTargets.Delegate)]
  [Conditional("JETBRAINS_ANNOTATIONS")]
  public sealed class NotNullAttribute : Attribute { }
  
  /// <summary>
  /// The Item variants may not be applied to events, unlike the pair above.
  /// </summary>
  [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.Delegate)]
  [Conditional("JETBRAINS_ANNOTATIONS")]
  public sealed class ItemNotNullAttribute : Attribute { }
  
  [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.Delegate)]
  [Conditional("JETBRAINS_ANNOTATIONS")]
  public sealed class ItemCanBeNullAttribute : Attribute { }
  
  /// <summary>
  /// Indicates that the marked method builds string by format pattern and (optional) arguments.
  /// Parameter, which contains format string, should be given in constructor.
  /// The format string should be in <see cref="string.Format(IFormatProvider,string,object[])"/> -like form
  /// </summary>
  [AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method | AttributeTargets.Delegate)]
  [Conditional("JETBRAINS_ANNOTATIONS")]
  public sealed class StringFormatMethodAttribute : Attribute {
    /// <summary>
    /// Names the parameter that holds the format string, e.g. "format" for a method Log(string
    /// format, params object[] args). The name is stored as given and never checked against the
    /// method.
    /// </summary>
    public StringFormatMethodAttribute(string formatParameterName) {
      FormatParameterName = formatParameterName;
    }

    public string FormatParameterName { get; private set; }
  }
  
  /// <summary>
  /// AllowMultiple is false, so a member takes at most one provider name.
  /// </summary>
  [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter, AllowMultiple = false)]
  [Conditional("JETBRAINS_ANNOTATIONS")]
  public sealed class ValueProviderAttribute : Attribute
  {
    /// <summary>
    /// The name is stored unchecked; the NotNull mark on Name is only a hint.
    /// </summary>
    public ValueProviderAttribute(string name)
    {
      Name = name;
    }

    [NotNull]
    public string Name { get; private set; }
  }

  /// <summary>
  /// Parameters only, with no data of its own.
  /// </summary>
  [AttributeUsage(AttributeTargets.Parameter)]
  [Conditional("JETBRAINS_ANNOTATIONS")]
  public sealed class InvokerParameterNameAttribute : Attribute { }

  /// <summary>
  /// Indicates that the function is used to notify given property of the object
  /// changed.
  /// </summary>
  /// <example><code>
  /// class Foo : INotifyPropertyChanged {
  ///   private int _field;
  /// 
  ///   [NotifyPropertyChangedInvocator]
  ///   protected virtual void NotifyChanged(string propertyName) { … }
  ///
  ///   public int Field {
  ///     get { return _field; }
  ///     set { 
  ///       _field = value;
  ///       NotifyChanged("Field");
  ///     } 
  ///   }
  /// }
  /// </code></example>
  [AttributeUsage(AttributeTargets.Method)]
  [Conditional("JETBRAINS_ANNOTATIONS")]
  public sealed class NotifyPropertyChangedInvocatorAttribute : Attribute
  {
    /// <summary>
    /// With the parameterless form, ParameterName stays null. The other form names the invocator's
    /// parameter that receives the property name.
    /// </summary>
    public NotifyPropertyChangedInvocatorAttribute() {}
    public NotifyPropertyChangedInvocatorAttribute([NotNull] string parameterName)
    {
      ParameterName = parameterName;
    }
    [CanBeNull]
    public string ParameterName { get; private set; }
  }

  /// <summary>
  /// Describes dependency between method input and output
  /// </summary>
  /// <syntax format="[null|notnull|canbenull] -> [null|notnull|canbenull][1..n];[ensures result: null|true|false];">Function Definition Table syntax for nullability analysys</syntax>
  /// <examples><list>
  /// <item><code>[ContractAnnotation("=> halt")]</code> - halt execution if method has empty return</item>
  /// <item><code>[ContractAnnotation("halt &lt;= condition: false")]</code> - method halts execution if condition is false</item>
  /// <item><code>[ContractAnnotation("s:null => true")]</code> - result notnull, if parameter "s" is null</item>
  /// <item>
  /// <code>[ContractAnnotation("s:null => true")]
  /// [ContractAnnotation("=> false")]</code> - method returns true, if parameter "s" is null and returns false if
  /// it is not null
  /// </item>
  /// </list>
  /// </examples>
  [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
  [Conditional("JETBRAINS_ANNOTATIONS")]
  public sealed class ContractAnnotationAttribute : Attribute
  {
    /// <summary>
    /// Defaults forceFullStates to false.
    /// </summary>
    public ContractAnnotationAttribute([NotNull] string contract)
        : this(contract, false)
    {}

    /// <summary>
    /// The contract string is stored as given; nothing here parses or validates it against the
    /// syntax above.
    /// </summary>
    public ContractAnnotationAttribute([NotNull] string contract, bool forceFullStates)
    {
      Contract = contract;
      ForceFullStates = forceFullStates;
    }
 
    public string Contract { get; private set; }

    public bool ForceFullStates { get; private set; }
  }
  
  /// <summary>
  /// Indicates whether the marked element should be localized or not.
  /// </summary>
  /// <example><code>
  /// [LocalizationRequiredAttribute(true)]
  /// class Foo {
  ///   string str = "my string"; // Warning: "my string" should be localized
  ///   [LocalizationRequiredAttribute(false)]
  ///   string anotherStr = "no need to localize"; 
  /// }
  /// </code></example>
  [AttributeUsage(AttributeTargets.All)]
  [Conditional("JETBRAINS_ANNOTATIONS")]
  public sealed class LocalizationRequiredAttribute : Attribute
  {
    /// <summary>
    /// The parameterless form means localization is required.
    /// </summary>
    public LocalizationRequiredAttribute() : this(true) {}
    public LocalizationRequiredAttribute(bool required)
    {
      Required = required;
    }

    public bool Required { get; private set; }
  }

  /// <summary>
  /// Indicates that the value of the marked type (or its derivatives)
  /// cannot be compared using '==' or '!=' operators and <c>Equals()</c>
  /// should be used instead. However, using '==' or '!=' for comparison
  /// with <c>null</c> is always permitted.
  /// </summary>
  /// <example><code>
  /// [CannotApplyEqualityOperator]
  /// class NoEquality { }
  /// class UsesNoEquality {
  ///   void Test() {
  ///     var ca1 = new NoEquality();
  ///     var ca2 = new NoEquality();
  ///     if (ca1 != null) { // OK
  ///       bool condition = ca1 == ca2; // Warning
  ///     }
  ///   }
  /// }
  /// </code></example>
  [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface, AllowMultiple = false)]
  [Conditional("JETBRAINS_ANNOTATIONS")]
  public sealed class CannotApplyEqualityOperatorAttribute : Attribute { }

  /// <summary>
  /// When applied to target attribute, specifies a requirement for any type marked
  /// with the target attribute to implement or inherit specific type or types.
  /// </summary>
  /// <example><code>
  /// [BaseTypeRequired(typeof(IComponent)] // Specify requirement
  /// public class ComponentAttribute : Attribute {} 
  /// 
  /// [Component] // ComponentAttribute requires implementing IComponent interface
  /// public class MyComponent : IComponent { }
  /// </code></example>
  [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
  [BaseTypeRequired(typeof(Attribute))]
  [Conditional("JETBRAINS_ANNOTATIONS")]
  public sealed class BaseTypeRequiredAttribute : Attribute
  {
    /// <summary>
    /// Applied to itself with typeof(Attribute), so any attribute marked with it must derive from
    /// Attribute. Several base types may be required, since AllowMultiple is true.
    /// </summary>
    public BaseTypeRequiredAttribute(Type baseType)
    {
      BaseType = baseType;
    }

    public Type BaseType { get; private set; }
  }

  /// <summary>
  /// Indicates that the marked symbol is used implicitly. Symbol is a type, methods,
  /// field, property or event.
  /// </summary>
  /// <remarks>
  /// Typical use cases:<para />
  /// <item>Public method which isn't used by from project itself.</item>
  /// <item>Field, used via reflection by some third-party code.</item><para />
  /// You can specify additionally what object is marked as used implicitly (type, type with members,
  /// method of type, field of type, property of type, event of type). If you want to mark type
  /// and all its members at once, use direct application of <see cref="UsedImplicitlyAttribute"/>.
  /// </remarks>
  /// <example><code>
  /// // Marks as used only type.
  /// // Type members will be reported as unused if they really are.
  /// [UsedImplicitlyAttribute(ImplicitUseTargetFlags.Default)]
  /// class MyClass
  /// {
  ///   string myvalue;
  /// }
  ///
  /// // Marks as used type with all its members.
  /// [UsedImplicitlyAttribute(ImplicitUseTargetFlags.WithMembers)]
  /// class MyClass
  /// {
  ///   // Will be marked as used, event if it isn't used by anyone in project
  ///   public void Foo() {}
  ///
  ///   // Will be marked as used, event if it isn't used by anyone in project
  ///   int this[int i] { get { return 0; } }
  ///
  ///   // Will be marked as used, event if it isn't used by anyone in project
  ///   int myvalue;
  /// }
  /// </code></example>
  [AttributeUsage(AttributeTargets.All)]
  [Conditional("JETBRAINS_ANNOTATIONS")]
  public sealed class UsedImplicitlyAttribute : Attribute
  {
    /// <summary>
    /// Every shorter constructor chains to the two-flag one, filling the missing flag with Default.
    /// </summary>
    public UsedImplicitlyAttribute() :
      this(ImplicitUseKindFlags.Default, ImplicitUseTargetFlags.Default) {}
    public UsedImplicitlyAttribute(ImplicitUseKindFlags useKindFlags) :
      this(useKindFlags, ImplicitUseTargetFlags.Default) {}
    public UsedImplicitlyAttribute(ImplicitUseTargetFlags targetFlags) :
      this(ImplicitUseKindFlags.Default, targetFlags) {}
    public UsedImplicitlyAttribute(
      ImplicitUseKindFlags useKindFlags, ImplicitUseTargetFlags targetFlags)
    {
      UseKindFlags = useKindFlags;
      TargetFlags = targetFlags;
    }

    public ImplicitUseKindFlags UseKindFlags { get; private set; }

    public ImplicitUseTargetFlags TargetFlags { get; private set; }
  }

  /// <summary>
  /// Can be applied to attributes, type parameters, and parameters of a type assignable from <see cref="Type"/> .
  /// When applied to an attribute, the decorated attribute behaves the same as <see cref="UsedImplicitlyAttribute"/>.
  /// When applied to a type parameter or to a attribute parameter of type <see cref="Type"/>,
  /// indicates that the corresponding type is used implicitly.
  /// </summary>
  [AttributeUsage(
    AttributeTargets.Class | AttributeTargets.GenericParameter)]
  [Conditional("JETBRAINS_ANNOTATIONS")]
  public sealed class MeansImplicitUseAttribute : Attribute
  {
    /// <summary>
    /// Chains the same way as UsedImplicitlyAttribute; applied to an attribute class, it lets that
    /// attribute mark implicit use.
    /// </summary>
    public MeansImplicitUseAttribute()
      : this(ImplicitUseKindFlags.Default, ImplicitUseTargetFlags.Default) {}
    public MeansImplicitUseAttribute(ImplicitUseKindFlags useKindFlags)
      : this(useKindFlags, ImplicitUseTargetFlags.Default) {}
    public MeansImplicitUseAttribute(ImplicitUseTargetFlags targetFlags)
      : this(ImplicitUseKindFlags.Default, targetFlags) {}
    public MeansImplicitUseAttribute(
      ImplicitUseKindFlags useKindFlags, ImplicitUseTargetFlags targetFlags)
    {
      UseKindFlags = useKindFlags;
      TargetFlags = targetFlags;
    }

    [UsedImplicitly]
    public ImplicitUseKindFlags UseKindFlags { get; private set; }

    [UsedImplicitly]
    public ImplicitUseTargetFlags TargetFlags { get; private set; }
  }

  /// <summary>
  /// This attribute is intended to mark publicly available API
  /// which should not be removed and so is treated as used.
  /// </summary>
  [MeansImplicitUse(ImplicitUseTargetFlags.WithMembers)]
  [Conditional("JETBRAINS_ANNOTATIONS")]
  public sealed class PublicAPIAttribute : Attribute
  {
    /// <summary>
    /// With WithMembers on MeansImplicitUse, the mark covers members of the marked element too.
    /// Comment stays null with this constructor.
    /// </summary>
    public PublicAPIAttribute()
    {
    }
    public PublicAPIAttribute([NotNull] string comment)
    {
      Comment = comment;
    }

    public string Comment { get; private set; }
  }

  /// <summary>
  /// Tells code analysis engine if the parameter is completely handled when the invoked method is on stack.
  /// </summary>
  /// <example><code>
  /// internal bool HandleOrLog(string valueToHandle, [InstantHandle] Action&lt;string&gt; handler)
  /// {
  ///   if (valueToHandle == null)
  ///   {
  ///     // omit some logging here, post to event log or what suits your needs
  ///     return false;
  ///   }
  ///   handler(valueToHandle);
  ///   return true;
  /// }
  /// </code></example>
  /// <remarks>
  /// The attribute is useful when some resources or objects created before action delegate invocation should be disposed after invokation or
  /// an exception can be throwned during delegate invocation which must be gracefully handled.
  /// </remarks>
  [AttributeUsage(AttributeTargets.Parameter)]
  [Conditional("JETBRAINS_ANNOTATIONS")]
  public sealed class InstantHandleAttribute : Attribute { }

  /// <summary>
  /// Methods only.
  /// </summary>
  [AttributeUsage(AttributeTargets.Method)]
  [Conditional("JETBRAINS_ANNOTATIONS")]
  public sealed class PureAttribute : Attribute { }
}
