using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.XamlTypeInfo;

namespace JalroLia;

/// <summary>
/// What the XAML markup compiler would generate for App.xaml, written by hand because the compiler
/// does not run in this build: InitializeComponent loading the markup, and the Application's XAML
/// metadata provider. Markup resolves the project's own types through it by reflection, and the
/// WinUI controls (XamlControlsResources, TitleBar, SelectorBar…) through WinUI's own provider.
/// </summary>
public partial class App : IXamlMetadataProvider
{
    private bool _contentLoaded;
    private XamlControlsXamlMetaDataProvider? _controls;

    public void InitializeComponent()
    {
        if (_contentLoaded) return;
        _contentLoaded = true;
        Application.LoadComponent(this, new Uri("ms-appx:///App.xaml"));
    }

    public IXamlType GetXamlType(Type type) =>
        type.Assembly == typeof(App).Assembly ? new ReflectedXamlType(type) : Controls.GetXamlType(type);

    public IXamlType GetXamlType(string fullName) =>
        typeof(App).Assembly.GetType(fullName) is { } type ? new ReflectedXamlType(type) : Controls.GetXamlType(fullName);

    public XmlnsDefinition[] GetXmlnsDefinitions() => [];

    private XamlControlsXamlMetaDataProvider Controls => _controls ??= new();
}

/// <summary>
/// A type the markup names, read by reflection. The project's own types are created and have their
/// declared properties set (MetricLine's Label); framework types appear only as a base or property
/// type, where the parser needs no more than the name.
/// </summary>
internal sealed class ReflectedXamlType(Type type) : IXamlType
{
    private bool Own => type.Assembly == typeof(App).Assembly;

    public Type UnderlyingType => type;

    /// <summary>WinRT names the primitives, string and object by their short name ("String").</summary>
    public string FullName => type.IsPrimitive || type == typeof(string) || type == typeof(object) ? type.Name : type.FullName!;

    public IXamlType BaseType => Own && type.BaseType is { } baseType ? new ReflectedXamlType(baseType) : null!;

    public bool IsConstructible => Own && !type.IsAbstract;

    public object ActivateInstance() => Activator.CreateInstance(type, nonPublic: true)!;

    public IXamlMember GetMember(string name) =>
        Own && type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly) is { } property
            ? new Member(this, property)
            : null!;

    public void RunInitializer() => RuntimeHelpers.RunClassConstructor(type.TypeHandle);

    public IXamlType BoxedType => null!;
    public IXamlMember ContentProperty => null!;
    public bool IsArray => false;
    public bool IsBindable => false;
    public bool IsCollection => false;
    public bool IsDictionary => false;
    public bool IsMarkupExtension => false;
    public IXamlType ItemType => null!;
    public IXamlType KeyType => null!;
    public object CreateFromString(string value) => throw new NotSupportedException();
    public void AddToVector(object instance, object value) => throw new NotSupportedException();
    public void AddToMap(object instance, object key, object value) => throw new NotSupportedException();

    /// <summary>A plain CLR property of a project type, set from markup.</summary>
    private sealed class Member(IXamlType target, PropertyInfo property) : IXamlMember
    {
        public string Name => property.Name;
        public IXamlType TargetType => target;
        public IXamlType Type => new ReflectedXamlType(property.PropertyType);
        public bool IsAttachable => false;
        public bool IsDependencyProperty => false;
        public bool IsReadOnly => !property.CanWrite;
        public object GetValue(object instance) => property.GetValue(instance)!;
        public void SetValue(object instance, object value) => property.SetValue(instance, value);
    }
}
