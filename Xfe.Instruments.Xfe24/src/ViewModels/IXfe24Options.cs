namespace Xfe.Instruments.Xfe24.ViewModels
{
   /// <summary>
   /// Marks the XFe24 options page.
   /// </summary>
   public interface IXfe24Options
   {
   }
}
