/*
 * Adds a typed GetValue that casts a bindable property's stored value to T.
 */
using Microsoft.Maui.Controls;

namespace ZennoRa
{
    public static class BindableObjectExtensions
    {
        public static T GetValue<T>(this BindableObject bindableObject, BindableProperty property)
        {
            return (T)bindableObject.GetValue(property);
        }
    }
}
