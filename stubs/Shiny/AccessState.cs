// Stands in for Shiny's Shiny.AccessState (the permission states Shiny reports).
namespace Shiny
{
    public enum AccessState
    {
        Unknown,
        NotSupported,
        NotSetup,
        Disabled,
        Restricted,
        Denied,
        Available
    }
}
