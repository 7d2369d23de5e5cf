/*
 * A ScrollView that carries an AllowBounce flag, true unless the constructor is told otherwise.
 */
using Microsoft.Maui.Controls;

namespace ZennoRa.Custom_Controls
{
    public class CustomScrollView : ScrollView
    {
        public CustomScrollView(bool allowBounce = true) : base()
        {
            AllowBounce = allowBounce;
        }

        public bool AllowBounce { get; set; }
    }
}
