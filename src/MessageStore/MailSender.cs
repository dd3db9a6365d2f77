using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CALBEREL.Atlas.ExtensionMethods.String;
using CALBEREL.Atlas.Net;
using CALBEREL.Atlas.Resource;
using CALBEREL.Atlas.Security;
using LumiSoft.Net;
using LumiSoft.Net.Mail;
using LumiSoft.Net.MIME;
using LumiSoft.Net.SMTP.Client;

namespace CALBEREL.Atlas.MessageStore
{
    /// <summary>
    /// Implements Email sending functionally using MailEntries and LumiSoft
    /// </summary>
    class MessageStoreMailSender : IMessageStoreMailSender
    {
        #region Built-Ins

        /// <summary>
        /// Get the <see cref="MessageStoreMailSender"/> Singleton instance.
        /// </summary>
        public static readonly MessageStoreMailSender Instance = new MessageStoreMailSender();

        #endregion

        #region Constants

        /// <summary>
        /// Equals IPAddress.Any.ToString(), which the settings getter returns when no internal mail
        /// server is stored. SendMailMessage reads it as "use the first local IPv4 address".
        /// </summary>
        private const string EmptyIP = "0.0.0.0";

        #endregion

        #region Variables

        /// <summary>
        /// List of worker-threads that send's emails async.
        /// </summary>
        private Thread[] m_sendAsyncWorkerThreads;

        /// <summary>
        /// Event indicating that worker-threads have been stopped.
        /// </summary>
        private WaitHandle[] m_sendAsyncWorkerFinishEvent;

        /// <summary>
        /// Locking object for starting and stopping the mail sender.
        /// </summary>
        private readonly object m_lock_startStop = new object();

        /// <summary>
        /// Threads are running.
        /// </summary>
        private bool m_isRunning;

        #endregion

        #region Fields

        /// <summary>
        /// Queue for mail items that should be send.
        /// </summary>
        private readonly Queue<MailItem> m_sendAsyncQueue = new Queue<MailItem>();

        /// <summary>
        /// Semaphore that is released every time when there is a mail item added to the queue.
        /// </summary>
        private readonly Semaphore m_sendAsyncSemaphore = new Semaphore(0, int.MaxValue);

        /// <summary>
        /// Number of worker threads that sending mails.
        /// </summary>
        private const int WORKER_COUNT = 2;

        /// <summary>
        /// Display name of "From"
        /// </summary>
        private const string MailSenderFromDisplayName = "XPhone Connect";

        #endregion

        #region Properties

        /// <summary>
        /// Gets the List of domains used for routing.
        /// </summary>
        /// <value>
        /// The List of domains used for routing.
        /// </value>
        private List<string> RoutingDomains
        {
            // Loaded on first use and then kept for the life of the singleton, so later changes to
            // the routing domains are not seen here. It is reloaded only while the stored value is
            // null.
            get { return m_routingDomains ?? (m_routingDomains = MessageStoreServices.Instance.GetRoutingDomains()); }
        }

        List<string> m_routingDomains;

        #endregion

        #region CTORs

        /// <summary>
        /// Private so that Instance stays the only object and the worker threads and queue are
        /// shared by every caller.
        /// </summary>
        private MessageStoreMailSender()
        {
            
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Fills in a sender when From is null or empty. AddFromDisplayName and SendMailMessage
        /// index From[0], so this must run before them.
        /// </summary>
        private void CompleteMailMessage(Mail_Message a_mailMessage)
        {
            if ((a_mailMessage.From == null) || (a_mailMessage.From.Count == 0))
            {
                a_mailMessage.From = new Mail_t_MailboxList
                {
                    new Mail_t_Mailbox(MailSenderFromDisplayName, MessageStoreSettingsManager.Instance.MessageStoreSettings.InternalMailserverSenderEmail)
                };
            }
        }

        /// <summary>
        /// Checks and adds the display name of the passed mail message's from field.
        /// </summary>
        /// <param name="a_mailMessage">The mail message.</param>
        private void AddFromDisplayName(Mail_Message a_mailMessage)
        {
            // Relies on CompleteMailMessage having run first, so From holds at least one entry
            // here.
            var mailbox = a_mailMessage.From[0];
            if (mailbox != null && string.IsNullOrEmpty(mailbox.DisplayName))
            {
                string address = mailbox.Address;

                // Only the configured internal sender address gets the fixed display name. Other
                // senders without a display name keep it empty.
                if (string.Compare(MessageStoreSettingsManager.Instance.MessageStoreSettings.InternalMailserverSenderEmail, address, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    // Removing and inserting at index 0 keeps the replaced sender in first place.
                    a_mailMessage.From.Remove(mailbox);

                    var newMailbox = new Mail_t_Mailbox(MailSenderFromDisplayName, address);
                    a_mailMessage.From.Insert(0, newMailbox);
                }
            }
        }

        /// <summary>
        /// Adds a Date header only when none exists, using local time in RFC 2822 form. An existing
        /// header is never overwritten.
        /// </summary>
        private void AddDateIfNecessary(Mail_Message a_mailMessage)
        {
            MIME_h date_header = a_mailMessage.Header.GetFirst("Date");
            if (date_header == null)
            {
                a_mailMessage.Header.Add(new MIME_h_Unstructured("Date", MIME_Utils.DateTimeToRfc2822(DateTime.Now)));
            }
        }

        /// <summary>
        /// Sends the mail message.
        /// </summary>
        /// <param name="a_mailMessage">The mail message.</param>
        /// <param name="a_checkSmartHost">if set to <c>true</c> [a_check smart host].</param>
        /// <param name="a_throwException">if set to <c>true</c> [a_throw exception].</param>
        /// <returns></returns>
        private bool SendMailMessage(Mail_Message a_mailMessage, bool a_checkSmartHost, bool a_throwException)
        {
            // Order: push system token, complete From, add display name and Date, filter
            // recipients, strip spaces, send. The token is popped in finally on every path.
            bool retValue = false;

            // Must be matched by the pop in finally, including the early return when no recipients
            // remain and the rethrow.
            ATAuthenticationServices.PushSystemToken();

            try
            {
                CompleteMailMessage(a_mailMessage);

                this.AddFromDisplayName(a_mailMessage);
                this.AddDateIfNecessary(a_mailMessage);

                // Without an external mail server (IsAvailable false), recipients outside the
                // routing domains are dropped before sending.
                if (!this.IsAvailable() && a_mailMessage.To != null)
                {
                    // Iterates over a copy because To is modified inside the loop.
                    var toList = a_mailMessage.To.ToArray();

                    foreach (Mail_t_Address address in toList)
                    {
                        Mail_t_Mailbox toAddress = address as Mail_t_Mailbox;
                        if (toAddress != null)
                        {
                            string domain = toAddress.Domain;
                            if (	// do not remove xphoneconnect ml-address as such an email shall not occur in frontend
                                !domain.Equals("IVMailServer.local", StringComparison.InvariantCultureIgnoreCase) &&
                                    // remove ou-addresses that are not part of a valid routing domain
                                !RoutingDomains.Contains(domain, StringComparer.InvariantCultureIgnoreCase))
                            {
                                Log.Module.LOG_DEBUG("MessageStoreMailSender.SendMailMessage", toAddress.Address + " will be removed from TO-list as external e-mail server (Smarthost) is not configured.");
                                a_mailMessage.To.Remove(address);
                            }
                        }
                    }
                }

                String fromEmail = string.Empty;
                String toEmail = string.Empty;

                Mail_t_Mailbox fromEntry = a_mailMessage.From[0];

                if (fromEntry != null)
                {
                    if (fromEntry.Address.Contains(" "))
                    {
                        fromEmail = fromEntry.Address.Replace(" ", String.Empty);

                        a_mailMessage.From = new Mail_t_MailboxList
                        {
                            new Mail_t_Mailbox(fromEntry.DisplayName, fromEmail)
                        };
                    }
                    else
                    {
                        fromEmail = fromEntry.Address;
                    }
                }

                // Checked after the recipient filter, so a message whose recipients were all
                // removed returns false without an exception, even when a_throwException is true.
                if ((a_mailMessage.To == null) || (a_mailMessage.To.Count == 0))
                {
                    Log.Module.LOG_DEBUG("MessageStoreMailSender.SendMailMessage", "Die E-Mail-Adresse des Empfängers ist nicht gesetzt. Diese E-Mail kann nicht gesendet werden.");
                    return false;
                }

                // Only the first recipient is normalized, and only when it is a mailbox rather
                // than a group. Removing and inserting at 0 keeps it first.
                Mail_t_Mailbox toEntry = a_mailMessage.To[0] as Mail_t_Mailbox;

                if (toEntry != null)
                {
                    if (toEntry.Address.Contains(" "))
                    {
                        toEmail = toEntry.Address.Replace(" ", String.Empty);

                        a_mailMessage.To.Remove(toEntry);
                        a_mailMessage.To.Insert(0, new Mail_t_Mailbox(toEntry.DisplayName, toEmail));
                    }
                    else
                    {
                        toEmail = toEntry.Address;
                    }
                }

                Log.Module.LOG_DEBUG("MessageStoreMailSender.SendMailMessage", string.Format("Start sending mail\r\nFrom: {0}\r\nTo: {1}", fromEmail, toEmail));

                // SMTP is configured by default to 0.0.0.0 (empty IP)
                string mailserver = MessageStoreSettingsManager.Instance.MessageStoreSettings.InternalMailserver;
                if (mailserver == EmptyIP || string.IsNullOrEmpty(mailserver))
                    mailserver = ATIPServices.FirstLocalIP_v4.ToString();

                SMTP_Client.QuickSendSmartHost(mailserver, MessageStoreSettingsManager.Instance.MessageStoreSettings.InternalMailserverPortSmtp, false, a_mailMessage);
                Log.Module.LOG_DEBUG("MessageStoreMailSender.SendMailMessage", string.Format("Mail successfully sent\r\nFrom: {0}\r\nTo: {1}", fromEmail, toEmail));
                retValue = true;
            }
            catch (Exception ex)
            {
                // Every failure is logged. With a_throwException the original exception is
                // rethrown with its stack trace, otherwise the method returns false.
                Log.Module.LOG_ERROR("MessageStoreMailSender.SendMailMessage", ex);
                if (a_throwException)
                {
                    throw;
                }
                retValue = false;
            }
            finally
            {
                ATAuthenticationServices.PopAuthenticationToken();
            }

            return retValue;
        }

        #endregion

        #region Interface Implementation

        /// <summary>
        /// Returns true if the MessageStoreMailSender is properly initialized and able to send emails
        /// </summary>
        /// <returns>true if the MessageStoreMailSender is properly initialized and able to send emails, false elsewise</returns>
        public bool IsAvailable()
        {
            // Reflects only the external mail server flag. SendMailMessage uses it to decide
            // whether recipients are filtered by routing domain.
            return MessageStoreSettingsManager.Instance.MessageStoreSettings.CheckExternalMailserver;
        }

        /// <summary>
        /// Sends an Email specified by the MailItem
        /// </summary>
        /// <param name="a_mailItem">The Mail Object</param>
        /// <exception cref="Exception">Throws an exception if the mail cannot be sent</exception>
        public void SendEmail(MailItem a_mailItem)
        {
            SendEmail(a_mailItem, false);
        }

        /// <summary>
        /// Sends an Email specified by the MailItem
        /// </summary>
        /// <param name="a_mailItem">The Mail Object</param>
        /// <param name="a_checkSmartHost">Check if smarthost is available</param>
        /// <exception cref="Exception">Throws an exception if the mail cannot be sent</exception>
        public void SendEmail(MailItem a_mailItem, bool a_checkSmartHost)
        {
            // Synchronous path: SendMailMessage is called with a_throwException true, so send
            // failures reach the caller.
            Mail_Message mailMessage = MailSenderHelper.CreateMailMessageFromMailItem(a_mailItem);
            SendMailMessage(mailMessage, a_checkSmartHost, true);
        }

        /// <summary>
        /// Sends an Email specified by the MailItem asynchronously
        /// </summary>
        /// <param name="a_mailItem">The Mail Object</param>
        public void SendEmailAsync(MailItem a_mailItem)
        {
            // Returns at once. Failures on the worker thread are only logged. Items wait until
            // Start has run, and Stop discards anything still queued.
            AddItemToAsyncQueue(a_mailItem);
        }

        /// <summary>
        /// Sends an Email specified by a Mail_Message
        /// </summary>
        /// <param name="a_mailMessage">The Mail_Message</param>
        /// <exception cref="Exception">Throws an exception if the mail cannot be sent</exception>
        public void SendEmail(Mail_Message a_mailMessage)
        {
            SendEmail(a_mailMessage, false);
        }

        /// <summary>
        /// Sends an Email specified by a Mail_Message
        /// </summary>
        /// <param name="a_mailMessage">The Mail_Message</param>
        /// <param name="a_checkSmartHost">Check if smarthost is available</param>
        public void SendEmail(Mail_Message a_mailMessage, bool a_checkSmartHost)
        {
            SendMailMessage(a_mailMessage, a_checkSmartHost, true);
        }

        #endregion

        #region Send mails asynchronously

        /// <summary>
        /// Adds the item to the asynchronous queue.
        /// </summary>
        /// <param name="a_mailItem">The mail item.</param>
        private void AddItemToAsyncQueue(MailItem a_mailItem)
        {
            // Enqueue and Release happen under the same lock that ClearQueue uses, so the
            // semaphore count stays equal to the queue length.
            lock (m_sendAsyncQueue)
            {
                m_sendAsyncQueue.Enqueue(a_mailItem);
                m_sendAsyncSemaphore.Release(1);
            }
        }

        #endregion

        #region SendWorker Thread

        /// <summary>
        /// Starts the worker-threads.
        /// </summary>
        internal void Start()
        {
            lock (m_lock_startStop)
            {
                // Repeated calls while running do nothing.
                if (m_isRunning)
                    return;

                m_isRunning = true;

                var workers = new List<Thread>();
                var finishEvents = new List<WaitHandle>();

                for (int i = 0; i < WORKER_COUNT; i++)
                {
                    // Each worker gets its own event as thread state and sets it when its loop
                    // ends. Stop waits on these.
                    ManualResetEvent tmpFinishEvent = new ManualResetEvent(false);
                    var worker = new Thread(SendAsyncDoWork);
                    // Background threads do not keep the process alive if Stop is never called.
                    worker.IsBackground = true;
                    worker.Start(tmpFinishEvent);

                    finishEvents.Add(tmpFinishEvent);
                    workers.Add(worker);
                }

                m_sendAsyncWorkerThreads = workers.ToArray();
                m_sendAsyncWorkerFinishEvent = finishEvents.ToArray();
            }
        }

        /// <summary>
        /// Stops the Threads
        /// </summary>
        internal void Stop()
        {
            lock (m_lock_startStop)
            {
                try
                {
                    if (m_sendAsyncWorkerThreads != null)
                    {
                        // Cleared before the release so woken workers see it and leave their loop
                        // instead of dequeuing. One release per worker wakes each of them once.
                        m_isRunning = false;
                        m_sendAsyncSemaphore.Release(WORKER_COUNT);

                        // Waits at most 45 seconds. The events are disposed only if every worker
                        // finished, because a worker still running will Set its event later.
                        var allFinished = WaitHandle.WaitAll(m_sendAsyncWorkerFinishEvent, TimeSpan.FromSeconds(45));
                        if (allFinished)
                        {
                            foreach (var finishEvent in m_sendAsyncWorkerFinishEvent)
                                finishEvent.Dispose();
                        }

                        // Workers still alive after the wait are aborted. Their
                        // ThreadAbortException handler ends the loop and still sets the finish
                        // event.
                        foreach (var worker in m_sendAsyncWorkerThreads)
                        {
                            if (worker.ThreadState != ThreadState.Aborted
                                && worker.ThreadState != ThreadState.AbortRequested
                                && worker.ThreadState != ThreadState.Stopped
                                && worker.ThreadState != ThreadState.StopRequested)
                            {
                                worker.Abort();
                            }
                        }
                    }
                }
                catch
                { }

                // Together with m_isRunning being false, this lets a later Start create fresh
                // workers.
                m_sendAsyncWorkerThreads = null;
                // Mails that were queued but not yet sent are discarded, not sent.
                ClearQueue();
            }
        }

        /// <summary>
        /// Work-method of worker-threads.
        /// </summary>
        /// <param name="a_finishEvent">The a_finish event.</param>
        private void SendAsyncDoWork(object a_finishEvent)
        {
            // Each worker starts from a deleted call context. SendMailMessage pushes its own
            // system token for every send.
            AuthenticationCallContext.DeleteContext();
            while (m_isRunning)
            {
                try
                {
                    // The one-minute timeout makes the loop recheck m_isRunning even when nothing
                    // is queued.
                    if (m_sendAsyncSemaphore.WaitOne(TimeSpan.FromMinutes(1)))
                    {
                        // A wake-up released by Stop, not a queued mail.
                        if (!m_isRunning)
                            break;

                        MailItem mail = null;
                        lock (m_sendAsyncQueue)
                        {
                            mail = m_sendAsyncQueue.Dequeue();
                        }

                        if (mail != null)
                        {
                            // Exceptions from the send are caught below and logged. The mail is
                            // not requeued or retried.
                            this.SendEmail(mail);
                        }
                    }
                }
                catch (ThreadAbortException)
                {
                    // ResetAbort cancels the abort so the thread can leave the loop normally and
                    // set its finish event.
                    m_isRunning = false;
                    Thread.ResetAbort();
                }
                catch (Exception ex)
                {
                    Log.Module.LOG_ERROR("MessageStoreMailSender.SendWorker", ex);
                }
            }

            // This is the ManualResetEvent passed in by Start.
            var finishSignal = a_finishEvent as EventWaitHandle;
            if (finishSignal != null)
            {
                finishSignal.Set();
            }
        }

        /// <summary>
        /// Clears the send-async-queue.
        /// </summary>
        private void ClearQueue()
        {
            lock (m_sendAsyncQueue)
            {
                m_sendAsyncQueue.Clear();
                // Drains the semaphore to zero without blocking, so its count again matches the
                // now empty queue.
                while (m_sendAsyncSemaphore.WaitOne(0)) { }
            }
        }

        #endregion
    }

}
