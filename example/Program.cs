/*
 * Takes a user name and an optional password from the command line. It asks the library to reach
 * the SQLEXPRESS instance and the AnsurUsers database on this host as sa, then prints each call's
 * result, ending with that user's stored details.
 */
using System;
using System.Net;
using AnsurUserManagement;

// The calling program's part: connect to SQL Server Express on this machine, then add, log in and read one user.
if (args.Length < 1)
{
    Console.Error.WriteLine("usage: Example <user name> [password]");
    return 2;
}
string userName = args[0];
string password = args.Length > 1 ? args[1] : "secret";

IAnsurUserInfo users = new AnsurUserInfo();
Console.WriteLine("CheckServer: " + users.CheckServer(Dns.GetHostName(), "SQLEXPRESS", "AnsurUsers", "sa", "sa", 5));
// The signature password is the login password with a sign- prefix, so the default password gives
// sign-secret.
Console.WriteLine("AddUserDetails: " + users.AddUserDetails(userName, password, "sign-" + password, 2, 3, "First", "Last", "E-001"));
Console.WriteLine("ValidateUser: " + users.ValidateUser(userName, password));
UserDetails details = users.GetUserDetails(userName);
Console.WriteLine("GetUserDetails: {0} {1} ({2}), level {3}, login password '{4}', signature password '{5}', enabled {6}, login password expires in {7} days",
    details.firstName, details.lastName, details.uniqueId, details.authorityLevel, details.LoginPassword, details.SignaturePassword,
    details.isEnabled, details.daysLeftForLoginPasswordExpiry);
return 0;
