using System;
using Xunit;

namespace AnsurUserManagement.Tests
{
    // Jobs 2 to 12: each test starts from a clean database, that holds the default administrator only.
    [Collection("SQL Server")]
    public class UserJobsTests
    {
        /// <summary>
        /// Connect asserts that CheckServer answers DB_AVAILABLE, so a test already fails here if
        /// the server or database can't be reached.
        /// </summary>
        private readonly AnsurUserInfo users = SqlServerFixture.Connect();

        public UserJobsTests()
        {
            Assert.Equal(1, users.CleanUpDatabase());
        }

        /// <summary>
        /// The defaults give login password pass and level 2. The 3 is read back as
        /// passwordExpiration and as three months of days left in GivesOneUsersDetails.
        /// AddUserDetails must answer 1.
        /// </summary>
        private void AddUser(string name, string password = "pass", byte level = 2)
        {
            Assert.Equal(1, users.AddUserDetails(name, password, "sig", level, 3, "First", "Last", "E-7"));
        }

        [Fact]
        public void AddsAUser()
        {
            AddUser("alice", "Secret1");

            UserDetails alice = users.GetUserDetails("alice");
            Assert.Equal("Secret1", alice.LoginPassword);
            Assert.Equal("sig", alice.SignaturePassword);
            // A new user starts enabled, with both changed flags at 1. ChangesTheLoginPassword and
            // ChangesTheSignaturePassword show the flags dropping to 0 once a password is changed.
            Assert.Equal(1, alice.loginpasswordchanged);
            Assert.Equal(1, alice.signaturepasswordChanged);
            Assert.Equal(1, alice.isEnabled);
            // A second add with the same name gives 0 and leaves the first user's password as it
            // was.
            Assert.Equal(0, users.AddUserDetails("alice", "other", "other", 3, 1, "A", "B", "C"));
            Assert.Equal("Secret1", users.GetUserDetails("alice").LoginPassword);
        }

        [Fact]
        public void UpdatesAUser()
        {
            AddUser("carol");
            // Both changed flags are cleared first. After the update, the login flag is 1 again
            // for the new login password, and the signature flag, whose password stayed sig, stays
            // 0.
            users.ChangeLoginPassword("carol", "pass");
            users.ChangeSignaturePassword("carol", "sig");

            Assert.Equal(1, users.UpdateUserDetails("carol", "newpass", "sig", 3, 4, "Caro", "Line"));

            UserDetails carol = users.GetUserDetails("carol");
            Assert.Equal(("newpass", "sig", 3, 4, "Caro", "Line"),
                (carol.LoginPassword, carol.SignaturePassword, carol.authorityLevel, carol.passwordExpiration, carol.firstName, carol.lastName));
            Assert.Equal(1, carol.loginpasswordchanged);
            Assert.Equal(0, carol.signaturepasswordChanged);

            // The only administrator keeps level 1, so the rest of the update goes through.
            Assert.Equal(1, users.UpdateUserDetails("admin", "admin2", "sign", 1, 4, "Ad", "Min"));
            Assert.Equal(1, users.ValidateUser("admin", "admin2"));
        }

        [Fact]
        public void UpdateRefusesTheOnlyAdministratorAndAnUnknownName()
        {
            // Lowering the only administrator's level is refused with 0, and none of the row
            // changes, not even the password or first name.
            Assert.Equal(0, users.UpdateUserDetails("admin", "changed", "changed", 2, 5, "X", "Y"));
            Assert.Equal(0, users.UpdateUserDetails("nobody", "pass", "sig", 2, 5, "X", "Y"));

            UserDetails admin = users.GetUserDetails("admin");
            Assert.Equal(("admin", 1, "Admin"), (admin.LoginPassword, admin.authorityLevel, admin.firstName));
        }

        [Fact]
        public void DeletesAUser()
        {
            AddUser("dave");

            Assert.Equal(1, users.DeleteUser("dave", 2));
            Assert.Equal(0, users.IsUserNameAlreadyExists("dave"));
            Assert.Equal(0, users.DeleteUser("dave", 2));
            // Deleting admin gives 0, as deleting a name that is gone does, and the admin row
            // stays.
            Assert.Equal(0, users.DeleteUser("admin", 1));
            Assert.Equal(1, users.IsUserNameAlreadyExists("admin"));
        }

        [Fact]
        public void LogsInWithTheRightNameAndPasswordOnly()
        {
            AddUser("erin", "Pw-3", 3);

            Assert.Equal(3, users.ValidateUser("erin", "Pw-3"));
            // Both the password and the user name are compared with case, so pw-3 and Erin each
            // fail.
            Assert.Equal(0, users.ValidateUser("erin", "pw-3"));
            Assert.Equal(0, users.ValidateUser("Erin", "Pw-3"));
            Assert.Equal(0, users.ValidateUser("nobody", "Pw-3"));

            // A password with non-ASCII letters, a pipe and a tilde must survive storage and still
            // log in.
            AddUser("hugo", "Grüße|~", 2);
            Assert.Equal(2, users.ValidateUser("hugo", "Grüße|~"));
        }

        [Fact]
        public void ChecksAName()
        {
            Assert.Equal(1, users.IsUserNameAlreadyExists("admin"));
            Assert.Equal(0, users.IsUserNameAlreadyExists("nobody"));
        }

        [Fact]
        public void EnablesAndDisablesAUser()
        {
            AddUser("frank");

            Assert.Equal(1, users.EnabledUser("frank", false, 2));
            // A disabled user gets 0 even with the right password, and enabling the user again
            // brings back level 2.
            Assert.Equal(0, users.ValidateUser("frank", "pass"));
            Assert.Equal(1, users.EnabledUser("frank", true, 2));
            Assert.Equal(2, users.ValidateUser("frank", "pass"));
            Assert.Equal(0, users.EnabledUser("nobody", false, 2));
            // Disabling admin gives 0, and admin can still log in.
            Assert.Equal(0, users.EnabledUser("admin", false, 1));
            Assert.Equal(1, users.ValidateUser("admin", "admin"));
        }

        [Fact]
        public void ChangesTheLoginPassword()
        {
            AddUser("gina");

            Assert.Equal(1, users.ChangeLoginPassword("gina", "fresh"));
            Assert.Equal(2, users.ValidateUser("gina", "fresh"));
            Assert.Equal(0, users.ValidateUser("gina", "pass"));
            // Changing the login password clears the changed flag that a new user starts with.
            Assert.Equal(0, users.GetUserDetails("gina").loginpasswordchanged);
            Assert.Equal(0, users.ChangeLoginPassword("nobody", "fresh"));
        }

        [Fact]
        public void ChangesTheSignaturePassword()
        {
            AddUser("hank");

            Assert.Equal(1, users.ChangeSignaturePassword("hank", "newsig"));
            UserDetails hank = users.GetUserDetails("hank");
            Assert.Equal(("newsig", 0), (hank.SignaturePassword, hank.signaturepasswordChanged));
            Assert.Equal(0, users.ChangeSignaturePassword("nobody", "newsig"));
        }

        [Fact]
        public void ListsTheUsers()
        {
            AddUser("ivy", "ivypass");

            Assert.Equal(2, users.GetNoOfUsers());
            // Index 0 is the default admin and index 1 the added user. An index past the last user
            // gives an empty UserDetails.
            Assert.Equal("admin", users.GetUserInfoByIndex(0).UserName);
            UserDetails ivy = users.GetUserInfoByIndex(1);
            Assert.Equal(("ivy", "ivypass", "sig", 2), (ivy.UserName, ivy.LoginPassword, ivy.SignaturePassword, ivy.authorityLevel));
            Assert.Equal(new UserDetails(), users.GetUserInfoByIndex(2));
        }

        [Fact]
        public void GivesOneUsersDetails()
        {
            AddUser("jack", "jackpass", 3);

            DateTime today = DateTime.Today;
            // Days left run to three months from today, matching the 3 given as expiry. For
            // example, from 15 January in a non-leap year that is 31 + 28 + 31 = 90 days, up to 15
            // April.
            int daysLeft = (today.AddMonths(3) - today).Days;
            UserDetails jack = users.GetUserDetails("jack");
            Assert.Equal(("jack", "jackpass", "sig", "First", "Last", "E-7", 3, 3),
                (jack.UserName, jack.LoginPassword, jack.SignaturePassword, jack.firstName, jack.lastName, jack.uniqueId, jack.authorityLevel, jack.passwordExpiration));
            // Both change dates are the day of the add, split into day, month and year.
            Assert.Equal((today.Day, today.Month, today.Year, today.Day, today.Month, today.Year),
                (jack.LoginPwdChangeDay, jack.LoginPwdChangeMonth, jack.LoginPwdChangeYear, jack.SignPwdChangeDay, jack.SignPwdChangeMonth, jack.SignPwdChangeYear));
            Assert.Equal((daysLeft, daysLeft), (jack.daysLeftForLoginPasswordExpiry, jack.daysLeftForSignaturePasswordExpiry));
            Assert.Equal((1, 1, 1), (jack.isEnabled, jack.loginpasswordchanged, jack.signaturepasswordChanged));
            Assert.Equal(new UserDetails(), users.GetUserDetails("nobody"));
        }

        [Fact]
        public void CleansUpToTheDefaultAdministrator()
        {
            AddUser("kim");

            Assert.Equal(1, users.CleanUpDatabase());

            Assert.Equal(1, users.GetNoOfUsers());
            Assert.Equal(1, users.ValidateUser("admin", "admin"));
            UserDetails admin = users.GetUserDetails("admin");
            // Clean-up gives 1 and leaves only the default administrator with its defaults:
            // passwords admin and sign, level 1 and expiry 2.
            Assert.Equal(("admin", "sign", 1, 2), (admin.LoginPassword, admin.SignaturePassword, admin.authorityLevel, admin.passwordExpiration));
        }
    }
}
