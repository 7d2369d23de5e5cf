/*
 * Handles a successful Play services task by turning its result into a string.
 */
using Android.Gms.Tasks;
using Java.Interop;
using System;

namespace ZennoRa
{
    public class OnTokenSuccessListener : Java.Lang.Object, IOnSuccessListener
    {
        public void OnSuccess(Java.Lang.Object result)
        {
            var token = result.ToString();
        }
    }
}
