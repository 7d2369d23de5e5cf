using System.Collections.Generic;
using Android;
using Microsoft.Maui.ApplicationModel;

namespace ZennoRa.Interface;

public class MyPermissions
{
	public class ReadMediaImages : Microsoft.Maui.ApplicationModel.Permissions.BasePlatformPermission
	{
#if ANDROID
		public override (string androidPermission, bool isRuntime)[] RequiredPermissions => new List<(string androidPermission, bool isRuntime)>
		{
			(Android.Manifest.Permission.ReadMediaImages, true)
		}.ToArray();
#endif
	}

	public class ReadMediaVideo : Microsoft.Maui.ApplicationModel.Permissions.BasePlatformPermission
	{
#if ANDROID
		public override (string androidPermission, bool isRuntime)[] RequiredPermissions => new List<(string androidPermission, bool isRuntime)>
		{
			(Android.Manifest.Permission.ReadMediaVideo, true)
		}.ToArray();
#endif
	}

	public class ReadMediaAudio : Microsoft.Maui.ApplicationModel.Permissions.BasePlatformPermission
	{
#if ANDROID
		public override (string androidPermission, bool isRuntime)[] RequiredPermissions => new List<(string androidPermission, bool isRuntime)>
		{
			(Android.Manifest.Permission.ReadMediaAudio, true)
		}.ToArray();
#endif
	}
}
