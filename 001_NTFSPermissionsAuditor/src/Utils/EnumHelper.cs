/*
 * Turns enum values into display text for WPF binding. Description reads a value's
 * DescriptionAttribute, or builds a title-cased name when there is none.
 * GetAllValuesAndDescriptions pairs each value's integer with that text. EnumToCollectionConverter
 * supplies that list to a binding, using the bound value's enum type.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Data;
using System.Windows.Markup;

namespace NTFSPermissionsAuditor.Utils
{
    public static class EnumHelper
    {
        public static string Description(this Enum eValue)
        {
            var attributes = eValue.GetType().GetField(eValue.ToString()).GetCustomAttributes(typeof(DescriptionAttribute), false);
            if (attributes.Any())
                return (attributes.First() as DescriptionAttribute).Description;
            // Without an attribute, the name has underscores turned into spaces, is lowercased,
            // then title-cased: READ_ONLY becomes "read only" and then "Read Only".
            var culture = CultureInfo.CurrentCulture.TextInfo;
            // Fallback
            return culture.ToTitleCase(culture.ToLower(eValue.ToString().Replace("_", " ")));
        }

        public static IEnumerable<KeyValuePair<int, string>> GetAllValuesAndDescriptions(Type t)
        {
            if (!t.IsEnum)
                throw new ArgumentException($"{nameof(t)} must be an enum type");

            return Enum.GetValues(t).Cast<Enum>().Select((e) => new KeyValuePair<int, string>(Convert.ToInt32(e), e.Description())).ToList();
        }
    }

    [ValueConversion(typeof(System.Enum), typeof(IEnumerable<KeyValuePair<int, string>>))]
    public class EnumToCollectionConverter : MarkupExtension, IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only the runtime type of the bound value is used, so whichever member is bound, the
            // full list for its enum type comes back.
            return EnumHelper.GetAllValuesAndDescriptions(value.GetType());
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            // Returning itself lets XAML use the converter inline as a markup extension, without
            // declaring it as a resource.
            return this;
        }
    }
}
