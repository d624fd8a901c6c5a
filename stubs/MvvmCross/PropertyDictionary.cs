// Stand-in for MvvmCross.Core.Platform's parameter helpers: an object's public properties as string
// parameters (as ShowViewModel(new { name = ... }) sends them), and string parameters read back as a
// method's arguments by name.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace MvvmCross.Core.Platform
{
    public static class MvxSimplePropertyDictionaryExtensionMethods
    {
        public static IDictionary<string, string> ToSimplePropertyDictionary(this object input)
        {
            if (input is IDictionary<string, string> dictionary)
            {
                return dictionary;
            }
            var result = new Dictionary<string, string>();
            if (input == null)
            {
                return result;
            }
            foreach (var property in input.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Where(p => p.CanRead))
            {
                var value = property.GetValue(input);
                if (value != null)
                {
                    result[property.Name] = Convert.ToString(value, CultureInfo.InvariantCulture);
                }
            }
            return result;
        }

        /// <summary>
        /// A missing parameter takes its default value, or null / zero.
        /// </summary>
        public static object[] ReadParameters(this IDictionary<string, string> data, ParameterInfo[] parameters)
        {
            return parameters.Select(p =>
            {
                if (data != null && data.TryGetValue(p.Name, out var text) && text != null)
                {
                    return ReadValue(text, p.ParameterType);
                }
                if (p.HasDefaultValue)
                {
                    return p.DefaultValue;
                }
                return p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null;
            }).ToArray();
        }

        private static object ReadValue(string text, Type type)
        {
            var target = Nullable.GetUnderlyingType(type) ?? type;
            if (target == typeof(string))
            {
                return text;
            }
            if (target.IsEnum)
            {
                return Enum.Parse(target, text, true);
            }
            if (target == typeof(Guid))
            {
                return Guid.Parse(text);
            }
            return Convert.ChangeType(text, target, CultureInfo.InvariantCulture);
        }
    }
}
