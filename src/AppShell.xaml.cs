/*
 * Application shell whose content is defined in XAML and loaded by InitializeComponent.
 */
namespace ZennoRa
{
    public partial class AppShell : Shell
    {
        public AppShell()
        {
            InitializeComponent();
        }
    }
}
