using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Resources;
using Xunit;

namespace Tests
{
    /// <summary>MelmeRen's embedded resources, read through its own resource classes in the built MelmeRen.exe.</summary>
    public class ResourceTests
    {
        [Theory]
        [InlineData("MelmeRen.Properties.Resources")]
        [InlineData("MelmeRen.Properties.TesterAlgoErrors")]
        public void EveryResourceNameTheCodeUsesResolves(string className)
        {
            Type resources = Assembly.LoadFrom(Path.Combine(Run.Bin, "MelmeRen.exe")).GetType(className, true);
            int count = 0;
            foreach (PropertyInfo property in resources.GetProperties(BindingFlags.NonPublic | BindingFlags.Static))
            {
                if (property.PropertyType == typeof(ResourceManager) || property.PropertyType == typeof(CultureInfo))
                    continue;
                object value = property.GetValue(null);
                Assert.True(value != null && !"".Equals(value), className + "." + property.Name + " is empty");
                count++;
            }
            Assert.NotEqual(0, count);
        }
    }
}
