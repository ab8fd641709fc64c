namespace MIRONO.Infrastructure.Interfaces
{
    /// <summary>Marks a control that handles its own flick navigation, so the mouse flick behavior leaves it alone.</summary>
    public interface IMironoMinotaurNavigationControl
    {
    }
}
