/*
 * A save-template window, exported as a non-shared ISaveTemplateView so each import gets its own
 * instance.
 */
using System.ComponentModel.Composition;
using System.Windows;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;
using MIRONO.Presentation.Abstraction;
using System.Windows.Input;
using Xfe.View.Base;


namespace Xfe.View.Base.View
{
    [Export(typeof(ISaveTemplateView))]
    [PartCreationPolicy(System.ComponentModel.Composition.CreationPolicy.NonShared)]
    public partial class SaveTemplate : Window, ISaveTemplateView
    {
        public SaveTemplate()
        {  
            InitializeComponent();

           // Once loaded, moves keyboard focus forward from the window to its first focusable
           // control.
           Loaded += (sender, e) => this.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));


         
        }



    }
}
