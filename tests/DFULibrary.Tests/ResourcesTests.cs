using System;
using System.Linq;
using System.Reflection;
using Xunit;

namespace System.Windows
{
    // Mono has no WPF. The ResourceManager reads the app assembly's attributes, and one of them,
    // ThemeInfo, comes from PresentationFramework; these two types let that attribute load.
    public enum ResourceDictionaryLocation { None, SourceAssembly, ExternalAssembly }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class ThemeInfoAttribute : Attribute
    {
        public ThemeInfoAttribute(ResourceDictionaryLocation themeDictionaryLocation, ResourceDictionaryLocation genericDictionaryLocation) { }
    }
}

public class ResourcesTests
{
    [Fact]
    public void EveryStringTheScreensReadIsThere()
    {
        AppDomain.CurrentDomain.AssemblyResolve += (sender, e) => e.Name.StartsWith("PresentationFramework,") ? typeof(ResourcesTests).Assembly : null;
        PropertyInfo[] strings = typeof(IxvoTia.Properties.Resources).GetProperties(BindingFlags.Public | BindingFlags.Static)
            .Where(p => p.PropertyType == typeof(string)).ToArray();
        Assert.Equal(58, strings.Length);
        Assert.All(strings, p => Assert.False(string.IsNullOrEmpty((string)p.GetValue(null)), p.Name));
    }
}
