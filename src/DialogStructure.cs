/*
 * Shows alert dialogs on a page. One overload only informs the user, and the other returns the
 * choice made.
 */
using Microsoft.Maui.Controls;
using System;
using System.Threading.Tasks;

namespace ZennoRa
{
    static class DialogStructure
    {
        public static async Task DisplayAlert(Page view, String title, String message, String cancel)
        {
            // Both branches await the same page call, so the dialog and its result are the same on
            // every platform.
            if(Device.RuntimePlatform == "Android")
            {
                await view.DisplayAlert(title, message, cancel);
            }
            else
            {
                await view.DisplayAlert(title, message, cancel);
            }
        }

        public async static Task<bool> DisplayAlert(Page view, string title, string message, string accept, string cancel)
        {
            if(Device.RuntimePlatform == "Android")
            {
                // Returns true when the user picks the accept button and false for cancel.
                return await view.DisplayAlert(title, message, accept, cancel);
            }
            return await view.DisplayAlert(title, message, accept, cancel);
        }
    }
}
