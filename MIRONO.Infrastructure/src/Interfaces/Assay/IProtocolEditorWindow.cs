namespace MIRONO.Infrastructure.Interfaces.Assay
{
    /// <summary>The dialog that edits one protocol instruction (its view model is the dialog's data context).</summary>
    public interface IProtocolEditorWindow
    {
    }
}
