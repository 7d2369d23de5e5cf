/*
 * Animates a view between two colours through a caller-supplied callback and returns a task that
 * completes when the animation ends.
 */
using Microsoft.Maui;
using Microsoft.Maui.Animations;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using System;
using System.Threading.Tasks;

namespace ZennoRa
{
    public static class ViewExtensions
    {
        /// <summary>
        ///     Animate the color change of this view
        /// </summary>
        public static Task<bool> ColorTo(this VisualElement self, Color fromColor, Color toColor, Action<Color> callback, uint length = 250, Easing easing = null)
        {
            // Interpolates each channel linearly. Example: at t = 0.5, a red channel going from 1
            // to 0 gives 0.5.
            Func<double, Color> transform = (t) =>
             Color.FromRgba(fromColor.Red + t * (toColor.Red - fromColor.Red),
             fromColor.Green + t * (toColor.Green - fromColor.Green),
             fromColor.Blue + t * (toColor.Blue - fromColor.Blue),
             fromColor.Alpha + t * (toColor.Alpha - fromColor.Alpha));
            return ColorAnimation(self, "ColorTo", transform, callback, length, easing);
        }

        /// <summary>
        ///     Stop the color change animation of this view
        /// </summary>
        public static void CancelAnimation(this VisualElement self)
        {
            // Aborts by the same "ColorTo" name that ColorTo registers, so it stops only that
            // animation.
            self.AbortAnimation("ColorTo");
        }

        private static Task<bool> ColorAnimation(VisualElement element, string name, Func<double, Color> transform, Action<Color> callback, uint length, Easing easing)
        {
            easing = easing ?? Easing.Linear;
            var taskCompletionSource = new TaskCompletionSource<bool>();

            // Steps about every 16 ms. The task's result is the flag MAUI passes on finish, which
            // is true when the animation was aborted.
            element.Animate(name, transform, callback, 16, length, easing, (v, c) => taskCompletionSource.SetResult(c));
            return taskCompletionSource.Task;
        }

    }
}
