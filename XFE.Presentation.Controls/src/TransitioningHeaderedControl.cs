using System.Windows;
using System.Windows.Controls;

namespace MIRONO.Presentation.Controls
{
    /// <summary>
    /// Class TransitioningHeaderedControl.
    /// </summary>
    public class TransitioningHeaderedControl : System.Windows.Controls.HeaderedContentControl
    {
        /// <summary>
        /// The _is transition enabled
        /// </summary>
        private bool _isTransitionEnabled;
        /// <summary>
        /// The _current content presentation site
        /// </summary>
        private ContentPresenter _currentContentPresentationSite;

        /// <summary>
        /// Initializes the <see cref="TransitioningHeaderedControl"/> class.
        /// </summary>
        static TransitioningHeaderedControl()
        {
            // Registers this type as its own default style key, so the theme style for this type
            // is applied; that template must supply a ContentPresenter named
            // "CurrentDisplayContent".
            DefaultStyleKeyProperty.OverrideMetadata(typeof(TransitioningHeaderedControl),
                new FrameworkPropertyMetadata(typeof(TransitioningHeaderedControl)));
        }

        /// <summary>
        /// Occurs when [transition completed].
        /// </summary>
        public event RoutedEventHandler TransitionCompleted;

        /// <summary>
        /// Called when [transition completed].
        /// </summary>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        public void OnTransitionCompleted(RoutedEventArgs e)
        {
            // Copying the delegate to a local means a handler removed between the null check and
            // the call cannot cause a null invocation.
            var transitionCompleted = TransitionCompleted;
            if (transitionCompleted != null)
            {
                transitionCompleted(this, e);
            }
        }

        /// <summary>
        /// Occurs when [transition started].
        /// </summary>
        public event RoutedEventHandler TransitionStarted;

        /// <summary>
        /// Called when [transition started].
        /// </summary>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        public void OnTransitionStarted(RoutedEventArgs e)
        {
            // Local copy for the same reason as in OnTransitionCompleted.
            var transitionStarted = TransitionStarted;
            if (transitionStarted != null)
            {
                transitionStarted(this, e);
            }
        }

        /// <summary>
        /// Called when [content changed].
        /// </summary>
        /// <param name="oldContent">Content of the old.</param>
        /// <param name="newContent">Content of the new.</param>
        protected override void OnContentChanged(object oldContent, object newContent)
        {
            // Stays false until OnApplyTemplate runs, so content set before the template exists
            // goes straight to the base class.
            if (_isTransitionEnabled)
            {
                BeginTransition(oldContent, newContent);
            }

            base.OnContentChanged(oldContent, newContent);
        }

        /// <summary>
        /// When overridden in a derived class, is invoked whenever application code
        /// or internal processes (such as a rebuilding layout pass) call
        /// <see cref="M:System.Windows.Controls.Control.ApplyTemplate"></see>. In simplest
        /// terms, this means the method is called just before a UI element displays
        /// in an application.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            _isTransitionEnabled = true;
            // The flag and the named presenter are set together, and BeginTransition writes into
            // this presenter.
            _currentContentPresentationSite = GetTemplateChild("CurrentDisplayContent") as ContentPresenter;
        }

        /// <summary>
        /// Begins the transition.
        /// </summary>
        /// <param name="oldContent">Content of the old.</param>
        /// <param name="newContent">Content of the new.</param>
        private void BeginTransition(object oldContent, object newContent)
        {
            // Every content change, including one from null, is copied into the named presenter.
            if (_currentContentPresentationSite != null)
            {
                _currentContentPresentationSite.Content = newContent;
            }
        }
    }
}
