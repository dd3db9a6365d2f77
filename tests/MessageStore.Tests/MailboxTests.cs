/*
 * Checks how MessageStoreServices creates mailboxes from the users of Host.UserManager, deletes
 * them, and searches one mailbox by a time and by message classes. Results are read from the Users
 * and UserAddresses data files and from the mailbox folders. The constructor empties the mail
 * server before each test.
 */
using System;
using System.IO;
using CALBEREL.Atlas;
using CALBEREL.Atlas.MessageStore;
using CALBEREL.Atlas.Security;
using CALBEREL.Atlas.User;
using Xunit;

namespace MessageStore.Tests
{
    public class MailboxTests
    {
        private static MessageStoreServices Services
        {
            get { return MessageStoreServices.Instance; }
        }

        public MailboxTests()
        {
            Host.ResetMailServer();
        }

        [Fact]
        public void AddAllThenMissingAtlasUsers()
        {
            // Only Anna and Jonas of the five registered users get a mailbox. The user name is the
            // guid, the address is "<guid>@IVMailServer.local", and the mailbox gets an Inbox
            // folder.
            Services.AddAllAtlasUsers();

            Assert.Equal(2, Services.NumberOfMailboxes);
            Assert.Equal(new[] { Host.Anna.ObjectGuid.ToString(), Host.Jonas.ObjectGuid.ToString() }, Host.Values("Users", "Users", "UserName"));
            Assert.Contains(Host.Anna.ObjectGuid + "@IVMailServer.local", Host.Values("UserAddresses", "UserAddresses", "Address"));
            Assert.True(Directory.Exists(Path.Combine(Host.Mailboxes, Host.Anna.ObjectGuid.ToString(), "Inbox")));

            var mia = new ATUserSerial { ObjectGuid = ATGuid.NewGuid(), FirstName = "Mia", LastName = "Wolf" };
            // Mia is added only for this call and removed in finally, so other tests still see the
            // fixed users.
            Host.UserManager.Users.Add(mia);
            try
            {
                Services.AddMissingAtlasUsers();
            }
            finally
            {
                Host.UserManager.Users.Remove(mia);
            }
            // Only the missing user is added, after the existing ones.
            Assert.Equal(new[] { Host.Anna.ObjectGuid.ToString(), Host.Jonas.ObjectGuid.ToString(), mia.ObjectGuid.ToString() }, Host.Values("Users", "Users", "UserName"));
            Assert.Equal(3, Host.Values("UserAddresses", "UserAddresses", "Address").Length);
        }

        [Fact]
        public void AddAndDeleteMessageStoreUser()
        {
            Services.AddMessageStoreUser(Host.Anna);
            Services.AddMessageStoreUser(Host.Jonas);
            string annasMailbox = Path.Combine(Host.Mailboxes, Host.Anna.ObjectGuid.ToString());
            Assert.True(Directory.Exists(Path.Combine(annasMailbox, "Sent")));
            // Writes a global rule whose description names Anna's guid, then makes the server API
            // read it. The delete below is expected to remove that rule.
            File.WriteAllText(Path.Combine(Host.LocalXml, "GlobalMessageRules.xml"),
                "<dsGlobalMessageRules><GlobalMessageRules><RuleID>r1</RuleID><Description>Forward to " + Host.Anna.ObjectGuid + "</Description></GlobalMessageRules></dsGlobalMessageRules>");
            Services.ServerApi.ReadSettings();

            // Removes her user row, her address, the rule and her mailbox folder. Jonas stays.
            Services.DeleteMessageStoreUser(Host.Anna.ObjectGuid);

            Assert.Equal(new[] { Host.Jonas.ObjectGuid.ToString() }, Host.Values("Users", "Users", "UserName"));
            Assert.Single(Host.Values("UserAddresses", "UserAddresses", "Address"));
            Assert.Empty(Host.Rows("GlobalMessageRules", "GlobalMessageRules"));
            Assert.False(Directory.Exists(annasMailbox));
            Assert.Equal(1, Services.NumberOfMailboxes);
        }

        [Fact]
        public void DeleteAllMessageStoreUsers()
        {
            Services.AddAllAtlasUsers();
            // Deleting every user also removes the Mailboxes folder itself.
            Services.DeleteAllMessageStoreUsers();

            Assert.Equal(0, Services.NumberOfMailboxes);
            Assert.Empty(Host.Rows("Users", "Users"));
            Assert.Empty(Host.Rows("UserAddresses", "UserAddresses"));
            Assert.False(Directory.Exists(Host.Mailboxes));
        }

        [Fact]
        public void SearchUserMailbox()
        {
            Services.AddMessageStoreUser(Host.Anna);
            string inbox = Path.Combine(Host.Mailboxes, Host.Anna.ObjectGuid.ToString(), "Inbox");
            // Each file name is a timestamp, an underscore and a uid, and the message class header
            // sets the class. The files are written out of uid order, the first is older than the
            // cutoff used below, and the last has no class header.
            File.WriteAllText(Path.Combine(inbox, "20251231000000_1.eml"), "X-CALBERELMessageClass: Voicemail\r\n\r\nold");
            File.WriteAllText(Path.Combine(inbox, "20260301000000_3.eml"), "X-CALBERELMessageClass: Fax\r\n\r\nfax");
            File.WriteAllText(Path.Combine(inbox, "20260201000000_2.eml"), "X-CALBERELMessageClass: Voicemail\r\n\r\nvoice");
            File.WriteAllText(Path.Combine(inbox, "20260401000000_4.eml"), "Subject: plain\r\n\r\nmail");
            var anna = new ATClientIdentity { UserGuid = Host.Anna.ObjectGuid, Fullname = "Anna Berger" };
            string[] uids;
            string error;

            // The criteria are a time followed by optional message classes separated by
            // semicolons. Uids come back in ascending order: the file older than the time is
            // excluded, so the result is 2, 3 and 4.
            Assert.True(Services.SearchUserMailbox(anna, "2026-01-01 00:00:00", out uids, out error));
            Assert.Equal(new[] { "2", "3", "4" }, uids);
            // Naming classes drops the mail without a class header (uid 4). Only Fax leaves uid 3.
            Assert.True(Services.SearchUserMailbox(anna, "2026-01-01 00:00:00; Voicemail; Fax", out uids, out error));
            Assert.Equal(new[] { "2", "3" }, uids);
            Assert.True(Services.SearchUserMailbox(anna, "2026-01-01 00:00:00; Fax", out uids, out error));
            Assert.Equal(new[] { "3" }, uids);

            // The admin service guid is rejected, with the reason in error.
            Assert.False(Services.SearchUserMailbox(new ATClientIdentity { UserGuid = ATServices.UserXSAtlasAdminGuid }, "2026-01-01", out uids, out error));
            Assert.StartsWith("Invalid user guid", error);
            // Jonas exists as a user but has no mailbox in this test.
            Assert.False(Services.SearchUserMailbox(new ATClientIdentity { UserGuid = Host.Jonas.ObjectGuid }, "2026-01-01", out uids, out error));
            Assert.EndsWith("does not exist", error);

            // The current-user search takes the user from ATAuthenticationServices.ClientIdentity.
            // That identity is set only for this call and cleared in finally.
            ATAuthenticationServices.ClientIdentity = anna;
            try
            {
                Assert.True(Services.SearchCurrentUserMailbox("2026-02-15 00:00:00", out uids, out error));
            }
            finally
            {
                ATAuthenticationServices.ClientIdentity = null;
            }
            Assert.Equal(new[] { "3", "4" }, uids);
            // With no client identity set, the search fails.
            Assert.False(Services.SearchCurrentUserMailbox("2026-03-01", out uids, out error));
        }
    }
}
