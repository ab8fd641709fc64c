/*
 * Keeps the assay's semicolon-separated notification list and an observable list of email
 * addresses in step for the "Email Notification" settings part. Initialize loads the valid
 * addresses from the assay and only then hooks the collection change handler. From that point on,
 * every change to the list rewrites the assay's string. A recipient-list update event merges the
 * configured default recipients into the list, which then flows back to the assay through the same
 * handler.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Presentation.Controls;
using System.Linq;
using Microsoft.Practices.Prism.Events;
using System.Collections.Specialized;


namespace Xfe.View.Base.ViewModel.Summary
{
    /// <summary>
    /// The part is exported for IAssaySettingPart with a non-shared creation policy, so each import
    /// gets its own instance.
    /// </summary>
    [ExportOrderMap("1")]
    [Export(typeof(IAssaySettingPart))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class NotificationSettingsViewModel : ViewModelBase, IAssaySettingPart, IDisposable
    {
        private IXfeAssay _assay;

        /// <summary>
        /// Starts as true and is set to false by Initialize once the assay has been run.
        /// </summary>
        private bool _canModiy = true;

        public bool CanModify
        {
            get { return _canModiy; }
            set
            {
                _canModiy = value;
                RaisePropertyChanged(() => CanModify);
            }
        }
        public NotificationSettingsViewModel()
        {
            NotificationListItems = new ObservableCollection<string>();
        }

        public string Header => "Email Notification";

        public bool IsAvailable(Guid instrument, Guid appId) => true;

        public ObservableCollection<string> NotificationListItems { get; private set; }

        /// <summary>
        /// Must run before the list is changed, since the change handler writes to the assay stored
        /// here.
        /// </summary>
        public void Initialize(IXfeAssay assay)
        {
            try
            {
                _assay = assay;
                CanModify = !assay.HasRun();
                // The handler is detached before clearing and reloading so that loading does not
                // rewrite the assay's string, and detaching first also prevents a second
                // subscription if Initialize is called again.
                NotificationListItems.CollectionChanged -= NotificationListItems_CollectionChanged;
                NotificationListItems.Clear();
                if (!string.IsNullOrWhiteSpace(assay.NotificationList))
                {
                    foreach (string s in _assay.NotificationList.Split(';'))
                    {
                        // Blank pieces and entries that fail the email check are dropped; for
                        // example "a;;b" loads only the entries that pass that check, and "a" and
                        // "b" are kept only if they do.
                        if (!string.IsNullOrWhiteSpace(s) && RegexHelper.IsValidEmailAddress(s))
                        {
                            NotificationListItems.Add(s);
                        }
                    }
                }
                NotificationListItems.CollectionChanged += NotificationListItems_CollectionChanged;
            }
            catch (Exception e) { ExceptionHelper.HandleException(e); }
        }

        protected override void InitializeEvents()
        {
            base.InitializeEvents();
            const bool keepSubscriberReferenceAlive = true;
            // A strong subscriber reference is kept, so the handler stays registered until the
            // Unsubscribe in Dispose.
            EventAggregator.GetEvent<EmailRecipientListUpdatedEvent>().Subscribe(OnEmailRecipientListChanged, keepSubscriberReferenceAlive);
        }

        public override void Dispose()
        {
            try
            {
                EventAggregator.GetEvent<EmailRecipientListUpdatedEvent>().Unsubscribe(OnEmailRecipientListChanged);
                base.Dispose();
            }
            catch (Exception ex) { ExceptionHelper.HandleException(ex); }
        }

        /// <summary>
        /// Adds each configured default recipient that is not already in the list; each Add raises
        /// CollectionChanged and so updates the assay's string.
        /// </summary>
        private void OnEmailRecipientListChanged(DateTime obj)
        {
            string[] recipients = ConfigurationService.Get<string>(ConfigurationSetting.DefaultEmailRecipients).Split(';');
            if (recipients.Any())
            {
                foreach (string recip in recipients)
                {
                    if (!NotificationListItems.Contains(recip))
                    {
                        NotificationListItems.Add(recip);
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the assay's string from the whole list on every change, with a semicolon after
        /// each address; items "a" and "b" give "a;b;".
        /// </summary>
        private void NotificationListItems_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            try
            {
                _assay.NotificationList = string.Empty;
                foreach (string email in NotificationListItems)
                {
                    _assay.NotificationList += $"{email};";
                }
            }
            catch (Exception ex) { ExceptionHelper.HandleException(ex); }
        }
    }
}
