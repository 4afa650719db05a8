using Xunit;

namespace AnsurUserManagement.Tests
{
    // Job 1: CheckServer finds the server and the database on this machine, the local way (WMI, then the database).
    [Collection("SQL Server")]
    public class CheckServerTests
    {
        [Fact]
        public void ConnectsAndKeepsTheConnectionForTheOtherJobs()
        {
            AnsurUserInfo users = SqlServerFixture.Connect();

            // Clean-up leaves only the default administrator, hence one user.
            Assert.Equal(1, users.CleanUpDatabase());
            Assert.Equal(1, users.GetNoOfUsers());
        }

        [Fact]
        public void AnswersWhatIsMissingAndKeepsNoConnection()
        {
            AnsurUserInfo notHosted = SqlServerFixture.Connect(database: "NoSuchDatabase", expected: Flags.DB_NOT_AVAILBLE_LOCALLY);
            AnsurUserInfo notRunning = SqlServerFixture.Connect(instance: "NOSUCHINSTANCE", expected: Flags.SQLEXPRESS_NOT_INSTALLED_LOCALLY);

            // A failed CheckServer leaves the object as unconnected as a new one: every job
            // answers 0 or empty details.
            foreach (AnsurUserInfo users in new[] { notHosted, notRunning, new AnsurUserInfo() })
            {
                Assert.Equal(0, users.GetNoOfUsers());
                Assert.Equal(0, users.ValidateUser("admin", "admin"));
                Assert.Equal(new UserDetails(), users.GetUserDetails("admin"));
            }
        }
    }
}
