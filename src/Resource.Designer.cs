namespace ZennoRa {
	public class Resource : _Microsoft.Android.Resource.Designer.ResourceConstant {
	}
}
