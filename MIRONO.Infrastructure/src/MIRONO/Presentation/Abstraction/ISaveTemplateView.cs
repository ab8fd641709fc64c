namespace MIRONO.Presentation.Abstraction
{
    /// <summary>The dialog that saves an assay as a template.</summary>
    public interface ISaveTemplateView
    {
    }
}
