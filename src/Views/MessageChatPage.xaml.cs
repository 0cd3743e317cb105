/*
 * Runs a chat screen for one message conversation. It lists the conversation's messages by sent
 * time, lets the user pick recipients with a token autocomplete while composing, sends text, and
 * attaches requests, responses or deletions to messages through popups. The constructor wires
 * commands, the list and the keyboard and message managers. OnAppearing then loads messages on a
 * background thread, and DoOnLoaded returns to the main thread to bind the list, start a
 * background sync and subscribe handlers, which OnDisappearing removes again. Database writes run
 * as unawaited background tasks that share vm.SyncSemaphore, push changes and hold the semaphore
 * three more seconds before releasing it. Sync events refresh the open conversation, or turn a
 * message for another conversation into a local reminder.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Syncfusion.ListView.XForms;
using Xamarin.Forms;
using TimesheetExpress.Models;
using TimesheetExpress.ViewModels;
using TimesheetExpress.Interfaces;
using TimesheetExpress.Renderers;
using TimesheetExpress.Extensions;
using TimesheetExpress.ViewPopups;
using Xamarin.Forms.Xaml;
using System.Windows.Input;

namespace TimesheetExpress.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MessageChatPage : CustomToolbarContentPage
    {
        /// <summary>
        /// Resolved through DependencyService in InitializeInterfaces; km is used without a null
        /// check in event subscription and OnDisappearing.
        /// </summary>
        IKeyboardManager km;
        IMessageManager mm;
        /// <summary>
        /// Null until InitializeViewModel runs from OnAppearing, so every member that reads vm
        /// depends on the page having appeared first.
        /// </summary>
        MessageListViewModel vm;

        /// <summary>
        /// Created in InitializeListView; sendButtonTapGesture binds to SendMessageCommand and
        /// genericTapGesture to CloseEditorCommand, both resolved against this page as binding
        /// context.
        /// </summary>
        TapGestureRecognizer sendButtonTapGesture;
        TapGestureRecognizer genericTapGesture;

        /// <summary>
        /// Assigned in InitializeCommands; the two object commands are attached to the inner list
        /// of the request and response popups in OpenMessageOptions.
        /// </summary>
        public ICommand CloseEditorCommand { get; set; }
        public ICommand SendMessageCommand { get; set; }
        public Xamarin.Forms.Command<object> SendMessageRequestCommand { get; set; }
        public Xamarin.Forms.Command<object> SendMessageResponseCommand { get; set; }

        public MessageChatPage()
        {
            // InitializeComponent must come first so named controls such as listView, sendButton
            // and autoComplete exist for the steps below; BindingContext is set last so the
            // gesture bindings find this page's command properties.
            InitializeComponent();
            InitializeCommands();
            InitializeListView();
            InitializeInterfaces();
            BindingContext = this;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // The send button starts disabled, without a network check; DoOnLoaded calls
            // SetSendEnabledState again once messages are loaded.
            SetSendEnabledState(true);
            InitializeViewModel();
        }

        protected override void OnDisappearing()
        {
            // Undoes the subscriptions made by DoOnLoaded so the shared view model and keyboard
            // manager do not keep calling into a page that is no longer shown.
            UnsubscribeEvents();
            UnsubscribeSyncEvents();

            // A fresh lookup into a local variable that hides the mm field; it turns chat
            // forwarding back on after InitializeInterfaces suppressed it.
            var mm = DependencyService.Get<IMessageManager>();
            if (mm != null)
            {
                mm.IsSuppressChatMessageForwarding = false;
            }

            // Clears list and model selection and the current message so the conversation shows no
            // highlight when opened again.
            this.listView.DeselectAllItems();
            if (vm.CurrentConversation != null && vm.CurrentConversation.Messages != null)
            {
                vm.CurrentConversation.Messages.DeselectAll();
                vm.CurrentMessage = null;
            }

            // Restores Pan mode after InitializeInterfaces switched the window to Resize for this
            // page.
            this.km.SetSoftInputMode(SoftInputMode.Pan);

            // Not awaited: the page finishes disappearing while the badge refresh runs in the
            // background.
            Task.Run( async () => 
            {
                await vm.DB.RefreshBadgeUI();
            });

            base.OnDisappearing();
        }

        /// <summary>
        /// Runs its work through BeginInvokeOnMainThread, so the collection change and scroll
        /// happen on the UI thread. When the args say a conversation is being added, the current
        /// conversation is inserted at index 0 of the conversation list; the new message becomes
        /// CurrentMessage so ScrollToLastMessage selects it.
        /// </summary>
        protected void AddMessageToDisplay(MessageSaveArgs messageSaveArgs)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                // If Messages is null the message is not added, yet it still becomes
                // CurrentMessage below.
                if (vm.CurrentConversation.Messages != null)
                {
                    messageSaveArgs.RecipientMessage.MessageAction = MessageActionType.Sent;
                    vm.CurrentConversation.Messages.Add(messageSaveArgs.RecipientMessage);
                }
                if(messageSaveArgs.IsAddingConversation)
                {
                   vm.Conversations.Insert(0, vm.CurrentConversation);
                }
                vm.CurrentMessage = messageSaveArgs.RecipientMessage;
                vm.CurrentMessage.RefreshUI();
                vm.CurrentConversation.RefreshUI();
                this.listView.CurrentItem = messageSaveArgs.RecipientMessage;
                this.ScrollToLastMessage();
            });
        }

        /// <summary>
        /// Clearing before adding leaves the button with at most one recognizer, so the repeated
        /// calls after popups, sync events and enable-state changes never stack taps.
        /// </summary>
        void AddSendButtonGesture()
        {
            if (sendButton != null)
            {
                sendButton.GestureRecognizers.Clear();
                if (sendButtonTapGesture != null)
                {
                    sendButton.GestureRecognizers.Add(sendButtonTapGesture);
                }
            }
        }

        void AddGenericTapGestures()
        {
            // Remove-then-add keeps a single instance on listView and tokenGrid even if this is
            // called more than once.
            if (genericTapGesture != null)
            {
                this.listView.GestureRecognizers.Remove(genericTapGesture);
                this.listView.GestureRecognizers.Add(genericTapGesture);
                this.tokenGrid.GestureRecognizers.Remove(genericTapGesture);
                this.tokenGrid.GestureRecognizers.Add(genericTapGesture);
            }
        }

        public void CloseEditor()
        {
            this.messageEditor.EndEditing();            
        }              

        /// <summary>
        /// Counts messages marked either selected or swipe-selected. Only a Deleting action with at
        /// least one such message opens a popup; every other case returns silently. Example: 3
        /// marked messages give "Are you sure you wish to delete 3 items?", while 1 gives the
        /// single-message wording.
        /// </summary>
        protected async void ConfirmAndExecute(UserAction userAction)
        {
            var valid = false;
            var confirmationMessage = "Please select an item";
            var headerText = "Confirm Action";

            if (vm.CurrentConversation != null)
            {
                var count = vm.CurrentConversation.Messages.Where(i => i.IsSelected || i.IsSwipeSelected).Count();
                if (count > 0)
                {
                    if (userAction == UserAction.Deleting)
                    {
                        if (count == 1)
                        {
                            confirmationMessage = "Are you sure you wish to delete this message?";
                        }
                        else
                        {
                            confirmationMessage = "Are you sure you wish to delete " + count.ToString() + " items?";
                        }
                        headerText = "Confirm Deletion";
                        valid = true;
                        // AcceptCommand is set before the popup is built with this page, and
                        // points at OnConfirmMessageDelete.
                        this.AcceptCommand = new Command(OnConfirmMessageDelete);
                    }
                }
                if (valid)
                {
                    var page = new ConfirmationPopup(this);
                    await Task.Delay(50);

                    page.Show(headerText, confirmationMessage);
                }
            }
        }

        /// <summary>
        /// Supplies the conversation id for a new send. In compose mode it asks the view model for
        /// an existing conversation with the same recipients and, when one is found, rebinds the
        /// list to vm.CurrentConversation.Messages on the main thread. An existing conversation
        /// returns its MessageConversationId; compose mode with no match, or no current
        /// conversation, returns null.
        /// </summary>
        protected async Task<string> CreateNewOrRetrieveMatchingConversation()
        {
            if (vm.IsAddingConversation)
            {
                var convId = await this.vm.RetrieveExistingConversationWithMatchingRecipients();
                if (!string.IsNullOrEmpty(convId))
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        this.listView.ItemsSource = this.vm.CurrentConversation.Messages;
                    });
                    return convId;
                }
            }
            else if (vm.CurrentConversation != null)
            {
                return vm.CurrentConversation.MessageConversationId;
            }
            return null;
        }

        /// <summary>
        /// Called on the main thread once InitializeViewModel has loaded messages. Sync events are
        /// subscribed before the background sync starts so its results are caught. The messages
        /// collection is created empty when missing so the list and AddMessageToDisplay always have
        /// a target. Handlers are attached last, after binding and scrolling, and the send button
        /// is then enabled according to network state.
        /// </summary>
        void DoOnLoaded()
        {
            this.SubscribeSyncEvents();
            if (!vm.IsAddingConversation)
            {
                // Background sync runs only for an existing conversation; in compose mode there is
                // nothing stored to sync yet.
                vm.DB.SyncMessagesBackground(Global.CurrentUserId, true, false, true, new MessageEventArgs { conversationId = vm.CurrentConversation.Id });
            }

            this.InitializeAutoComplete();
            
            if (vm.CurrentConversation.Messages == null)
            {
                vm.CurrentConversation.Messages = new System.Collections.ObjectModel.ObservableCollection<MessageItem>();
            }
            // Reassigns ItemsSource only when it differs, so appearing again does not reset a list
            // that is already bound.
            if(this.listView.ItemsSource != this.vm.CurrentConversation.Messages)
            {
                this.listView.ItemsSource = this.vm.CurrentConversation.Messages;
            }

            // With no current message, the last item in the collection becomes current, which
            // ScrollToLastMessage then selects.
            if (vm.CurrentConversation.Messages != null && vm.CurrentConversation.Messages.Count > 0 && vm.CurrentMessage == null)
            {
                vm.CurrentMessage = vm.CurrentConversation.Messages.LastOrDefault();
            }

            if (!this.listView.IsEditing() && vm.CurrentConversation.Messages != null && vm.CurrentMessage != null)
            {
                this.ScrollToLastMessage();
            }
            this.SubscribeEvents();
            this.SetSendEnabledState();
        }

        /// <summary>
        /// Does nothing when TeamContactList is null. In compose mode the control offers all active
        /// team members except the current user. Otherwise it is disabled and lists the
        /// conversation's own recipients. isForceReadOnly lets SendMessage lock recipients after
        /// the first send.
        /// </summary>
        void InitializeAutoComplete(bool isForceReadOnly = false)
        {
            if (vm.TeamContactList != null)
            {
                // determine whether we are in message compose mode
                var isReadOnly = !vm.IsAddingConversation || isForceReadOnly;

                // retrieve all team members except the current user and inactive members
                var dataSource = (from x in vm.TeamContactList
                                      where x.MemberId != Global.CurrentUserId && x.MemberStatus == (int)MemberStatus.Member
                                      select new RecipientInfo
                                      { RecipientId = x.MemberId, RecipientImageId = x.MemberImageId,
                                        RecipientEmail = x.MemberEmail, RecipientName = x.MemberName}).ToList();

                // Read-only whenever this is not a new conversation or the caller forces it.
                if (isReadOnly)
                {
                    // disable the autocomplete control
                    this.autoComplete.IsEnabled = false;

                    // use the recipients of the current conversation
                    if (this.vm.CurrentConversation != null && this.vm.CurrentConversation.MessageRecipientUserInfoList != null)
                    {
                        // If the conversation has no recipient list, the team list built above
                        // stays as the data source even in read-only mode.
                        dataSource = (from x in this.vm.CurrentConversation.MessageRecipientUserInfoList
                                      where x.RecipientId != Global.CurrentUserId
                                      select x).ToList();
                    }
                }

                // ensure we have a distinct list
                dataSource = (from x in dataSource
                              group x by x.RecipientId into y
                              select y.First()).ToList();

                // assign data source to autocomplete control                
                this.autoComplete.DisplayMemberPath = "RecipientName";
                // Tokens are matched by RecipientId and shown by RecipientName, the same key used
                // to remove duplicates above and in OnTokenSelectionChanged.
                this.autoComplete.SelectedValuePath = "RecipientId";
                this.autoComplete.DataSource = dataSource;
                // The clear button and token close buttons show only while editable; SendMessage
                // reads IsCloseButtonVisible later to tell whether recipients are still editable.
                this.autoComplete.ShowClearButton = !isReadOnly;
                this.autoComplete.FontAttributes = FontAttributes.None;

                this.autoComplete.TokenSettings = new Syncfusion.SfAutoComplete.XForms.TokenSettings
                { 
                    FontFamily = this.autoComplete.FontFamily,
                    FontSize = Xamarin.Forms.Device.GetNamedSize(Xamarin.Forms.NamedSize.Medium, typeof(Syncfusion.SfAutoComplete.XForms.SfAutoComplete)),
                    IsCloseButtonVisible = !isReadOnly,
                    TextColor = isReadOnly ? Xamarin.Forms.Color.DarkSlateGray : this.autoComplete.TextColor
                };

                // Preselects tokens from the JSON recipient string stored on the conversation,
                // minus the current user; vm.CurrentConversation is read here without a null
                // check.
                if (!string.IsNullOrEmpty(vm.CurrentConversation.MessageRecipientUserInfos))
                {
                    var selectedRecipients = JsonConvert.DeserializeObject<List<RecipientInfo>>(vm.CurrentConversation.MessageRecipientUserInfos);

                    // filter those with matching user ids
                    selectedRecipients = (from x in selectedRecipients
                                          where x.RecipientId != Global.CurrentUserId
                                          select x).ToList();
                    this.autoComplete.SelectedItem = selectedRecipients;
                }

                // if the control is enabled, give it focus
                if (this.autoComplete.IsEnabled)
                {
                    // Focus goes to the recipient field only in compose mode, where it is the
                    // first thing to fill in.
                    this.autoComplete.Focus();
                }
            }
        }

        void InitializeCommands()
        {
            this.CloseEditorCommand = new Command(() => { CloseEditor(); });
            // The bool result of SendMessage is discarded by the command.
            this.SendMessageCommand = new Command(async () => { await SendMessage(); });
            this.SendMessageRequestCommand = new Command<object>(SendMessageRequest);
            this.SendMessageResponseCommand = new Command<object>(SendMessageResponse);
        }

        void InitializeInterfaces()
        {
            this.km = DependencyService.Get<IKeyboardManager>();
            // Resize mode while this page is open lets the window shrink around the keyboard;
            // OnDisappearing sets Pan again.
            this.km.SetSoftInputMode(SoftInputMode.Resize);

            this.mm = DependencyService.Get<IMessageManager>();
            if (this.mm != null)
            {
                // Forwarding of incoming chat messages is turned off while the chat is open and
                // turned back on in OnDisappearing.
                this.mm.IsSuppressChatMessageForwarding = true;
            }
        }

        void InitializeListView()
        {
            this.listView.Initialize();
            this.listView.IsScrollBarVisible = false;
            this.listView.SelectionBackgroundColor = Xamarin.Forms.Color.Transparent;
            this.listView.IsStickyFooter = true;
            
            // An ascending sort on MessageSentDateTime puts the newest message last, which
            // ScrollToLastMessage relies on when it scrolls to the final display item.
            this.listView.DataSource.SortDescriptors.Clear();
            this.listView.DataSource.SortDescriptors.Add(new Syncfusion.DataSource.SortDescriptor()
            {
                PropertyName = "MessageSentDateTime",
                Direction = Syncfusion.DataSource.ListSortDirection.Ascending
            });
            
            this.listView.ItemGenerator = new ItemGeneratorExt(listView);

            // Both gestures fire on a single tap; the send gesture is attached later by
            // AddSendButtonGesture, the generic one right away.
            this.sendButtonTapGesture = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
            this.sendButtonTapGesture.SetBinding(TapGestureRecognizer.CommandProperty, "SendMessageCommand");

            this.genericTapGesture = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
            this.genericTapGesture.SetBinding(TapGestureRecognizer.CommandProperty, "CloseEditorCommand");

            this.AddGenericTapGestures();
        }

        void InitializeViewModel()
        {
            // The view model comes from ViewModelLocator, so conversation state is shared with
            // other pages that read the same instance.
            this.vm = ViewModelLocator.MessageListViewModel;
            Task.Run(async () =>
            {
                // After a 150 ms pause, messages for an existing conversation are read on a
                // background thread and assigned to Messages; DoOnLoaded is then queued to the
                // main thread.
                await Task.Delay(150);
                if (!vm.IsAddingConversation)
                {
                    vm.CurrentConversation.Messages = await vm.RetrieveMessages(Global.CurrentUserId, vm.CurrentConversation.MessageConversationId);
                }

                Device.BeginInvokeOnMainThread(() =>
                {
                    this.DoOnLoaded();
                });
            });
        }

        /// <summary>
        /// Opens the action popup for vm.CurrentSwipeItem and does nothing when no item is swiped.
        /// The editor is closed first. Offline, only a slide-up notice appears. An incoming message
        /// gets the response popup and an outgoing one the request popup. In each case the popup's
        /// inner list named "listView" has its TapCommand set to this page's command, so the chosen
        /// row comes back to SendMessageResponse or SendMessageRequest.
        /// </summary>
        async Task OpenMessageOptions()
        {
            if (vm.CurrentSwipeItem != null)
            {
                this.CloseEditor();

                if (Global.Network.IsInternetAvailable)
                {
                    if (vm.CurrentSwipeItem.MessageIsIncoming)
                    {
                        // The last argument is true when the message's request type is Booking.
                        var page = new MessageResponsePopup(this, vm, vm.CurrentSwipeItem.MessageRequestType == (int)MessageRequestType.Booking);

                        var listViewControl = page.FindByName<SfListView>("listView");
                        if (listViewControl != null)
                        {
                            listViewControl.TapCommand = SendMessageResponseCommand;
                        }

                        await Task.Delay(50);

                        page.Show("Select Response");
                    }
                    else
                    {
                        var page = new MessageRequestPopup(this, vm);

                        var listViewControl = page.FindByName<SfListView>("listView");
                        if (listViewControl != null)
                        {
                            listViewControl.TapCommand = SendMessageRequestCommand;
                        }

                        await Task.Delay(50);

                        page.Show("Select Action");
                    }
                }
                else
                {
                    this.ShowSlideUp("No internet connection", false);
                }
            }
        }

        void ResetSwipe(bool canAnimate = false)
        {
            listView.ResetSwipe(canAnimate);
        }

        /// <summary>
        /// Marks only CurrentMessage as selected in both the model and the list, then scrolls to
        /// the last display item. Example: 12 display items give index 11, scrolled to the end
        /// position with animation.
        /// </summary>
        void ScrollToLastMessage()
        {
            vm.CurrentConversation.Messages.DeselectAll();
            if (vm.CurrentMessage != null)
            {
                vm.CurrentMessage.SetSelected(true);
            }
            listView.SelectedItems.Clear();
            listView.SelectedItems.Add(vm.CurrentMessage);

            if (listView.DataSource.DisplayItems.Count > 0)
            {
                var index = listView.DataSource.DisplayItems.Count - 1;
                this.listView.ScrollTo(this.listView.DataSource.DisplayItems[index], Syncfusion.ListView.XForms.ScrollToPosition.End, true);
            }
        }

        /// <summary>
        /// Sends only when no send is in progress, the editor holds non-blank text and the
        /// conversation has at least one recipient; it always returns true. The editor is locked
        /// and shows "Sending..." while work is prepared. The first entry of CalculateRecipientList
        /// is treated as the sender, so at least two entries are needed. Example: sender plus two
        /// recipients gives a count of 3; the sender copy is shown at once and saved, then two
        /// recipient copies are saved in the background.
        /// </summary>
        public async Task<bool> SendMessage()
        {
            if (
                !vm.IsSending &&
                !string.IsNullOrWhiteSpace(messageEditor.Text) &&
                vm.CurrentConversation != null &&
                vm.CurrentConversation.MessageRecipientUserInfoList != null &&
                vm.CurrentConversation.MessageRecipientUserInfoList.Count > 0
                )
            {
                // Set before the first await so a second tap during the send fails the guard
                // above.
                vm.IsSending = true;

                this.messageEditor.IsAllowEndEditing = false;
                this.messageEditor.IsReadOnly = true;
                this.messageEditor.TextColor = Color.LightGray;

                var allRecipients = vm.CalculateRecipientList();
                var lastRecipient = allRecipients.LastOrDefault();
                var messageData = this.messageEditor.Text;
                // One timestamp is captured and shared by the sender copy and every recipient
                // copy.
                var dateTimeNow = DateTime.Now;

                this.messageEditor.Text = "Sending...";                

                // With fewer than two entries no message is created, yet the editor is still
                // cleared and unlocked below.
                if (allRecipients != null && allRecipients.Count > 1)
                {
                    var senderAsRecipient = allRecipients.FirstOrDefault();
                    if (senderAsRecipient != null)
                    {
                        // create a new conversation or retrieve existing conversation
                        var convId = await CreateNewOrRetrieveMatchingConversation();

                        var senderDetails = new MessageSaveArgs
                        {
                            ConversationId = convId,
                            DateTimeNow = dateTimeNow,
                            IsAddingConversation = vm.IsAddingConversation,
                            LastRecipientInfo = lastRecipient,
                            MessageData = messageData,
                            RecipientInfo = senderAsRecipient,
                            RecipientMessage = null,
                            RecipientInfos = allRecipients
                        };

                        // create a message for the sender
                        senderDetails.RecipientMessage = vm.CreateRecipientMessage(senderDetails);
                        
                        // show the sender message
                        AddMessageToDisplay(senderDetails);

                        // Not awaited. The semaphore serializes this save with request and
                        // response saves. PushAllAsync runs in finally even if a save throws, and
                        // the three-second delay keeps the next queued save waiting before the
                        // release.
                        Task.Run(async () =>
                        {
                            await vm.SyncSemaphore.WaitAsync();
                            try
                            {
                                // save sender message to database table
                                await vm.SaveSenderMessage(senderDetails);

                                // Every recipient other than the sender, matched by RecipientId,
                                // gets its own saved copy, pushed after the loop.
                                var newRecipients = (from x in allRecipients
                                                     where x.RecipientId != senderAsRecipient.RecipientId
                                                     select x).ToList();

                                foreach (var newRecipient in newRecipients)
                                {
                                    // save any other recipients' messages to database table and push
                                    await vm.SaveRecipientMessage(senderDetails, newRecipient, lastRecipient,
                                                                    allRecipients, messageData, dateTimeNow);                                
                                }
                            }
                            finally
                            {
                                await vm.DB.PushAllAsync(false);
                                await Task.Delay(3000);
                                vm.SyncSemaphore.Release();
                            }                            
                        });

                        // After the first send the page leaves compose mode, so later sends take
                        // the existing-conversation path in
                        // CreateNewOrRetrieveMatchingConversation.
                        vm.IsAddingConversation = false;
                    }
                }

                // Close buttons are visible only in compose mode, so the first send switches the
                // recipient field to read-only.
                if (this.autoComplete.TokenSettings.IsCloseButtonVisible)
                {
                    this.InitializeAutoComplete(true);  // force readonly mode
                }

                this.messageEditor.Text = "";
                this.messageEditor.TextColor = Helpers.Colors.ListItemTextColor;
                this.messageEditor.IsReadOnly = false;              

                // Cleared once the background save has been started, not when it finishes.
                vm.IsSending = false;
                this.messageEditor.Focus();
            }
            return true;
        }

        /// <summary>
        /// Runs when a row in the response popup is tapped. It hides the popup and resets the
        /// swipe. The response line is built as user name, a colon, the description, three spaces
        /// and a short time; for example "&lt;user&gt;: Accepted   &lt;time&gt;". The line is
        /// appended to the swiped message and that row is redrawn, and the message is then saved
        /// and the source message updated under the shared semaphore.
        /// </summary>
        async void SendMessageResponse(object obj)
        {
            await CustomPopupPage.HidePopup();
            await Task.Delay(100);

            this.ResetSwipe(true);

            var arg = obj as Syncfusion.ListView.XForms.ItemTappedEventArgs;
            if (arg != null)
            {
                var item = arg.ItemData;
                var messageResponse = item as Models.CommonTypes.MessageResponseItem;
                if (messageResponse != null && vm.CurrentSwipeItem != null)
                {
                    var message = vm.CurrentSwipeItem;

                    var responseText = Global.CurrentUser.UserName + ": " + messageResponse.MessageResponseDescription + "   " + DateTime.Now.ToHumanDateTimeShort();
                    vm.AppendResponseToMessage(message, responseText);
                    message.RefreshUI();

                    try
                    {
                        // Redraws only this message's row; an item not in the display list or any
                        // error from the refresh is skipped without stopping the save.
                        var idx = listView.DataSource.DisplayItems.IndexOf(message);
                        if (idx >= 0)
                        {
                            this.listView.RefreshListViewItem(idx, idx, false);
                        }
                    }
                    catch
                    {
                    }

                    Task.Run(async () =>
                    {
                        await vm.SyncSemaphore.WaitAsync();
                        try
                        {
                            await vm.SaveMessageItem(message);                               // save response to database
                            await vm.UpdateSourceMessageResponse(message, messageResponse, responseText);
                        }
                        finally
                        {
                            await vm.DB.PushAllAsync(false);
                            await Task.Delay(3000);
                            vm.SyncSemaphore.Release();
                        }                       
                    });

                    // Re-adds the send tap, since popup handling goes through here before the user
                    // returns to the editor.
                    this.AddSendButtonGesture();
                }
            }
        }

        /// <summary>
        /// Runs when a row in the request popup is tapped. The swiped message takes the chosen
        /// MessageRequestIndex as its request type and is redrawn. In a background task it is then
        /// saved and the recipients' copies are updated, using the same semaphore, push and delay
        /// pattern as SendMessage.
        /// </summary>
        async void SendMessageRequest(object obj)
        {
            await CustomPopupPage.HidePopup();
            await Task.Delay(100);

            this.ResetSwipe(true);

            var arg = obj as Syncfusion.ListView.XForms.ItemTappedEventArgs;
            if (arg != null)
            {
                var item = arg.ItemData;
                var messageRequest = item as Models.CommonTypes.MessageRequestItem;
                if (messageRequest != null && vm.CurrentSwipeItem != null)
                {
                    var message = vm.CurrentSwipeItem;

                    message.MessageRequestType = messageRequest.MessageRequestIndex;
                    message.RefreshUI();
                    
                    try
                    {
                        var idx = listView.DataSource.DisplayItems.IndexOf(message);
                        if (idx >= 0)
                        {
                            this.listView.RefreshListViewItem(idx, idx, false);
                        }
                    }
                    catch
                    {
                    }

                    message.MessageRequestType = messageRequest.MessageRequestIndex;
                    Task.Run(async () =>
                    {
                        await vm.SyncSemaphore.WaitAsync();
                        try
                        {                          
                            await vm.SaveMessageItem(message);                                      // save to database
                            await vm.UpdateRecipientMessageRequests(message, messageRequest);
                        }
                        finally
                        {
                            await vm.DB.PushAllAsync(false);
                            await Task.Delay(3000);
                            vm.SyncSemaphore.Release();
                        }
                    });

                    this.AddSendButtonGesture();
                }
            }
        }

        /// <summary>
        /// Always runs on the main thread. forceDisable skips the network check; otherwise the
        /// button follows Global.Network.IsOnline. It is drawn at full opacity when enabled and
        /// half opacity when disabled, and the send tap is re-added either way.
        /// </summary>
        void SetSendEnabledState(bool forceDisable = false)
        {
            Device.BeginInvokeOnMainThread(async () => {
                sendButton.IsEnabled = forceDisable ? false : await Global.Network.IsOnline();

                if (sendButton.IsEnabled)
                {
                    sendButton.Opacity = 1.0;
                }
                else
                {
                    sendButton.Opacity = 0.50;
                }
                this.AddSendButtonGesture();
            });
        }

        /// <summary>
        /// Turns a chat message into a local reminder due and notified at the given time, with
        /// Unknown type and the message title and body; nothing happens when no local notification
        /// manager is registered.
        /// </summary>
        void ShowMessageAsReminder(MessageEventArgs messageEventArgs, DateTime reminderDateTime)
        {
            var lnm = DependencyService.Get<ILocalNotificationManager>();
            if (lnm != null)
            {
                var reminder = new UserReminderItem
                {
                    ReminderDateTime = reminderDateTime,
                    ReminderNotifyDateTime = reminderDateTime,
                    ReminderType = UserReminderType.Unknown,
                    ReminderTitle = messageEventArgs.messageTitle,
                    ReminderBody = messageEventArgs.messageData,
                    UserId = Global.CurrentUserId
                };
                lnm.ScheduleReminder(reminder);
            }
        }

        /// <summary>
        /// Each handler is removed before it is added, so the repeated DoOnLoaded calls from each
        /// appearance never attach a handler twice.
        /// </summary>
        void SubscribeEvents()
        {
            autoComplete.SelectionChanged -= OnTokenSelectionChanged;
            autoComplete.SelectionChanged += OnTokenSelectionChanged;

            autoComplete.ValueChanged -= OnAutoCompleteValueChanged;
            autoComplete.ValueChanged += OnAutoCompleteValueChanged;

            km.OnKeyboardShown -= OnKeyboardShown;
            km.OnKeyboardShown += OnKeyboardShown;

            km.OnKeyboardHidden -= OnKeyboardHidden;
            km.OnKeyboardHidden += OnKeyboardHidden;

            // The list extension takes five handlers in a fixed order; elsewhere nulls are passed
            // to touch only the selection handler.
            this.listView.SubscribeEvents(OnItemHolding, OnItemTapped, OnItemSelectionChanged, OnItemSwipeStarted, OnItemSwipeEnded);
        }

        void SubscribeSyncEvents()
        {
            this.vm.DB.OnSyncAction -= OnSyncAction;
            this.vm.DB.OnSyncAction += OnSyncAction;
        }

        /// <summary>
        /// Scrolls the updated message to the top of the view and refreshes the list when it is
        /// displayed; the message's own UI is refreshed whether it is found or not.
        /// </summary>
        void UpdateExistingMessage(MessageItem message)
        {
            if(message != null)
            {                
                if (this.listView.DataSource.DisplayItems.Count > 0)
                {
                    var scrollIndex = this.listView.DataSource.DisplayItems.IndexOf(message);
                    if(scrollIndex != -1)
                    {
                        this.listView.ScrollTo(scrollIndex, Syncfusion.ListView.XForms.ScrollToPosition.Start, true);
                        this.listView.RefreshListViewItem(-1, -1, true);
                    }
                    
                }
                message.RefreshUI();
            }
        }

        void UnsubscribeEvents()
        {
            autoComplete.SelectionChanged -= OnTokenSelectionChanged;
            autoComplete.ValueChanged -= OnAutoCompleteValueChanged;
            km.OnKeyboardShown -= OnKeyboardShown;
            km.OnKeyboardHidden -= OnKeyboardHidden;

            this.listView.UnsubscribeEvents(OnItemHolding, OnItemTapped, OnItemSelectionChanged, OnItemSwipeStarted, OnItemSwipeEnded);
        }

        void UnsubscribeSyncEvents()
        {
            this.vm.DB.OnSyncAction -= OnSyncAction;
        }

        /// <summary>
        /// Outside compose mode any typed text is wiped, so the recipient field cannot be edited by
        /// typing.
        /// </summary>
        void OnAutoCompleteValueChanged(object sender, Syncfusion.SfAutoComplete.XForms.ValueChangedEventArgs e)
        {
            if (!vm.IsAddingConversation)
            {
                autoComplete.Text = "";
            }
        }
        /// <summary>
        /// Confirmed through the popup's AcceptCommand. The swiped item is marked selected so it is
        /// deleted along with any other selected messages. Deletion runs inside a list batch, which
        /// is committed in finally even if deletion throws. Example: 1 gives "1 Message deleted",
        /// while 3 gives "3 Messages deleted".
        /// </summary>
        protected async void OnConfirmMessageDelete()
        {
            var userMessage = "";

            await CustomPopupPage.HidePopup();
            this.CloseEditor();

            this.ResetSwipe();
            this.listView.BatchBegin();
            try
            {
                if (vm.CurrentSwipeItem != null)
                {
                    vm.CurrentSwipeItem.SetSelected(true);
                }
                var count = await vm.DeleteSelectedMessage();
                userMessage += count.ToString() + " Message";
                if (count > 1)
                {
                    userMessage += "s";
                }
                userMessage += " deleted";
            }
            finally
            {
                this.listView.BatchCommit();
                this.listView.StopEditing();
                this.ShowSlideUp(userMessage);
            }
        }

        /// <summary>
        /// A long press acts only on editable messages. Outside edit mode, the selection handler is
        /// detached while the pressed item becomes the swipe item, because OnItemSelectionChanged
        /// would otherwise clear CurrentSwipeItem; it is reattached in finally. The options popup
        /// then opens.
        /// </summary>
        async void OnItemHolding(object sender, ItemHoldingEventArgs e)
        {
            var item = e.ItemData as MessageItem;
            if (item != null)
            {
                this.vm.IsGridSwiping = false;

                if (item.MessageIsEditable)
                {
                    if (!this.listView.IsEditing() && vm.CurrentConversation != null && vm.CurrentConversation.Messages != null)
                    {
                        this.listView.UnsubscribeEvents(null, null, OnItemSelectionChanged, null, null);
                        try
                        {
                            vm.CurrentConversation.Messages.DeselectAll();
                            item.IsSwipeSelected = true;
                            vm.CurrentSwipeItem = item;
                        }
                        finally
                        {
                            this.listView.SubscribeEvents(null, null, OnItemSelectionChanged, null, null);
                        }
                    }
                    await OpenMessageOptions();
                }
            }
        }

        /// <summary>
        /// A normal selection cancels any swipe selection, then copies the list's added and removed
        /// items onto each message's own selected flag.
        /// </summary>
        void OnItemSelectionChanged(object sender, ItemSelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0 && vm.CurrentSwipeItem != null)
            {
                this.vm.CurrentSwipeItem.IsSwipeSelected = false;
                this.vm.CurrentSwipeItem = null;
            }

            foreach (var addedItem in e.AddedItems)
            {
                var message = addedItem as MessageItem;
                if (message != null)
                {
                    message.SetSelected(true);
                }
            }
            foreach (var removedItem in e.RemovedItems)
            {
                var message = removedItem as MessageItem;
                if (message != null)
                {
                    message.SetSelected(false);
                }
            }
        }

        /// <summary>
        /// The swiped message becomes CurrentSwipeItem, the target for the delete and edit actions;
        /// the selection handler is detached meanwhile for the same reason as in OnItemHolding.
        /// </summary>
        void OnItemSwipeEnded(object sender, Syncfusion.ListView.XForms.SwipeEndedEventArgs e)
        {
            this.vm.IsGridSwiping = false;

            if (!this.listView.IsEditing() && vm.CurrentConversation != null && vm.CurrentConversation.Messages != null)
            {
                this.listView.UnsubscribeEvents(null, null, OnItemSelectionChanged, null, null);
                try
                {
                    vm.CurrentConversation.Messages.DeselectAll();
                    var item = e.ItemData as MessageItem;
                    if (item != null)
                    {
                        item.IsSwipeSelected = true;
                        this.vm.CurrentSwipeItem = item;
                    }
                }
                finally
                {
                    this.listView.SubscribeEvents(null, null, OnItemSelectionChanged, null, null);
                }
            }
        }

        /// <summary>
        /// Delete goes through ConfirmAndExecute, so nothing is removed without confirmation.
        /// </summary>
        void OnItemSwipeRightDelete(object sender, EventArgs e)
        {
            this.ConfirmAndExecute(UserAction.Deleting);
        }

        async void OnItemSwipeRightEdit(object sender, EventArgs e)
        {
            await OpenMessageOptions();        
        }

        /// <summary>
        /// Swiping is cancelled on non-editable messages; for any other row it is cancelled only
        /// while the list is in edit mode.
        /// </summary>
        void OnItemSwipeStarted(object sender, Syncfusion.ListView.XForms.SwipeStartedEventArgs e)
        {
            var item = e.ItemData as MessageItem;
            if(item != null)
            {
                e.Cancel = !item.MessageIsEditable;
            }
            else
            {
                e.Cancel = this.listView.IsEditing();
            }
            
        }

        /// <summary>
        /// Tapping a message ends editing of the message editor.
        /// </summary>
        void OnItemTapped(object sender, Syncfusion.ListView.XForms.ItemTappedEventArgs e)
        {
            if (e.ItemData is MessageItem)
            {
                this.CloseEditor();
            }
        }

        /// <summary>
        /// On iOS the editor grid's bottom margin, raised in OnKeyboardShown, is reset to zero.
        /// </summary>
        void OnKeyboardHidden(object sender, KeyboardEventArgs e)
        {
            if (Device.RuntimePlatform == Device.iOS)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    editorGrid.Margin = new Thickness(0, 0, 0, 0);
                });
            }
        }

        /// <summary>
        /// On iOS the editor grid is lifted by the keyboard height minus the safe-area
        /// bottom-minus-top difference, both clamped at zero. Example: keyboard 300, bottom inset
        /// 34, top inset 0 gives a margin of 266. On every platform the list then scrolls to the
        /// last message.
        /// </summary>
        void OnKeyboardShown(object sender, KeyboardEventArgs e)
        {
            if (Device.RuntimePlatform == Device.iOS)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    var padding = Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SafeAreaInsets(On<Xamarin.Forms.PlatformConfiguration.iOS>());
                    var safeAreaHeight = padding.Bottom - padding.Top;
                    if (safeAreaHeight < 0d)
                        safeAreaHeight = 0d;

                    var botMargin = e.height - safeAreaHeight;
                    if (botMargin < 0d)
                        botMargin = 0d;

                    

                    editorGrid.Margin = new Thickness(0, 0, 0, botMargin);
                });
            }
            this.ScrollToLastMessage();
        }
        /// <summary>
        /// Only SyncStoppedMessages events are handled, on the main thread. A chat message for the
        /// open conversation updates the model: a received or sent item scrolls to the bottom, and
        /// any other action scrolls to the changed item. A chat message for another conversation,
        /// or with no conversation open, becomes an immediate reminder. The send tap is re-added
        /// for every SyncStoppedMessages event.
        /// </summary>
        void OnSyncAction(object sender, Database.SyncActionEventArgs e)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                if (e != null)
                {
                    if (e.action == Database.SyncAction.SyncStoppedMessages)
                    {
                        if (e.messageEventArgs != null && e.messageEventArgs.IsChatMessage)
                        {
                            if(vm.CurrentConversation != null)
                            {
                                var eventConversationId = e.messageEventArgs.conversationId;
                                var curConversationId = vm.CurrentConversation.MessageConversationId;
                                var messageId = e.messageEventArgs.messageId;

                                if (curConversationId == eventConversationId)
                                {
                                    var updatedItem = await vm.UpdateModelFromMessage(Global.CurrentUserId, eventConversationId, messageId);
                                    if (updatedItem.MessageAction == MessageActionType.Received || updatedItem.MessageAction == MessageActionType.Sent)
                                    {
                                        this.ScrollToLastMessage();
                                    }
                                    else
                                    {
                                        // scroll to the message item
                                        this.UpdateExistingMessage(updatedItem);
                                    }                                
                                }                            
                                else
                                {
                                    this.ShowMessageAsReminder(e.messageEventArgs, DateTime.Now);
                                }
                            }
                            else
                            {
                                this.ShowMessageAsReminder(e.messageEventArgs, DateTime.Now);
                            }
                        }
                        this.AddSendButtonGesture();
                        return;
                    }
                }
            });
        }
        /// <summary>
        /// Duplicate tokens are dropped by RecipientId, keeping the first. The recipient list is
        /// replaced only when the conversion yields at least one recipient, so removing every token
        /// leaves the previous recipients in place.
        /// </summary>
        void OnTokenSelectionChanged(object sender, Syncfusion.SfAutoComplete.XForms.SelectionChangedEventArgs e)
        {
            var tokens = (from g in ((e.Value as List<object>).GroupBy(x => (x as RecipientInfo).RecipientId))
                          select g.First()).ToList();

            if (vm.CurrentConversation != null)
            {
                var recipients = vm.TokensToRecipientInfos(Global.CurrentUserId, tokens);
                if(recipients != null && recipients.Count > 0)
                {
                    vm.CurrentConversation.MessageRecipientUserInfoList = recipients;
                }
            }
        }
    }
}
