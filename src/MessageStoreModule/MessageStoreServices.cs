/*
 * Keeps a file-based mail server in step with the host application: it creates and deletes user
 * mailboxes, rewrites relay, route and SMTP access entries, sets smart-host and log options, and
 * controls the mail server Windows service. Most changing methods enter a shared update section
 * and make up to nine attempts when an IOException occurs. Entries are found again by their
 * Description text, so the row-filter constants must stay in step with the description prefixes
 * that the add calls write. Starting the service runs on a thread-pool worker, which then arms a
 * watchdog timer that probes the SMTP and IMAP ports.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Threading;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Diagnostics;
using System.Timers;
using CALBEREL.Atlas.Data;
using CALBEREL.Atlas.Loader;
using CALBEREL.Atlas.Log;
using CALBEREL.Atlas.Net;
using CALBEREL.Atlas.User;
using CALBEREL.Atlas.Resource;
using CALBEREL.Atlas.Config;
using CALBEREL.Atlas.Resource.Properties;
using CALBEREL.Atlas.Security;
using LumiSoft.MailServer;
using System.Text;

namespace CALBEREL.Atlas.MessageStore
{
	/// <summary>
	/// Provides functionality to access the message store API.
	/// </summary>
	public sealed class MessageStoreServices : IMessageStoreServices
	{
		#region Constants

		/// <summary>
		/// Each filter is a DataView RowFilter on the Description column, where * in LIKE matches
		/// any trailing text. The descriptions written by the AddSecurityEntry and AddRoute calls
		/// below begin with exactly these prefixes, which is how earlier entries are found and
		/// removed before new ones are added.
		/// </summary>
		private const string ROWFILTER_RELAY_FAX = "Description LIKE 'Allow relay to Fax Service: *'";
		/// <summary>
		/// Matches both kinds of external relay entry: the per-server entries and the single
		/// full-range entry that is written when no incoming servers are listed. One delete pass
		/// therefore clears either form.
		/// </summary>
		private const string ROWFILTER_RELAY_MAILSERVER = "(Description LIKE 'Allow relay to External Mailserver: *') OR (Description = 'Allow relay to every External Mailserver.')";
		private const string ROWFILTER_RELAY_SMS = "Description LIKE 'Allow relay to SMS Service: *'";
		private const string ROWFILTER_RELAY_VOICEMAIL = "Description LIKE 'Allow relay to VoiceMail Service: *'";
		private const string ROWFILTER_ROUTE_FAX = "Description LIKE 'Forward fax mails to*'";
		private const string ROWFILTER_ROUTE_SMS = "Description LIKE 'Forward sms mails to*'";
		/// <summary>
		/// Also matches the 'Allow SMTP access to localhost' and 'Allow SMTP access to everyone'
		/// entries, so UpdateSecuritySMTPSettings removes all of its own entries in one pass.
		/// </summary>
		private const string ROWFILTER_ALLOW_SMTP = "Description LIKE 'Allow SMTP access to*'";

		#endregion Constants

		#region Operations

		#region Public operations

		/// <summary>
		/// Private, so the static Instance is the only object. The API gets its data folder and
		/// mail store folder as one CRLF-separated option string, and its settings are read at
		/// once. Any failure is logged rather than thrown, so Instance is always created, but only
		/// the fields assigned before the failure are set.
		/// </summary>
		private MessageStoreServices()
		{
			try
			{
				m_ServerApi = new xml_API("datapath=MailServer\\Settings\\local_xml\\\r\n" +
								"mailstorepath=MailServer\\MailStore\\");
				m_UpdSync = new UpdateSync();
				m_ServerApi.ReadSettings();
				this.MailboxesReinitialized = false;
			}
			catch (Exception exc)
			{
				Log.Module.LOG_ERROR(typeof(MessageStoreServices).FullName, exc);
			}
		}

		/// <summary>
		/// Created during the type's static initialization, so the constructor runs once per
		/// application domain.
		/// </summary>
		public static readonly MessageStoreServices Instance = new MessageStoreServices();

		/// <summary>
		/// The dll syncs the messageStore after first usage
		/// through a database flag; If initialisation occurs in the same day (because the job
		/// might run the cleanup after the start time of the server), the mailbox initialisation
		/// would not occur.
		/// </summary>
		public bool MailboxesReinitialized
		{
			get;
			internal set;
		}

		public int NumberOfMailboxes
		{
			get
			{
				// Counts the rows of the API's 'ALL' users view; the view is disposed after the
				// count is read.
				using (var users = m_ServerApi.GetUsers("ALL"))
				{
					return users.Count;
				}
			}
		}

		/// <summary>
		/// Starts the Atlas message store service.
		/// </summary>
		public void StartMessageStoreService()
		{
			// The start is handed to a thread-pool worker, so this call returns before the service
			// is running. Start failures are only logged by WorkerThread and are never thrown to
			// the caller.
			var workItem = new WorkItem_StartService();

			DoJob(workItem);
		}

		/// <summary>
		/// Stops the Atlas message store service.
		/// </summary>
		public void StopMessageStoreService()
		{
			// The watchdog is stopped first so that a probe during shutdown does not see the
			// closed ports and restart the service.
			StopWatchDogTimer();

			var controller = GetServiceByName("AtlasMailServer");

			// If the service is missing or cannot be stopped, nothing else happens and the API
			// timer keeps running.
			if (controller != null && controller.CanStop)
			{
				try
				{
					var timeout = TimeSpan.FromSeconds(15);

					controller.Stop();
					// Waits up to 15 seconds. If the service has not stopped by then,
					// WaitForStatus throws, StopAPITimer is skipped, and the exception is wrapped
					// in a MessageStoreException.
					controller.WaitForStatus(ServiceControllerStatus.Stopped, timeout);

					m_ServerApi.StopAPITimer();
				}
				catch (Exception exc)
				{
					Log.Module.LOG_ERROR("CALBEREL.Atlas.MessageStore.StopMessageStoreService", exc);
					throw new MessageStoreException(ResX.Ids_CantStopMessageSoreServiceObj, exc);
				}
			}
		}

		/// <summary>
		/// Turns server, relay, SMTP and IMAP command logging on or off and points all four logs at
		/// a_path, creating that folder first. If the folder cannot be created, the error is logged
		/// and no setting changes.
		/// </summary>
		public void Logging(bool a_switch, string a_path)
		{
			try
			{
				if (!System.IO.Directory.Exists(a_path))
				{
					System.IO.Directory.CreateDirectory(a_path);
				}
			}
			catch (Exception exc)
			{
				Log.Module.LOG_ERROR("CALBEREL.Atlas.MessageStore.Logging", exc);
				return;
			}

			// Retry budget: each IOException lowers it by one, and the exception is rethrown when
			// it reaches zero. That gives nine attempts with eight 50 ms pauses between them. Any
			// other exception is rethrown at once.
			var tryCount = 9;

			while (true)
			{
				// BeginUpdate and EndUpdate are paired for every attempt. Because the pause sits
				// in the catch block, it runs before the finally block ends the update section.
				m_UpdSync.BeginUpdate();
				try
				{
					var dataset = m_ServerApi.GetSettings().Table.DataSet;
					var settings = dataset.Tables["Settings"].Rows[0];

					settings["LogServer"] = a_switch.ToString();
					settings["LogRelayCmds"] = a_switch.ToString();
					settings["LogSMTPCmds"] = a_switch.ToString();
					settings["LogIMAPCmds"] = a_switch.ToString();
					settings["Server_LogPath"] = a_path;
					settings["Relay_LogPath"] = a_path;
					settings["SMTP_LogPath"] = a_path;
					settings["IMAP_LogPath"] = a_path;

					// The relay store is moved to the drive of the log folder while keeping its
					// folders below the root. For example, a relay store on C:\ with a_path on D:\
					// has its C:\ part replaced by D:\. A relay store path without a root is left
					// unchanged.
					var relayStorePath = settings["RelayStore"].ToString();
					var relayStoreRoot = Path.GetPathRoot(relayStorePath);
					if (!string.IsNullOrEmpty(relayStoreRoot))
						relayStorePath = relayStorePath.Replace(relayStoreRoot, Path.GetPathRoot(a_path));
					settings["RelayStore"] = relayStorePath;

					// Only the Settings row is passed back; all of the changes above were made on
					// that same row.
					m_ServerApi.UpdateSettings(dataset.Tables["Settings"].Rows[0]);

					break;
				}
				catch (IOException ex)
				{
					tryCount--;
					if (tryCount.Equals(0))
					{
						Log.Module.LOG_ERROR("CALBEREL.Atlas.MessageStore.Logging (IOException)", ex);
						throw;
					}
					Thread.Sleep(50);
				}
				catch (Exception exc)
				{
					Log.Module.LOG_ERROR("CALBEREL.Atlas.MessageStore.Logging (Exception)", exc);
					throw;
				}
				finally
				{
					m_UpdSync.EndUpdate();
				}
			}
		}

		/// <summary>
		/// Reads the caller's identity under a temporarily pushed system token, which is popped
		/// again in finally even if reading the identity throws, and then delegates to
		/// SearchUserMailbox. A missing identity or a system account is rejected with an error text
		/// instead of an exception.
		/// </summary>
		public bool SearchCurrentUserMailbox(string a_query, out string[] a_uid, out string a_error)
		{
			a_uid = null;
			a_error = null;
			ATClientIdentity identity = null;
			ATAuthenticationServices.PushSystemToken();
			try
			{
				identity = ATAuthenticationServices.ClientIdentity;
			}
			finally
			{
				ATAuthenticationServices.PopAuthenticationToken();
			}
			if (identity == null || !IsValidAtlasUserGuid(identity.UserGuid))
			{
				a_error = "Unvalid user";
				return false;
			}
			return SearchUserMailbox(identity, a_query, out a_uid, out a_error);
		}

		/// <summary>
		/// Return mails as sorted list (according to receive time)
		/// </summary>
		/// <param name="a_query">Start date, optionally followed by message classes, separated by ';'</param>
		public bool SearchUserMailbox(ATClientIdentity a_user, string a_query, out string[] a_uid, out string a_error)
		{
			// Only the Inbox folder of the mailbox directory named by the user GUID is scanned.
			// Both out values are set on every path. On success, a_uid holds uids ordered by mail
			// time and a_error is null. On failure, a_uid is null, a_error holds the reason, and
			// the method returns false rather than throwing.
			a_uid = null;
			a_error = null;
			if (a_user == null)
			{
				a_error = "Invalid parameter. a_user is null";
				return false;
			}

			var userGuid = a_user.UserGuid;
			if (!IsValidAtlasUserGuid(userGuid))
			{
				a_error = string.Format("Invalid user guid: {0}", a_user.UserGuid);
				return false;
			}

			try
			{
				Log.Module.LOG_DEBUG("MessageStoreServices.SearchUserMailbox", "Query: {0}", a_query);

				// Parts are trimmed and empty ones removed, walking backwards so that RemoveAt
				// does not shift entries not yet visited. For 'start; Fax ;;Sms;' this leaves
				// 'start', 'Fax' and 'Sms'.
				StringCollection parts = new StringCollection();
				parts.AddRange(a_query.Split(';'));
				for (int i = parts.Count; i > 0; i--)
				{
					parts[i - 1] = parts[i - 1].Trim();
					if (parts[i - 1].Length == 0)
					{
						parts.RemoveAt(i - 1);
					}
				}
				// The first remaining part must parse as a date. An unparsable value, or a query
				// that leaves no part at all, throws into the outer catch, which returns false
				// with the exception message.
				DateTime searchTime = DateTime.Parse(parts[0]);
				parts.RemoveAt(0);
				// The folder name goes through IMAP modified UTF-7 encoding, the same form the
				// mail server library uses for folder names.
				var path = Path.Combine(this.m_ServerApi.MailStorePath, "Mailboxes", userGuid.ToString(), LumiSoft.MailServer.Core.Encode_IMAP_UTF7_String("Inbox"));
				System.IO.DirectoryInfo dir = new System.IO.DirectoryInfo(path);
				if (!dir.Exists)
				{
					a_error = "Directory: " + path + " does not exist";
					return false;
				}
				// use sorted list for the output mails to sort them by time
				SortedList outputList = new SortedList();
				// File names must start with a 14-digit timestamp followed by an
				// underscore-separated uid; for example, <timestamp>_42.eml gives uid 42. A name
				// that does not fit throws inside the per-file try, which logs a warning and skips
				// only that file.
				foreach (System.IO.FileInfo file in dir.GetFiles("*.eml"))
				{
					try
					{
						String[] fileNameParts = System.IO.Path.GetFileNameWithoutExtension(file.Name).Split('_');
						// The file timestamp is read as UTC and converted to local time before it
						// is compared with the query date.
						DateTime mailDate = DateTime.ParseExact(fileNameParts[0], "yyyyMMddHHmmss", System.Globalization.DateTimeFormatInfo.InvariantInfo, System.Globalization.DateTimeStyles.AssumeUniversal);
						if (mailDate > searchTime)
						{
							String content = String.Empty;
							using (StreamReader reader = file.OpenText())
							{
								content = reader.ReadToEnd();
							};
							// Empty files are skipped without logging.
							if (content == String.Empty)
							{
								continue;
							}
							bool match = false;
							// With no class parts, every mail after the start date matches.
							// Otherwise a mail matches when its text contains the header line for
							// any one of the classes.
							if (parts.Count < 1)
							{
								match = true;
							}
							else
							{
								foreach (string part in parts)
								{
									var CALBERELMessageClass = string.Format("X-CALBERELMessageClass: {0}", part);
									// The class text is inserted into a regular expression
									// pattern, so regex metacharacters in a class take effect
									// during matching.
									if (System.Text.RegularExpressions.Regex.IsMatch(content, CALBERELMessageClass))
									{
										match = true;
										break;
									}
								}
							}
							// skip mails with invalid or empty date
							if ((match) && (mailDate != DateTime.MinValue) && (mailDate > searchTime))
							{
								// SortedList keys must be unique. Mails stamped with the same
								// second are shifted by 1 ms until a free key is found, so all of
								// them are kept, in the order the files were enumerated.
								while (outputList.ContainsKey(mailDate))
								{
									mailDate = mailDate.AddMilliseconds(1.0);
								}
								// The second name segment becomes the uid; a non-numeric segment
								// throws and skips the file.
								outputList.Add(mailDate, Convert.ToInt32(fileNameParts[1]));
							}
						}
					}
					catch (Exception exc)
					{
						Log.Module.LOG_WARNING("MessageStoreServices.SearchUserMailbox",
							new ATFormatString("Exception: {0}\r\nUser: {1}\r\nQuery: {2}", exc.ToString(), a_user.Fullname, a_query));
					}
				}
				// GetValueList returns the values in ascending key order, so the uids come out
				// oldest first.
				a_uid = new string[outputList.Count];
				IList valueList = outputList.GetValueList();
				for (int i = 0; i < valueList.Count; i++)
				{
					a_uid[i] = valueList[i].ToString();
				}
				Log.Module.LOG_DEBUG("MessageStoreServices.SearchUserMailbox",
								"Query: {0} Matches: {1}", a_query, a_uid.Length);
				a_error = null;
				return true;
			}
			catch (Exception exc)
			{
				a_uid = null;
				a_error = exc.Message;
				Log.Module.LOG_ERROR("MessageStoreServices.SearchUserMailbox",
							new ATFormatString("Exception: {0}\r\nUser: {1}\r\nQuery: {2}", exc.ToString(), a_user.Fullname, a_query));
				return false;
			}
		}

		/// <summary>
		/// Adds all Atlas users to the message store.
		/// </summary>
		public void AddAllAtlasUsers()
		{
			// Uses the same retry scheme as Logging: nine attempts on IOException, with other
			// errors logged and rethrown.
			var tryCount = 9;

			while (true)
			{
				m_UpdSync.BeginUpdate();
				try
				{
					// A missing user manager throws a MessageStoreException inside the try. The
					// generic catch logs and rethrows it without any retry.
					var userManager = ATLoaderServices.GetObject(ATLoaderServices.ModuleIdAtlas, ATLoaderServices.ObjectNameUserManager) as IATUserManager;
					if (userManager == null)
					{
						throw new MessageStoreException(ResX.Ids_CantLoadUserManagerObj);
					}

					var users = userManager.UserGetAll(ATUserIncludeFlag.None);
					m_ServerApi.AddAllAtlasUsers(users);

					break;
				}
				catch (IOException ex)
				{
					tryCount--;
					if (tryCount.Equals(0))
					{
						Log.Module.LOG_ERROR("CALBEREL.Atlas.MessageStore.AddAllAtlasUsers (IOException)", ex);
						throw;
					}
					Thread.Sleep(50);
				}
				catch (Exception exc)
				{
					Log.Module.LOG_ERROR("CALBEREL.Atlas.MessageStore.AddAllAtlasUsers (Exception)", exc);
					throw;
				}
				finally
				{
					m_UpdSync.EndUpdate();
				}
			}
		}

		/// <summary>
		/// Adds a mailbox and address for each valid user who has none yet, using the user GUID as
		/// the user name. Unlike the other update methods, it never throws: a missing user manager,
		/// exhausted IOException retries and any other error are all logged and end the loop.
		/// </summary>
		public void AddMissingAtlasUsers()
		{
			var tryCount = 9;

			while (true)
			{
				m_UpdSync.BeginUpdate();
				try
				{
					var userManager = ATLoaderServices.GetObject(ATLoaderServices.ModuleIdAtlas, ATLoaderServices.ObjectNameUserManager) as IATUserManager;
					if (userManager == null)
					{
						Log.Module.LOG_ERROR(ATLogEventType.Error, "CALBEREL.Atlas.MessageStore.AddMissingAtlasUsers", ResX.Ids_CantLoadUserManager);
						break;
					}

					var users = userManager.UserGetAll(ATUserIncludeFlag.None);
					foreach (var item in users)
					{
						// Entries that are not ATUserSerial are skipped, as are empty or system
						// GUIDs.
						var user = item as ATUserSerial;
						if (user == null) continue;

						var userAtlasGuid = user.ObjectGuid;
						if (!IsValidAtlasUserGuid(userAtlasGuid)) continue;

						var username = userAtlasGuid.ToString();
						// Existing users are left untouched, so running this again only adds users
						// created since the last run.
						if (!m_ServerApi.UserExists(username))
						{
							// A fresh GUID becomes the internal account id, while the user name
							// and the local part of the address are the user's own GUID. Quota and
							// permissions use the same fixed values as AddMessageStoreUser.
							var userId = Guid.NewGuid().ToString();
							m_ServerApi.AddUser(userId, username, user.FirstName + " " + user.LastName, "internal", user.Description,
													"IVMailServer.local", 20480, true, UserPermissions_enum.All);

							var addressId = Guid.NewGuid().ToString();
							var emailAddress = username + "@IVMailServer.local";
							m_ServerApi.AddUserAddress(addressId, username, emailAddress);
						}
					}
					break;
				}
				catch (IOException ex)
				{
					tryCount--;
					if (tryCount.Equals(0))
					{
						Log.Module.LOG_ERROR("CALBEREL.Atlas.MessageStore.AddMissingAtlasUsers (IOException)", ex);
					}
					else
					{
						Thread.Sleep(50);
						// Continue starts the next attempt; the finally block still ends the
						// update section first.
						continue;
					}
					// Reached only when the retries are used up: the IOException has been logged,
					// and the loop ends without rethrowing.
					break;
				}
				catch (Exception exc)
				{
					Log.Module.LOG_ERROR("CALBEREL.Atlas.MessageStore.AddMissingAtlasUsers (Exception)", exc);
					break;
				}
				finally
				{
					m_UpdSync.EndUpdate();
				}
			}
		}

		/// <summary>
		/// Adds an Atlas user to the message store.
		/// </summary>
		public void AddMessageStoreUser(ATUserSerial a_user)
		{
			// a_user is read before the retry loop, so a null user throws a NullReferenceException
			// to the caller. System and empty GUIDs return without doing anything.
			var userAtlasGuid = a_user.ObjectGuid;
			if (!IsValidAtlasUserGuid(userAtlasGuid)) return;

			var username = userAtlasGuid.ToString();

			var tryCount = 9;

			while (true)
			{
				m_UpdSync.BeginUpdate();
				try
				{
					// There is no existence check here, unlike in AddMissingAtlasUsers, so the API
					// decides what happens when the user name is already present.
					var userId = Guid.NewGuid().ToString();
					m_ServerApi.AddUser(userId, username, a_user.FirstName + " " + a_user.LastName, "internal", a_user.Description,
											"IVMailServer.local", 20480, true, UserPermissions_enum.All);

					var addressId = Guid.NewGuid().ToString();
					var emailAddress = username + "@IVMailServer.local";
					m_ServerApi.AddUserAddress(addressId, username, emailAddress);

					// add Atlas user's sent folder
					var sentFolderStore = String.Empty;
					try
					{
						// A Sent folder is created for the new mailbox. A failure here is caught,
						// so it does not fail the whole add.
						sentFolderStore = m_ServerApi.CreateFolder("system", username, "Sent");
					}
					catch
					{
						sentFolderStore = this.m_ServerApi.MailStorePath + "Mailboxes\\" + username + "\\" + LumiSoft.MailServer.Core.Encode_IMAP_UTF7_String("Sent");
					}

					break;
				}
				catch (IOException ex)
				{
					tryCount--;
					if (tryCount.Equals(0))
					{
						Log.Module.LOG_ERROR("CALBEREL.Atlas.MessageStore.AddMessageStoreUser (IOException)", ex);
						throw;
					}
					Thread.Sleep(50);
				}
				catch (Exception exc)
				{
					Log.Module.LOG_ERROR("CALBEREL.Atlas.MessageStore.AddMessageStoreUser (Exception)", exc);
					throw;
				}
				finally
				{
					m_UpdSync.EndUpdate();
				}
			}
		}

		/// <summary>
		/// Deletes an Atlas user from the message store.
		/// </summary>
		/// <param name="a_userAtlasGuid"></param>
		public void DeleteMessageStoreUser(ATGuid a_userAtlasGuid)
		{
			// delete user
			string userID = String.Empty;
			string ruleID = String.Empty;

			var tryCount = 9;

			while (true)
			{
				m_UpdSync.BeginUpdate();
				try
				{
					// Only the first user row whose name equals the GUID is deleted. Likewise,
					// only the first global message rule whose description ends in the GUID is
					// deleted.
					using (var users = m_ServerApi.GetUsers("ALL"))
					{
						users.RowFilter = "userName='" + a_userAtlasGuid.ToString() + "'";
						if (users.Count > 0)
						{
							userID = users[0]["UserID"].ToString();
						}
					}
					if (userID != String.Empty)
					{
						m_ServerApi.DeleteUser(userID);
					}

					// delete rule
					using (var rules = m_ServerApi.GetGlobalMessageRules())
					{
						rules.RowFilter = "Description LIKE '*" + a_userAtlasGuid.ToString() + "'";
						if (rules.Count > 0)
						{
							ruleID = rules[0]["RuleID"].ToString();
						}
					}
					if (ruleID != String.Empty)
					{
						m_ServerApi.DeleteGlobalMessageRule(ruleID);
					}

					//delete user directory
					var path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MailServer", "MailStore", "Mailboxes", a_userAtlasGuid.ToString());

					// The mailbox folder is located under the application base directory rather
					// than through MailStorePath. It is deleted recursively with all its mails and
					// subfolders.
					if (System.IO.Directory.Exists(path))
					{
						System.IO.Directory.Delete(path, true);
					}

					break;
				}
				catch (IOException ex)
				{
					tryCount--;
					if (tryCount.Equals(0))
					{
						Log.Module.LOG_ERROR("CALBEREL.Atlas.MessageStore.DeleteMessageStoreUser (IOException)", ex);
						throw;
					}
					Thread.Sleep(50);
				}
				catch (Exception exc)
				{
					Log.Module.LOG_ERROR("CALBEREL.Atlas.MessageStore.DeleteMessageStoreUser (Exception)", exc);
					throw;
				}
				finally
				{
					m_UpdSync.EndUpdate();
				}
			}
		}

		/// <summary>
		/// Deletes all Atlas users from the message store.
		/// </summary>
		public void DeleteAllMessageStoreUsers()
		{
			var tryCount = 9;

			while (true)
			{
				m_UpdSync.BeginUpdate();
				try
				{
					// Users are removed through the API first. Then the whole Mailboxes folder
					// below the application base directory is deleted, so every mailbox file of
					// every user is gone afterwards.
					m_ServerApi.DeleteAllAtlasUsers();

					// delete user diretory including all submitted files and directories (recursive)
					var path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MailServer", "MailStore", "Mailboxes");

					if (System.IO.Directory.Exists(path))
					{
						System.IO.Directory.Delete(path, true);
					}
					break;
				}
				catch (IOException ex)
				{
					tryCount--;
					if (tryCount.Equals(0))
					{
						Log.Module.LOG_ERROR("CALBEREL.Atlas.MessageStore.DeleteAllMessageStoreUsers (IOException)", ex);
						throw;
					}
					Thread.Sleep(50);
				}
				catch (Exception exc)
				{
					Log.Module.LOG_ERROR("CALBEREL.Atlas.MessageStore.DeleteAllMessageStoreUsers (Exception)", exc);
					throw;
				}
				finally
				{
					m_UpdSync.EndUpdate();
				}
			}
		}

		/// <summary>
		/// Updates the current Atlas Message Store MailServer Settings.
		/// </summary>
		public void UpdateMailServerSettings()
		{
			var tryCount = 9;

			while (true)
			{
				m_UpdSync.BeginUpdate();
				try
				{
					// Nothing changes unless the internal mail server option is set; the loop
					// still ends normally in that case.
					var mailServerSettings = MessageStoreSettingsManager.Instance;
					if ((null != mailServerSettings) && (mailServerSettings.MessageStoreSettings.CheckInternalMailserver))
					{
						var dataset = m_ServerApi.GetSettings().Table.DataSet;
						var internalMailserverSetting = mailServerSettings.MessageStoreSettings.InternalMailserver;

						// limit bindings to configured MailServer network interface

						dataset.Tables["SMTP_Bindings"].Rows.Clear();
						// Existing SMTP bindings are cleared and replaced by one non-SSL binding
						// on the configured internal address and SMTP port, so the server listens
						// on that single endpoint. IMAP gets the same treatment below with its own
						// port.
						var bindRow = dataset.Tables["SMTP_Bindings"].NewRow();
						bindRow["IP"] = internalMailserverSetting;
						bindRow["Port"] = mailServerSettings.MessageStoreSettings.InternalMailserverPortSmtp;
						bindRow["SSL"] = false;
						dataset.Tables["SMTP_Bindings"].Rows.Add(bindRow);

						dataset.Tables["IMAP_Bindings"].Rows.Clear();
						bindRow = dataset.Tables["IMAP_Bindings"].NewRow();
						bindRow["IP"] = internalMailserverSetting;
						bindRow["Port"] = mailServerSettings.MessageStoreSettings.InternalMailserverPortImap;
						bindRow["SSL"] = false;
						dataset.Tables["IMAP_Bindings"].Rows.Add(bindRow);

						// general settings

						var settingsRow = dataset.Tables["Settings"].Rows[0];
						settingsRow["UseSmartHost"] = mailServerSettings.MessageStoreSettings.CheckExternalMailserver;
						settingsRow["SmartHost"] = mailServerSettings.MessageStoreSettings.ExternalMailserver;
						settingsRow["SmartHostPort"] = mailServerSettings.MessageStoreSettings.ExternalMailserverPortSmtp;
						// The SSL mode is stored as the enum member's name, not its number.
						settingsRow["SmartHost_SSLMode"] = Enum.GetName(typeof(MessageStoreCltDefines.SMTPEncryptionModes), mailServerSettings.MessageStoreSettings.ExternalMailserverSMTPEncryptionMode);
						// Without SMTP authentication, the stored smart-host credentials are set
						// to empty strings, so no earlier user name or password remains in the
						// settings.
						if (mailServerSettings.MessageStoreSettings.CheckExternalMailserverSMTPAuthenticate)
						{
							settingsRow["SmartHostUserName"] = mailServerSettings.MessageStoreSettings.ExternalMailserverSMTPUsername;
							settingsRow["SmartHostPassword"] = mailServerSettings.MessageStoreSettings.ExternalMailserverSMTPPassword;
						}
						else
						{
							settingsRow["SmartHostUserName"] = string.Empty;
							settingsRow["SmartHostPassword"] = string.Empty;
						}

						m_ServerApi.UpdateSettings(dataset.Tables["Settings"].Rows[0]);
					}
					break;
				}
				catch (IOException ex)
				{
					tryCount--;
					if (tryCount.Equals(0))
					{
						Log.Module.LOG_ERROR("CALBEREL.Atlas.MessageStore.UpdateMailServerSettings (IOException)", ex);
						throw;
					}
					Thread.Sleep(50);
				}
				catch (Exception exc)
				{
					Log.Module.LOG_ERROR("CALBEREL.Atlas.MessageStore.UpdateMailServerSettings (Exception)", exc);
					throw exc;
				}
				finally
				{
					m_UpdSync.EndUpdate();
				}
			}
		}

		/// <summary>
		/// Updates the mail server settings for the Atlas Message Store mailsystem relay rule.
		/// </summary>
		public void UpdateMailServerRelaySettings()
		{
			// Marks the relay configuration as changing before anything else. SendTestEMail then
			// queues test mails until its 70-second timer elapses instead of sending them at once.
			RelayConfigHasChanged();

			var tryCount = 9;
			while (true)
			{
				m_UpdSync.BeginUpdate();
				try
				{
					// the relay entries for external mailservers are regenerated completely

					using (var securityList = m_ServerApi.GetSecurityList())
					{
						// All external mail server relay entries are deleted before new ones are
						// written, whether per-server or full-range.
						securityList.RowFilter = ROWFILTER_RELAY_MAILSERVER;
						for (int i = 0; i < securityList.Count; i++)
						{
							var row = securityList[i].Row;
							m_ServerApi.DeleteSecurityEntry(row["SecurityID"].ToString());
						}
					}

					var mailServerSettings = MessageStoreSettingsManager.Instance;
					if (mailServerSettings == null)
					{
						Log.Module.LOG_ERROR("CALBEREL.Atlas.MessageStore.UpdateMailServerRelaySettings",
									new ATFormatString(@"Fehler beim Setzen der Relay-Erlaubnis für den externen Mailserver: der UM-Konfigurationsmanager konnte nicht ermittelt werden."));
					}
					else
					{
						// New entries are written only when both the external and internal mail
						// server options are set and an external server name is given. Otherwise
						// the method ends with no external relay entry at all.
						if (mailServerSettings.MessageStoreSettings.CheckExternalMailserver && mailServerSettings.MessageStoreSettings.CheckInternalMailserver
								&& (!string.IsNullOrEmpty(mailServerSettings.MessageStoreSettings.ExternalMailserver)))
						{
							string externalMailserverIp;
							try
							{
								// Name resolution failures are turned into null, so they are
								// logged below instead of aborting the update.
								externalMailserverIp = ATIPServices.GetIPAddress(mailServerSettings.MessageStoreSettings.ExternalMailserver);
							}
							catch
							{
								externalMailserverIp = null;
							}

							// when the mailserver relay must allow only one mailserver
							if (externalMailserverIp != null)
							{
								// A single-address entry: the start and end of the range are the
								// same number from IP_to_long.
								m_ServerApi.AddSecurityEntry(ATGuid.NewGuid().ToString(), "Allow relay to External Mailserver: " + externalMailserverIp, "SMTP", "IP", "Allow Relay", externalMailserverIp, IP_to_long(externalMailserverIp), IP_to_long(externalMailserverIp));
							}
							else
							{
								Log.Module.LOG_ERROR("CALBEREL.Atlas.MessageStore.UpdateMailServerRelaySettings",
											new ATFormatString(@"Fehler beim Setzen der Relay-Erlaubnis für den externen Mailserver: die IP-V4-Adresse für ""{0}"" konnte nicht ermittelt werden.",
															   mailServerSettings.MessageStoreSettings.ExternalMailserver));
							}

							// allow addition of incoming mail servers
							AddSecurityRelaySettings(mailServerSettings.MessageStoreSettings);
						}
					}

					break;
				}
				catch (IOException ex)
				{
					tryCount--;
					if (tryCount.Equals(0))
					{
						Log.Module.LOG_ERROR("CALBEREL.Atlas.MessageStore.UpdateMailServerRelaySettings (IOException)", ex);
						throw;
					}
					Thread.Sleep(50);
				}
				catch (Exception exc)
				{
					Log.Module.LOG_ERROR("CALBEREL.Atlas.MessageStore.UpdateMailServerRelaySettings (Exception)", exc);
					throw;
				}
				finally
				{
					m_UpdSync.EndUpdate();
				}
			}
		}

		/// <summary>
		/// if there is any incoming mailserver add them to the relay list otherwise add any mailserver
		/// </summary>
		void AddSecurityRelaySettings(MessageStoreSettings a_mailServerSerial)
		{
			// Writes nothing unless the installation has the message store feature.
			if (!ATInstallation.HasFeature(ATInstallationFeatures.MessageStore))
			{
				return;
			}

			// Incoming servers are resolved one by one. Unlike the external server, a resolution
			// failure here is not caught and goes up to the caller's retry loop. The description
			// carries the configured name, not the resolved address, but still starts with the
			// prefix that ROWFILTER_RELAY_MAILSERVER matches.
			if (a_mailServerSerial.CheckIncomingMailservers)
			{
				foreach (string mailserver in a_mailServerSerial.IncomingMailservers)
				{
					if (!string.IsNullOrEmpty(mailserver))
					{
						string mailserverIp = ATIPServices.GetIPAddress(mailserver);
						m_ServerApi.AddSecurityEntry(ATGuid.NewGuid().ToString(), "Allow relay to External Mailserver: " + mailserver, "SMTP", "IP", "Allow Relay", mailserverIp, IP_to_long(mailserverIp), IP_to_long(mailserverIp));
					}
				}
			}
			else
			{
				// When no incoming server list is used, one range entry from 0 to 255255255255
				// allows relay for every IPv4 address.
				m_ServerApi.AddSecurityEntry(ATGuid.NewGuid().ToString(), "Allow relay to every External Mailserver.", "SMTP", "IP Range", "Allow Relay", "0.0.0.0-255.255.255.255", IP_to_long("0.0.0.0"), IP_to_long("255.255.255.255"));
			}
		}


		/// <summary>
		/// Updates the Atlas Message Store's fax settings in the routes configuration.
		/// </summary>
		/// <exception cref="MessageStoreException"></exception>
		public void UpdateFaxSettings(string a_smtpDomainFax, string a_ipAddressConnect, int a_bindToPort)
		{
			// Replaces the fax route and its relay entry. Old entries are always removed, and new
			// ones are added only when both domain and host are non-empty, so passing an empty
			// string turns fax forwarding off.
			var tryCount = 9;

			while (true)
			{
				m_UpdSync.BeginUpdate();
				try
				{
					//remove routing and security entries first
					using (var routeList = m_ServerApi.GetRoutes())
					{
						routeList.RowFilter = ROWFILTER_ROUTE_FAX;
						for (int i = 0; i < routeList.Count; i++)
						{
							var row = routeList[i].Row;
							m_ServerApi.DeleteRoute(row["RouteID"].ToString());
						}
					}
					using (var securityList = m_ServerApi.GetSecurityList())
					{
						securityList.RowFilter = ROWFILTER_RELAY_FAX;
						for (int i = 0; i < securityList.Count; i++)
						{
							var row = securityList[i].Row;
							m_ServerApi.DeleteSecurityEntry(row["SecurityID"].ToString());
						}
					}
					//add new routing entry
					// LumiSoft can relay to an IP address only without encryption or authentication
					if (a_smtpDomainFax != String.Empty && a_ipAddressConnect != String.Empty)
					{
						// The relay target is stored as Host and Port values in an XML action
						// table; UpdateRelaySettings reads these same keys back.
						var tab = new XmlTable("ActionData");
						tab.Add("Host", a_ipAddressConnect);
						tab.Add("Port", a_bindToPort.ToString());
						// The route matches every address at the fax domain, and its description
						// starts with the text that ROWFILTER_ROUTE_FAX looks for.
						m_ServerApi.AddRoute(ATGuid.NewGuid().ToString(), DateTime.Now.Ticks, true, "Forward fax mails to " + a_ipAddressConnect + ":" + a_bindToPort.ToString(),
												"*@" + a_smtpDomainFax, RouteAction_enum.Relay, tab.ToByteData());

						// security entry (allows relaying to the fax ip above)
						var faxRelayIpAddress = a_ipAddressConnect;
						// a_ipAddressConnect is used as given, without name resolution. It must
						// already be a dotted IPv4 address, or IP_to_long throws a
						// FormatException.
						var IPV4LowerInt = IP_to_long(a_ipAddressConnect);
						var IPV4UpperInt = IP_to_long(a_ipAddressConnect);
						// when the server mode is not email server or both mode skip this part
						if (ATInstallation.HasFeature(ATInstallationFeatures.MessageStore))
						{
							// The route above is written even without the message store feature;
							// only this relay entry depends on that feature.
							m_ServerApi.AddSecurityEntry(ATGuid.NewGuid().ToString(), "Allow relay to Fax Service: " + faxRelayIpAddress, "SMTP", "IP", "Allow Relay", faxRelayIpAddress, IPV4LowerInt, IPV4UpperInt);
						}
					}
					break;
				}
				catch (IOException ex)
				{
					tryCount--;
					if (tryCount.Equals(0))
					{
						Log.Module.LOG_ERROR("CALBEREL.Atlas.MessageStore.UpdateFaxSettings (IOException)", ex);
						throw;
					}
					Thread.Sleep(50);
				}
				catch (Exception exc)
				{
					Log.Module.LOG_ERROR("CALBEREL.Atlas.MessageStore.UpdateFaxSettings (Exception)", exc);
					throw exc;
				}
				finally
				{
					m_UpdSync.EndUpdate();
				}
			}
		}

		/// <summary>
		/// Updates the Atlas Message Store's SMS settings in the routes configuration.
		/// </summary>
		/// <exception cref="MessageStoreException"></exception>
		public void UpdateSMSSettings(string a_smtpDomainSms, string a_ipAddressConnect, int a_bindToPort)
		{
			// Follows the same steps as UpdateFaxSettings, but with the SMS filters and
			// description prefixes. The host is again used without resolution, and only the relay
			// entry depends on the message store feature.
			var tryCount = 9;

			while (true)
			{
				m_UpdSync.BeginUpdate();
				try
				{
					//remove routing and security entries first
					using (var routeList = m_ServerApi.GetRoutes())
					{
						routeList.RowFilter = ROWFILTER_ROUTE_SMS;
						for (int i = 0; i < routeList.Count; i++)
						{
							var row = routeList[i].Row;
							m_ServerApi.DeleteRoute(row["RouteID"].ToString());
						}
					}
					using (var securityList = m_ServerApi.GetSecurityList())
					{
						securityList.RowFilter = ROWFILTER_RELAY_SMS;
						for (int i = 0; i < securityList.Count; i++)
						{
							var row = securityList[i].Row;
							m_ServerApi.DeleteSecurityEntry(row["SecurityID"].ToString());
						}
					}
					//add new routing entry
					// LumiSoft can relay to an IP address only without encryption or authentication
					if (a_smtpDomainSms != String.Empty && a_ipAddressConnect != String.Empty)
					{
						var tab = new XmlTable("ActionData");
						tab.Add("Host", a_ipAddressConnect);
						tab.Add("Port", a_bindToPort.ToString());
						m_ServerApi.AddRoute(ATGuid.NewGuid().ToString(), DateTime.Now.Ticks, true, "Forward sms mails to " + a_ipAddressConnect + ":" + a_bindToPort.ToString(),
												"*@" + a_smtpDomainSms, RouteAction_enum.Relay, tab.ToByteData());

						// security entry (allows relaying to the sms ip above)
						var smsRelayIpAddress = a_ipAddressConnect;
						var IPV4LowerInt = IP_to_long(a_ipAddressConnect);
						var IPV4UpperInt = IP_to_long(a_ipAddressConnect);
						// when the server mode is not email server or both mode skip this part
						if (ATInstallation.HasFeature(ATInstallationFeatures.MessageStore))
						{
							m_ServerApi.AddSecurityEntry(ATGuid.NewGuid().ToString(), "Allow relay to SMS Service: " + smsRelayIpAddress, "SMTP", "IP", "Allow Relay", smsRelayIpAddress, IPV4LowerInt, IPV4UpperInt);
						}
					}
					break;
				}
				catch (IOException ex)
				{
					tryCount--;
					if (tryCount.Equals(0))
					{
						Log.Module.LOG_ERROR("CALBEREL.Atlas.MessageStore.UpdateSMSSettings (IOException)", ex);
						throw;
					}
					Thread.Sleep(50);
				}
				catch (Exception exc)
				{
					Log.Module.LOG_ERROR("CALBEREL.Atlas.MessageStore.UpdateSMSSettings (Exception)", exc);
					throw exc;
				}
				finally
				{
					m_UpdSync.EndUpdate();
				}
			}
		}

		/// <summary>
		/// Updates the Atlas Message Store's voice mail settings in the routes configuration.
		/// </summary>
		/// <exception cref="MessageStoreException"></exception>
		public void UpdateVoiceMailSettings(string a_ipAddressConnect)
		{
			// Voice mail gets a relay entry but no route. Unlike fax and SMS, the host is resolved
			// with GetIPAddress, so a host name is accepted, and the resolved address appears in
			// the description.
			var tryCount = 9;

			while (true)
			{
				m_UpdSync.BeginUpdate();
				try
				{
					//remove security entries first
					using (var securityList = m_ServerApi.GetSecurityList())
					{
						securityList.RowFilter = ROWFILTER_RELAY_VOICEMAIL;
						for (int i = 0; i < securityList.Count; i++)
						{
							var row = securityList[i].Row;
							m_ServerApi.DeleteSecurityEntry(row["SecurityID"].ToString());
						}
					}

					if (a_ipAddressConnect != String.Empty)
					{
						// security entry (allows relaying to the voice mail ip)
						var voiceMailRelayIpAddress = ATIPServices.GetIPAddress(a_ipAddressConnect);
						var IPV4LowerInt = IP_to_long(voiceMailRelayIpAddress);
						var IPV4UpperInt = IP_to_long(voiceMailRelayIpAddress);
						// when the server mode is not email server or both mode skip this part
						if (ATInstallation.HasFeature(ATInstallationFeatures.MessageStore))
						{
							m_ServerApi.AddSecurityEntry(ATGuid.NewGuid().ToString(), "Allow relay to VoiceMail Service: " + voiceMailRelayIpAddress, "SMTP", "IP", "Allow Relay",
														voiceMailRelayIpAddress, IPV4LowerInt, IPV4UpperInt);
						}
					}

					break;
				}
				catch (IOException ex)
				{
					tryCount--;
					if (tryCount.Equals(0))
					{
						Log.Module.LOG_ERROR("CALBEREL.Atlas.MessageStore.UpdateVoiceMailSettings (IOException)", ex);
						throw;
					}
					Thread.Sleep(50);
				}
				catch (Exception exc)
				{
					Log.Module.LOG_ERROR("CALBEREL.Atlas.MessageStore.UpdateVoiceMailSettings (Exception)", exc);
					throw exc;
				}
				finally
				{
					m_UpdSync.EndUpdate();
				}
			}
		}

		/// <summary>
		/// Updates the Message Store settings for a specified type of external communication.
		/// </summary>
		public void UpdateRelaySettings(RelayTypes a_relayType)
		{
			// Moves an existing fax, SMS or voice mail relay to the first local IPv4 address when
			// that service is configured to bind to the wildcard address. The old values are
			// declared outside the try so the catch can log them. Every error is logged, and none
			// is thrown.
			var oldDomain = string.Empty;
			var oldIpAddress = string.Empty;
			var oldPort = string.Empty;

			try
			{
				bool hasWildcardAddress = false;

				SqlConnection con = null;

				var dataConnection = ATDataServices.GetDBConnection("Main");
				using (con = dataConnection.SqlConnection)
				{
					using (dataConnection.StartDataAccess(true))
					{
						string tableArrayIdent = null;
						// Rows for one GUID are read in their stored order. The value that follows
						// the row equal to the type's identifier is taken as that service's bind
						// host.
						var com = new SqlCommand("SELECT [dir_Value] FROM [dbo].[tableArray] WHERE [dir_Guid] = @guid ORDER BY [dir_OrdNo]", con);
						// Only the three listed types set @guid. For any other value, the query
						// runs without the parameter and fails into the outer catch.
						switch (a_relayType)
						{
							case RelayTypes.Fax:
								tableArrayIdent = "Mail2Fax\\BindToHost";
								com.Parameters.Add(new SqlParameter("@guid", "00000000-0000-0000-0000-000000001462"));
								break;
							case RelayTypes.Sms:
								tableArrayIdent = "BindToHost";
								com.Parameters.Add(new SqlParameter("@guid", "00000000-0000-0000-0000-000000001465"));
								break;
							case RelayTypes.VoiceMail:
								tableArrayIdent = "VMPBindToHost";
								com.Parameters.Add(new SqlParameter("@guid", "00000000-0000-0000-0000-000000001468"));
								break;
						}
						// CloseConnection ties the connection's lifetime to the reader; the outer
						// using on con disposes it as well.
						using (SqlDataReader reader = com.ExecuteReader(CommandBehavior.CloseConnection))
						{
							while (reader.Read())
							{
								if (!reader.IsDBNull(0) && (reader.GetString(0) == tableArrayIdent))
								{
									if (reader.Read() && !reader.IsDBNull(0))
									{
										hasWildcardAddress = (reader.GetString(0) == IPAddress.Any.ToString());
									}
									break;
								}
							}
							reader.Close();
						}
					}
				}

				if (hasWildcardAddress)
				{
					// With a wildcard bind, the relay target becomes the first local IPv4 address.
					var actualIpAddress = ATIPServices.FirstLocalIP_v4.ToString();

					switch (a_relayType)
					{
						case RelayTypes.Fax:
						case RelayTypes.Sms:
							var setRouteEntries = string.Empty;
							switch (a_relayType)
							{
								case RelayTypes.Fax:
									setRouteEntries = ROWFILTER_ROUTE_FAX;
									break;
								case RelayTypes.Sms:
									setRouteEntries = ROWFILTER_ROUTE_SMS;
									break;
							}

							using (var routingList = m_ServerApi.GetRoutes())
							{
								routingList.RowFilter = setRouteEntries;
								if (routingList.Count > 0)
								{
									byte[] actionData = null;
									string oldPattern = null;
									// Host and port come from the first matching route's action
									// data, and the domain comes from its pattern; for example,
									// '*@fax.example' gives 'fax.example'.
									if (routingList.Table.Columns.Contains("ActionData") && !DBNull.Value.Equals(routingList[0]["ActionData"]))
									{
										actionData = (byte[])routingList[0]["ActionData"];
										if (actionData != null)
										{
											var tab = new XmlTable("ActionData");
											tab.Parse(actionData);
											oldIpAddress = tab.GetValue("Host");
											oldPort = tab.GetValue("Port");
										}
									}
									if (routingList.Table.Columns.Contains("Pattern") && !DBNull.Value.Equals(routingList[0]["Pattern"]))
									{
										oldPattern = (string)routingList[0]["Pattern"];
										if (!string.IsNullOrWhiteSpace(oldPattern))
										{
											oldDomain = oldPattern.TrimStart('*', '@').Trim();
										}
									}
									// The route is rewritten only when domain, old host and port
									// are all known and the old host differs from the current
									// address, so an up-to-date route is left alone. The update
									// reuses the old domain and port.
									if (!string.IsNullOrEmpty(oldDomain) && !string.IsNullOrEmpty(oldIpAddress) && !string.Equals(oldIpAddress, actualIpAddress) && !string.IsNullOrEmpty(oldPort))
									{
										switch (a_relayType)
										{
											case RelayTypes.Fax:
												// A non-numeric stored port makes Int32.Parse throw;
												// the outer catch then logs the error.
												UpdateFaxSettings(oldDomain, actualIpAddress, Int32.Parse(oldPort));
												break;
											case RelayTypes.Sms:
												UpdateSMSSettings(oldDomain, actualIpAddress, Int32.Parse(oldPort));
												break;
										}
									}
								}
							}
							break;
						case RelayTypes.VoiceMail:
							using (var securityList = m_ServerApi.GetSecurityList())
							{
								securityList.RowFilter = ROWFILTER_RELAY_VOICEMAIL;
								if (securityList.Count > 0)
								{
									string oldPattern;
									if (securityList.Count > 0 && securityList.Table.Columns.Contains("Content") && !DBNull.Value.Equals(securityList[0]["Content"]))
									{
										// The Content column holds either a single address or a
										// 'from-to' range; the part before the first '-' is taken
										// as the old address.
										oldPattern = (string)securityList[0]["Content"];
										if (!string.IsNullOrWhiteSpace(oldPattern))
										{
											oldIpAddress = oldPattern.Split('-')[0].Trim();
										}
									}
									if (!string.IsNullOrEmpty(oldIpAddress) && !string.Equals(oldIpAddress, actualIpAddress))
									{
										// UpdateVoiceMailSettings removes the old entry and writes
										// one for the current address.
										UpdateVoiceMailSettings(actualIpAddress);
									}
								}
							}
							break;
					}
				}
			}
			catch (Exception exc)
			{
				Log.Module.LOG_ERROR(ATLogEventType.Exception, "CALBEREL.Atlas.MessageStore.UpdateRelaySettings",
					@"Failed to update " + Enum.GetName(typeof(RelayTypes), a_relayType) + @" relay settings to current IP address. Domain = [" + oldDomain + @"], IP address = [" + oldIpAddress + @"], port = [" + oldPort + @"], exception = " + exc.Message.TrimEnd('.') + @".");
			}
		}

		/// <summary>
		/// Updates the security settings for SMTP and external access.
		/// </summary>
		public void UpdateSecuritySMTPSettings()
		{
			// Does nothing unless the message store feature is installed.
			if (!ATInstallation.HasFeature(ATInstallationFeatures.MessageStore))
			{
				return;
			}

			var tryCount = 9;

			while (true)
			{
				m_UpdSync.BeginUpdate();

				try
				{
					// If MessageStoreSettings is null, nothing is removed or added, and the loop
					// still ends normally.
					var messageStoreSettings = MessageStoreSettingsManager.Instance.MessageStoreSettings;
					if (messageStoreSettings != null)
					{
						// Security-Entries bezüglich SMTP entfernen
						using (var securityList = m_ServerApi.GetSecurityList())
						{
							securityList.RowFilter = ROWFILTER_ALLOW_SMTP;
							for (int i = 0; i < securityList.Count; i++)
							{
								var row = securityList[i].Row;
								m_ServerApi.DeleteSecurityEntry(row["SecurityID"].ToString());
							}
						}

						// With an incoming server list, SMTP access is allowed only from those
						// servers, from loopback and from each local IPv4 address. Without the
						// list, a single range entry allows every IPv4 client.
						if (messageStoreSettings.CheckIncomingMailservers)
						{
							foreach (string serverMailserver in messageStoreSettings.IncomingMailservers)
							{
								if (!string.IsNullOrEmpty(serverMailserver))
								{
									string ipAddress;
									try
									{
										// Resolution failures become null and are logged, so one
										// bad name does not stop the remaining servers.
										ipAddress = ATIPServices.GetIPAddress(serverMailserver);
									}
									catch
									{
										ipAddress = null;
									}
									if (!string.IsNullOrEmpty(ipAddress))
									{
										long ipAddressAsLong = IP_to_long(ipAddress);
										m_ServerApi.AddSecurityEntry(ATGuid.NewGuid().ToString(), "Allow SMTP access to: " + ipAddress, "SMTP", "IP", "Allow", ipAddress, ipAddressAsLong, ipAddressAsLong);
									}
									else
									{
										Log.Module.LOG_ERROR("CALBEREL.Atlas.MessageStore.UpdateSecuritySMTPSettings",
													new ATFormatString("Fehler beim Setzen der SMTP-Erlaubnis für den Mailserver: die IP-V4-Adresse für '" + serverMailserver + "' konnte nicht ermittelt werden."));
									}
								}
							}

							//allow localhost
							string localhostAddress = IPAddress.Loopback.ToString();
							long localhostAsLong = IP_to_long(localhostAddress);
							m_ServerApi.AddSecurityEntry(ATGuid.NewGuid().ToString(), "Allow SMTP access to localhost", "SMTP", "IP", "Allow", localhostAddress, localhostAsLong, localhostAsLong);

							//allow all server ips
							IPAddress[] localIPs = ATIPServices.LocalIPs;

							// Only IPv4 addresses are added, because IP_to_long handles only the
							// dotted four-part form.
							foreach (var localIP in localIPs)
							{
								if (localIP.AddressFamily == AddressFamily.InterNetwork)
								{
									var ipString = localIP.ToString();
									var ipAsLong = IP_to_long(ipString);
									m_ServerApi.AddSecurityEntry(ATGuid.NewGuid().ToString(), "Allow SMTP access to: " + ipString, "SMTP", "IP", "Allow", ipString, ipAsLong, ipAsLong);
								}
							}
						}
						else
						{
							// Security-Entry "Allow SMTP access to everyone"
							string ipFrom = "0.0.0.0-255.255.255.255";
							long lowerValue = IP_to_long("0.0.0.0");
							long upperValue = IP_to_long("255.255.255.255");
							m_ServerApi.AddSecurityEntry(ATGuid.NewGuid().ToString(), "Allow SMTP access to everyone", "SMTP", "IP Range", "Allow", ipFrom, lowerValue, upperValue);
						}
					}
					break;
				}
				catch (IOException ex)
				{
					tryCount--;
					if (tryCount.Equals(0))
					{
						Log.Module.LOG_ERROR("CALBEREL.Atlas.MessageStore.UpdateSecuritySMTPSettings (IOException)", ex);
						throw;
					}
					Thread.Sleep(50);
				}
				catch (Exception exc)
				{
					Log.Module.LOG_ERROR("CALBEREL.Atlas.MessageStore.UpdateSecuritySMTPSettings", exc);
					throw;
				}
				finally
				{
					m_UpdSync.EndUpdate();
				}
			}
		}

		/// <summary>
		/// Retrieves all ATLAS internal domains.
		/// </summary>
		/// <returns>List<string></returns>
		public List<string> GetRoutingDomains()
		{
			// Collects the domain of every route, not only the fax and SMS routes. Errors are
			// logged, and whatever was collected so far is returned, which may be an empty list.
			List<string> domains = new List<string>();

			try
			{
				System.Data.DataView dataView = m_ServerApi.GetRoutes();
				if (dataView.Table.Columns.Contains("Pattern"))
				{
					// Reads the underlying table, so every row counts, not just the rows that pass
					// a view filter.
					foreach (DataRow row in dataView.Table.Rows)
					{
						string pattern = row["Pattern"].ToString();
						if (!string.IsNullOrEmpty(pattern))
						{
							// TrimStart removes all leading '*' and '@' characters, so
							// '*@sms.example' gives 'sms.example'.
							string domain = pattern.TrimStart('*', '@').Trim();
							domains.Add(domain);
						}
					}
				}
			}
			catch (Exception exc)
			{
				Log.Module.LOG_ERROR("CALBEREL.Atlas.MessageStore.GetRoutingDomains", exc);
			}
			return domains;
		}

		#endregion Public operations

		#region Private operations

		/// <summary>
		/// Finds a Windows service by its exact, case-sensitive service name. An empty name, no
		/// match, or any error while listing services returns null.
		/// </summary>
		private static ServiceController GetServiceByName(string a_serviceName)
		{
			try
			{
				if (a_serviceName == string.Empty)
					return null;

				ServiceController[] controllers = ServiceController.GetServices();

				foreach (ServiceController controller in controllers)
				{
					if (controller.ServiceName == a_serviceName)
						return controller;
				}
				return null;
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Replaces the 'Allow relay to local IP' entries with one single-address entry per current
		/// local IPv4 address. Deletion re-queries the list on every pass and removes one entry at
		/// a time until none is left.
		/// </summary>
		private void AddRelayToLocalHostSecurityEntry()
		{
			string hostRelaySecurityId = string.Empty;

			var tryCount = 9;

			while (true)
			{
				m_UpdSync.BeginUpdate();

				try
				{
					do
					{
						hostRelaySecurityId = string.Empty;
						using (var securityList = m_ServerApi.GetSecurityList())
						{
							securityList.RowFilter = "Description LIKE 'Allow relay to local IP: *'";
							if (securityList.Count > 0)
							{
								hostRelaySecurityId = securityList[0]["SecurityID"].ToString();
							}
						}

						if (hostRelaySecurityId != String.Empty)
						{
							m_ServerApi.DeleteSecurityEntry(hostRelaySecurityId);
						}
					}
					while (hostRelaySecurityId != String.Empty);

					var localIPs = ATIPServices.LocalIPs;

					foreach (var localIP in localIPs)
					{
						if (localIP.AddressFamily == AddressFamily.InterNetwork)
						{
							var ipString = localIP.ToString();
							var ipAsLong = IP_to_long(ipString);
							m_ServerApi.AddSecurityEntry(ATGuid.NewGuid().ToString(), "Allow relay to local IP: " + ipString, "SMTP", "IP", "Allow Relay", ipString, ipAsLong, ipAsLong);
						}
					}
					break;
				}
				catch (IOException ex)
				{
					tryCount--;
					if (tryCount.Equals(0))
					{
						Log.Module.LOG_ERROR("CALBEREL.Atlas.MessageStore.AddRelayToLocalHostSecurityEntry (IOException)", ex);
						throw;
					}
					Thread.Sleep(50);
				}
				catch (Exception exc)
				{
					Log.Module.LOG_ERROR("CALBEREL.Atlas.MessageStore.AddRelayToLocalHostSecurityEntry", exc);
					throw;
				}
				finally
				{
					m_UpdSync.EndUpdate();
				}
			}
		}

		private long IP_to_long(string a_ip)
		{
			string ip_str = "";
			string[] ip = a_ip.Split('.');

			foreach (string s in ip)
			{
				string tmp_s = s;

				// Fill with 0 eg. 192.168.1.30 -> 192.168.001.030
				if (s.Length < 3)
				{
					for (int i = 0; i < 3; i++)
					{
						if (tmp_s.Length >= 3)
							break;
						tmp_s = "0" + tmp_s;
					}
				}
				ip_str += tmp_s;
			}
			return Convert.ToInt64(ip_str);
		}

		/// <summary>
		/// Recursively deletes .eml files created before a_date. CompareTo ignores DateTimeKind, so
		/// a_date is compared as if it were UTC. Subfolders that deny access are skipped, but an
		/// error on the starting folder or on a file delete reaches the caller.
		/// </summary>
		private void SearchDirectory(System.IO.DirectoryInfo a_dir, DateTime a_date)
		{
			foreach (System.IO.FileInfo file in a_dir.GetFiles("*.eml"))
			{
				if (file.CreationTimeUtc.CompareTo(a_date) < 0)
				{
					file.Delete();
				}
			}

			foreach (System.IO.DirectoryInfo subDir in a_dir.GetDirectories())
			{
				try
				{
					SearchDirectory(subDir, a_date);
				}
				catch (UnauthorizedAccessException)
				{
				}
			}
		}

		/// <summary>
		/// Deletes mail server log files created more than a_daysCount days ago. Each log kind has
		/// its own folder, taken from the settings or defaulting to a folder under Logs in the
		/// application base directory, and its own file name pattern.
		/// </summary>
		private void DeleteLogFiles(int a_daysCount)
		{
			try
			{
				var dataset = m_ServerApi.GetSettings().Table.DataSet;
				var settings = dataset.Tables["Settings"].Rows[0];
				// Maps each file pattern to its folder. StringDictionary stores its keys in lower
				// case, so the patterns are applied in lower case.
				var paths = new System.Collections.Specialized.StringDictionary();

				var path = AppDomain.CurrentDomain.BaseDirectory;

				var currpath = settings["Server_LogPath"].ToString();
				if (currpath == string.Empty)
				{
					currpath = Path.Combine(path, "Logs", "Server");
				}
				// A trailing separator is added so that every stored folder path ends the same
				// way.
				if (!currpath.EndsWith(Path.DirectorySeparatorChar))
				{
					currpath += Path.DirectorySeparatorChar;
				}
				paths.Add("server.log", currpath);

				currpath = settings["Relay_LogPath"].ToString();
				if (currpath == string.Empty)
				{
					currpath = Path.Combine(path, "Logs", "Relay");
				}
				if (!currpath.EndsWith(Path.DirectorySeparatorChar))
				{
					currpath += Path.DirectorySeparatorChar;
				}
				paths.Add("relay_*.log", currpath);

				currpath = settings["SMTP_LogPath"].ToString();
				if (currpath == string.Empty)
				{
					currpath = Path.Combine(path, "Logs", "SMTP");
				}
				if (!currpath.EndsWith(Path.DirectorySeparatorChar))
				{
					currpath += Path.DirectorySeparatorChar;
				}
				paths.Add("smtpCmds_*.log", currpath);

				currpath = settings["POP3_LogPath"].ToString();
				if (currpath == string.Empty)
				{
					currpath = Path.Combine(path, "Logs", "POP3");
				}
				if (!currpath.EndsWith(Path.DirectorySeparatorChar))
				{
					currpath += Path.DirectorySeparatorChar;
				}
				paths.Add("pop3Cmds_*.log", currpath);

				currpath = settings["IMAP_LogPath"].ToString();
				if (currpath == string.Empty)
				{
					currpath = Path.Combine(path, "Logs", "IMAP");
				}
				if (!currpath.EndsWith(Path.DirectorySeparatorChar))
				{
					currpath += Path.DirectorySeparatorChar;
				}
				paths.Add("imapCmds_*.log", currpath);

				currpath = settings["FetchPOP3_LogPath"].ToString();
				if (currpath == string.Empty)
				{
					currpath = Path.Combine(path, "Logs", "FetchPOP3");
				}
				if (!currpath.EndsWith(Path.DirectorySeparatorChar))
				{
					currpath += Path.DirectorySeparatorChar;
				}
				paths.Add("fetchPOP3_*.log", currpath);

				// delete message store logfiles
				var deletingTime = DateTime.UtcNow.AddDays(-1 * a_daysCount);

				// An error in one folder is logged, and the next folder is still processed.
				foreach (DictionaryEntry logdirpath in paths)
				{
					try
					{
						var logdir = new System.IO.DirectoryInfo(logdirpath.Value.ToString());
						if (!logdir.Exists)
						{
							continue;
						}

						foreach (System.IO.FileInfo logfile in logdir.GetFiles(logdirpath.Key.ToString()))
						{
							if (logfile.CreationTimeUtc.CompareTo(deletingTime) < 0)
							{
								logfile.Delete();
							}
						}
					}
					catch (Exception exc)
					{
						Log.Module.LOG_ERROR("CALBEREL.Atlas.MessageStore.DeleteLogFiles", exc);
					}
				}
			}
			catch (Exception exc)
			{
				Log.Module.LOG_ERROR("CALBEREL.Atlas.MessageStore.DeleteLogFiles", exc);
			}
		}

		/// <summary>
		/// Erase all messages that are older than a specified datetime
		/// </summary>
		public bool CleanUpMessages(DateTime a_date)
		{
			// ALAT-1783
			// CleanUpMessages does no work while "not(checked(localMessageStore))"
			if (!MessageStoreSettingsManager.Instance.MessageStoreSettings.CheckInternalMailserver)
			{
				// With the internal mail server switched off there is nothing to clean, and this
				// counts as success.
				return true;
			}

			// A second call made while a cleanup is running returns false at once. The flag is
			// reset in finally, including after an error.
			if (m_cleaning) //already cleaning, not the best sanity check
			{
				return false;
			}

			m_cleaning = true;
			try
			{
				var searchPath = Path.Combine(m_ServerApi.MailStorePath, "Mailboxes");

				// Mails are deleted by file creation time against a_date; then log files older
				// than five days are removed.
				SearchDirectory(new DirectoryInfo(searchPath), a_date);

				DeleteLogFiles(5);
				return true;
			}
			catch (Exception exc)
			{
				Log.Module.LOG_ERROR("CALBEREL.Atlas.MessageStore.CleanUpMessages", exc);
				return false;
			}
			finally
			{
				m_cleaning = false;
			}
		}

		private void DoJob(IWorkItem a_workItem)
		{
			// Runs the work item on a thread-pool thread. WorkerThread catches and logs every
			// exception, so none escapes on that thread.
			ThreadPool.QueueUserWorkItem(new WaitCallback(WorkerThread), a_workItem);
		}

		private void WorkerThread(object a_obj)
		{
			// Clears any authentication call context left on the pooled thread before the work
			// item runs.
			AuthenticationCallContext.DeleteContext();
			try
			{
				var workItem = (IWorkItem)a_obj;
				workItem.Execute();
			}
			catch (Exception exc)
			{
				Log.Module.LOG_ERROR("CALBEREL.Atlas.MessageStore.WorkerThread", exc);
			}
		}

		#endregion Private operations

		#region Watchdog-functions for IMAP / SMTP

		/// <summary>
		/// Returns the check interval in minutes from the settings row. A missing, unconvertible or
		/// unreadable value falls back to 5.
		/// </summary>
		private int WatchDogIntervalMin
		{
			get
			{
				int interval = 5; // minutes
				try
				{
					var settsRow = m_ServerApi.GetSettings();
					if (settsRow != null)
					{
						interval = Convert.ToInt32(settsRow["WatchDogIntervalMin"]);
					}
				}
				catch
				{
				}
				return interval;
			}
		}

		/// <summary>
		/// Each watchdog flag reads its own settings column and returns false when the settings row
		/// is missing or any conversion error occurs.
		/// </summary>
		private bool WatchDogSMTPEnabled
		{
			get
			{
				try
				{
					var settsRow = m_ServerApi.GetSettings();
					if (settsRow == null)
					{
						return false;
					}

					return Convert.ToBoolean(settsRow["WatchDogSMTP"]);
				}
				catch
				{
					return false;
				}
			}
		}

		private bool WatchDogIMAPEnabled
		{
			get
			{
				try
				{
					var settsRow = m_ServerApi.GetSettings();
					if (settsRow == null)
					{
						return false;
					}

					return Convert.ToBoolean(settsRow["WatchDogIMAP"]);
				}
				catch
				{
					return false;
				}
			}
		}

		private bool WatchDogKillProcess
		{
			get
			{
				try
				{
					var settsRow = m_ServerApi.GetSettings();
					if (settsRow == null)
					{
						return false;
					}

					return Convert.ToBoolean(settsRow["WatchDogKillProcess"]);
				}
				catch
				{
					return false;
				}
			}
		}

		/// <summary>
		/// Creates the watchdog timer once, and only if at least one of the SMTP and IMAP checks is
		/// enabled; a call while the timer exists does nothing. The failure counter starts from
		/// zero. The interval is the minute count times 60000, so 5 minutes gives 300000 ms.
		/// </summary>
		void StartWatchDogTimer()
		{
			if (!WatchDogSMTPEnabled && !WatchDogIMAPEnabled)
				return;

			lock (m_watchDogLock)
			{
				if (m_watchDogTimer == null)
				{
					m_restartServiceFailed = 0;
					m_watchDogTimer = new System.Timers.Timer();
					m_watchDogTimer.Interval = (WatchDogIntervalMin * 60 * 1000);
					m_watchDogTimer.Elapsed += new ElapsedEventHandler(WatchDogTimer_Elapsed);
					m_watchDogTimer.Enabled = true;
				}
			}
		}

		/// <summary>
		/// Disables and detaches the timer under the same lock the handler uses, so a check already
		/// in progress finishes before the timer is dropped. A new delegate instance can be used
		/// for removal because delegates compare by target and method.
		/// </summary>
		void StopWatchDogTimer()
		{
			lock (m_watchDogLock)
			{
				if (m_watchDogTimer != null)
				{
					m_watchDogTimer.Enabled = false;
					m_watchDogTimer.Elapsed -= new ElapsedEventHandler(WatchDogTimer_Elapsed);
					m_watchDogTimer = null;
				}
			}
		}

		/// <summary>
		/// Runs one check round. The timer is stopped while the round runs and started again in
		/// finally, so rounds never overlap. After five failed restarts in a row, each round
		/// returns at once, but finally still restarts the timer, so the checks stay suspended
		/// while the timer keeps ticking.
		/// </summary>
		void WatchDogTimer_Elapsed(object a_sender, ElapsedEventArgs a_e)
		{
			AuthenticationCallContext.DeleteContext();
			lock (m_watchDogLock)
			{
				try
				{
					if (m_restartServiceFailed >= 5)
						return;

					m_watchDogTimer.Stop();

					var dataset = m_ServerApi.GetSettings().Table.DataSet;

					if (WatchDogSMTPEnabled)
					{
						// Only the first SMTP binding is probed. An empty bindings table throws,
						// and the round ends silently in the catch.
						var settings = dataset.Tables["SMTP_Bindings"].Rows[0];
						if (settings != null)
						{
							var ipString = settings["IP"].ToString();
							// A wildcard binding cannot be connected to, so the first local IPv4
							// address is probed instead.
							if (ipString == IPAddress.Any.ToString())
							{
								ipString = ATIPServices.FirstLocalIP_v4.ToString();
							}
							int port = Convert.ToInt32(settings["Port"]);

							if (!CheckConnection(ipString, port))
							{
								// On failure, the server process is either killed or the service
								// is restarted. Killing leaves the failure counter unchanged; a
								// restart sets the counter to 0 on success or adds one on failure.
								if (WatchDogKillProcess)
								{
									FindAndKillProcess("lsMailServer");
								}
								else
								{
									var restartResult = RestartService("AtlasMailServer");
									if (restartResult) m_restartServiceFailed = 0;
									else m_restartServiceFailed++;
								}
								// After an SMTP failure, the IMAP probe is skipped for this round.
								return;
							}
						}
					}

					if (WatchDogIMAPEnabled)
					{
						var settings = dataset.Tables["IMAP_Bindings"].Rows[0];
						if (settings != null)
						{
							var ipString = settings["IP"].ToString();
							if (ipString == IPAddress.Any.ToString())
							{
								ipString = ATIPServices.FirstLocalIP_v4.ToString();
							}
							int port = Convert.ToInt32(settings["Port"]);

							// Handled the same way as SMTP, after which the round ends.
							if (!CheckConnection(ipString, port))
							{
								if (WatchDogKillProcess)
								{
									FindAndKillProcess("lsMailServer");
								}
								else
								{
									var restartResult = RestartService("AtlasMailServer");
									if (restartResult) m_restartServiceFailed = 0;
									else m_restartServiceFailed++;
								}
							}
						}
					}
				}
				// timer must not fail
				catch
				{
				}
				finally
				{
					m_watchDogTimer.Start();
				}
			}
		}

		/// <summary>
		/// A port counts as alive only if a TCP connect succeeds and at least one byte arrives
		/// within the 10-second receive timeout, so the server must send a greeting first. A closed
		/// connection, which returns zero bytes, becomes a SocketException and is logged as a
		/// warning like any other failure. The socket is shut down and closed on both paths.
		/// </summary>
		bool CheckConnection(string a_destIP, int a_destPort)
		{
			Socket socket = null;

			try
			{
				socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				socket.ReceiveTimeout = 10000;
				socket.Connect(a_destIP, a_destPort);

				byte[] data = new byte[1];

				int len = socket.Receive(data);
				if (len == 0)
				{
					throw new SocketException();
				}
				closeSocketSafe(socket, true);
				return true;
			}
			catch (Exception)
			{
				Log.Module.LOG_WARNING("MessageStoreServices.CheckConnection", ResX.Ids_CantConnectToMessageStoreObj);
			}

			closeSocketSafe(socket, true);
			return false;
		}

		/// <summary>
		/// Shutdown errors, such as those from a socket that never connected, are ignored, and null
		/// is allowed.
		/// </summary>
		static void shutdownSocketSafe(Socket a_socket)
		{
			try
			{
				// shutdown the socket when it is necessary
				if (a_socket != null)
				{
					a_socket.Shutdown(SocketShutdown.Both);
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Optionally shuts the socket down and then closes it, swallowing any errors; a null
		/// socket is ignored.
		/// </summary>
		static void closeSocketSafe(Socket a_socket, bool a_shutdownSocket = true)
		{
			if (a_socket == null)
				return;

			if (a_shutdownSocket)
			{
				shutdownSocketSafe(a_socket);
			}

			try
			{
				a_socket.Close();
			}
			catch
			{
			}
		}

		/// <summary>
		/// Stops the service if it can be stopped, then starts it if it is stopped, waiting up to
		/// 15 seconds each time. Returns true only when the service ends up Running. A missing
		/// service, or a stop or start that throws, returns false.
		/// </summary>
		bool RestartService(string a_serviceName)
		{
			var controller = GetServiceByName(a_serviceName);

			if (controller != null)
			{
				if (controller.CanStop)
				{
					try
					{
						controller.Stop();
						controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(15));
					}
					catch
					{
						Log.Module.LOG_ERROR("MessageStoreServices.RestartService", ResX.Ids_CantStopMessageSoreServiceObj);
						return false;
					}
				}

				if (controller.Status.Equals(ServiceControllerStatus.Stopped))
				{
					try
					{
						controller.Start();
						controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(15));
					}
					catch
					{
						Log.Module.LOG_ERROR("MessageStoreServices.RestartService", ResX.Ids_CantStartMessageSoreServiceObj);
						return false;
					}
				}

				if (controller.Status.Equals(ServiceControllerStatus.Running))
				{
					Log.Module.LOG_INFO("MessageStoreServices.RestartService", ResX.Ids_MessageStoreRestartedObj);
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Kills only the first process whose name starts with a_name and returns true. No match
		/// returns false, and a failed kill is logged and returns false.
		/// </summary>
		bool FindAndKillProcess(string a_name)
		{
			foreach (Process clsProcess in Process.GetProcesses())
			{
				if (clsProcess.ProcessName.StartsWith(a_name))
				{
					try
					{
						clsProcess.Kill();
					}
					catch (Exception exc)
					{
						Log.Module.LOG_ERROR("MessageStoreServices.FindAndKillProcess", new ATFormatString("Process '{0}' could not be killed.\r\nException: {1}", a_name, exc.ToString()));
						return false;
					}

					return true;
				}
			}

			return false;
		}

		#endregion Watchdog-functions for IMAP / SMTP

		#endregion Operations

		#region Properties

		/// <summary>
		/// Used by the nested start work item, which reaches the API through Instance.
		/// </summary>
		internal xml_API ServerApi { get { return m_ServerApi; } }

		#endregion Properties

		#region Fields

		private xml_API m_ServerApi;

		/// <summary>
		/// Every settings and security-list change in this class is wrapped in BeginUpdate and
		/// EndUpdate on this object.
		/// </summary>
		private UpdateSync m_UpdSync;
		/// <summary>
		/// Null while no watchdog is running; created, replaced and read only under m_watchDogLock.
		/// </summary>
		private System.Timers.Timer m_watchDogTimer;
		private object m_watchDogLock = new object();
		/// <summary>
		/// Counts consecutive failed service restarts by the watchdog. At 5, the checks stop until
		/// StartWatchDogTimer creates a new timer, which resets the count.
		/// </summary>
		private int m_restartServiceFailed;
		/// <summary>
		/// Set while CleanUpMessages runs, so that a second call returns false.
		/// </summary>
		private bool m_cleaning;

		/// <summary>
		/// True while relay settings are considered current, so test mails go out at once.
		/// RelayConfigHasChanged sets it to false, and the test mail timer sets it back to true
		/// when it elapses.
		/// </summary>
		bool m_configActual = true;
		/// <summary>
		/// One-shot timer, created on the first deferred test mail and reused afterwards.
		/// </summary>
		private System.Timers.Timer m_sendTestEMailTimer;
		private object m_sendTestEMailTimerLock = new object();
		/// <summary>
		/// Addresses waiting for the deferred send; access is locked through SyncRoot.
		/// </summary>
		private Queue m_sendTestEMailAddressQueue = new Queue();

		#endregion Fields

		#region Hilfsklassen

		/// <summary>
		/// A unit of work run on the thread pool through DoJob.
		/// </summary>
		private interface IWorkItem
		{
			void Execute();
		}

		private class WorkItem_StartService : IWorkItem
		{
			/// <summary>
			/// Starts the service only when it is fully Stopped, waiting up to 15 seconds for
			/// Running, then starts the API timer and writes the local relay entries. A start
			/// failure is logged and thrown as a MessageStoreException, which WorkerThread logs.
			/// The watchdog starts whenever the service is Running at the end, including when it
			/// was already running; a service in a pending state gets neither.
			/// </summary>
			public void Execute()
			{
				var controller = GetServiceByName("AtlasMailServer");

				if (controller != null)
				{
					if (controller.Status.Equals(ServiceControllerStatus.Stopped))
					{
						try
						{
							Log.Module.LOG_DEBUG("CALBEREL.Atlas.MessageStore.WorkItem_StartService", "Try starting service");
							var timeout = TimeSpan.FromSeconds(15);
							controller.Start();
							Log.Module.LOG_DEBUG("CALBEREL.Atlas.MessageStore.WorkItem_StartService", "Wait for service started");
							controller.WaitForStatus(ServiceControllerStatus.Running, timeout);

							MessageStoreServices.Instance.ServerApi.StartAPITimer();
						}
						catch (Exception exc)
						{
							Log.Module.LOG_ERROR("CALBEREL.Atlas.MessageStore.WorkItem_StartService", exc);
							throw new MessageStoreException(ResX.Ids_CantStartMessageSoreServiceObj, exc);
						}

						MessageStoreServices.Instance.AddRelayToLocalHostSecurityEntry();
					}
					if (controller.Status.Equals(ServiceControllerStatus.Running))
					{
						MessageStoreServices.Instance.StartWatchDogTimer();
					}
				}
			}
		}

		#endregion Hilfsklassen

		#region Testmail

		private void RelayConfigHasChanged()
		{
			// Only sets the flag; the elapsed handler of the test mail timer sets it back.
			m_configActual = false;
		}

		/// <summary>
		/// Sends the test mails at once while relay settings are current. Otherwise it queues the
		/// address and restarts a one-shot 70-second timer, so the mails go out 70 seconds after
		/// the last request made during a change. Errors are logged, not thrown.
		/// </summary>
		public void SendTestEMail(string a_mailAddress)
		{
			try
			{
				if (m_configActual)
				{
					SendTestEmailNow(a_mailAddress);
				}
				else
				{
					lock (m_sendTestEMailAddressQueue.SyncRoot)
					{
						m_sendTestEMailAddressQueue.Enqueue(a_mailAddress);
					}

					lock (m_sendTestEMailTimerLock)
					{
						if (m_sendTestEMailTimer == null)
						{
							m_sendTestEMailTimer = new System.Timers.Timer();
							m_sendTestEMailTimer.Interval = TimeSpan.FromSeconds(70.0).TotalMilliseconds;
							m_sendTestEMailTimer.AutoReset = false;
							m_sendTestEMailTimer.Elapsed += m_sendTestEMailTimer_Elapsed;
						}
						// Calling Stop and then Start resets the countdown to the full interval.
						m_sendTestEMailTimer.Stop();
						m_sendTestEMailTimer.Start();
					}
				}
			}
			catch (Exception exc)
			{
				Log.Module.LOG_ERROR((MethodInfo.GetCurrentMethod().DeclaringType.Name + "." + MethodInfo.GetCurrentMethod().Name), ResX.Ids_TestMailSender_ExceptionObj(exc.Message));
				Log.Module.LOG_INFO((MethodInfo.GetCurrentMethod().DeclaringType.Name + "." + MethodInfo.GetCurrentMethod().Name), exc);
			}
		}

		private void m_sendTestEMailTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			try
			{
				string emailAddress = string.Empty;
				// The flag is set before draining, so requests that arrive meanwhile are sent
				// directly.
				m_configActual = true;

				// Drains the queue until an empty address comes back, which SendTestEmailNow
				// ignores. An empty or null address stored in the queue also ends the drain and
				// leaves any later entries queued.
				do
				{
					lock (m_sendTestEMailAddressQueue.SyncRoot)
					{
						if (m_sendTestEMailAddressQueue.Count > 0)
						{
							emailAddress = m_sendTestEMailAddressQueue.Dequeue() as string;
						}
						else
						{
							emailAddress = string.Empty;
						}
					}

					SendTestEmailNow(emailAddress);
				}
				while (!string.IsNullOrEmpty(emailAddress));
			}
			catch (Exception exc)
			{
				Log.Module.LOG_ERROR((MethodInfo.GetCurrentMethod().DeclaringType.Name + "." + MethodInfo.GetCurrentMethod().Name), ResX.Ids_TestMailSender_ExceptionObj(exc.Message));
				Log.Module.LOG_INFO((MethodInfo.GetCurrentMethod().DeclaringType.Name + "." + MethodInfo.GetCurrentMethod().Name), exc);
			}
		}

		/// <summary>
		/// Sends two test mails to the same address: first with the mailer's default sender, then
		/// with the meeting sender's address and display name. The body names the external server,
		/// its SMTP port and whether SMTP login is used. An empty address sends nothing.
		/// </summary>
		private void SendTestEmailNow(string a_mailAddress)
		{
			if (!string.IsNullOrEmpty(a_mailAddress))
			{
				Log.Module.LOG_INFO((MethodInfo.GetCurrentMethod().DeclaringType.Name + "." + MethodInfo.GetCurrentMethod().Name), ResX.Ids_TestMail_SendingObj("(1/2)"));

				var mailItem = new MailItem();
				mailItem.To = a_mailAddress;
				mailItem.Subject = ResX.Ids_TestMail_Subject + " (1/2)";
				var settings = MessageStoreSettingsManager.Instance;
				mailItem.Body = (ResX.Ids_TestMail_Body(settings.MessageStoreSettings.ExternalMailserver, settings.MessageStoreSettings.ExternalMailserverPortSmtp));
				mailItem.Body += System.Environment.NewLine;

				if (settings.MessageStoreSettings.CheckExternalMailserverSMTPAuthenticate)
				{
					mailItem.Body += ResX.Ids_TestMail_BodyAuth(settings.MessageStoreSettings.ExternalMailserverSMTPUsername);
				}
				else
				{
					mailItem.Body += ResX.Ids_TestMail_BodyNoAuth;
				}

				MessageStoreMailSender.Instance.SendEmail(mailItem);

				Log.Module.LOG_INFO((MethodInfo.GetCurrentMethod().DeclaringType.Name + "." + MethodInfo.GetCurrentMethod().Name), ResX.Ids_TestMail_SendingObj("(2/2)"));

				string emailAddr, displayName;
				MessageStoreSettingsManager.Instance.GetMeetingSender(out emailAddr, out displayName);

				// The same MailItem is reused, so the second mail keeps the recipient and body of
				// the first.
				mailItem.From = emailAddr;
				mailItem.FromDisplayName = displayName;
				mailItem.Subject = ResX.Ids_TestMail_Subject + " (2/2)";
				MessageStoreMailSender.Instance.SendEmail(mailItem);
			}
		}

		#endregion Testmail

		/// <summary>
		/// Rejects the empty GUID and the two built-in system accounts, so none of them gets a
		/// mailbox or a search here.
		/// </summary>
		private bool IsValidAtlasUserGuid(ATGuid a_guid)
		{
			return !a_guid.IsEmptyGuid
					// The XS External System Access
					&& a_guid != ATServices.UserXSExternalSystemAccessGuid
					// The XS Atlas Administrator
					&& a_guid != ATServices.UserXSAtlasAdminGuid;
		}
	}
}
