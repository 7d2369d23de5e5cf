// Stands in for CommunityToolkit.Maui's KeyboardExtensions (CommunityToolkit.Maui.Core.Platform):
// the soft keyboard's state is kept per text view. Focusing a view raises its keyboard and losing
// focus lowers it, as on the phone; ShowKeyboardAsync/HideKeyboardAsync raise and lower it.
using System.Runtime.CompilerServices;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace CommunityToolkit.Maui.Core.Platform
{
    public static class KeyboardExtensions
    {
        private class KeyboardState
        {
            public bool Showing;
        }

        private static readonly ConditionalWeakTable<ITextInput, KeyboardState> states = new();

        private static KeyboardState StateOf(ITextInput targetView) =>
            states.GetValue(targetView, view =>
            {
                var state = new KeyboardState();
                if (view is VisualElement element)
                {
                    state.Showing = element.IsFocused;
                    element.Focused += (s, e) => state.Showing = true;
                    element.Unfocused += (s, e) => state.Showing = false;
                }
                return state;
            });

        /// <summary>Whether the soft keyboard is up for this view.</summary>
        public static bool IsSoftKeyboardShowing(this ITextInput targetView) => StateOf(targetView).Showing;

        public static Task<bool> ShowKeyboardAsync(this ITextInput targetView, CancellationToken token = default)
        {
            token.ThrowIfCancellationRequested();
            StateOf(targetView).Showing = true;
            return Task.FromResult(true);
        }

        public static Task<bool> HideKeyboardAsync(this ITextInput targetView, CancellationToken token = default)
        {
            token.ThrowIfCancellationRequested();
            StateOf(targetView).Showing = false;
            return Task.FromResult(true);
        }
    }
}
